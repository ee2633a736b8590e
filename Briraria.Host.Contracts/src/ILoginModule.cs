/*
 * Declares a login module that a host runs with opaque bootstrap bytes.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Briraria.Host.Contracts
{
    public interface ILoginModule
    {
        Task RunAsync(IShellHost host, byte[] bootstrapOpaque, CancellationToken cancellationToken);
    }
}

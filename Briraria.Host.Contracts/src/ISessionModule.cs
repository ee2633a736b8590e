/*
 * Declares a session module that a host runs with opaque session bytes.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Briraria.Host.Contracts
{
    public interface ISessionModule
    {
        Task RunAsync(IShellHost host, byte[] sessionOpaque, CancellationToken cancellationToken);
    }
}

/*
 * Lists the reasons a pin is rejected; None, value 0, means no defect.
 */
namespace Briraria.Host.Contracts
{
    public enum PinDefect
    {
        None,
        Missing,
        Space,
        Colon,
        Length,
        NotHex,
    }
}

/*
 * Declares the integrity check stages as an enum and three fixed module name strings.
 */
namespace Briraria.Host.Contracts
{
    public enum OsIntegrityKind
    {
        Measuring,
        SendOk,
        SendFailed,
        LockWithoutSend,
    }

    public static class OsIntegrityModule
    {
        public const string Shell = "briraria_shell";
        public const string Login = "exam_login";
        public const string Client = "exam_client";
    }
}

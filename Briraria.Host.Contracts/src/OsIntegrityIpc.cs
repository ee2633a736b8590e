/*
 * Names the outcomes of the OS integrity exchange. These are string reason codes and enums for
 * reply defects, post results, missing local data and client faults.
 */
namespace Briraria.Host.Contracts
{
    public static class OsIntegrityReason
    {
        public const string MissingStatus = "missing_status";
        public const string MissingBootId = "missing_boot_id";
        public const string StatusFailed = "status_failed";
        public const string UnknownStatus = "unknown_status";

        /// <summary>
        /// These six codes share the ok_ prefix, and the four codes above do not.
        /// </summary>
        public const string MissingHash = "ok_missing_hash";
        public const string HashLength = "ok_hash_length";
        public const string HashCharacters = "ok_hash_characters";
        public const string MissingBytes = "ok_missing_bytes";
        public const string InvalidBytes = "ok_invalid_bytes";
        public const string NegativeBytes = "ok_negative_bytes";
    }

    public enum OsIntegrityReplyDefect
    {
        None,
        NotJson,
        NotObject,
        MatchMissing,
        MatchNotBoolean,
    }

    public enum OsIntegrityPostKind
    {
        /// <summary>
        /// Matched is value 0, so a default or unset OsIntegrityPostKind reads as Matched.
        /// </summary>
        Matched,
        NotMatched,
        UnreadableBody,
        Retry,
        Reject,
    }

    public enum OsIntegrityAbsence
    {
        /// <summary>
        /// In this enum and the other three, None is value 0, so a default value means no defect,
        /// absence or fault.
        /// </summary>
        None,
        DirectoryMissing,
        FileMissing,
        IoError,
        AccessDenied,
    }

    public enum OsIntegrityClientFault
    {
        None,
        NoServerAddress,
        CertificateMismatch,
        TimedOut,
        Transport,
        Body,
        SplitResponse,
    }
}

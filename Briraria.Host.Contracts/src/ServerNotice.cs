/*
 * Turns fixed error codes into English sentences to show the user. Sentence is the only lookup
 * table. Line and Read both send its result through StudentNotice.Line together with the code.
 * They differ only when the code has no sentence: Line uses the caller's fallback text instead,
 * while Read returns null. Read also returns null for a null, empty or whitespace code. So a code
 * added to the table reaches both callers with no other change.
 */
namespace Briraria.Host.Contracts;

/// <summary>
/// Lời hiển thị của loại lỗi client kín mã.
/// </summary>
public static class ServerNotice
{
    /// <summary>
    /// The whole code must match exactly: the match is case-sensitive and ordinal, and nothing is
    /// trimmed. So "STALE_SEQ" finds its sentence, but "stale_seq" or " STALE_SEQ" falls to the
    /// discard arm and returns null. Any code not in the table, including null, also returns null.
    /// That null is what makes Line use its fallback and Read return null. For example,
    /// Line("stale_seq", "Save failed") passes "Save failed" to StudentNotice.Line, while
    /// Read("stale_seq") returns null.
    /// </summary>
    public static string? Sentence(string code) =>
        code switch
        {
            "EXAM_CODE_NOT_VALIDATE" => "Exam code not validate",
            "EXAM_CODE_NOT_OPEN" => "Exam code not open",
            "USER_NOT_VALIDATE" => "User not validate",
            "PASSWORD_NOT_PASS" => "Password not pass",
            "ALREADY_LOGGED_IN" => "This user is already registered. Need re-assign to continue the exam.",
            "ALREADY_SUBMITTED" => "The exam is finished!",
            "REGISTER_ERROR" => "Could not register this sign-in. Try again.",
            "REGISTER_SAVE_FAILED" => "Could not save the registration. Try again.",
            "TOKEN_CREATE_FAILED" => "Could not create the sign-in token. Try again.",
            "ANSWERS_NOT_MOVED" => "Saved answers could not be moved to this computer. Re-assign and try again.",
            "ANSWERS_NOT_READ" => "Saved answers could not be opened for this computer. Re-assign and try again.",
            "EXAM_LOGIN_DAY_NOT_FOUND" => "The login package for today was not found.",
            "EXAM_RESOURCES_REFRESHING" => "The sign-in and exam modules are being refreshed. Close BRIRARIA and open it again.",
            "EXAM_PACKAGE_UNREADABLE" => "The exam package could not be read.",
            "EXAM_LOGIN_PACKAGE_MISSING" => "The exam login package is missing.",
            "EXAM_CLIENT_PACKAGE_MISSING" => "The exam client package is missing.",
            "EXAM_KEYS_FILE_MISSING" => "The exam key file is missing.",
            "EXAM_LOGIN_KEY_MISSING" => "The exam login key is missing.",
            "EXAM_CLIENT_KEY_MISSING" => "The exam client key is missing.",
            "EXAM_PAPER_KEY_MISSING" => "The paper key is missing from the exam package.",
            "CLIENT_INACTIVE" => "This BRIRARIA client is turned off. Tell the invigilator.",
            "CLIENT_BUILD_NOT_ALLOWED" => "This BRIRARIA build is not allowed to run yet, or is no longer allowed. Tell the invigilator.",
            "INVALID_CREDENTIALS" => "This BRIRARIA client was rejected. Tell the invigilator.",
            "CLIENT_TOKEN_MISSING" => "The BRIRARIA client token is missing. Close BRIRARIA and open it again.",
            "CLIENT_TOKEN_REJECTED" => "The BRIRARIA client token was rejected. Close BRIRARIA and open it again.",
            "INVALID_LOGIN_TOKEN" => "The sign-in token is no longer valid. Close BRIRARIA and open it again.",
            "LOGIN_TOKEN_MISSING" => "The sign-in token is missing. Close BRIRARIA and open it again.",
            "INVALID_TOKEN" => "The sign-in token does not identify this exam. Close BRIRARIA and open it again.",
            "INVALID_CHECKSUM" => "BRIRARIA could not verify this request. Close BRIRARIA and open it again.",
            "TOO_MANY_REQUESTS" => "Too many attempts. Wait and try again.",
            "OUTSIDE_EXAM_WINDOW" => "Login is outside the exam window.",
            "EXAM_NOT_FOUND" => "The exam was not found. Re-assign and try again.",
            "ASSIGNMENT_NOT_FOUND" => "The student assignment was not found. Re-assign and try again.",
            "EXAM_PART_NOT_ALLOWED" => "This exam part is not assigned to this account. Re-assign and try again.",
            "EXAM_FILE_NOT_FOUND" => "The exam paper file is missing.",
            "BAD_SEAL" => "The answer seal was rejected. The answers are still on this computer. Tell the invigilator.",
            "STALE_SEQ" => "A newer answer save is already on the server. The answers on this computer were not overwritten.",
            "DEADLINE_PASSED" => "Time is up.",
            "SUBMIT_CODE_REJECTED" => "The submit code is incorrect.",
            "SESSION_CLOSED" => "The Examination Office has closed this exam session. Your exam has stopped.",
            "CA_CODE_WRONG_LENGTH" => "The session code must be 4 characters.",
            "CA_CODE_NOT_VALIDATE" => "The session code was not found.",
            "ACCOUNT_EMPTY" => "Enter the account.",
            "OS_INTEGRITY_BODY_UNREADABLE" => "The operating system report is not JSON. Tell the invigilator.",
            "OS_INTEGRITY_BODY_NOT_OBJECT" => "The operating system report is not an object. Tell the invigilator.",
            "OS_INTEGRITY_STATUS_MISSING" => "The operating system report has no status. Tell the invigilator.",
            "OS_INTEGRITY_BOOT_ID_MISSING" => "The operating system report has no boot id. Tell the invigilator.",
            "OS_INTEGRITY_STATUS_FAILED" => "The operating system reported a failure. Tell the invigilator.",
            "OS_INTEGRITY_STATUS_MEASURING" => "The operating system is still measuring. Tell the invigilator.",
            "OS_INTEGRITY_STATUS_UNKNOWN" => "The operating system status is not recognized. Tell the invigilator.",
            "OS_INTEGRITY_COMPARE_FIELD_UNKNOWN" => "The operating system compare list names an unknown field. Tell the invigilator.",
            "OS_INTEGRITY_SCHEMA_MISSING" => "The operating system schema is missing. Tell the invigilator.",
            "OS_INTEGRITY_SCHEMA_REFERENCE_EMPTY" => "The operating system schema reference is empty. Tell the invigilator.",
            "OS_INTEGRITY_SCHEMA_MISMATCH" => "The operating system schema does not match. Tell the invigilator.",
            "OS_INTEGRITY_STICK_SERIAL_MISSING" => "The operating system stick serial is missing. Tell the invigilator.",
            "OS_INTEGRITY_STICK_SERIAL_REFERENCE_EMPTY" => "The operating system stick serial reference is empty. Tell the invigilator.",
            "OS_INTEGRITY_STICK_SERIAL_MISMATCH" => "The operating system stick serial does not match. Tell the invigilator.",
            "OS_INTEGRITY_BUILD_MISSING" => "The operating system build is missing. Tell the invigilator.",
            "OS_INTEGRITY_BUILD_REFERENCE_EMPTY" => "The operating system build reference is empty. Tell the invigilator.",
            "OS_INTEGRITY_BUILD_MISMATCH" => "The operating system build does not match. Tell the invigilator.",
            "OS_INTEGRITY_REGISTERED_AT_MISSING" => "The operating system registration time is missing. Tell the invigilator.",
            "OS_INTEGRITY_REGISTERED_AT_REFERENCE_EMPTY" => "The operating system registration time reference is empty. Tell the invigilator.",
            "OS_INTEGRITY_REGISTERED_AT_MISMATCH" => "The operating system registration time does not match. Tell the invigilator.",
            "OS_INTEGRITY_SOURCE_MISSING" => "The operating system source is missing. Tell the invigilator.",
            "OS_INTEGRITY_SOURCE_REFERENCE_EMPTY" => "The operating system source reference is empty. Tell the invigilator.",
            "OS_INTEGRITY_SOURCE_MISMATCH" => "The operating system source does not match. Tell the invigilator.",
            "OS_INTEGRITY_HASH_ALGORITHM_MISSING" => "The operating system hash algorithm is missing. Tell the invigilator.",
            "OS_INTEGRITY_HASH_ALGORITHM_REFERENCE_EMPTY" => "The operating system hash algorithm reference is empty. Tell the invigilator.",
            "OS_INTEGRITY_HASH_ALGORITHM_MISMATCH" => "The operating system hash algorithm does not match. Tell the invigilator.",
            "EXAM_KEYS_NOT_JSON" => "The exam key file is not JSON. Tell the invigilator.",
            "EXAM_KEYS_EMPTY" => "The exam key file is empty. Tell the invigilator.",
            "EXAM_PAPER_ENVELOPE_EMPTY" => "The exam paper envelope is empty. Re-assign and try again.",
            "OS_INTEGRITY_REFERENCE_LIST_EMPTY" => "The operating system reference list is empty. Tell the invigilator.",
            "OS_INTEGRITY_COMPARE_NAME_EMPTY" => "The operating system compare list has an empty name. Tell the invigilator.",
            "OS_INTEGRITY_HASH_MISSING" => "The operating system hash is missing. Tell the invigilator.",
            "OS_INTEGRITY_HASH_REFERENCE_EMPTY" => "The operating system reference hash is empty. Tell the invigilator.",
            "OS_INTEGRITY_HASH_MISMATCH" => "The operating system hash does not match. Tell the invigilator.",
            "OS_INTEGRITY_BYTES_MISSING" => "The operating system size is missing. Tell the invigilator.",
            "OS_INTEGRITY_BYTES_INVALID" => "The operating system size is not a whole number. Tell the invigilator.",
            "OS_INTEGRITY_BYTES_NEGATIVE" => "The operating system size is negative. Tell the invigilator.",
            "OS_INTEGRITY_BYTES_MISMATCH" => "The operating system size does not match. Tell the invigilator.",
            _ => null,
        };

    /// <summary>
    /// Dòng hiện cho người dùng: câu trong danh sách của mã, không có thì dùng fallback.
    /// </summary>
    public static string Line(string code, string fallback) => StudentNotice.Line(code, Sentence(code) ?? fallback);

    /// <summary>
    /// Dòng hiển thị của mã; null khi mã trống hoặc không có trong danh sách.
    /// </summary>
    public static string? Read(string code) =>
        string.IsNullOrWhiteSpace(code) ? null : Sentence(code) is { } sentence ? StudentNotice.Line(code, sentence) : null;
}

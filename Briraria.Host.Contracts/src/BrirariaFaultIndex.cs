using System.Globalization;

namespace Briraria.Host.Contracts
{
    /// <summary>
    /// Numbered fault lines shown to the student, one code per failure the host can name.
    /// </summary>
    public static class BrirariaFaultIndex
    {
        /// <summary>
        /// A box for a request that answered without a code of ours. The code names the stage, the status
        /// and the shape of the answer: empty, not JSON, not an object, or an object with no code. None of
        /// them is a statement about whether the code is right, so the box says nothing about the code at all.
        /// </summary>
        public static string Reply(string step, int status, string shape)
        {
            // The code and the sentence come from the same triple. A step outside the five known
            // names reads as "server" and gets an unlisted code.
            return StudentNotice.Line(ReplyCode(step, status, shape), ReplySentence(step, status, shape));
        }

        /// <summary>
        /// The sign-in answer carried no code of ours, so the status is the whole diagnosis, and it is what
        /// an invigilator is asked to say. Six statuses have their own code; any other is numbered from
        /// 2000000 so the two sets cannot be confused.
        /// </summary>
        public static string LoginWithoutCode(int status)
        {
            string code;
            switch (status)
            {
                case 400: code = "BRIRARIA-C234"; break;
                case 403: code = "BRIRARIA-C235"; break;
                case 404: code = "BRIRARIA-C236"; break;
                case 500: code = "BRIRARIA-C237"; break;
                case 502: code = "BRIRARIA-C238"; break;
                case 503: code = "BRIRARIA-C239"; break;
                // For example, 418 gives BRIRARIA-C2000418. A status below 0 or above 999 is clamped to
                // 0, so it stays inside the 2000000 block as BRIRARIA-C2000000.
                default: code = Unlisted(2000000 + ClampStatus(status)); break;
            }
            // The sentence shows the raw status, even where the code holds a clamped one.
            return StudentNotice.Line(code, "The sign-in server sent HTTP "
                                            + status.ToString(CultureInfo.InvariantCulture)
                                            + " and no error code. Tell the invigilator.");
        }

        /// <summary>
        /// The operating system check was refused with no code of ours. Without a status the box says so;
        /// otherwise the status is the whole diagnosis.
        /// </summary>
        public static string OsRejected(int? status)
        {
            // A null status and a status of 0 both mean no status came back, so they share
            // BRIRARIA-C248.
            if (status is null or 0)
                return StudentNotice.Line("BRIRARIA-C248", "The operating system check was rejected and the server sent no code. Tell the invigilator.");

            string code;
            switch (status)
            {
                case 400: code = "BRIRARIA-C240"; break;
                case 401: code = "BRIRARIA-C241"; break;
                case 403: code = "BRIRARIA-C242"; break;
                case 404: code = "BRIRARIA-C243"; break;
                case 429: code = "BRIRARIA-C244"; break;
                // For example, 418 gives BRIRARIA-C2100418.
                default: code = Unlisted(2100000 + status.Value); break;
            }
            return StudentNotice.Line(code, "The operating system check was rejected by HTTP "
                                            + status.Value.ToString(CultureInfo.InvariantCulture)
                                            + " and the server sent no code. Tell the invigilator.");
        }

        /// <summary>
        /// The server itself failed, or could not be asked. Says "could not reach", never "rejected".
        /// The code carries the status on purpose.
        /// </summary>
        public static string OsExhausted(int status)
        {
            string code;
            switch (status)
            {
                case 500: code = "BRIRARIA-C245"; break;
                case 502: code = "BRIRARIA-C246"; break;
                case 503: code = "BRIRARIA-C247"; break;
                // For example, 504 gives BRIRARIA-C2200504.
                default: code = Unlisted(2200000 + ClampStatus(status)); break;
            }
            return StudentNotice.Line(code, "The operating system check could not reach the server (HTTP "
                                            + status.ToString(CultureInfo.InvariantCulture) + "). Tell the invigilator.");
        }

        /// <summary>
        /// These six lines share one sentence, so only the code tells the stages apart. Each read
        /// builds a new string.
        /// </summary>
        public static string OsTokenTransport => StudentNotice.Line("BRIRARIA-C249", "Cannot connect to the BRIRARIA server!");
        public static string OsTokenTimeout => StudentNotice.Line("BRIRARIA-C250", "Cannot connect to the BRIRARIA server!");
        public static string OsCheckOther => StudentNotice.Line("BRIRARIA-C251", "Cannot connect to the BRIRARIA server!");
        public static string ProbeOther => StudentNotice.Line("BRIRARIA-C252", "Cannot connect to the BRIRARIA server!");
        public static string ConnectOther => StudentNotice.Line("BRIRARIA-C253", "Cannot connect to the BRIRARIA server!");
        public static string StatusOther => StudentNotice.Line("BRIRARIA-C254", "Cannot connect to the BRIRARIA server!");

        /// <summary>
        /// These use the R series, not the C series used for server replies.
        /// </summary>
        public static string OsFailReasonMissing => StudentNotice.Line("BRIRARIA-R078", "The operating system report has no fail reason. Tell the invigilator.");
        public static string OsFailReasonUnlisted => StudentNotice.Line("BRIRARIA-R079", "The operating system report could not be classified. Tell the invigilator.");

        /// <summary>
        /// One code per (stage, status, shape). A status or shape outside the table, 402 and 501 among
        /// them, gets the unlisted number.
        /// </summary>
        private static string ReplyCode(string step, int status, string shape)
        {
            // This stays null when the step, the status or the shape is outside the table. The
            // null result then goes to UnlistedReply.
            string? code = null;
            switch (step)
            {
                // Each stage owns 32 consecutive codes. The row picks the status and the column
                // picks the shape. CHECK runs from C074 to C105, and each later stage starts 32
                // higher.
                case "CHECK":
                    switch (status)
                    {
                        // Each row's columns follow ForShape's parameter order: EMPTY, NOT_JSON,
                        // NOT_OBJECT, NO_CODE. Reordering either side silently moves codes to
                        // other shapes.
                        case 400: code = ForShape(shape, "BRIRARIA-C074", "BRIRARIA-C082", "BRIRARIA-C090", "BRIRARIA-C098"); break;
                        case 401: code = ForShape(shape, "BRIRARIA-C075", "BRIRARIA-C083", "BRIRARIA-C091", "BRIRARIA-C099"); break;
                        case 403: code = ForShape(shape, "BRIRARIA-C076", "BRIRARIA-C084", "BRIRARIA-C092", "BRIRARIA-C100"); break;
                        case 404: code = ForShape(shape, "BRIRARIA-C077", "BRIRARIA-C085", "BRIRARIA-C093", "BRIRARIA-C101"); break;
                        case 429: code = ForShape(shape, "BRIRARIA-C078", "BRIRARIA-C086", "BRIRARIA-C094", "BRIRARIA-C102"); break;
                        case 500: code = ForShape(shape, "BRIRARIA-C079", "BRIRARIA-C087", "BRIRARIA-C095", "BRIRARIA-C103"); break;
                        case 502: code = ForShape(shape, "BRIRARIA-C080", "BRIRARIA-C088", "BRIRARIA-C096", "BRIRARIA-C104"); break;
                        case 503: code = ForShape(shape, "BRIRARIA-C081", "BRIRARIA-C089", "BRIRARIA-C097", "BRIRARIA-C105"); break;
                    }
                    break;
                case "OS_TOKEN":
                    switch (status)
                    {
                        case 400: code = ForShape(shape, "BRIRARIA-C106", "BRIRARIA-C114", "BRIRARIA-C122", "BRIRARIA-C130"); break;
                        case 401: code = ForShape(shape, "BRIRARIA-C107", "BRIRARIA-C115", "BRIRARIA-C123", "BRIRARIA-C131"); break;
                        case 403: code = ForShape(shape, "BRIRARIA-C108", "BRIRARIA-C116", "BRIRARIA-C124", "BRIRARIA-C132"); break;
                        case 404: code = ForShape(shape, "BRIRARIA-C109", "BRIRARIA-C117", "BRIRARIA-C125", "BRIRARIA-C133"); break;
                        case 429: code = ForShape(shape, "BRIRARIA-C110", "BRIRARIA-C118", "BRIRARIA-C126", "BRIRARIA-C134"); break;
                        case 500: code = ForShape(shape, "BRIRARIA-C111", "BRIRARIA-C119", "BRIRARIA-C127", "BRIRARIA-C135"); break;
                        case 502: code = ForShape(shape, "BRIRARIA-C112", "BRIRARIA-C120", "BRIRARIA-C128", "BRIRARIA-C136"); break;
                        case 503: code = ForShape(shape, "BRIRARIA-C113", "BRIRARIA-C121", "BRIRARIA-C129", "BRIRARIA-C137"); break;
                    }
                    break;
                case "LOGIN_TOKEN":
                    switch (status)
                    {
                        case 400: code = ForShape(shape, "BRIRARIA-C138", "BRIRARIA-C146", "BRIRARIA-C154", "BRIRARIA-C162"); break;
                        case 401: code = ForShape(shape, "BRIRARIA-C139", "BRIRARIA-C147", "BRIRARIA-C155", "BRIRARIA-C163"); break;
                        case 403: code = ForShape(shape, "BRIRARIA-C140", "BRIRARIA-C148", "BRIRARIA-C156", "BRIRARIA-C164"); break;
                        case 404: code = ForShape(shape, "BRIRARIA-C141", "BRIRARIA-C149", "BRIRARIA-C157", "BRIRARIA-C165"); break;
                        case 429: code = ForShape(shape, "BRIRARIA-C142", "BRIRARIA-C150", "BRIRARIA-C158", "BRIRARIA-C166"); break;
                        case 500: code = ForShape(shape, "BRIRARIA-C143", "BRIRARIA-C151", "BRIRARIA-C159", "BRIRARIA-C167"); break;
                        case 502: code = ForShape(shape, "BRIRARIA-C144", "BRIRARIA-C152", "BRIRARIA-C160", "BRIRARIA-C168"); break;
                        case 503: code = ForShape(shape, "BRIRARIA-C145", "BRIRARIA-C153", "BRIRARIA-C161", "BRIRARIA-C169"); break;
                    }
                    break;
                case "EXAM_LOGIN":
                    switch (status)
                    {
                        case 400: code = ForShape(shape, "BRIRARIA-C170", "BRIRARIA-C178", "BRIRARIA-C186", "BRIRARIA-C194"); break;
                        case 401: code = ForShape(shape, "BRIRARIA-C171", "BRIRARIA-C179", "BRIRARIA-C187", "BRIRARIA-C195"); break;
                        case 403: code = ForShape(shape, "BRIRARIA-C172", "BRIRARIA-C180", "BRIRARIA-C188", "BRIRARIA-C196"); break;
                        case 404: code = ForShape(shape, "BRIRARIA-C173", "BRIRARIA-C181", "BRIRARIA-C189", "BRIRARIA-C197"); break;
                        case 429: code = ForShape(shape, "BRIRARIA-C174", "BRIRARIA-C182", "BRIRARIA-C190", "BRIRARIA-C198"); break;
                        case 500: code = ForShape(shape, "BRIRARIA-C175", "BRIRARIA-C183", "BRIRARIA-C191", "BRIRARIA-C199"); break;
                        case 502: code = ForShape(shape, "BRIRARIA-C176", "BRIRARIA-C184", "BRIRARIA-C192", "BRIRARIA-C200"); break;
                        case 503: code = ForShape(shape, "BRIRARIA-C177", "BRIRARIA-C185", "BRIRARIA-C193", "BRIRARIA-C201"); break;
                    }
                    break;
                case "PAPER":
                    switch (status)
                    {
                        case 400: code = ForShape(shape, "BRIRARIA-C202", "BRIRARIA-C210", "BRIRARIA-C218", "BRIRARIA-C226"); break;
                        case 401: code = ForShape(shape, "BRIRARIA-C203", "BRIRARIA-C211", "BRIRARIA-C219", "BRIRARIA-C227"); break;
                        case 403: code = ForShape(shape, "BRIRARIA-C204", "BRIRARIA-C212", "BRIRARIA-C220", "BRIRARIA-C228"); break;
                        case 404: code = ForShape(shape, "BRIRARIA-C205", "BRIRARIA-C213", "BRIRARIA-C221", "BRIRARIA-C229"); break;
                        case 429: code = ForShape(shape, "BRIRARIA-C206", "BRIRARIA-C214", "BRIRARIA-C222", "BRIRARIA-C230"); break;
                        case 500: code = ForShape(shape, "BRIRARIA-C207", "BRIRARIA-C215", "BRIRARIA-C223", "BRIRARIA-C231"); break;
                        case 502: code = ForShape(shape, "BRIRARIA-C208", "BRIRARIA-C216", "BRIRARIA-C224", "BRIRARIA-C232"); break;
                        case 503: code = ForShape(shape, "BRIRARIA-C209", "BRIRARIA-C217", "BRIRARIA-C225", "BRIRARIA-C233"); break;
                    }
                    break;
            }
            return code ?? UnlistedReply(step, status, shape);
        }

        /// <summary>
        /// Returns null for an unknown shape. A listed step and status with an unknown shape
        /// therefore still get an unlisted code.
        /// </summary>
        private static string? ForShape(string shape, string empty, string notJson, string notObject, string noCode)
        {
            return shape switch
            {
                "EMPTY" => empty,
                "NOT_JSON" => notJson,
                "NOT_OBJECT" => notObject,
                "NO_CODE" => noCode,
                _ => null,
            };
        }

        private static string ReplySentence(string step, int status, string shape)
        {
            string place = step switch
            {
                "CHECK" => "campus check",
                "OS_TOKEN" => "operating system sign-in",
                "LOGIN_TOKEN" => "exam sign-in",
                "EXAM_LOGIN" => "exam package",
                "PAPER" => "paper download",
                _ => "server",
            };
            var code = status.ToString(CultureInfo.InvariantCulture);
            // Any shape other than the first three gets the "no error code" sentence, even one
            // that ReplyCode files under slot 4.
            return shape switch
            {
                "EMPTY" => "The " + place + " reply is empty (HTTP " + code + "). Tell the invigilator.",
                "NOT_JSON" => "The " + place + " reply is not JSON (HTTP " + code + "). Tell the invigilator.",
                "NOT_OBJECT" => "The " + place + " reply is not an object (HTTP " + code + "). Tell the invigilator.",
                _ => "The " + place + " reply has no error code (HTTP " + code + "). Tell the invigilator.",
            };
        }

        /// <summary>
        /// A pair outside the table: a number from 900000 up that encodes the stage, the shape and the status.
        /// </summary>
        private static string UnlistedReply(string step, int status, string shape)
        {
            var s = step switch { "CHECK" => 0, "OS_TOKEN" => 1, "LOGIN_TOKEN" => 2, "EXAM_LOGIN" => 3, "PAPER" => 4, _ => 5 };
            var w = shape switch { "EMPTY" => 0, "NOT_JSON" => 1, "NOT_OBJECT" => 2, "NO_CODE" => 3, _ => 4 };
            // PAPER (4), NOT_JSON (1) and 418 give 900000 + 400000 + 10000 + 418 = BRIRARIA-C1310418.
            // The largest value is 1440999, which is below the 2000000 block.
            return Unlisted(900000 + s * 100000 + w * 10000 + ClampStatus(status));
        }

        /// <summary>
        /// Invariant culture keeps the digits the same on every machine locale.
        /// </summary>
        private static string Unlisted(int number) => "BRIRARIA-C" + number.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Clamping keeps the status below 1000. It then never spills into the shape or stage
        /// digits, or into another block.
        /// </summary>
        private static int ClampStatus(int status)
            => status is < 0 or > 999 ? 0 : status;
    }
}

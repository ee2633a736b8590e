/*
 * Gathers the error lines a student can see into one static class. Plain sentences are public
 * constants. Code-tagged lines are built by handing a BRIRARIA code and a sentence to
 * StudentNotice.Line, mostly through read-only properties that build the line again on every read.
 * A few methods fold a caller's value into the line: the retry count, the VPN list, the pin
 * defect, or the HTTP step and status, which go on to BrirariaFaultIndex. Many codes share one
 * base sentence, so the student often sees identical text and only the code separates the causes.
 */
namespace Briraria.Host.Contracts
{
    /// <summary>
    /// Every sentence a student sees when something goes wrong.
    /// </summary>
    public static class StudentFault
    {
        /// <summary>
        /// Connect is the base sentence for most C lines and for L019 and L020. It is a const, so
        /// other assemblies get its value built in when they compile and keep the old text until
        /// they are rebuilt.
        /// </summary>
        public const string Connect = "Cannot connect to the BRIRARIA server!";
        /// <summary>
        /// NotReady is shared by the R lines for missing hashes, campus client, config, embed data,
        /// bootstrap data and shield parts. Editing it changes the student text for all of them at
        /// once.
        /// </summary>
        public const string NotReady = "BRIRARIA is not ready. Tell the invigilator.";
        /// <summary>
        /// Package is reused by L003 to L014, L017, L018, M001 to M004, A001 and A002. These are
        /// cases where a piece of the exam package could not be found or created.
        /// </summary>
        public const string Package = "The exam package is not ready.";
        /// <summary>
        /// Data and Paper tell the student to re-assign rather than to tell the invigilator. Data
        /// backs D001 to D010, and Paper backs most of P002 to P015.
        /// </summary>
        public const string Data = "Get exam data error. Re-assign and Try again!";
        public const string Paper = "Get exam paper error. Re-assign and Try again!";
        /// <summary>
        /// Within this class only LoginUnauthorized (L022) uses SessionExpired, so a sign-in
        /// rejected as unauthorized reads as an expired session.
        /// </summary>
        public const string SessionExpired = "The BRIRARIA session has expired. Close BRIRARIA and open it again.";
        public const string OutsideWindow = "Login is outside the exam window.";
        public const string Finished = "The exam is finished!";
        /// <summary>
        /// MacMissing and Ipv6Missing each back two codes, one in the R group and one in the L
        /// group, so the same wording can come from either stage.
        /// </summary>
        public const string MacMissing = "BRIRARIA cannot read the MAC address of this computer. Tell the invigilator.";
        public const string Ipv6Missing = "BRIRARIA cannot read the IPv6 address of this computer. Tell the invigilator.";
        /// <summary>
        /// ClockMissing backs K001 only. ClockWrong backs both K002 and K003, so a skewed clock and
        /// a scrubbed clock look identical to the student.
        /// </summary>
        public const string ClockMissing = "The exam server did not send the time. Ask the invigilator to set the computer clock.";
        public const string ClockWrong = "The computer clock is incorrect. Ask the invigilator to set it.";
        /// <summary>
        /// SaveAnswers backs A003 and A008, and RestoreAnswers backs A004 and A009. SaveAnswers
        /// also tells the student the answers remain on the computer.
        /// </summary>
        public const string SaveAnswers = "Could not save the answers. They are still on this computer. Tell the invigilator.";
        public const string RestoreAnswers = "Could not restore your answers. Tell the invigilator.";
        /// <summary>
        /// SubmitFailed backs A005. SaveLocal backs the two checkpoint codes, A006 and A007.
        /// </summary>
        public const string SubmitFailed = "Could not submit. Tell the invigilator.";
        public const string SaveLocal = "Could not save on this computer. Tell the invigilator.";
        /// <summary>
        /// SignIn, OpenPaper and Mismatch back M005, M006 and M007, one each.
        /// </summary>
        public const string SignIn = "Cannot open sign-in. Tell the invigilator.";
        public const string OpenPaper = "Cannot open the paper. Tell the invigilator.";
        public const string Mismatch = "BRIRARIA does not match this paper. Tell the invigilator.";
        /// <summary>
        /// Image, PaperImage, GivenDocument, EmptyQuestion and CannotSubmitHere back A010, A011,
        /// A027, A012 and A013 in that order.
        /// </summary>
        public const string Image = "Cannot open this image. Tell the invigilator.";
        public const string PaperImage = "Cannot open the paper image. Tell the invigilator.";
        public const string GivenDocument = "Cannot open the given document. Tell the invigilator.";
        public const string EmptyQuestion = "This question has no content. Tell the invigilator.";
        public const string CannotSubmitHere = "This computer cannot submit the paper. Tell the invigilator.";

        /// <summary>
        /// Each property calls StudentNotice.Line on every read and caches nothing, so a change
        /// inside StudentNotice.Line shows on the next read. C001 and C002 split an unreadable
        /// token from an empty one under the same Connect text.
        /// </summary>
        public static string ConnectTokenUnreadable { get { return StudentNotice.Line("BRIRARIA-C001", Connect); } }
        public static string ConnectTokenEmpty { get { return StudentNotice.Line("BRIRARIA-C002", Connect); } }
        /// <summary>
        /// C003 and C008 to C011 each have their own sentence about the exam login package: not a
        /// package, bad open key, failed to open, unsupported format, invalid. Unlike the bare
        /// Connect lines around them, the student is told what went wrong.
        /// </summary>
        public static string ConnectExamLoginUnreadable { get { return StudentNotice.Line("BRIRARIA-C003", "The exam login response is not a login package. Tell the invigilator."); } }
        public static string ConnectExamLoginKeyBad { get { return StudentNotice.Line("BRIRARIA-C008", "The exam login open key is not valid. Tell the invigilator."); } }
        public static string ConnectExamLoginUnpackFailed { get { return StudentNotice.Line("BRIRARIA-C009", "The exam login package could not be opened. Tell the invigilator."); } }
        public static string ConnectExamLoginUnsupported { get { return StudentNotice.Line("BRIRARIA-C010", "The exam login package uses an unsupported format. Tell the invigilator."); } }
        public static string ConnectExamLoginInvalid { get { return StudentNotice.Line("BRIRARIA-C011", "The exam login package is not valid. Tell the invigilator."); } }
        /// <summary>
        /// C012 to C032 all show Connect. Their codes separate the step (OS integrity, check, exam
        /// login, paper, restore, push chosen, submit, push ended, flush, autosave) and the cause
        /// (empty, unreadable, pin invalid or certificate mismatch).
        /// </summary>
        public static string ConnectOsIntegrityUnreadable { get { return StudentNotice.Line("BRIRARIA-C012", Connect); } }
        public static string ConnectOsIntegrityEmpty { get { return StudentNotice.Line("BRIRARIA-C013", Connect); } }
        public static string BootstrapPinMissing { get { return StudentNotice.Line("BRIRARIA-C014", Connect); } }
        public static string ConnectCheckCertMismatch { get { return StudentNotice.Line("BRIRARIA-C015", Connect); } }
        public static string ConnectOsIntegrityCertMismatch { get { return StudentNotice.Line("BRIRARIA-C016", Connect); } }
        public static string ConnectExamLoginCertMismatch { get { return StudentNotice.Line("BRIRARIA-C017", Connect); } }
        public static string OsIntegrityCertMismatch { get { return StudentNotice.Line("BRIRARIA-C018", Connect); } }
        public static string LoginCertMismatch { get { return StudentNotice.Line("BRIRARIA-C019", Connect); } }
        public static string PaperCertMismatch { get { return StudentNotice.Line("BRIRARIA-C020", Connect); } }
        public static string RestorePinInvalid { get { return StudentNotice.Line("BRIRARIA-C021", Connect); } }
        public static string RestoreCertMismatch { get { return StudentNotice.Line("BRIRARIA-C022", Connect); } }
        public static string PushChosenPinInvalid { get { return StudentNotice.Line("BRIRARIA-C023", Connect); } }
        public static string PushChosenCertMismatch { get { return StudentNotice.Line("BRIRARIA-C024", Connect); } }
        public static string SubmitPinInvalid { get { return StudentNotice.Line("BRIRARIA-C025", Connect); } }
        public static string SubmitCertMismatch { get { return StudentNotice.Line("BRIRARIA-C026", Connect); } }
        public static string PushEndedPinInvalid { get { return StudentNotice.Line("BRIRARIA-C027", Connect); } }
        public static string PushEndedCertMismatch { get { return StudentNotice.Line("BRIRARIA-C028", Connect); } }
        public static string FlushPinInvalid { get { return StudentNotice.Line("BRIRARIA-C029", Connect); } }
        public static string FlushCertMismatch { get { return StudentNotice.Line("BRIRARIA-C030", Connect); } }
        public static string AutosavePinInvalid { get { return StudentNotice.Line("BRIRARIA-C031", Connect); } }
        public static string AutosaveCertMismatch { get { return StudentNotice.Line("BRIRARIA-C032", Connect); } }
        /// <summary>
        /// C004 to C007 come after C032 here, so the order in the class does not follow code order.
        /// Search the whole class for a code before adding a new one.
        /// </summary>
        public static string ScrubbedConnect { get { return StudentNotice.Line("BRIRARIA-C004", Connect); } }
        /// <summary>
        /// C005 and C006 tell the student different things when the server is unreachable. Autosave
        /// reassures that the answers are still local, while submit points to pressing Finish
        /// (Submit) again or exporting the answer file.
        /// </summary>
        public static string AutosaveUnreachable { get { return StudentNotice.Line("BRIRARIA-C005", "Cannot connect to the BRIRARIA server. Your answers are still on this computer."); } }
        public static string SubmitUnreachable { get { return StudentNotice.Line("BRIRARIA-C006", "Cannot connect to the BRIRARIA server. Press Finish (Submit) to try again, or ask the invigilator to export the answer file."); } }
        /// <summary>
        /// The total of 3 is fixed in the text and does not come from the caller. If the number of
        /// attempts changes, this sentence must change with it. With next = 2 the line reads
        /// "Cannot connect to the BRIRARIA server. Trying again (2/3)…". The text ends with one ellipsis
        /// character, not three dots.
        /// </summary>
        public static string SubmitRetry(int next) { return StudentNotice.Line("BRIRARIA-C007", "Cannot connect to the BRIRARIA server. Trying again (" + next + "/3)…"); }

        /// <summary>
        /// The sign-in group repeats these sentences under BRIRARIA-L023 and BRIRARIA-L030. The R or L prefix
        /// shows whether the address failed during the machine checks or during sign-in.
        /// </summary>
        public static string IdentifyComputer { get { return StudentNotice.Line("BRIRARIA-R001", MacMissing); } }
        /// <summary>
        /// R051 sits next to R001 for the IPv6 case, out of numeric order. It reuses the
        /// Ipv6Missing constant instead of its own sentence.
        /// </summary>
        public static string IdentifyIpv6 { get { return StudentNotice.Line("BRIRARIA-R051", Ipv6Missing); } }
        /// <summary>
        /// R002 to R016 all read NotReady. The codes separate a missing hash, no or missing campus
        /// client, empty config, and missing embed or bootstrap fields.
        /// </summary>
        public static string HashMissing { get { return StudentNotice.Line("BRIRARIA-R002", NotReady); } }
        public static string NoCampusClient { get { return StudentNotice.Line("BRIRARIA-R003", NotReady); } }
        public static string CampusClientMissing { get { return StudentNotice.Line("BRIRARIA-R004", NotReady); } }
        public static string ConfigEmpty { get { return StudentNotice.Line("BRIRARIA-R005", NotReady); } }
        public static string EmbedAddressMissing { get { return StudentNotice.Line("BRIRARIA-R006", NotReady); } }
        public static string EmbedNameMissing { get { return StudentNotice.Line("BRIRARIA-R007", NotReady); } }
        /// <summary>
        /// R081 and R086 to R089 are embed checks placed among R006 to R008. They cover a missing
        /// hash, a missing seal, and a seal, host or process that was rejected, all under NotReady.
        /// </summary>
        public static string EmbedHashMissing { get { return StudentNotice.Line("BRIRARIA-R081", NotReady); } }
        public static string EmbedNone { get { return StudentNotice.Line("BRIRARIA-R008", NotReady); } }
        public static string EmbedSealMissing { get { return StudentNotice.Line("BRIRARIA-R086", NotReady); } }
        public static string EmbedSealRejected { get { return StudentNotice.Line("BRIRARIA-R087", NotReady); } }
        public static string EmbedHostRejected { get { return StudentNotice.Line("BRIRARIA-R088", NotReady); } }
        public static string EmbedProcessRejected { get { return StudentNotice.Line("BRIRARIA-R089", NotReady); } }
        public static string ServerAddressUnusable { get { return StudentNotice.Line("BRIRARIA-R009", NotReady); } }
        /// <summary>
        /// The bootstrap codes separate empty input (R010), text that is not valid JSON (R011),
        /// JSON that is not an object (R012), and an unusable or missing address, a missing hash or
        /// a missing token (R013 to R016).
        /// </summary>
        public static string BootstrapEmpty { get { return StudentNotice.Line("BRIRARIA-R010", NotReady); } }
        public static string BootstrapBadJson { get { return StudentNotice.Line("BRIRARIA-R011", NotReady); } }
        public static string BootstrapNotObject { get { return StudentNotice.Line("BRIRARIA-R012", NotReady); } }
        public static string BootstrapAddressUnusable { get { return StudentNotice.Line("BRIRARIA-R013", NotReady); } }
        public static string BootstrapAddressMissing { get { return StudentNotice.Line("BRIRARIA-R014", NotReady); } }
        public static string BootstrapHashMissing { get { return StudentNotice.Line("BRIRARIA-R015", NotReady); } }
        public static string BootstrapTokenMissing { get { return StudentNotice.Line("BRIRARIA-R016", NotReady); } }
        /// <summary>
        /// R017 and R052 name the missing status or version line in their own sentence. R018 and
        /// the other window codes go back to NotReady.
        /// </summary>
        public static string WindowStatusMissing { get { return StudentNotice.Line("BRIRARIA-R017", "BRIRARIA is missing the status line. Tell the invigilator."); } }
        public static string WindowVersionMissing { get { return StudentNotice.Line("BRIRARIA-R052", "BRIRARIA is missing the version line. Tell the invigilator."); } }
        public static string WindowContentMissing { get { return StudentNotice.Line("BRIRARIA-R018", NotReady); } }
        /// <summary>
        /// R019 and R020 cover config that cannot be read and an empty campus list. Both show
        /// NotReady, so the text matches an empty config (R005).
        /// </summary>
        public static string ConfigUnreadable { get { return StudentNotice.Line("BRIRARIA-R019", NotReady); } }
        public static string CampusListEmpty { get { return StudentNotice.Line("BRIRARIA-R020", NotReady); } }
        /// <summary>
        /// R021 to R024 cover a missing shield layer, text, exit control or continue control. All
        /// four show NotReady and differ only in code.
        /// </summary>
        public static string WindowShieldLayerMissing { get { return StudentNotice.Line("BRIRARIA-R021", NotReady); } }
        public static string WindowShieldTextMissing { get { return StudentNotice.Line("BRIRARIA-R022", NotReady); } }
        public static string WindowShieldExitMissing { get { return StudentNotice.Line("BRIRARIA-R023", NotReady); } }
        public static string WindowShieldContinueMissing { get { return StudentNotice.Line("BRIRARIA-R024", NotReady); } }

        /// <summary>
        /// There are three font lines per language, chosen by platform: R025 to R027 for Japanese
        /// and R053 to R055 for Chinese. The Windows and Mac lines name a font to install, and the
        /// Other line names none. Picking the line for the running platform is left to the caller.
        /// </summary>
        public static string FontMissingWindows { get { return StudentNotice.Line("BRIRARIA-R025", "Cannot find a usable Japanese writing font. Ask an administrator to install 'MS Mincho', or start again from a complete BRIRARIA client."); } }
        public static string FontMissingMac { get { return StudentNotice.Line("BRIRARIA-R026", "Cannot find a usable Japanese writing font. Ask an administrator to install 'Hiragino Mincho ProN', or start again from a complete BRIRARIA client."); } }
        public static string FontMissingOther { get { return StudentNotice.Line("BRIRARIA-R027", "Cannot find a usable Japanese writing font. Ask an administrator to install a Japanese font, or start again from a complete BRIRARIA client."); } }
        public static string FontMissingWindowsChinese { get { return StudentNotice.Line("BRIRARIA-R053", "Cannot find a usable Chinese writing font. Ask an administrator to install 'KaiTi', or start again from a complete BRIRARIA client."); } }
        public static string FontMissingMacChinese { get { return StudentNotice.Line("BRIRARIA-R054", "Cannot find a usable Chinese writing font. Ask an administrator to install 'Songti SC', or start again from a complete BRIRARIA client."); } }
        public static string FontMissingOtherChinese { get { return StudentNotice.Line("BRIRARIA-R055", "Cannot find a usable Chinese writing font. Ask an administrator to install a Chinese font, or start again from a complete BRIRARIA client."); } }

        /// <summary>
        /// R028 is for when a second screen was seen, and R029 for when the count could not be
        /// confirmed. Both tell the student the exam stays locked.
        /// </summary>
        public static string DisplayExtra { get { return StudentNotice.Line("BRIRARIA-R028", "More than one screen is connected. Disconnect the extra display. The exam stays locked until only one screen remains."); } }
        public static string DisplayUnknown { get { return StudentNotice.Line("BRIRARIA-R029", "BRIRARIA could not confirm that this computer has only one screen. The exam stays locked."); } }
        /// <summary>
        /// found goes into the sentence as given, followed by a full stop. For example, with found
        /// = "A, B" the sentence ends "BRIRARIA found: A, B.".
        /// </summary>
        public static string VpnRunning(string found) { return StudentNotice.Line("BRIRARIA-R030", "A VPN is still running. Turn off every VPN app and disconnect every VPN connection before the exam. BRIRARIA found: " + found + "."); }
        /// <summary>
        /// R031 says outright that the exam is locked, and offers no step the student or
        /// invigilator can take.
        /// </summary>
        public static string VirtualMachine { get { return StudentNotice.Line("BRIRARIA-R031", "This computer is a virtual machine. BRIRARIA cannot run here. The exam is locked."); } }
        /// <summary>
        /// R032 and R033 are the Windows and Mac lock failures. Each names the action needed: run
        /// as Administrator, or grant Accessibility.
        /// </summary>
        public static string KeyboardWindows { get { return StudentNotice.Line("BRIRARIA-R032", "BRIRARIA could not install the keyboard lock. Start BRIRARIA as Administrator and try again."); } }
        public static string MacAboveApps { get { return StudentNotice.Line("BRIRARIA-R033", "BRIRARIA could not keep this window above other apps. Grant Accessibility in Privacy & Security and start BRIRARIA again."); } }
        /// <summary>
        /// R034 is for when the platform cannot hold the lock while the exam runs. R035 is for when
        /// it cannot start the lock at all.
        /// </summary>
        public static string OsCannotLock { get { return StudentNotice.Line("BRIRARIA-R034", "This operating system cannot lock the exam while it is running."); } }
        public static string OsCannotStart { get { return StudentNotice.Line("BRIRARIA-R035", "This operating system cannot start the exam lock."); } }
        /// <summary>
        /// This line and LinuxPrivilegeNoDesktop show identical text. Only BRIRARIA-R036 and BRIRARIA-R050
        /// tell them apart.
        /// </summary>
        public static string LinuxKeyboardNoDesktop { get { return StudentNotice.Line("BRIRARIA-R036", "Linux: start BRIRARIA from a desktop session so the exam can stay above other apps."); } }
        /// <summary>
        /// R037 names Wayland as the reason the keyboard cannot be locked and asks for an X11
        /// session. R038 is the general case where the grab failed without that reason.
        /// </summary>
        public static string LinuxKeyboardWayland { get { return StudentNotice.Line("BRIRARIA-R037", "This Linux session is Wayland, so BRIRARIA cannot lock the keyboard. Sign in with an X11 session and start BRIRARIA again."); } }
        public static string LinuxGrabFailed { get { return StudentNotice.Line("BRIRARIA-R038", "BRIRARIA could not lock the keyboard on this Linux session."); } }
        /// <summary>
        /// R039 to R041 each name the tool to install: wmctrl, xsel or xclip, or wl-clipboard. The
        /// student text points to the exact package missing.
        /// </summary>
        public static string LinuxHidePrograms { get { return StudentNotice.Line("BRIRARIA-R039", "BRIRARIA could not hide other programs. Install wmctrl and start BRIRARIA again."); } }
        public static string LinuxClipboardTool { get { return StudentNotice.Line("BRIRARIA-R040", "BRIRARIA could not clear the clipboard. Install xsel or xclip and start BRIRARIA again."); } }
        public static string LinuxWaylandClipboard { get { return StudentNotice.Line("BRIRARIA-R041", "BRIRARIA could not clear the Wayland clipboard. Install wl-clipboard and start BRIRARIA again."); } }
        /// <summary>
        /// R042 and R043 state the exam rule that was broken instead of asking for the invigilator.
        /// They are shown when the student tries a blocked action.
        /// </summary>
        public static string BreachClipboard { get { return StudentNotice.Line("BRIRARIA-R042", "Copy, cut, and paste are not allowed during the exam."); } }
        public static string BreachSwitch { get { return StudentNotice.Line("BRIRARIA-R043", "Leaving the exam is not allowed. The Windows key, Alt+Tab, Alt+F4, and Alt+Esc are blocked."); } }
        /// <summary>
        /// R044 to R050 cover missing privilege per platform. R046 and R049 combine two
        /// requirements in one sentence so that a caller can report both at once, and R045, R047
        /// and R048 report one each.
        /// </summary>
        public static string WindowsAdminRequired { get { return StudentNotice.Line("BRIRARIA-R044", "You must login Windows as System Administrator or Run [BRIRARIA Client] as Administrator."); } }
        public static string MacRootRequired { get { return StudentNotice.Line("BRIRARIA-R045", "macOS: run BRIRARIA as root so the exam is not blocked by the system."); } }
        public static string MacRootAndAccess { get { return StudentNotice.Line("BRIRARIA-R046", "macOS: run BRIRARIA as root, and grant BRIRARIA Accessibility in Privacy & Security so the exam can stay above other apps."); } }
        public static string MacAccessRequired { get { return StudentNotice.Line("BRIRARIA-R047", "macOS: grant BRIRARIA Accessibility in Privacy & Security so the exam can stay above other apps."); } }
        public static string LinuxRootRequired { get { return StudentNotice.Line("BRIRARIA-R048", "Linux: run BRIRARIA as root so the exam is not blocked by the system."); } }
        public static string LinuxRootAndDesktop { get { return StudentNotice.Line("BRIRARIA-R049", "Linux: run BRIRARIA as root from a desktop session so the exam can stay above other apps."); } }
        public static string LinuxPrivilegeNoDesktop { get { return StudentNotice.Line("BRIRARIA-R050", "Linux: start BRIRARIA from a desktop session so the exam can stay above other apps."); } }

        /// <summary>
        /// R056 to R070 each have their own sentence naming the part of the OS report that failed.
        /// These read the local report, and R056 is the only one that asks the student to wait.
        /// </summary>
        public static string OsIntegritySlow { get { return StudentNotice.Line("BRIRARIA-R056", "The operating system is still loading. Wait a moment, or tell the invigilator."); } }
        public static string OsIntegrityDirectoryMissing { get { return StudentNotice.Line("BRIRARIA-R057", "The operating system report folder is missing. Tell the invigilator."); } }
        public static string OsIntegrityFileMissing { get { return StudentNotice.Line("BRIRARIA-R058", "The operating system report file is missing. Tell the invigilator."); } }
        public static string OsIntegrityStatusMissing { get { return StudentNotice.Line("BRIRARIA-R059", "The operating system report has no status. Tell the invigilator."); } }
        public static string OsIntegrityBootIdMissing { get { return StudentNotice.Line("BRIRARIA-R060", "The operating system report has no boot id. Tell the invigilator."); } }
        public static string OsIntegrityStatusFailed { get { return StudentNotice.Line("BRIRARIA-R061", "The operating system reported a failure. Tell the invigilator."); } }
        public static string OsIntegrityStatusUnknown { get { return StudentNotice.Line("BRIRARIA-R062", "The operating system status is not recognized. Tell the invigilator."); } }
        public static string OsIntegrityHashMissing { get { return StudentNotice.Line("BRIRARIA-R063", "The operating system hash is missing. Tell the invigilator."); } }
        /// <summary>
        /// R064, R069 and R070 split the size field into not a whole number, missing, and negative.
        /// </summary>
        public static string OsIntegrityBytesInvalid { get { return StudentNotice.Line("BRIRARIA-R064", "The operating system size is not a whole number. Tell the invigilator."); } }
        public static string OsIntegrityMatchWithoutCode { get { return StudentNotice.Line("BRIRARIA-R065", "The operating system did not match, and the server sent no code. Tell the invigilator."); } }
        public static string OsIntegrityNoServerAddress { get { return StudentNotice.Line("BRIRARIA-R066", "The operating system check has no server address. Tell the invigilator."); } }
        /// <summary>
        /// R067 and R068 check the report hash for 64 characters and for hexadecimal. This is the
        /// same wording PinNotice uses for pin Length and NotHex.
        /// </summary>
        public static string OsIntegrityHashLength { get { return StudentNotice.Line("BRIRARIA-R067", "The operating system hash is not 64 characters. Tell the invigilator."); } }
        public static string OsIntegrityHashCharacters { get { return StudentNotice.Line("BRIRARIA-R068", "The operating system hash is not hexadecimal. Tell the invigilator."); } }
        public static string OsIntegrityBytesMissing { get { return StudentNotice.Line("BRIRARIA-R069", "The operating system size is missing. Tell the invigilator."); } }
        public static string OsIntegrityBytesNegative { get { return StudentNotice.Line("BRIRARIA-R070", "The operating system size is negative. Tell the invigilator."); } }

        /// <summary>
        /// EmbedPin is the only pin method with R codes (R071 to R075). It passes "campus", so a
        /// missing pin reads "The campus certificate pin is missing. Tell the invigilator."
        /// </summary>
        public static string EmbedPin(PinDefect defect) { return PinNotice(defect, "BRIRARIA-R071", "BRIRARIA-R072", "BRIRARIA-R073", "BRIRARIA-R074", "BRIRARIA-R075", "campus"); }
        /// <summary>
        /// C073 handles a bootstrap pin that is not text with its own property, outside PinNotice.
        /// Its code follows C072, not the C033 to C037 range of BootstrapPin.
        /// </summary>
        public static string BootstrapPinNotString { get { return StudentNotice.Line("BRIRARIA-C073", "The sign-in certificate pin is not text. Tell the invigilator."); } }
        /// <summary>
        /// BootstrapPin and LoginPin both pass "sign-in", so their sentences are identical. For
        /// example, a Space defect gives C034 from BootstrapPin and C049 from LoginPin, both
        /// reading "The sign-in certificate pin contains a space. Tell the invigilator."
        /// </summary>
        public static string BootstrapPin(PinDefect defect) { return PinNotice(defect, "BRIRARIA-C033", "BRIRARIA-C034", "BRIRARIA-C035", "BRIRARIA-C036", "BRIRARIA-C037", "sign-in"); }
        public static string SessionPin(PinDefect defect) { return PinNotice(defect, "BRIRARIA-C038", "BRIRARIA-C039", "BRIRARIA-C040", "BRIRARIA-C041", "BRIRARIA-C042", "exam"); }
        public static string PaperPin(PinDefect defect) { return PinNotice(defect, "BRIRARIA-C043", "BRIRARIA-C044", "BRIRARIA-C045", "BRIRARIA-C046", "BRIRARIA-C047", "paper"); }
        public static string LoginPin(PinDefect defect) { return PinNotice(defect, "BRIRARIA-C048", "BRIRARIA-C049", "BRIRARIA-C050", "BRIRARIA-C051", "BRIRARIA-C052", "sign-in"); }
        /// <summary>
        /// ShellPin passes "server" and OsPin passes "operating system". So OsPin(PinDefect.Length)
        /// gives C061 with "The operating system certificate pin is not 64 characters. Tell the
        /// invigilator."
        /// </summary>
        public static string ShellPin(PinDefect defect) { return PinNotice(defect, "BRIRARIA-C053", "BRIRARIA-C054", "BRIRARIA-C055", "BRIRARIA-C056", "BRIRARIA-C057", "server"); }
        public static string OsPin(PinDefect defect) { return PinNotice(defect, "BRIRARIA-C058", "BRIRARIA-C059", "BRIRARIA-C060", "BRIRARIA-C061", "BRIRARIA-C062", "operating system"); }
        /// <summary>
        /// C063 to C068 are faults in the server's reply to the OS check: not JSON, not an object,
        /// no match, a match that is not a boolean, a timeout, or no transport. They carry C codes,
        /// while faults in the local report carry R codes.
        /// </summary>
        public static string OsIntegrityNotJson { get { return StudentNotice.Line("BRIRARIA-C063", "The operating system reply is not JSON. Tell the invigilator."); } }
        public static string OsIntegrityNotObject { get { return StudentNotice.Line("BRIRARIA-C064", "The operating system reply is not an object. Tell the invigilator."); } }
        public static string OsIntegrityMatchMissing { get { return StudentNotice.Line("BRIRARIA-C065", "The operating system reply has no match. Tell the invigilator."); } }
        public static string OsIntegrityMatchNotBoolean { get { return StudentNotice.Line("BRIRARIA-C066", "The operating system match is not true or false. Tell the invigilator."); } }
        public static string OsIntegrityTimedOut { get { return StudentNotice.Line("BRIRARIA-C067", "The operating system check timed out. Tell the invigilator."); } }
        public static string OsIntegrityTransport { get { return StudentNotice.Line("BRIRARIA-C068", "The operating system check could not reach the server. Tell the invigilator."); } }
        /// <summary>
        /// R076 and R077 split a local report that failed to read (an I/O error) from one the
        /// process may not read.
        /// </summary>
        public static string OsIntegrityReadIo { get { return StudentNotice.Line("BRIRARIA-R076", "The operating system report could not be read. Tell the invigilator."); } }
        public static string OsIntegrityReadDenied { get { return StudentNotice.Line("BRIRARIA-R077", "The operating system report is not readable. Tell the invigilator."); } }
        /// <summary>
        /// R080 is the only line here that ends by telling the student to choose Continue after
        /// informing the invigilator.
        /// </summary>
        public static string CaptureWindows { get { return StudentNotice.Line("BRIRARIA-R080", "BRIRARIA could not stop screen capture on this Windows computer. Tell the invigilator, then choose Continue."); } }
        /// <summary>
        /// R082 to R085 separate no seed file, more than one seed file, lines with conflicting
        /// values, and an empty or invalid file.
        /// </summary>
        public static string ShellWireSeedMissing { get { return StudentNotice.Line("BRIRARIA-R082", "This BRIRARIA build has no shell wire seed file. Tell the invigilator."); } }
        public static string ShellWireSeedManyFiles { get { return StudentNotice.Line("BRIRARIA-R083", "This BRIRARIA build has more than one shell wire seed file. Tell the invigilator."); } }
        public static string ShellWireSeedConflictingLines { get { return StudentNotice.Line("BRIRARIA-R084", "This BRIRARIA build shell wire seed file has conflicting values. Tell the invigilator."); } }
        public static string ShellWireSeedEmptyFile { get { return StudentNotice.Line("BRIRARIA-R085", "This BRIRARIA build shell wire seed file is empty or invalid. Tell the invigilator."); } }
        /// <summary>
        /// C069 to C072 split probe from connect and transport from timeout. All four show Connect.
        /// </summary>
        public static string ProbeTransport { get { return StudentNotice.Line("BRIRARIA-C069", Connect); } }
        public static string ProbeTimeout { get { return StudentNotice.Line("BRIRARIA-C070", Connect); } }
        public static string ConnectTransport { get { return StudentNotice.Line("BRIRARIA-C071", Connect); } }
        public static string ConnectTimeout { get { return StudentNotice.Line("BRIRARIA-C072", Connect); } }

        /// <summary>
        /// Turns one PinDefect into one of five codes. The caller passes them in a fixed order:
        /// missing, space, colon, length, hex. If two codes are swapped at a call site, the code
        /// still compiles but the wrong code is attached to a sentence. For example,
        /// SessionPin(PinDefect.Colon) takes the third code and gives BRIRARIA-C040 with "The exam
        /// certificate pin contains a colon. Tell the invigilator."
        /// </summary>
        private static string PinNotice(PinDefect defect, string missing, string space, string colon, string length, string hex, string what)
        {
            // Only the five named defects give a line. Any other value, such as an integer cast to
            // PinDefect, reaches default and throws ArgumentOutOfRangeException naming "defect"
            // with the value. A new defect needs a case here and a sixth code at every pin method.
            switch (defect)
            {
                // what is placed between "The" and "certificate". For example, "paper" gives "The
                // paper certificate pin is missing. Tell the invigilator."
                case PinDefect.Missing: return StudentNotice.Line(missing, "The " + what + " certificate pin is missing. Tell the invigilator.");
                case PinDefect.Space: return StudentNotice.Line(space, "The " + what + " certificate pin contains a space. Tell the invigilator.");
                case PinDefect.Colon: return StudentNotice.Line(colon, "The " + what + " certificate pin contains a colon. Tell the invigilator.");
                // The 64 in this sentence is fixed text, not read from a length check. If the
                // required length changes, this sentence must change too.
                case PinDefect.Length: return StudentNotice.Line(length, "The " + what + " certificate pin is not 64 characters. Tell the invigilator.");
                case PinDefect.NotHex: return StudentNotice.Line(hex, "The " + what + " certificate pin is not hexadecimal. Tell the invigilator.");
                default: throw new System.ArgumentOutOfRangeException("defect", defect, null);
            }
        }

        /// <summary>
        /// The step is compared with == on strings, which is ordinal and case sensitive.
        /// "login_http" therefore goes down the general path, and a null step is simply not equal
        /// and is passed on to Reply.
        /// </summary>
        public static string HttpWithoutCode(string step, int status)
        {
            // Only the status reaches LoginWithoutCode. The step is already known to be
            // "LOGIN_HTTP", so it is dropped.
            if (step == "LOGIN_HTTP") return BrirariaFaultIndex.LoginWithoutCode(status);
            // Every other step gets the fixed shape "NO_CODE". HttpWithoutCode(step, 500) is
            // therefore the same call as ReplyShape(step, 500, "NO_CODE").
            return BrirariaFaultIndex.Reply(step, status, "NO_CODE");
        }
        /// <summary>
        /// ReplyShape passes step, status and shape straight to BrirariaFaultIndex.Reply, with no
        /// special case for "LOGIN_HTTP".
        /// </summary>
        public static string ReplyShape(string step, int status, string shape) { return BrirariaFaultIndex.Reply(step, status, shape); }

        /// <summary>
        /// K001 is for when the server sent no time header. K002 and K003 both mean the local clock
        /// is judged wrong, with the code separating a measured skew from the scrubbed case.
        /// </summary>
        public static string ClockHeaderMissing { get { return StudentNotice.Line("BRIRARIA-K001", ClockMissing); } }
        public static string ClockSkew { get { return StudentNotice.Line("BRIRARIA-K002", ClockWrong); } }
        public static string ScrubbedClock { get { return StudentNotice.Line("BRIRARIA-K003", ClockWrong); } }
        /// <summary>
        /// L001, L026 and L027 have their own sentences about the login file or response. L026 and
        /// L027 sit out of numeric order next to L001 and L002.
        /// </summary>
        public static string LoginBundleEmpty { get { return StudentNotice.Line("BRIRARIA-L001", "The exam login file is empty. Tell the invigilator."); } }
        public static string LoginOpenKeyMissing { get { return StudentNotice.Line("BRIRARIA-L026", "The exam login response has no open key. Tell the invigilator."); } }
        public static string LoginSignInFileMissing { get { return StudentNotice.Line("BRIRARIA-L002", "The exam login package is missing the sign-in program. Tell the invigilator."); } }
        public static string LoginOpenerFileMissing { get { return StudentNotice.Line("BRIRARIA-L027", "The exam login package is missing the sign-in opener. Tell the invigilator."); } }
        /// <summary>
        /// L003 to L014 all show Package. They split the login and client paths by checksum, unpack
        /// and crypto, and each by missing, empty or failed creation.
        /// </summary>
        public static string LoginChecksumMissing { get { return StudentNotice.Line("BRIRARIA-L003", Package); } }
        public static string LoginUnpackMissing { get { return StudentNotice.Line("BRIRARIA-L004", Package); } }
        public static string LoginChecksumEmpty { get { return StudentNotice.Line("BRIRARIA-L005", Package); } }
        public static string LoginUnpackEmpty { get { return StudentNotice.Line("BRIRARIA-L006", Package); } }
        public static string LoginCryptoMissing { get { return StudentNotice.Line("BRIRARIA-L007", Package); } }
        public static string LoginCryptoCreateFailed { get { return StudentNotice.Line("BRIRARIA-L008", Package); } }
        public static string LoginKeyUnreadable { get { return StudentNotice.Line("BRIRARIA-L009", Package); } }
        public static string ClientChecksumMissing { get { return StudentNotice.Line("BRIRARIA-L010", Package); } }
        public static string ClientChecksumEmpty { get { return StudentNotice.Line("BRIRARIA-L011", Package); } }
        public static string ClientUnpackMissing { get { return StudentNotice.Line("BRIRARIA-L012", Package); } }
        public static string ClientCryptoMissing { get { return StudentNotice.Line("BRIRARIA-L013", Package); } }
        public static string ClientCryptoCreateFailed { get { return StudentNotice.Line("BRIRARIA-L014", Package); } }
        /// <summary>
        /// L015 and L028 separate a missing access token from an empty one, and L016 and L029 do
        /// the same for the paper key. Each of the four has its own sentence.
        /// </summary>
        public static string LoginHeaderTokenMissing { get { return StudentNotice.Line("BRIRARIA-L015", "The sign-in response has no access token. Tell the invigilator."); } }
        public static string LoginHeaderTokenEmpty { get { return StudentNotice.Line("BRIRARIA-L028", "The sign-in access token is empty. Tell the invigilator."); } }
        public static string LoginHeaderKeyMissing { get { return StudentNotice.Line("BRIRARIA-L016", "The sign-in response has no paper key. Tell the invigilator."); } }
        public static string LoginHeaderKeyEmpty { get { return StudentNotice.Line("BRIRARIA-L029", "The sign-in paper key is empty. Tell the invigilator."); } }
        public static string LoginClientUnpackFailed { get { return StudentNotice.Line("BRIRARIA-L017", Package); } }
        public static string LoginOpenerMissing { get { return StudentNotice.Line("BRIRARIA-L018", Package); } }
        /// <summary>
        /// L019 and L020 fall back to Connect. L021 asks the student to wait, and L022 reuses
        /// SessionExpired.
        /// </summary>
        public static string LoginTimedOut { get { return StudentNotice.Line("BRIRARIA-L019", Connect); } }
        public static string LoginTransport { get { return StudentNotice.Line("BRIRARIA-L020", Connect); } }
        public static string LoginTooMany { get { return StudentNotice.Line("BRIRARIA-L021", "Too many login attempts. Wait and try again."); } }
        public static string LoginUnauthorized { get { return StudentNotice.Line("BRIRARIA-L022", SessionExpired); } }
        public static string LoginMachineMac { get { return StudentNotice.Line("BRIRARIA-L023", MacMissing); } }
        public static string LoginMachineIpv6 { get { return StudentNotice.Line("BRIRARIA-L030", Ipv6Missing); } }
        /// <summary>
        /// L031 covers an address read that failed without naming MAC or IPv6. L023 and L030 cover
        /// those two cases specifically.
        /// </summary>
        public static string LoginMachineUnreadable { get { return StudentNotice.Line("BRIRARIA-L031", "BRIRARIA could not read this computer's network address. Tell the invigilator."); } }
        /// <summary>
        /// L024 is the speaker check at sign-in. A021 and A024 cover a missing speaker later, for
        /// listening.
        /// </summary>
        public static string LoginNoSpeaker { get { return StudentNotice.Line("BRIRARIA-L024", "No speaker found for the sign-in sound check."); } }
        /// <summary>
        /// L032 to L034 are form prompts the student can act on alone, so they leave out "Tell the
        /// invigilator".
        /// </summary>
        public static string LoginExamCodeEmpty { get { return StudentNotice.Line("BRIRARIA-L032", "Enter the exam code."); } }
        public static string LoginUserNameEmpty { get { return StudentNotice.Line("BRIRARIA-L033", "Enter the user name."); } }
        public static string LoginPasswordEmpty { get { return StudentNotice.Line("BRIRARIA-L034", "Enter the password."); } }

        /// <summary>
        /// Every line in this group shows the same Data sentence. BRIRARIA-D001 to BRIRARIA-D010 are the only
        /// difference between them.
        /// </summary>
        public static string SessionBadJson { get { return StudentNotice.Line("BRIRARIA-D001", Data); } }
        public static string SessionNotObject { get { return StudentNotice.Line("BRIRARIA-D002", Data); } }
        public static string SessionAddressUnusable { get { return StudentNotice.Line("BRIRARIA-D003", Data); } }
        public static string SessionAddressMissing { get { return StudentNotice.Line("BRIRARIA-D004", Data); } }
        public static string SessionTokenMissing { get { return StudentNotice.Line("BRIRARIA-D005", Data); } }
        /// <summary>
        /// D006 to D008 split the session key into unreadable, wrong length, and a bad digit.
        /// </summary>
        public static string SessionKeyUnreadable { get { return StudentNotice.Line("BRIRARIA-D006", Data); } }
        public static string SessionKeyLength { get { return StudentNotice.Line("BRIRARIA-D007", Data); } }
        public static string SessionKeyDigit { get { return StudentNotice.Line("BRIRARIA-D008", Data); } }
        /// <summary>
        /// D009 is for empty data, and D010 is the general case for anything else unexpected.
        /// </summary>
        public static string DataEmpty { get { return StudentNotice.Line("BRIRARIA-D009", Data); } }
        public static string DataUnexpected { get { return StudentNotice.Line("BRIRARIA-D010", Data); } }

        /// <summary>
        /// P001 gets its own sentence for an empty paper file. P002 and most later P codes fall
        /// back to Paper.
        /// </summary>
        public static string PaperEnvelopeEmpty { get { return StudentNotice.Line("BRIRARIA-P001", "The exam paper file is empty. Re-assign and try again!"); } }
        public static string PaperSessionMissing { get { return StudentNotice.Line("BRIRARIA-P002", Paper); } }
        /// <summary>
        /// P003 and P016 separate a missing paper key from one of the wrong length, and both name
        /// the key in the student text.
        /// </summary>
        public static string PaperKeyMissing { get { return StudentNotice.Line("BRIRARIA-P003", "The paper is missing its key. Re-assign and try again!"); } }
        public static string PaperKeyLength { get { return StudentNotice.Line("BRIRARIA-P016", "The paper key is the wrong length. Re-assign and try again!"); } }
        public static string PaperOpenDllMissing { get { return StudentNotice.Line("BRIRARIA-P004", Paper); } }
        public static string PaperSkeletonMissing { get { return StudentNotice.Line("BRIRARIA-P005", Paper); } }
        /// <summary>
        /// P006 and P017 name a missing question or media file. Both still end with re-assign.
        /// </summary>
        public static string PaperQuestionMissing { get { return StudentNotice.Line("BRIRARIA-P006", "A question is missing from this paper. Re-assign and try again!"); } }
        public static string PaperMediaMissing { get { return StudentNotice.Line("BRIRARIA-P017", "A media file is missing from this paper. Re-assign and try again!"); } }
        /// <summary>
        /// P007 to P015 cover missing or empty unpack, derive, open-key and skeleton parts, an
        /// empty client envelope, a missing client key, and an unexpected error. All show Paper.
        /// </summary>
        public static string PaperUnpackMissing { get { return StudentNotice.Line("BRIRARIA-P007", Paper); } }
        public static string PaperDeriveMissing { get { return StudentNotice.Line("BRIRARIA-P008", Paper); } }
        public static string PaperOpenKeyMissing { get { return StudentNotice.Line("BRIRARIA-P009", Paper); } }
        public static string PaperUnpackEmpty { get { return StudentNotice.Line("BRIRARIA-P010", Paper); } }
        public static string PaperDeriveEmpty { get { return StudentNotice.Line("BRIRARIA-P011", Paper); } }
        public static string PaperSkeletonEmpty { get { return StudentNotice.Line("BRIRARIA-P012", Paper); } }
        public static string ClientEnvelopeEmpty { get { return StudentNotice.Line("BRIRARIA-P013", Paper); } }
        public static string ClientKeyMissing { get { return StudentNotice.Line("BRIRARIA-P014", Paper); } }
        public static string PaperUnexpected { get { return StudentNotice.Line("BRIRARIA-P015", Paper); } }
        // BRIRARIA is itself missing the program or the key that opens a paper - said as
        // BRIRARIA's fault, not the server's.
        public static string PaperLoginOpenerMissing { get { return StudentNotice.Line("BRIRARIA-P018", "BRIRARIA has no program to open the paper. Tell the invigilator."); } }
        /// <summary>
        /// P019 pairs with P018. Both phrase the missing piece as BRIRARIA's own, which differs
        /// from the Paper sentence.
        /// </summary>
        public static string PaperClientKeyMissing { get { return StudentNotice.Line("BRIRARIA-P019", "BRIRARIA has no key to open the paper. Tell the invigilator."); } }

        /// <summary>
        /// M001 to M004 cover a module or export type that was not found or could not be created,
        /// all shown as Package.
        /// </summary>
        public static string ModuleTypeMissing { get { return StudentNotice.Line("BRIRARIA-M001", Package); } }
        public static string ModuleCreateFailed { get { return StudentNotice.Line("BRIRARIA-M002", Package); } }
        public static string ExportTypeMissing { get { return StudentNotice.Line("BRIRARIA-M003", Package); } }
        public static string ExportCreateFailed { get { return StudentNotice.Line("BRIRARIA-M004", Package); } }
        /// <summary>
        /// M005 to M007 map sign-in, paper-opening and mismatch failures to the SignIn, OpenPaper
        /// and Mismatch constants.
        /// </summary>
        public static string SignInUnexpected { get { return StudentNotice.Line("BRIRARIA-M005", SignIn); } }
        public static string OpenPaperUnexpected { get { return StudentNotice.Line("BRIRARIA-M006", OpenPaper); } }
        public static string ModuleMismatch { get { return StudentNotice.Line("BRIRARIA-M007", Mismatch); } }

        /// <summary>
        /// A001 and A002 are the answer seal and open parts missing from the package, so they show
        /// Package rather than an answer sentence.
        /// </summary>
        public static string AnswerSealMissing { get { return StudentNotice.Line("BRIRARIA-A001", Package); } }
        public static string AnswerOpenMissing { get { return StudentNotice.Line("BRIRARIA-A002", Package); } }
        /// <summary>
        /// A003 is an empty sealed result while saving, and A004 is an empty sheet while restoring.
        /// </summary>
        public static string SealEmpty { get { return StudentNotice.Line("BRIRARIA-A003", SaveAnswers); } }
        public static string OpenSheetEmpty { get { return StudentNotice.Line("BRIRARIA-A004", RestoreAnswers); } }
        public static string SubmitUnexpected { get { return StudentNotice.Line("BRIRARIA-A005", SubmitFailed); } }
        /// <summary>
        /// A006 and A007 separate a failed checkpoint write from a failed flush. Both show
        /// SaveLocal.
        /// </summary>
        public static string CheckpointFailed { get { return StudentNotice.Line("BRIRARIA-A006", SaveLocal); } }
        public static string CheckpointFlushFailed { get { return StudentNotice.Line("BRIRARIA-A007", SaveLocal); } }
        public static string AutosaveUnexpected { get { return StudentNotice.Line("BRIRARIA-A008", SaveAnswers); } }
        public static string RestoreUnexpected { get { return StudentNotice.Line("BRIRARIA-A009", RestoreAnswers); } }
        public static string ImageUnreadable { get { return StudentNotice.Line("BRIRARIA-A010", Image); } }
        public static string PaperImageUnreadable { get { return StudentNotice.Line("BRIRARIA-A011", PaperImage); } }
        public static string QuestionEmpty { get { return StudentNotice.Line("BRIRARIA-A012", EmptyQuestion); } }
        /// <summary>
        /// A013 is for a computer that cannot submit at all, while A014 invites another try after a
        /// failed submit.
        /// </summary>
        public static string SubmitUnavailable { get { return StudentNotice.Line("BRIRARIA-A013", CannotSubmitHere); } }
        public static string SubmitFailedAgain { get { return StudentNotice.Line("BRIRARIA-A014", "Could not submit. Press Finish (Submit) to try again, or tell the invigilator."); } }
        /// <summary>
        /// A015 to A019 follow the export path: export before submitting, no export code, a failed
        /// file save, an invalid open code, and a wrong export code.
        /// </summary>
        public static string ExportTooEarly { get { return StudentNotice.Line("BRIRARIA-A015", "Press Finish (Submit) first. Export answers is only used when the paper cannot be submitted."); } }
        public static string ExportCodeMissing { get { return StudentNotice.Line("BRIRARIA-A016", "This paper has no export code. Tell the invigilator."); } }
        public static string ExportFailed { get { return StudentNotice.Line("BRIRARIA-A017", "Could not save the answer file on this computer."); } }
        public static string OpenCodeInvalid { get { return StudentNotice.Line("BRIRARIA-A018", "Open Code is invalid!"); } }
        public static string ExportCodeRejected { get { return StudentNotice.Line("BRIRARIA-A019", "The export code is incorrect."); } }
        /// <summary>
        /// A020 and A026 both prompt for the submit code. A026 adds that time is up.
        /// </summary>
        public static string SubmitCodeEmpty { get { return StudentNotice.Line("BRIRARIA-A020", "Enter the submit code."); } }
        /// <summary>
        /// A021 is for when listening cannot start and A024 for when playback could not start. Both
        /// are caused by a missing speaker.
        /// </summary>
        public static string ListenDeviceMissing { get { return StudentNotice.Line("BRIRARIA-A021", "No speaker found. Listening cannot start."); } }
        /// <summary>
        /// A022, A023 and A025 are about the paper's listening files and ask to re-assign, unlike
        /// the speaker lines.
        /// </summary>
        public static string ListenFileMissing { get { return StudentNotice.Line("BRIRARIA-A022", "The listening file is missing from this paper. Re-assign and try again!"); } }
        public static string ListenUnreadable { get { return StudentNotice.Line("BRIRARIA-A023", "The listening file could not be read. Re-assign and try again!"); } }
        public static string ListenPlaybackMissing { get { return StudentNotice.Line("BRIRARIA-A024", "No speaker found. Playback could not start."); } }
        public static string PaperAudioMismatch { get { return StudentNotice.Line("BRIRARIA-A025", "The listening list does not match this paper. Re-assign and try again!"); } }
        public static string TimeUpSubmit { get { return StudentNotice.Line("BRIRARIA-A026", "Time is up. Enter the submit code."); } }
        public static string GivenDocumentUnreadable { get { return StudentNotice.Line("BRIRARIA-A027", GivenDocument); } }
        /// <summary>
        /// ForServer passes code and sentence to StudentNotice.Line as given. This lets a caller
        /// show a line whose code and sentence are not listed in this class.
        /// </summary>
        public static string ForServer(string code, string sentence) { return StudentNotice.Line(code, sentence); }
    }
}

/*
 * Names fixed combinations of ExamSessionControl bits and two helpers over them. Strict has twelve
 * bits, and its two variants each differ from it by one bit. AllowLanguage is a separate set,
 * ShieldMask is Strict without CheckClock and OsIntegrity, and Shell also includes CertSha256.
 */
namespace Briraria.Host.Contracts
{
    public static class ExamSessionPreset
    {
        public const ExamSessionControl Strict = ExamSessionControl.FullScreen
            | ExamSessionControl.AlwaysOnTop
            | ExamSessionControl.KeyboardHook
            | ExamSessionControl.ClipboardClear
            | ExamSessionControl.ClipboardKeys
            | ExamSessionControl.HideOtherWindows
            | ExamSessionControl.CloseOtherProcesses
            | ExamSessionControl.SingleDisplay
            | ExamSessionControl.DeniedVirtualMachine
            | ExamSessionControl.DenyCapture
            | ExamSessionControl.CheckClock
            | ExamSessionControl.OsIntegrity;

        public const ExamSessionControl StrictWithoutAlwaysOnTop = Strict & ~ExamSessionControl.AlwaysOnTop;

        public const ExamSessionControl StrictWithInputMethod = Strict | ExamSessionControl.AllowInputMethod;

        public const ExamSessionControl AllowLanguage = ExamSessionControl.KeyboardHook
            | ExamSessionControl.ClipboardClear
            | ExamSessionControl.ClipboardKeys
            | ExamSessionControl.CloseOtherProcesses
            | ExamSessionControl.SingleDisplay
            | ExamSessionControl.AllowInputMethod
            | ExamSessionControl.DeniedVirtualMachine
            | ExamSessionControl.DenyCapture
            | ExamSessionControl.CheckClock
            | ExamSessionControl.OsIntegrity;

        public const ExamSessionControl ShieldMask = ExamSessionControl.FullScreen
            | ExamSessionControl.AlwaysOnTop
            | ExamSessionControl.KeyboardHook
            | ExamSessionControl.ClipboardClear
            | ExamSessionControl.ClipboardKeys
            | ExamSessionControl.HideOtherWindows
            | ExamSessionControl.CloseOtherProcesses
            | ExamSessionControl.SingleDisplay
            | ExamSessionControl.DeniedVirtualMachine
            | ExamSessionControl.DenyCapture;

        public const ExamSessionControl Shell = ExamSessionControl.KeyboardHook
            | ExamSessionControl.SingleDisplay
            | ExamSessionControl.DeniedVirtualMachine
            | ExamSessionControl.DenyCapture
            | ExamSessionControl.CheckClock
            | ExamSessionControl.OsIntegrity
            | ExamSessionControl.CertSha256;

        /// <summary>
        /// HasFlag is true only when every bit of flag is in the set. Each of the other three sets
        /// is a subset of StrictWithInputMethod, so the result equals
        /// StrictWithInputMethod.HasFlag(flag). None gives true, and CertSha256 gives false.
        /// </summary>
        public static bool Includes(ExamSessionControl flag)
        {
            return Strict.HasFlag(flag) || StrictWithoutAlwaysOnTop.HasFlag(flag) || StrictWithInputMethod.HasFlag(flag) || AllowLanguage.HasFlag(flag);
        }

        /// <summary>
        /// This only adds bits and never removes one: the requested bits stay and the ten
        /// ShieldMask bits are ORed in. For example, requested = CheckClock returns CheckClock plus
        /// the whole mask.
        /// </summary>
        public static ExamSessionControl Shield(ExamSessionControl requested)
        {
            return requested | ShieldMask;
        }
    }
}

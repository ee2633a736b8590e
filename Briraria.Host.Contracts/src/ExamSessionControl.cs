/*
 * A combinable set of exam session restrictions, one bit per control from bit 0 (1) to bit 18
 * (262144). Values are joined with | and tested with HasFlag, and ExamSessionPreset and
 * IShellHost.SetExamLock take this type.
 */
using System;

namespace Briraria.Host.Contracts
{
    [Flags]
    public enum ExamSessionControl
    {
        /// <summary>
        /// HasFlag(None) is true for any value, because None has no bits to test.
        /// </summary>
        None = 0,
        FullScreen = 1 << 0,
        AlwaysOnTop = 1 << 1,
        KeyboardHook = 1 << 2,
        ClipboardClear = 1 << 3,
        ClipboardKeys = 1 << 4,
        HideOtherWindows = 1 << 5,
        CloseOtherProcesses = 1 << 6,
        SingleDisplay = 1 << 7,
        DeniedVpn = 1 << 8,
        AllowInputMethod = 1 << 9,
        DeniedVirtualMachine = 1 << 10,
        FaceCheck = 1 << 11,
        DenyCapture = 1 << 12,
        CheckClock = 1 << 13,
        OsIntegrity = 1 << 14,
        CertSha256 = 1 << 15,
        UseLegacyNoticeWindow = 1 << 16,
        DetectRemoteDesktop = 1 << 17,
        DetectDebugger = 1 << 18,

        // Names the program reads for the bits above.
        FullscreenSecure = FullScreen,
        LockingInput = KeyboardHook,
        LockingCommandKeys = AllowInputMethod,
        ApplyingPrePresentationControls = DenyCapture,
        EnforcingOpenPolicy = CloseOtherProcesses,
        AllowExamClipboardBroker = ClipboardKeys,
        /// <summary>
        /// Several aliases share a bit with an earlier member, so setting or testing any of them is
        /// the same as using that member. For example, ReducedActivation and BlockClipboard both
        /// equal ClipboardClear (8).
        /// </summary>
        ReducedActivation = ClipboardClear,
        HiddenFromTaskSwitcher = HideOtherWindows,
        BlockClipboard = ClipboardClear,
        BlockScreenshot = DenyCapture,
        BlockTaskSwitch = KeyboardHook,
        ExcludeFromCapture = DenyCapture,
        DetectVirtualMachine = DeniedVirtualMachine
    }
}

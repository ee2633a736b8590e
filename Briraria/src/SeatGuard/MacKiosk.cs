/*
 * Uses the Objective-C runtime to put the app into a locked presentation state on macOS and to
 * undo it later, with helpers that count screens, bring the app forward and send messages to an
 * auxiliary object. Each public method returns false, 0 or nothing when not on macOS, and most
 * also stop when a runtime lookup yields 0. TryLock saves the current presentation options, writes
 * LockdownOptions, may call SuppressAuxiliary, and then checks the result by reading the options
 * back through IsLocked. The value TryLock hands out through previousOptions is what Unlock
 * expects; Unlock writes it back and then calls RestoreAuxiliary. Every class and selector name
 * passed to the runtime comes from the a.eo helpers.
 */
using System;

namespace SeatGuard
{
    internal static class MacKiosk
    {
        private const nint DisableProcessSwitching = 32;

        private const nint HideDock = 2;

        private const nint HideMenuBar = 8;

        private const nint DisableForceQuit = 64;

        private const nint DisableSessionTermination = 128;

        /// <summary>
        /// Equals HideDock + HideMenuBar + DisableProcessSwitching + DisableForceQuit +
        /// DisableSessionTermination (2 + 8 + 32 + 64 + 128 = 234), so it sets all five flags above
        /// in one value.
        /// </summary>
        private const nint LockdownOptions = 234;

        /// <summary>
        /// objc_getClass returns 0 when no class with that name is registered, and every caller
        /// here tests for that before sending messages.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_getClass")]
        private static extern nint GetClass(string name);

        [System.Runtime.InteropServices.DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "sel_registerName")]
        private static extern nint GetSelector(string name);

        /// <summary>
        /// Several externs bind the same untyped objc_msgSend entry under different managed
        /// signatures, so each one must match the argument and return types of the selector it is
        /// used with.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
        private static extern nint SendPointer(nint receiver, nint selector);

        [System.Runtime.InteropServices.DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
        private static extern nint SendOptions(nint receiver, nint selector);

        [System.Runtime.InteropServices.DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
        private static extern void SendPointerArgument(nint receiver, nint selector, nint argument);

        [System.Runtime.InteropServices.DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
        private static extern byte SendBoolResult(nint receiver, nint selector, nint argument);

        [System.Runtime.InteropServices.DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
        private static extern void SendByteArgument(nint receiver, nint selector, byte argument);

        /// <summary>
        /// Returns true only if reading the options back after the write shows every lockdown bit
        /// set, so a write the system refuses is reported as failure even though previousOptions
        /// has already been filled.
        /// </summary>
        public static bool TryLock(out nint previousOptions, bool keepAuxiliary = false)
        {
            previousOptions = 0;
            if (!System.OperatingSystem.IsMacOS())
            {
                return false;
            }

            nint application = GetSharedApplication();
            if (application == 0)
            {
                return false;
            }

            nint current = GetPresentationOptions(application);
            // Zero is stored as 1 so that any nonzero previousOptions means a lock was attempted.
            // Unlock treats 0 as "nothing to restore" and turns 1 back into 0; for example,
            // current 0 → saved 1 → Unlock writes 0.
            nint saved = ((current == 0) ? 1 : current);
            previousOptions = saved;
            // The write is not checked here; whether it worked is decided by the IsLocked call at
            // the end.
            SendPointerArgument(application, GetSelector(a.eo.쩆쩟()), LockdownOptions);
            if (!keepAuxiliary)
            {
                SuppressAuxiliary();
            }

            return IsLocked();
        }

        public static bool IsLocked()
        {
            if (!System.OperatingSystem.IsMacOS())
            {
                return false;
            }

            nint application = GetSharedApplication();
            // 0xEA is 234, so the mask keeps just the five lockdown bits and ignores any others.
            // For example, 238 & 234 = 234 gives true, while 226 & 234 = 226 (HideMenuBar missing)
            // gives false.
            return application != 0 && (GetPresentationOptions(application) & 0xEA) == 234;
        }

        private static nint GetPresentationOptions(nint application)
        {
            return SendOptions(application, GetSelector(a.eo.쩆쩠()));
        }

        /// <summary>
        /// A previousOptions of 0 makes this a no-op, so calling it without a prior TryLock changes
        /// nothing, not even the auxiliary state.
        /// </summary>
        public static void Unlock(nint previousOptions)
        {
            if (!System.OperatingSystem.IsMacOS() || previousOptions == 0)
            {
                return;
            }

            nint application = GetSharedApplication();
            if (application != 0)
            {
                nint receiver = application;
                nint selector = GetSelector(a.eo.쩆쩟());
                nint options;
                // Reverses the zero-to-1 mapping from TryLock: 1 writes 0 and any other value is
                // written back unchanged.
                if (previousOptions != 1)
                {
                    nint restored = previousOptions;
                    options = restored;
                }
                else
                {
                    nint restored = 0;
                    options = restored;
                }

                SendPointerArgument(receiver, selector, options);
            }

            // Runs even when the application lookup returned 0, so the auxiliary state is restored
            // whenever previousOptions is nonzero.
            RestoreAuxiliary();
        }

        /// <summary>
        /// Looks up the same class and sends the same instance selector as SuppressAuxiliary, but
        /// sends a different final message. It has no macOS check of its own, so it relies on
        /// Unlock and ResetAuxiliary to check first.
        /// </summary>
        private static void RestoreAuxiliary()
        {
            nint auxiliaryClass = GetClass(a.eo.쩆쩡());
            if (auxiliaryClass == 0)
            {
                return;
            }

            nint instance = SendPointer(auxiliaryClass, GetSelector(a.eo.쩆쩢()));
            if (instance != 0)
            {
                SendPointer(instance, GetSelector(a.eo.쩆쩣()));
            }
        }

        /// <summary>
        /// Follows the same class, then instance, then message pattern as the auxiliary helpers,
        /// but with a different class; it does nothing if either lookup yields 0.
        /// </summary>
        public static void InvokeAuxiliaryAction()
        {
            if (!System.OperatingSystem.IsMacOS())
            {
                return;
            }

            nint targetClass = GetClass(a.eo.쩆쩤());
            if (targetClass == 0)
            {
                return;
            }

            nint instance = SendPointer(targetClass, GetSelector(a.eo.쩆쩥()));
            if (instance != 0)
            {
                SendPointer(instance, GetSelector(a.eo.쩆쩦()));
            }
        }

        public static int GetScreenCount()
        {
            if (!System.OperatingSystem.IsMacOS())
            {
                return 0;
            }

            nint screenClass = GetClass(a.eo.쩆쩧());
            if (screenClass == 0)
            {
                return 0;
            }

            nint screens = SendPointer(screenClass, GetSelector(a.eo.쩆쩨()));
            if (screens == 0)
            {
                return 0;
            }

            nint count = SendPointer(screens, GetSelector(a.eo.쩆쩩()));
            // A negative count from the runtime becomes 0, so callers only ever see 0 or a
            // positive number.
            return ((long)count >= 0L) ? ((int)count) : 0;
        }

        public static void ResetAuxiliary()
        {
            if (OperatingSystem.IsMacOS())
            {
                RestoreAuxiliary();
            }
        }

        public static void SuppressAuxiliary()
        {
            if (!System.OperatingSystem.IsMacOS())
            {
                return;
            }

            nint auxiliaryClass = GetClass(a.eo.쩆쩡());
            if (auxiliaryClass == 0)
            {
                return;
            }

            nint instance = SendPointer(auxiliaryClass, GetSelector(a.eo.쩆쩢()));
            if (instance != 0)
            {
                SendPointer(instance, GetSelector(a.eo.쩆쩪()));
            }
        }

        public static void BringToFront()
        {
            if (!System.OperatingSystem.IsMacOS())
            {
                return;
            }

            nint application = GetSharedApplication();
            if (application == 0)
            {
                return;
            }

            // Prefers a selector that takes a byte argument of 1 and falls back to a selector with
            // no argument. Each is sent only after RespondsTo confirms it, and if neither is
            // supported nothing is sent.
            nint selector = GetSelector(a.eo.쩇쨻());
            if (RespondsTo(application, selector))
            {
                SendByteArgument(application, selector, 1);
                return;
            }

            nint fallbackSelector = GetSelector(a.eo.쩇쨼());
            if (RespondsTo(application, fallbackSelector))
            {
                SendPointer(application, fallbackSelector);
            }
        }

        /// <summary>
        /// Asks the receiver, through a query selector, whether it handles the given selector, and
        /// treats any nonzero byte as yes. This lets BringToFront avoid sending a selector the
        /// object does not handle.
        /// </summary>
        private static bool RespondsTo(nint receiver, nint selector)
        {
            return SendBoolResult(receiver, GetSelector(a.eo.쩇쨽()), selector) != 0;
        }

        /// <summary>
        /// Returns 0 when the class is not registered, and every caller treats 0 as "application
        /// unavailable".
        /// </summary>
        private static nint GetSharedApplication()
        {
            nint applicationClass = GetClass(a.eo.쩇쨾());
            if (applicationClass != 0)
            {
                return SendPointer(applicationClass, GetSelector(a.eo.쩇쨿()));
            }

            return 0;
        }
    }
}

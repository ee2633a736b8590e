/*
 * Installs a process-wide Windows low-level keyboard hook that swallows task-switching and system
 * key chords while keeping a record of which key-downs it swallowed. Install runs the hook on a
 * dedicated thread that pumps messages until it is sent WM_QUIT. Each keystroke flows through
 * HookCallback, HandleKey and ModifierTracker.Update, and ShouldSuppress makes the final decision.
 * The enabled flag, the Win-key chord flags and the tracker are static, so they are shared by
 * every instance. Stop, Dispose and StopAll post WM_QUIT to the hook thread and unregister the
 * instance from s_active.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Briraria.Desktop.Platform
{
    internal sealed class WindowsKeyboardHook : IDisposable
    {
        private delegate nint HookProcedure(int nCode, nint wParam, nint lParam);

        /// <summary>
        /// Standard Win32 values: the low-level keyboard hook id, keyboard and system-key messages,
        /// virtual-key codes, flag bits of the hook struct, and WM_CLOSE/WM_QUIT.
        /// </summary>
        private const int WhKeyboardLl = 13;

        private const int WmKeyDown = 256;

        private const int WmKeyUp = 257;

        private const int WmSysKeyDown = 260;

        private const int WmSysKeyUp = 261;

        private const int VkTab = 9;

        private const int VkEscape = 27;

        private const int VkLeftWin = 91;

        private const int VkRightWin = 92;

        private const int VkF4 = 115;

        private const int VkDelete = 46;

        private const int VkSpace = 32;

        private const int VkShift = 16;

        private const int VkControl = 17;

        private const int VkMenu = 18;

        private const int LlkhfAltDown = 32;

        private const int LlkhfInjected = 16;

        private const uint WmClose = 16u;

        private const uint WmQuit = 18u;

        /// <summary>
        /// Only the hook thread mutates the tracker once the hook is installed; Install also resets
        /// it when a hook thread starts and when that thread gives up.
        /// </summary>
        private static readonly ModifierTracker s_tracker = new ModifierTracker();

        private static readonly object s_sync = new object();

        private static readonly List<WindowsKeyboardHook> s_active = new List<WindowsKeyboardHook>();

        /// <summary>
        /// Holds hooks whose thread did not exit within Stop's join timeout, so the instance and
        /// its callback delegate stay reachable.
        /// </summary>
        private static readonly List<WindowsKeyboardHook> s_orphaned = new List<WindowsKeyboardHook>();

        /// <summary>
        /// Ints rather than bools so Volatile and Interlocked can be used across the hook thread,
        /// callers and the close task.
        /// </summary>
        private static int s_enabled;

        private static int s_winKeyDown;

        private static int s_winChordUsed;

        private static int s_closePending;

        private nint _hookHandle;

        /// <summary>
        /// Keeps the delegate passed to SetWindowsHookEx referenced, so the garbage collector
        /// cannot free it while native code still calls it.
        /// </summary>
        private readonly HookProcedure _callback;

        private readonly uint _threadId;

        private readonly Thread _thread;

        private WindowsKeyboardHook(nint hookHandle, HookProcedure callback, uint threadId, Thread thread)
        {
            _hookHandle = hookHandle;
            _callback = callback;
            _threadId = threadId;
            _thread = thread;
            lock (s_sync)
            {
                s_active.Add(this);
            }
        }

        /// <summary>
        /// Returns null off Windows, when SetWindowsHookEx fails, or when the thread does not
        /// signal within 3000 ms; otherwise returns the instance built on the hook thread.
        /// </summary>
        public static WindowsKeyboardHook? Install()
        {
            if (!OperatingSystem.IsWindows())
            {
                return null;
            }
            ManualResetEventSlim ready = new ManualResetEventSlim(initialState: false);
            // A class instance, so the caller and the thread lambda share one Abandoned field.
            StartState state = new StartState();
            WindowsKeyboardHook? created = null;
            new Thread(() =>
            {
                s_tracker.Reset();
                HookProcedure callback = new HookProcedure(HookCallback);
                // Hook procedures for low-level hooks run on the thread that installed the hook,
                // so this thread must keep pumping messages below.
                nint handle = SetWindowsHookEx(WhKeyboardLl, callback, nint.Zero, 0u);
                uint threadId = GetCurrentThreadId();
                // Peeking forces Windows to create this thread's message queue, so a later
                // PostThreadMessage of WM_QUIT from Stop can reach it.
                PeekMessage(out _, nint.Zero, 0u, 0u, 0u);
                if (handle != nint.Zero)
                {
                    created = new WindowsKeyboardHook(handle, callback, threadId, Thread.CurrentThread);
                }
                ready.Set();
                // If the caller already timed out and set Abandoned, nobody will receive the
                // instance, so the thread removes the hook and itself from s_active and exits.
                if (handle == nint.Zero || Volatile.Read(ref state.Abandoned) != 0)
                {
                    if (handle != nint.Zero)
                    {
                        UnhookWindowsHookEx(handle);
                        lock (s_sync)
                        {
                            if (created != null)
                            {
                                s_active.Remove(created);
                            }
                        }
                    }
                    s_tracker.Reset();
                    return;
                }
                // GetMessage returns 0 on WM_QUIT and -1 on error, so either ends the loop, after
                // which the hook is removed.
                while (GetMessage(out var msg, nint.Zero, 0u, 0u) > 0)
                {
                    TranslateMessage(ref msg);
                    DispatchMessage(ref msg);
                }
                UnhookWindowsHookEx(handle);
            })
            {
                // A background thread does not keep the process alive on exit.
                IsBackground = true,
                Name = a.eo.쩋쩈(),
                Priority = ThreadPriority.Highest
            }.Start();
            // On timeout, Abandoned tells the thread to clean up if it later succeeds.
            if (!ready.Wait(3000))
            {
                Volatile.Write(ref state.Abandoned, 1);
                return null;
            }
            if (Volatile.Read(ref state.Abandoned) == 0)
            {
                return created;
            }
            return null;
        }

        /// <summary>
        /// Writes the static flag, so it affects every instance at once.
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            Volatile.Write(ref s_enabled, enabled ? 1 : 0);
        }

        public void Dispose()
        {
            Release(this);
        }

        /// <summary>
        /// Snapshots s_active, then stops each hook outside the lock, because Stop may block for up
        /// to 300 ms on Join and takes s_sync itself.
        /// </summary>
        public static void StopAll()
        {
            if (!OperatingSystem.IsWindows())
            {
                return;
            }
            WindowsKeyboardHook[] hooks;
            lock (s_sync)
            {
                hooks = s_active.ToArray();
            }
            foreach (WindowsKeyboardHook hook in hooks)
            {
                hook.Stop();
            }
            lock (s_sync)
            {
                foreach (WindowsKeyboardHook hook in hooks)
                {
                    s_active.Remove(hook);
                }
            }
        }

        /// <summary>
        /// Rules are checked in order and the first match wins. Ctrl+Alt+Del always passes. Example
        /// with enabled: Alt+Shift+Tab is not an allowed chord because Tab is excluded, so it falls
        /// through to the Alt+Tab rule and is swallowed. A bare Win key returns !enabled, but when
        /// enabled it has already passed as an allowed chord.
        /// </summary>
        internal static bool ShouldSuppress(int vkCode, bool alt, bool control, bool shift, bool windows, bool enabled)
        {
            // & binds tighter than &&, so this reads (control & alt) && vkCode == VkDelete.
            if (control & alt && vkCode == VkDelete)
            {
                return false;
            }
            if (enabled && IsAllowedChord(vkCode, alt, control, shift, windows))
            {
                return false;
            }
            if (IsWinKey(vkCode))
            {
                return !enabled;
            }
            if (alt && (vkCode == VkTab || vkCode == VkEscape || vkCode == VkF4))
            {
                return true;
            }
            if (control && vkCode == VkEscape)
            {
                return true;
            }
            // While enabled, any non-modifier key pressed with Win held is swallowed unless it was
            // allowed above, for example Win+Space.
            if (enabled && windows && !IsModifierKey(vkCode))
            {
                return true;
            }
            return false;
        }

        private static bool IsAllowedChord(int vkCode, bool alt, bool control, bool shift, bool windows)
        {
            if (IsWinKey(vkCode))
            {
                return true;
            }
            if (vkCode == VkSpace && windows && !alt && !control && !shift)
            {
                return true;
            }
            if (vkCode == VkSpace && control && !alt && !shift && !windows)
            {
                return true;
            }
            // Alt+Shift and Ctrl+Shift chords pass, except those with the keys the later rules
            // block.
            if (alt && shift && !control && vkCode != VkTab && vkCode != VkF4 && vkCode != VkEscape)
            {
                return true;
            }
            return control && shift && !alt && vkCode != VkEscape;
        }

        private static bool IsWinKey(int vkCode)
        {
            // Unsigned wraparound makes one compare cover 91 and 92. Example: vk 90 gives
            // (uint)-1, which is far above 1.
            return (uint)(vkCode - VkLeftWin) <= 1u;
        }

        private static bool IsModifierKey(int vkCode)
        {
            // Covers generic Shift/Ctrl/Alt (16–18), the Win keys and the left/right variants
            // 160–165.
            return (uint)(vkCode - VkShift) <= 2u || IsWinKey(vkCode) || (uint)(vkCode - 160) <= 5u;
        }

        private static void Release(WindowsKeyboardHook hook)
        {
            hook.Stop();
            lock (s_sync)
            {
                s_active.Remove(hook);
            }
        }

        /// <summary>
        /// Clearing the static flags first means the hook stops treating keys as enabled even
        /// before the thread exits. The exchange lets only the first Stop on an instance post
        /// WM_QUIT; later calls see zero and return.
        /// </summary>
        private void Stop()
        {
            Volatile.Write(ref s_enabled, 0);
            Volatile.Write(ref s_winKeyDown, 0);
            Volatile.Write(ref s_winChordUsed, 0);
            nint handle = Interlocked.Exchange(ref _hookHandle, nint.Zero);
            if (handle == nint.Zero)
            {
                GC.KeepAlive(_callback);
                return;
            }
            // If the quit message cannot be posted, the loop will not end, so the hook is removed
            // from this thread directly.
            if (!PostThreadMessage(_threadId, WmQuit, nint.Zero, nint.Zero))
            {
                UnhookWindowsHookEx(handle);
                GC.KeepAlive(_callback);
                return;
            }
            if (!_thread.Join(300))
            {
                lock (s_sync)
                {
                    s_orphaned.Add(this);
                }
            }
            GC.KeepAlive(_callback);
        }

        /// <summary>
        /// Returning 1 swallows the key. Negative nCode must be passed on untouched. Exceptions are
        /// caught so none unwind into the native caller, and the key is then passed on.
        /// </summary>
        private static nint HookCallback(int nCode, nint wParam, nint lParam)
        {
            try
            {
                if (nCode >= 0 && HandleKey(wParam, lParam))
                {
                    return 1;
                }
            }
            catch (Exception)
            {
            }
            return CallNextHookEx(nint.Zero, nCode, wParam, lParam);
        }

        private static bool HandleKey(nint wParam, nint lParam)
        {
            int message = (int)wParam;
            bool isDown = message == WmKeyDown || message == WmSysKeyDown;
            if (!isDown && message != WmKeyUp && message != WmSysKeyUp)
            {
                return false;
            }
            // lParam points at the hook's key struct, read with the KeyboardHookData layout.
            KeyboardHookData data = Marshal.PtrToStructure<KeyboardHookData>(lParam);
            // Synthesized input is passed on without updating the tracker, so injected keys never
            // change modifier state.
            if ((data.Flags & LlkhfInjected) != 0)
            {
                return false;
            }
            bool enabled = Volatile.Read(ref s_enabled) != 0;
            bool altDown = (data.Flags & LlkhfAltDown) != 0;
            bool suppress = s_tracker.Update(data.VkCode, isDown, altDown, enabled);
            // A key-up is swallowed exactly when its key-down was, which keeps applications from
            // seeing an unmatched release.
            if (!isDown)
            {
                if (IsWinKey(data.VkCode))
                {
                    TrackWinKeyUp(data.VkCode, enabled);
                }
                return suppress;
            }
            // By now Update has already set the Win bit for a Win key-down, so modifiers.Windows
            // is true for it.
            if (data.VkCode == VkSpace || IsWinKey(data.VkCode))
            {
                ModifierTracker.Modifiers modifiers = s_tracker.Current;
                TrackWinKeyDown(data.VkCode, modifiers.Alt || altDown, modifiers.Control, modifiers.Shift, modifiers.Windows, enabled);
            }
            if (suppress)
            {
                // Only swallowed key-downs are reported; swallowed key-ups are not.
                SeatGuard.SeatFaults.Note(SeatGuard.SeatFaults.SwitchBreach);
            }
            return suppress;
        }

        private static void TrackWinKeyDown(int vkCode, bool alt, bool control, bool shift, bool windows, bool enabled)
        {
            if (enabled)
            {
                // The compare-exchange resets the chord flag only on the first Win down;
                // auto-repeat downs find 1 and leave it alone.
                if (IsWinKey(vkCode) && Interlocked.CompareExchange(ref s_winKeyDown, 1, 0) == 0)
                {
                    Volatile.Write(ref s_winChordUsed, 0);
                }
                if (vkCode == VkSpace && windows && !alt && !control && !shift)
                {
                    Volatile.Write(ref s_winChordUsed, 1);
                }
            }
        }

        /// <summary>
        /// Releasing Win while enabled without having pressed Space as a Win chord schedules
        /// closing of the windows CloseStartMenu looks up.
        /// </summary>
        private static void TrackWinKeyUp(int vkCode, bool enabled)
        {
            if (IsWinKey(vkCode))
            {
                Interlocked.Exchange(ref s_winKeyDown, 0);
                bool chordUsed = Volatile.Read(ref s_winChordUsed) != 0;
                Volatile.Write(ref s_winChordUsed, 0);
                if (enabled && !chordUsed)
                {
                    ScheduleStartMenuClose();
                }
            }
        }

        private static void ScheduleStartMenuClose()
        {
            // The flag allows at most one pending close task; it is cleared in finally even if the
            // close throws.
            if (Interlocked.Exchange(ref s_closePending, 1) == 0)
            {
                Task.Run(async delegate
                {
                    try
                    {
                        // The 80 ms delay runs before the lookup, and enabled is checked again
                        // afterwards because Stop or SetEnabled may have cleared it in the
                        // meantime.
                        await Task.Delay(80).ConfigureAwait(continueOnCapturedContext: false);
                        if (Volatile.Read(ref s_enabled) != 0)
                        {
                            CloseStartMenu();
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        Interlocked.Exchange(ref s_closePending, 0);
                    }
                });
            }
        }

        private static void CloseStartMenu()
        {
            string[] windowNames = new string[2] { a.eo.쩋쩉(), a.eo.쩋쩊() };
            foreach (string windowName in windowNames)
            {
                nint window = FindWindow(a.eo.쩋쩋(), windowName);
                if (window != nint.Zero)
                {
                    // 0 is SW_HIDE. The window is hidden at once and WM_CLOSE is posted without
                    // waiting for it to be handled.
                    ShowWindow(window, 0);
                    PostMessage(window, WmClose, nint.Zero, nint.Zero);
                }
            }
        }

        /// <summary>
        /// Field order and sizes follow the Win32 low-level keyboard struct: key code, scan code,
        /// flags, time and extra info.
        /// </summary>
        private struct KeyboardHookData
        {
            public int VkCode;

            public int ScanCode;

            public int Flags;

            public int Time;

            public nint ExtraInfo;
        }

        /// <summary>
        /// Tracks held modifiers as one bit per left or right key, plus which key codes had their
        /// key-down swallowed.
        /// </summary>
        internal sealed class ModifierTracker
        {
            /// <summary>
            /// Indexed by virtual-key code; a 1 means that key's down was swallowed and its up is
            /// still owed a swallow.
            /// </summary>
            private readonly byte[] _suppressedKeys = new byte[256];

            private const int CtrlLeft = 1;

            private const int CtrlRight = 2;

            private const int ShiftLeft = 4;

            private const int ShiftRight = 8;

            private const int AltLeft = 16;

            private const int AltRight = 32;

            private const int WinLeft = 64;

            private const int WinRight = 128;

            private const int CtrlMask = 3;

            private const int ShiftMask = 12;

            private const int AltMask = 48;

            private const int WinMask = 192;

            private int _state;

            internal readonly record struct Modifiers(bool Alt, bool Control, bool Shift, bool Windows);

            internal ModifierTracker.Modifiers Current
            {
                get
                {
                    // Either side counts. Example: right Shift (161) sets bit 8, so Shift becomes
                    // 8 & 12 != 0, which is true.
                    return new ModifierTracker.Modifiers((_state & AltMask) != 0, (_state & CtrlMask) != 0, (_state & ShiftMask) != 0, (_state & WinMask) != 0);
                }
            }

            internal void Reset()
            {
                _state = 0;
                Array.Clear(_suppressedKeys);
            }

            /// <summary>
            /// Returns whether to swallow the event. Key-downs set a modifier bit before the check,
            /// so a modifier press sees itself as held.
            /// </summary>
            internal bool Update(int vkCode, bool isDown, bool altDown, bool enabled)
            {
                if (!isDown)
                {
                    // Modifier bits are cleared even when the up is not swallowed, so state stays
                    // correct for keys that were passed on.
                    _state &= ~ReleaseMask(vkCode);
                    // The unsigned compare also rejects negative codes before they index the
                    // array.
                    if ((uint)vkCode >= 256u || _suppressedKeys[vkCode] == 0)
                    {
                        return false;
                    }
                    _suppressedKeys[vkCode] = 0;
                    return true;
                }
                int bit = ModifierBit(vkCode);
                if (bit != 0)
                {
                    _state |= bit;
                }
                // The hook's Alt flag is used as well, so Alt counts as held even if its own press
                // was never tracked.
                bool alt = altDown || (_state & AltMask) != 0;
                bool control = (_state & CtrlMask) != 0;
                bool shift = (_state & ShiftMask) != 0;
                bool windows = IsWinKey(vkCode) || (_state & WinMask) != 0;
                if (!ShouldSuppress(vkCode, alt, control, shift, windows, enabled))
                {
                    return false;
                }
                if ((uint)vkCode < 256u)
                {
                    _suppressedKeys[vkCode] = 1;
                }
                return true;
            }

            /// <summary>
            /// Generic codes 16–18 set the left bit, since they do not say which side was pressed.
            /// </summary>
            private static int ModifierBit(int vkCode)
            {
                return vkCode switch
                {
                    17 => CtrlLeft,
                    162 => CtrlLeft,
                    163 => CtrlRight,
                    16 => ShiftLeft,
                    160 => ShiftLeft,
                    161 => ShiftRight,
                    18 => AltLeft,
                    164 => AltLeft,
                    165 => AltRight,
                    91 => WinLeft,
                    92 => WinRight,
                    _ => 0,
                };
            }

            /// <summary>
            /// A generic Shift, Ctrl or Alt release clears both sides; a specific code clears only
            /// its own bit.
            /// </summary>
            private static int ReleaseMask(int vkCode)
            {
                switch (vkCode)
                {
                    case VkShift:
                        return ShiftMask;
                    case VkControl:
                        return CtrlMask;
                    case VkMenu:
                        return AltMask;
                    default:
                        return ModifierBit(vkCode);
                }
            }
        }

        private sealed class StartState
        {
            public int Abandoned;
        }

        /// <summary>
        /// Laid out like the Win32 MSG struct, for use with PeekMessage and GetMessage.
        /// </summary>
        private struct Msg
        {
            public nint Hwnd;

            public uint Message;

            public nint WParam;

            public nint LParam;

            public uint Time;

            public int PointX;

            public int PointY;
        }

        [DllImport("user32.dll", EntryPoint = "SetWindowsHookEx", SetLastError = true)]
        private static extern nint SetWindowsHookEx(int idHook, HookProcedure lpfn, nint hMod, uint dwThreadId);

        [DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx", SetLastError = true)]
        private static extern bool UnhookWindowsHookEx(nint hhk);

        [DllImport("user32.dll", EntryPoint = "CallNextHookEx")]
        private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

        [DllImport("user32.dll", EntryPoint = "FindWindow", CharSet = CharSet.Unicode)]
        private static extern nint FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(nint hWnd, int nCmdShow);

        [DllImport("user32.dll", EntryPoint = "PostMessage")]
        private static extern bool PostMessage(nint hWnd, uint msg, nint wParam, nint lParam);

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll", EntryPoint = "PeekMessage")]
        private static extern bool PeekMessage(out Msg lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);

        [DllImport("user32.dll", EntryPoint = "GetMessage")]
        private static extern int GetMessage(out Msg lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

        [DllImport("user32.dll", EntryPoint = "TranslateMessage")]
        private static extern bool TranslateMessage(ref Msg lpMsg);

        [DllImport("user32.dll", EntryPoint = "DispatchMessage")]
        private static extern nint DispatchMessage(ref Msg lpMsg);

        [DllImport("user32.dll", EntryPoint = "PostThreadMessage", SetLastError = true)]
        private static extern bool PostThreadMessage(uint idThread, uint msg, nint wParam, nint lParam);
    }
}

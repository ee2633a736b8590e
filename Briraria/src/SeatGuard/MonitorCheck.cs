/*
 * Estimates how many displays are attached by combining the screen count the Avalonia window
 * reports with a per-OS native count, and returns the result as a MonitorInfo. Detect takes the
 * larger of the two counts so that either source can reveal an extra display, and it marks the
 * result unknown only when neither gives a positive count. The native count comes from Win32
 * monitor enumeration, MacKiosk.GetScreenCount or a scan of a Linux directory tree, and any
 * exception while counting becomes 0.
 */
using System;
using System.IO;
using Avalonia.Controls;

namespace SeatGuard
{
    internal static class MonitorCheck
    {
        private delegate bool MonitorEnumProc(nint monitor, nint deviceContext, nint bounds, nint data);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "EnumDisplayMonitors")]
        private static extern bool EnumDisplayMonitors(nint deviceContext, nint clip, MonitorEnumProc callback, nint data);

        /// <summary>
        /// A null window or a window whose screen query throws leaves screenCount at 0, so only the
        /// native count decides the result.
        /// </summary>
        public static MonitorInfo Detect(Window? window)
        {
            int screenCount = 0;
            bool screensKnown = false;
            try
            {
                if (window != null)
                {
                    screenCount = window.Screens.ScreenCount;
                    screensKnown = screenCount > 0;
                }
            }
            catch (Exception)
            {
                screenCount = 0;
            }

            int nativeCount = CountNativeMonitors();
            // Unknown only when both sources fail; a window count of 0 with a native count of 1
            // still gives a known count of 1.
            if (!screensKnown && nativeCount < 1)
            {
                return new MonitorInfo
                {
                    Count = 0,
                    IsKnown = false
                };
            }

            // For example, window 1 and native 2 give Count 2 and IsKnown true, which
            // MonitorInfo.NeedsAttention flags.
            int value = Math.Max(screenCount, nativeCount);
            return new MonitorInfo
            {
                Count = value,
                IsKnown = true
            };
        }

        private static int CountNativeMonitors()
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    return CountWindowsMonitors();
                }

                if (OperatingSystem.IsMacOS())
                {
                    return MacKiosk.GetScreenCount();
                }

                if (OperatingSystem.IsLinux())
                {
                    return CountLinuxMonitors();
                }
            }
            catch (Exception)
            {
                return 0;
            }

            return 0;
        }

        private static int CountWindowsMonitors()
        {
            int count = 0;
            // Null device context and null clip rectangle enumerate every monitor. The callback
            // runs synchronously once per monitor and returns true to keep going. The return value
            // of EnumDisplayMonitors is ignored, so a failure yields whatever was counted,
            // possibly 0.
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (monitor, deviceContext, bounds, data) =>
            {
                count++;
                return true;
            }, IntPtr.Zero);
            return count;
        }

        /// <summary>
        /// Treats each subdirectory whose name contains '-' as a connector and counts it only when
        /// its status file, trimmed, matches the expected text ignoring case. An IO exception
        /// anywhere here reaches CountNativeMonitors, which then returns 0 for the whole count.
        /// </summary>
        private static int CountLinuxMonitors()
        {
            if (!Directory.Exists(a.eo.쩇쩂()))
            {
                return 0;
            }

            int count = 0;
            foreach (string connector in Directory.GetDirectories(a.eo.쩇쩂()))
            {
                string name = Path.GetFileName(connector);
                if (name.Length != 0 && name.Contains('-', StringComparison.Ordinal))
                {
                    string statusPath = Path.Combine(connector, a.eo.쩇쩃());
                    if (File.Exists(statusPath) && File.ReadAllText(statusPath).Trim().Equals(a.eo.쩇쩄(), StringComparison.OrdinalIgnoreCase))
                    {
                        count++;
                    }
                }
            }

            return count;
        }
    }
}

/*
 * Lists running processes as id and name pairs, preferring an OS-native source and falling back to
 * System.Diagnostics.Process. Windows reads a Toolhelp snapshot, Linux enumerates numeric
 * directories under a path from a.eo, and macOS calls libproc. A native list is used only if it is
 * non-empty and was built without an exception. UsedNativeSource records which path produced the
 * last GetProcesses result, and names that cannot be read are replaced by the a.eo.쩢()
 * placeholder.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SeatGuard
{
    internal static class ProcessList
    {
        /// <summary>
        /// Name holds the placeholder when names were not requested, except on Windows, where the
        /// snapshot always supplies names.
        /// </summary>
        internal readonly record struct ProcessEntry(int Id, string Name);

        /// <summary>
        /// Sequential Unicode layout for the Toolhelp W functions; ExeFile is a fixed buffer of 260
        /// characters, and Size must hold the struct size before each call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ProcessEntry32
        {
            public uint Size;

            public uint Usage;

            public uint ProcessId;

            public nint DefaultHeapId;

            public uint ModuleId;

            public uint Threads;

            public uint ParentProcessId;

            public int PriorityClassBase;

            public uint Flags;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string ExeFile;
        }

        private const uint SnapProcess = 2u;

        private const uint AllPids = 1u;

        /// <summary>
        /// The value -1 is what CreateToolhelp32Snapshot returns on failure.
        /// </summary>
        private static readonly nint InvalidHandle = new nint(-1);

        /// <summary>
        /// Static and reset at the start of every GetProcesses call, so it only describes the most
        /// recent call.
        /// </summary>
        internal static bool UsedNativeSource { get; private set; }

        [DllImport("kernel32.dll", EntryPoint = "CreateToolhelp32Snapshot", SetLastError = true)]
        private static extern nint CreateToolhelp32Snapshot(uint flags, uint processId);

        [DllImport("kernel32.dll", EntryPoint = "Process32FirstW", SetLastError = true)]
        private static extern bool Process32First(nint snapshot, ref ProcessEntry32 entry);

        [DllImport("kernel32.dll", EntryPoint = "Process32NextW", SetLastError = true)]
        private static extern bool Process32Next(nint snapshot, ref ProcessEntry32 entry);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        private static extern bool CloseHandle(nint handle);

        /// <summary>
        /// When called with a null buffer and size 0, proc_listpids returns the number of bytes
        /// needed; GetMacProcesses relies on this to size its buffer.
        /// </summary>
        [DllImport("libproc", EntryPoint = "proc_listpids")]
        private static extern int ProcListPids(uint type, uint typeInfo, int[]? buffer, int bufferSize);

        [DllImport("libproc", EntryPoint = "proc_name")]
        private static extern int ProcName(int pid, byte[] buffer, uint bufferSize);

        public static List<ProcessEntry> GetProcesses(bool includeNames)
        {
            UsedNativeSource = false;
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    List<ProcessEntry> windows = GetWindowsProcesses();
                    // An empty native list is treated like a failure and falls through to the
                    // managed source, as does any exception, which is swallowed here.
                    if (windows.Count > 0)
                    {
                        UsedNativeSource = true;
                        return windows;
                    }
                }
                else if (OperatingSystem.IsLinux())
                {
                    List<ProcessEntry> linux = GetLinuxProcesses(includeNames);
                    if (linux.Count > 0)
                    {
                        UsedNativeSource = true;
                        return linux;
                    }
                }
                else if (OperatingSystem.IsMacOS())
                {
                    List<ProcessEntry> mac = GetMacProcesses(includeNames);
                    if (mac.Count > 0)
                    {
                        UsedNativeSource = true;
                        return mac;
                    }
                }
            }
            catch (Exception)
            {
            }

            return GetManagedProcesses(includeNames);
        }

        /// <summary>
        /// On Windows each call takes a full snapshot and scans it linearly. Any failure, including
        /// on an OS the branches don't cover, is swallowed and the placeholder is returned.
        /// </summary>
        public static string GetProcessName(int pid)
        {
            if (pid <= 0)
            {
                return a.eo.쩢();
            }

            try
            {
                if (OperatingSystem.IsLinux())
                {
                    return ReadLinuxProcessName(pid);
                }

                if (OperatingSystem.IsMacOS())
                {
                    return ReadMacProcessName(pid);
                }

                foreach (ProcessEntry item in GetWindowsProcesses())
                {
                    if (item.Id == pid)
                    {
                        return item.Name;
                    }
                }
            }
            catch (Exception)
            {
            }

            return a.eo.쩢();
        }

        private static List<ProcessEntry> GetWindowsProcesses()
        {
            List<ProcessEntry> list = new List<ProcessEntry>();
            // 2u has the same value as SnapProcess; when only processes are requested, the process
            // id argument is not used.
            nint snapshot = CreateToolhelp32Snapshot(2u, 0u);
            if (snapshot == InvalidHandle)
            {
                return list;
            }

            try
            {
                ProcessEntry32 entry = new ProcessEntry32
                {
                    Size = (uint)Marshal.SizeOf<ProcessEntry32>()
                };
                if (!Process32First(snapshot, ref entry))
                {
                    return list;
                }

                do
                {
                    // Keeps only the file name without its extension, so "notepad.exe" becomes
                    // "notepad"; an empty ExeFile becomes the placeholder.
                    string name = (string.IsNullOrEmpty(entry.ExeFile) ? a.eo.쩢() : Path.GetFileNameWithoutExtension(entry.ExeFile));
                    list.Add(new ProcessEntry((int)entry.ProcessId, name));
                    entry.Size = (uint)Marshal.SizeOf<ProcessEntry32>();
                }
                while (Process32Next(snapshot, ref entry));
            }
            finally
            {
                // Runs on every exit path, including the early return when Process32First fails,
                // so the snapshot handle is always closed.
                CloseHandle(snapshot);
            }

            return list;
        }

        private static List<ProcessEntry> GetLinuxProcesses(bool includeNames)
        {
            List<ProcessEntry> list = new List<ProcessEntry>();
            foreach (string directory in Directory.EnumerateDirectories(a.eo.쩇쩀()))
            {
                // Only directory names that parse as a positive integer count as process ids;
                // every other entry is skipped.
                if (int.TryParse(Path.GetFileName(directory), out int pid) && pid > 0)
                {
                    list.Add(new ProcessEntry(pid, includeNames ? ReadLinuxProcessName(pid) : a.eo.쩢()));
                }
            }

            return list;
        }

        private static string ReadLinuxProcessName(int pid)
        {
            try
            {
                // The file path is prefix + pid + suffix, and Trim removes the trailing newline. A
                // process that exited, or an empty read, gives the placeholder.
                string name = File.ReadAllText($"{a.eo.쩄쩪()}{pid}{a.eo.쩇쩁()}").Trim();
                return (name.Length == 0) ? a.eo.쩢() : name;
            }
            catch (Exception)
            {
                return a.eo.쩢();
            }
        }

        private static List<ProcessEntry> GetMacProcesses(bool includeNames)
        {
            int bytes = ProcListPids(1u, 0u, null, 0);
            if (bytes <= 0)
            {
                return new List<ProcessEntry>();
            }

            // Adds 16 slots of slack for processes started between the two calls. For example,
            // 4000 bytes gives 1000 + 16 = 1016 ints, a buffer of 4064 bytes.
            int count = bytes / 4 + 16;
            int[] array = new int[count];
            bytes = ProcListPids(1u, 0u, array, array.Length * 4);
            if (bytes <= 0)
            {
                return new List<ProcessEntry>();
            }

            // Min stops reads past the end of the buffer if the byte count reported is larger than
            // the array; pids of 0 are skipped below.
            count = Math.Min(array.Length, bytes / 4);
            List<ProcessEntry> list = new List<ProcessEntry>(count);
            for (int i = 0; i < count; i++)
            {
                int pid = array[i];
                if (pid > 0)
                {
                    list.Add(new ProcessEntry(pid, includeNames ? ReadMacProcessName(pid) : a.eo.쩢()));
                }
            }

            return list;
        }

        private static string ReadMacProcessName(int pid)
        {
            // The byte count written is capped at the buffer length, decoded as UTF-8, then
            // trailing NULs and whitespace are trimmed; a result of 0 or less gives the
            // placeholder.
            byte[] buffer = new byte[256];
            int written = ProcName(pid, buffer, (uint)buffer.Length);
            if (written <= 0)
            {
                return a.eo.쩢();
            }

            int length = Math.Min(written, buffer.Length);
            return System.Text.Encoding.UTF8.GetString(buffer, 0, length).TrimEnd('\0').Trim();
        }

        /// <summary>
        /// Each Process is disposed in finally; a name that cannot be read becomes the placeholder
        /// while the process id is still recorded.
        /// </summary>
        private static List<ProcessEntry> GetManagedProcesses(bool includeNames)
        {
            List<ProcessEntry> list = new List<ProcessEntry>();
            foreach (System.Diagnostics.Process process in System.Diagnostics.Process.GetProcesses())
            {
                try
                {
                    string text = a.eo.쩢();
                    if (includeNames)
                    {
                        try
                        {
                            text = process.ProcessName;
                        }
                        catch (Exception)
                        {
                            text = a.eo.쩢();
                        }
                    }

                    list.Add(new ProcessEntry(process.Id, text));
                }
                finally
                {
                    process.Dispose();
                }
            }

            return list;
        }
    }
}

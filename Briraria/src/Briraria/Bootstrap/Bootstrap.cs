/*
 * Hides other applications' windows while the program runs and shows them again afterwards. It
 * also loads module assemblies from byte arrays into collectible load contexts and runs one login
 * or session module at a time. A JSON reply body is read for a sealed value or a plain "msg"
 * field. WindowShield keeps the handles it minimized in one set, and RestoreMinimized waits
 * briefly for a running scan before it reads that set. ModuleRunner swaps in a new context and
 * cancellation source under its lock, then cancels and unloads the old ones outside the lock. A
 * dependency a module cannot resolve through the embedded resources or the already-loaded
 * assemblies stops its load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Briraria.Host.Contracts;

namespace Briraria.Bootstrap
{
    /// <summary>
    /// Minimizing happens on a background scan, and restoring uses the handles that the scan
    /// recorded. State is static, so every caller in the process shares one set of minimized
    /// windows.
    /// </summary>
    internal static class WindowShield
    {
        private const int SwMinimize = 6;
        private const int SwShowNoActivate = 8;
        private const int SwRestore = 9;
        /// <summary>
        /// Guards MinimizedWindows, which the scan thread adds to and RestoreMinimized snapshots
        /// and clears.
        /// </summary>
        private static readonly object WindowsLock = new object();
        private static readonly HashSet<IntPtr> MinimizedWindows = new HashSet<IntPtr>();
        /// <summary>
        /// Holds 1 while a scan is in flight and 0 otherwise. It is changed only through
        /// Interlocked, so scans never overlap.
        /// </summary>
        private static int scanRunning;
        private const uint GwOwner = 0x00000004;
        private const int GwlExStyle = -20;
        private const int WsExToolWindow = 0x00000080;
        private const int WsExAppWindow = 0x00040000;

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "EnumWindows")]
        private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
        private static extern bool IsWindowVisible(IntPtr window);
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindow")]
        private static extern IntPtr GetWindow(IntPtr window, uint command);
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern IntPtr GetWindowLong(IntPtr window, int index);
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
        private static extern IntPtr GetWindowLongPtr(IntPtr window, int index);
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(IntPtr window, int command);
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "IsIconic")]
        private static extern bool IsIconic(IntPtr window);
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr window);

        private delegate bool EnumWindowsProc(IntPtr window, IntPtr lParam);

        /// <summary>
        /// Returns at once when another scan is still running, so a second call made during a scan
        /// minimizes nothing extra. The scan's exceptions are swallowed, and the flag is reset in
        /// finally so a failed scan does not block later calls.
        /// </summary>
        public static void MinimizeOthers()
        {
            if (!OperatingSystem.IsWindows()) return;
            if (Interlocked.CompareExchange(ref scanRunning, 1, 0) != 0) return;
            uint me = (uint)Environment.ProcessId;
            Task.Run(() =>
            {
                try { WindowShield.ScanWindows(me); }
                catch (Exception) { }
                finally { Interlocked.Exchange(ref scanRunning, 0); }
            });
        }

        /// <summary>
        /// Polls every 15 ms for up to about 300 ms so that windows a running scan is still
        /// minimizing get into the snapshot. After the deadline it goes ahead anyway, and anything
        /// a late scan adds stays in the set until the next call. The set is copied and cleared
        /// under the lock, so each handle is restored by one call only.
        /// </summary>
        public static void RestoreMinimized(IntPtr foreground)
        {
            if (!OperatingSystem.IsWindows()) { lock (WindowsLock) MinimizedWindows.Clear(); return; }
            long deadline = Environment.TickCount64 + 300;
            while (Volatile.Read(ref scanRunning) != 0 && Environment.TickCount64 < deadline)
                Thread.Sleep(15);
            IntPtr[] windows;
            lock (WindowsLock) { windows = MinimizedWindows.ToArray(); MinimizedWindows.Clear(); }
            foreach (IntPtr window in windows)
            {
                try
                {
                    // Shows the window without activating it first. If it is still iconic after
                    // that, it gets a full restore.
                    ShowWindow(window, SwShowNoActivate);
                    if (IsIconic(window)) ShowWindow(window, SwRestore);
                }
                catch (Exception) { }
            }
            if (foreground != IntPtr.Zero) SetForegroundWindow(foreground);
        }

        private static void ScanWindows(uint ownProcessId)
        {
            // The cache lives for one scan, so each process is looked up at most once per
            // enumeration. Later scans look the process up again.
            Dictionary<uint, bool> exemptCache = new Dictionary<uint, bool>();
            EnumWindows(new EnumWindowsProc((window, lParam) =>
            {
                try { WindowShield.ConsiderWindow(window, ownProcessId, exemptCache); }
                catch (Exception) { }
                // Returning true keeps EnumWindows going. A failure on one window is swallowed and
                // does not end the scan.
                return true;
            }), IntPtr.Zero);
        }

        /// <summary>
        /// Acts only on visible, non-minimized, unowned windows belonging to another, non-exempt
        /// process. A handle is recorded only when ShowWindow reports nonzero, so RestoreMinimized
        /// sees only the windows this method acted on.
        /// </summary>
        private static void ConsiderWindow(IntPtr window, uint ownProcessId, Dictionary<uint, bool> exemptCache)
        {
            if (!IsWindowVisible(window) || IsIconic(window)) return;
            if (GetWindow(window, GwOwner) != IntPtr.Zero) return;
            int exStyle = GetExStyle(window);
            // Skips tool windows unless they also carry the app-window style. For example, an
            // ex-style of 0x80 is skipped, while 0x80 | 0x40000 goes on to the process checks.
            if ((exStyle & WsExToolWindow) != 0 && (exStyle & WsExAppWindow) == 0) return;
            uint processId; GetWindowThreadProcessId(window, out processId);
            if (processId == 0 || processId == ownProcessId || IsExemptProcess(processId, exemptCache)) return;
            if (!ShowWindow(window, SwMinimize)) return;
            lock (WindowsLock) MinimizedWindows.Add(window);
        }

        /// <summary>
        /// Compares the process name against a fixed set of names. When the process cannot be
        /// opened or read, for instance because it has exited, it counts as exempt and its window
        /// is left alone. Both outcomes are cached for the rest of the scan.
        /// </summary>
        private static bool IsExemptProcess(uint processId, Dictionary<uint, bool> exemptCache)
        {
            if (exemptCache.TryGetValue(processId, out bool cached)) return cached;
            bool match = false;
            try
            {
                using (System.Diagnostics.Process p = System.Diagnostics.Process.GetProcessById((int)processId))
                {
                    string name = p.ProcessName;
                    match = name != null
                        && (name == a.eo.쩄쩆() || name == a.eo.쩊쩪() || name == a.eo.쩊쨼()
                            || name == a.eo.쩅쩚() || name == a.eo.쩅쩛() || name == a.eo.쩅쩜() || name == a.eo.쩅쩝());
                }
            }
            catch (Exception) { match = true; }
            exemptCache[processId] = match;
            return match;
        }

        private static int GetExStyle(IntPtr window)
        {
            // GetWindowLongPtr is used in 64-bit processes and GetWindowLong in 32-bit ones.
            // Either way the result is cut to an int, which holds the 32-bit extended style.
            IntPtr style = IntPtr.Size == 8 ? GetWindowLongPtr(window, GwlExStyle) : GetWindowLong(window, GwlExStyle);
            return IntPtr.Size == 8 ? (int)style.ToInt64() : style.ToInt32();
        }
    }

    /// <summary>
    /// Serves assemblies that are stored as manifest resources, both for the default context and
    /// for module contexts.
    /// </summary>
    public static class EmbeddedAssemblies
    {
        /// <summary>
        /// Each call adds another Resolving handler, so this is expected to run once.
        /// </summary>
        public static void Install()
        {
            AssemblyLoadContext.Default.Resolving += (AssemblyLoadContext context, AssemblyName name) => EmbeddedAssemblies.Resolve(context, name);
        }

        /// <summary>
        /// Names matched by IsRuntimeName return null so normal resolution handles them. Otherwise
        /// the assemblies already in the requesting context are searched first, then the assembly
        /// holding this class. Null means no resource matched.
        /// </summary>
        public static Assembly Resolve(AssemblyLoadContext context, AssemblyName assemblyName)
        {
            string name = assemblyName.Name;
            if (string.IsNullOrEmpty(name) || IsRuntimeName(name)) return null;
            return LoadFromResources(context, context.Assemblies, name)
                ?? LoadFromResources(context, new[] { typeof(EmbeddedAssemblies).Assembly }, name);
        }

        internal static bool IsRuntimeName(string name)
        {
            // Uses three case-insensitive prefix tests and three case-insensitive exact matches.
            return name.StartsWith(a.eo.쩋쩌(), StringComparison.OrdinalIgnoreCase)
                || name.StartsWith(a.eo.쩋쩍(), StringComparison.OrdinalIgnoreCase)
                || name.StartsWith(a.eo.쩋쩎(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, a.eo.쩋쩏(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, a.eo.쩋쩐(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, a.eo.쩋쩑(), StringComparison.OrdinalIgnoreCase);
        }

        private static Assembly LoadFromResources(AssemblyLoadContext context, IEnumerable<Assembly> sources, string name)
        {
            // A resource matches when its full name ends with this suffix, ignoring case. The
            // first match found in a source assembly is the one used.
            string suffix = a.eo.쩋쩒() + name + a.eo.쩋쩓();
            foreach (Assembly source in sources)
            {
                string resourceName;
                try { resourceName = source.GetManifestResourceNames().FirstOrDefault(candidate => candidate.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)); }
                catch (NotSupportedException) { continue; }
                if (resourceName == null)
                    continue;

                using (Stream resource = source.GetManifestResourceStream(resourceName))
                {
                    if (resource == null)
                        continue;

                    MemoryStream buffer = new MemoryStream();
                    resource.CopyTo(buffer);
                    // CopyTo leaves the buffer positioned at its end, so it is rewound before
                    // LoadFromStream reads it.
                    buffer.Position = 0;
                    return context.LoadFromStream(buffer);
                }
            }

            return null;
        }

    }

    /// <summary>
    /// Collectible context whose Load tries four steps in order: defer to the runtime, embedded
    /// resources, an already-loaded assembly, and finally an exception from Stop. Any dependency
    /// not covered by these steps fails the module load.
    /// </summary>
    public sealed class ModuleLoadContext : AssemblyLoadContext
    {
        public ModuleLoadContext(string name) : base(name, true) { }
        protected override Assembly Load(AssemblyName assemblyName)
        {
            string name = assemblyName.Name;
            if (string.IsNullOrEmpty(name)) return null;
            if (Briraria.Host.Contracts.AssemblyGate.YieldsToRuntime(name)) return null;
            Assembly embedded = EmbeddedAssemblies.Resolve(this, assemblyName);
            if (embedded != null) return embedded;
            return Briraria.Host.Contracts.AssemblyGate.AlreadyLoaded(name)
                ?? throw Briraria.Host.Contracts.AssemblyGate.Stop(name);
        }
    }

    public static class ModuleLoader
    {
        public const string ClientExportId = "exam-client";
        public const string LoginExportId = "exam-login";

        /// <summary>
        /// Each call creates a new context with a unique name, "m-" followed by 32 hex digits. The
        /// stream is a read-only view over the caller's array, and StartLogin and StartSession zero
        /// that array after this returns.
        /// </summary>
        public static Assembly Load(byte[] assemblyBytes, out ModuleLoadContext context)
        {
            string suffix = Guid.NewGuid().ToString("N");
            context = new ModuleLoadContext("m-" + suffix);
            using (MemoryStream stream = new MemoryStream(assemblyBytes, writable: false))
                return context.LoadFromStream(stream);
        }

        /// <summary>
        /// Takes the first concrete exported class assignable to T, in reflection order. Activator
        /// needs a public parameterless constructor.
        /// </summary>
        public static T Create<T>(Assembly assembly) where T : class
        {
            Type type = GetLoadableTypes(assembly).FirstOrDefault(candidate => candidate != null && candidate.IsClass && !candidate.IsAbstract && typeof(T).IsAssignableFrom(candidate))
                ?? throw new InvalidOperationException(StudentFault.ModuleTypeMissing);
            return Activator.CreateInstance(type) as T ?? throw new InvalidOperationException(StudentFault.ModuleCreateFailed);
        }

        /// <summary>
        /// Adds a requirement that the type's ModuleExportAttribute Id equals exportId exactly.
        /// ModuleRunner passes literals equal to ClientExportId and LoginExportId.
        /// </summary>
        public static T Create<T>(Assembly assembly, string exportId) where T : class
        {
            Type type = GetLoadableTypes(assembly).FirstOrDefault(candidate => candidate != null && candidate.IsClass && !candidate.IsAbstract && typeof(T).IsAssignableFrom(candidate) && candidate.GetCustomAttribute<ModuleExportAttribute>()?.Id == exportId)
                ?? throw new InvalidOperationException(StudentFault.ExportTypeMissing);
            return Activator.CreateInstance(type) as T ?? throw new InvalidOperationException(StudentFault.ExportCreateFailed);
        }

        /// <summary>
        /// When some types fail to load, the public ones that did load are kept and the null
        /// entries are dropped. If none loaded, the original exception is rethrown.
        /// </summary>
        private static Type[] GetLoadableTypes(Assembly assembly)
        {
            try { return assembly.GetExportedTypes(); }
            catch (ReflectionTypeLoadException ex)
            {
                Type[] loaded = ex.Types.OfType<Type>().Where(type => type.IsPublic).ToArray();
                if (loaded.Length > 0) return loaded;
                throw;
            }
        }

    }

    public sealed class ModuleRunner : IDisposable
    {
        /// <summary>
        /// Serializes the disposed check and the swap of context and lifetime, so two starts never
        /// both treat the same context as previous.
        /// </summary>
        private readonly object gate;
        private ModuleLoadContext context;
        private Briraria.Host.Contracts.IShellHost host;
        private CancellationTokenSource lifetime;
        private bool disposed;

        public ModuleRunner(Briraria.Host.Contracts.IShellHost host)
        {
            this.host = host;
            this.gate = new object();
        }

        /// <summary>
        /// The disposed flag is checked again inside the lock because Dispose may run between the
        /// two checks. The run task is discarded, and RunLoginAsync reports its own failures
        /// through the host.
        /// </summary>
        public void StartLogin(byte[] moduleAssemblyBytes, byte[] bootstrapOpaque)
        {
            ObjectDisposedException.ThrowIf(this.disposed, this);
            ArgumentNullException.ThrowIfNull(moduleAssemblyBytes, "moduleAssemblyBytes");
            ModuleLoadContext previousContext;
            CancellationTokenSource previousLifetime;
            Briraria.Host.Contracts.ILoginModule module;
            CancellationToken token;
            lock (this.gate)
            {
                ObjectDisposedException.ThrowIf(this.disposed, this);
                Assembly assembly = ModuleLoader.Load(moduleAssemblyBytes, out ModuleLoadContext loaded);
                // The caller's array is zeroed here, even if Create then throws. If Create throws,
                // the new context is unloaded and the current module keeps running.
                CryptographicOperations.ZeroMemory(moduleAssemblyBytes);
                try { module = ModuleLoader.Create<Briraria.Host.Contracts.ILoginModule>(assembly, "exam-login"); }
                catch (Exception) { Unload(loaded); throw; }
                previousContext = this.context;
                previousLifetime = this.lifetime;
                this.context = loaded;
                this.lifetime = new CancellationTokenSource();
                // Taken here, so a start or Dispose that follows cannot hand this run its token.
                token = this.lifetime.Token;
            }
            // The old module is signalled to stop before its context is unloaded. This happens
            // outside the lock, because Unload blocks for garbage collection. The context is
            // reclaimed only once nothing references its code.
            previousLifetime?.Cancel();
            previousLifetime?.Dispose();
            Unload(previousContext);
            _ = this.RunLoginAsync(module, bootstrapOpaque, token);
        }

        /// <summary>
        /// Mirrors StartLogin for an ISessionModule exported under "exam-client". It follows the
        /// same zeroing, swap and unload order.
        /// </summary>
        public void StartSession(byte[] moduleAssemblyBytes, byte[] sessionOpaque)
        {
            ObjectDisposedException.ThrowIf(this.disposed, this);
            ArgumentNullException.ThrowIfNull(moduleAssemblyBytes, "moduleAssemblyBytes");
            ModuleLoadContext previousContext;
            CancellationTokenSource previousLifetime;
            Briraria.Host.Contracts.ISessionModule module;
            CancellationToken token;
            lock (this.gate)
            {
                ObjectDisposedException.ThrowIf(this.disposed, this);
                Assembly assembly = ModuleLoader.Load(moduleAssemblyBytes, out ModuleLoadContext loaded);
                CryptographicOperations.ZeroMemory(moduleAssemblyBytes);
                try { module = ModuleLoader.Create<Briraria.Host.Contracts.ISessionModule>(assembly, "exam-client"); }
                catch (Exception) { Unload(loaded); throw; }
                previousContext = this.context;
                previousLifetime = this.lifetime;
                this.context = loaded;
                this.lifetime = new CancellationTokenSource();
                token = this.lifetime.Token;
            }
            previousLifetime?.Cancel();
            previousLifetime?.Dispose();
            Unload(previousContext);
            _ = this.RunSessionAsync(module, sessionOpaque, token);
        }

        /// <summary>
        /// A cancellation from a later start or from Dispose ends the run silently. Any other error
        /// becomes a cleaned message, with a fallback, shown as both status and content. The opaque
        /// array is zeroed whatever the outcome, so the caller must not reuse it after starting.
        /// </summary>
        private async Task RunLoginAsync(Briraria.Host.Contracts.ILoginModule module, byte[] bootstrapOpaque, CancellationToken token)
        {
            try
            {
                await module.RunAsync(this.host, bootstrapOpaque, token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                string message = Briraria.Host.Contracts.PublicMessage.Clean(Briraria.Host.Contracts.StudentNotice.Prefer(ex.Message, StudentFault.SignInUnexpected));
                this.host.SetStatus(message);
                this.host.SetContent(message);
            }
            finally
            {
                ModuleRunner.Wipe(bootstrapOpaque);
            }
        }

        /// <summary>
        /// Same handling as RunLoginAsync but with the session fallback message.
        /// </summary>
        private async Task RunSessionAsync(Briraria.Host.Contracts.ISessionModule module, byte[] sessionOpaque, CancellationToken token)
        {
            try
            {
                await module.RunAsync(this.host, sessionOpaque, token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                string message = Briraria.Host.Contracts.PublicMessage.Clean(Briraria.Host.Contracts.StudentNotice.Prefer(ex.Message, StudentFault.OpenPaperUnexpected));
                this.host.SetStatus(message);
                this.host.SetContent(message);
            }
            finally
            {
                ModuleRunner.Wipe(sessionOpaque);
            }
        }

        public void Dispose()
        {
            // Only the first call gets past the flag. Later Start calls throw
            // ObjectDisposedException, and the running module is cancelled.
            lock (this.gate)
            {
                if (this.disposed)
                    return;
                this.disposed = true;
            }
            this.lifetime?.Cancel();
            this.lifetime?.Dispose();
            Unload(this.context);
            this.context = null;
        }

        /// <summary>
        /// Unload only starts the unloading of a collectible context. Two collect-and-finalize
        /// passes on the calling thread give it a chance to finish.
        /// </summary>
        private static void Unload(ModuleLoadContext context)
        {
            if (context == null)
                return;
            context.Unload();
            for (int pass = 0; pass < 2; pass++)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        private static void Wipe(byte[] data)
        {
            // Null and empty arrays are skipped.
            if (data != null && data.Length > 0)
                CryptographicOperations.ZeroMemory(data);
        }
    }

    /// <summary>
    /// Reads server reply bodies that are JSON objects. The property name for the sealed value is
    /// derived from the key with WireName.Of(key, 6).
    /// </summary>
    public static class ServerMessage
    {
        /// <summary>
        /// Prefers the opened sealed value and falls back to the plain "msg" string. Blank text
        /// gives null. Otherwise the text is formatted by ServerNotice.Line with "msg".
        /// </summary>
        public static string Notice(string body, ReadOnlySpan<byte> key)
        {
            string text = OpenSealed(body, key)
                ?? ReadPlain(body);
            return string.IsNullOrWhiteSpace(text) ? null : Briraria.Host.Contracts.ServerNotice.Line(text, "msg");
        }

        /// <summary>
        /// Type-load and missing-method errors, whether direct or as the inner exception, map to
        /// the module-mismatch fault. Any other error gives a cleaned message with a fallback.
        /// </summary>
        public static string Describe(Exception error)
        {
            return error is System.Reflection.ReflectionTypeLoadException
                || error is MissingMethodException
                || error is TypeLoadException
                || error.InnerException is MissingMethodException
                || error.InnerException is TypeLoadException
                ? StudentFault.ModuleMismatch
                : Briraria.Host.Contracts.PublicMessage.Clean(Briraria.Host.Contracts.StudentNotice.Prefer(error.Message, Briraria.Host.Contracts.BrirariaFaultIndex.StatusOther));
        }

        /// <summary>
        /// Returns one of five category strings: blank body, non-object root, object with a
        /// non-blank sealed or "msg" string, object with neither, or unparsable JSON.
        /// </summary>
        public static string Classify(string body, ReadOnlySpan<byte> key)
        {
            if (string.IsNullOrWhiteSpace(body))
                return a.eo.쩋쩚();
            try
            {
                using (JsonDocument document = JsonDocument.Parse(body))
                {
                    if (document.RootElement.ValueKind != JsonValueKind.Object)
                        return a.eo.쩋쩛();
                    return !string.IsNullOrWhiteSpace(ReadString(document.RootElement, Briraria.Host.Contracts.WireName.Of(key, 6)))
                        || !string.IsNullOrWhiteSpace(ReadString(document.RootElement, "msg"))
                        ? a.eo.쩋쩝()
                        : a.eo.쩋쩞();
                }
            }
            catch (JsonException)
            {
                return a.eo.쩋쩟();
            }
        }

        /// <summary>
        /// Returns null when the body is blank, the key is empty, or the root is not an object. It
        /// also returns null when the sealed property is missing, not a string or blank, or when
        /// opening it throws CryptographicException. Other exceptions propagate.
        /// </summary>
        public static string OpenSealed(string body, ReadOnlySpan<byte> key)
        {
            if (string.IsNullOrWhiteSpace(body) || key.Length == 0)
                return null;
            try
            {
                using (JsonDocument document = JsonDocument.Parse(body))
                {
                    if (document.RootElement.ValueKind != JsonValueKind.Object)
                        return null;
                    string sealedValue = ReadString(document.RootElement, Briraria.Host.Contracts.WireName.Of(key, 6));
                    if (string.IsNullOrWhiteSpace(sealedValue))
                        return null;
                    try { return Briraria.Host.Contracts.WireName.OpenValue(key, sealedValue); }
                    catch (System.Security.Cryptography.CryptographicException) { return null; }
                }
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null for a blank body, a non-object root or invalid JSON. Otherwise it returns
        /// the "msg" string, or null if that is absent or not a string.
        /// </summary>
        public static string ReadPlain(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
                return null;
            try
            {
                using (JsonDocument document = JsonDocument.Parse(body))
                {
                    if (document.RootElement.ValueKind != JsonValueKind.Object)
                        return null;
                    return ReadString(document.RootElement, "msg");
                }
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Only string-valued properties count, so a number or JSON null gives null. Callers check
        /// that the root is an object first, because TryGetProperty needs an object.
        /// </summary>
        private static string ReadString(JsonElement element, string propertyName)
        {
            return element.TryGetProperty(propertyName, out JsonElement value)
                && value.ValueKind == JsonValueKind.String
                    ? value.GetString()
                    : null;
        }

    }
}


/*
 * Stores, loads and deletes named files in per-session folders under a root directory. A write
 * goes to a uniquely named temp file that is then moved over the target, and a process-wide
 * counter stamps each write and delete so an older write that finishes late cannot overwrite a
 * newer write or a delete. SessionFolders lists the known session folders: a read that misses in
 * its own folder adopts the newest copy from another of them, and writes, adopting reads and
 * deletes remove copies left in the others.
 */
namespace Briraria;

internal static partial class SessionFileStore
{
	private const string TempExtension = ".tmp";
	private static readonly string[] SessionFolders = { a.eo.쨼쩨(), a.eo.쨼쩪() };
	private static readonly object Sync = new object();
	private static readonly Dictionary<string, long> Versions = new Dictionary<string, long>(StringComparer.Ordinal);
	private static long _version;
	public static string SanitizeSessionId(string sessionId)
	{
		string trimmed = (sessionId ?? string.Empty).Trim();
		// A null or blank id maps to the first entry of SessionFolders.
		if (trimmed.Length == 0) return a.eo.쨼쩨();
		char[] invalidChars = Path.GetInvalidFileNameChars();
		// Each invalid file-name character becomes '_', so "a/b" becomes "a_b". The dots of "." and
		// ".." become '_' too, so the id always names a folder inside the root.
		if (trimmed is "." or "..") return trimmed.Replace('.', '_');
		return new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(trimmed, c => invalidChars.Contains(c) ? '_' : c)));
	}
	public static async Task WriteAsync(string rootPath, string sessionId, string fileName, byte[] data, CancellationToken cancellationToken)
	{
		// The version is taken before any I/O, so calls are ordered by when they start, not when
		// they finish.
		long version = Interlocked.Increment(ref _version);
		string fullPath = Path.GetFullPath(GetPath(rootPath, SanitizeSessionId(sessionId), fileName));
		Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
		// The version in the temp name keeps concurrent writes to the same target from sharing one
		// temp file.
		string tempPath = fullPath + a.eo.쩤() + version.ToString(System.Globalization.CultureInfo.InvariantCulture) + a.eo.쩍쩠();
		try
		{
			FileStream stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous);
			await using (stream.ConfigureAwait(false))
			{
				await stream.WriteAsync(data, cancellationToken).ConfigureAwait(false);
				// Flushing to disk before the move keeps a partly written file from taking the
				// target's place.
				stream.Flush(true);
			}
			lock (Sync)
			{
				// Example: write A takes version 5, write B takes 6 and finishes first; A then
				// finds 6 recorded and returns, so the finally discards its temp file and B's data
				// stays. This return also skips DeleteOtherCopies.
				if (Versions.TryGetValue(fullPath, out long latest) && latest > version) return;
				ReplaceFile(tempPath, fullPath);
				Versions[fullPath] = version;
			}
		}
		finally
		{
			TryDeleteFile(tempPath);
		}
		DeleteOtherCopies(rootPath, sessionId, fileName);
	}
	public static async Task<byte[]?> ReadAsync(string rootPath, string sessionId, string fileName, CancellationToken cancellationToken)
	{
		string sanitized = SanitizeSessionId(sessionId);
		string path = GetPath(rootPath, sanitized, fileName);
		if (!File.Exists(path))
		{
			// The fallback is moved, not copied, into this session's folder, so later reads find
			// it directly.
			string? fallback = FindFallbackFile(rootPath, sanitized, fileName);
			if (fallback == null) return null;
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.Move(fallback, path, overwrite: true);
			DeleteOtherCopies(rootPath, sessionId, fileName);
		}
		return await File.ReadAllBytesAsync(path, cancellationToken);
	}
	public static void Delete(string rootPath, string sessionId, string fileName)
	{
		// Taking a version makes any write that started earlier drop its result instead of
		// recreating the file.
		long version = Interlocked.Increment(ref _version);
		string fullPath = Path.GetFullPath(GetPath(rootPath, SanitizeSessionId(sessionId), fileName));
		lock (Sync)
		{
			if (File.Exists(fullPath)) File.Delete(fullPath);
			Versions[fullPath] = version;
		}
		string? directory = Path.GetDirectoryName(fullPath);
		if (Directory.Exists(directory))
		{
			// Also removes files in the same folder matched by the target's name plus a fixed
			// pattern.
			foreach (string file in Directory.EnumerateFiles(directory, Path.GetFileName(fullPath) + a.eo.쨼쩩()))
			{
				TryDeleteFile(file);
			}
		}
		DeleteOtherCopies(rootPath, sessionId, fileName);
	}
	private static void TryDeleteFile(string path)
	{
		try
		{
			if (File.Exists(path)) File.Delete(path);
		}
		catch (Exception) { }
	}
	private static string? FindFallbackFile(string rootPath, string sessionFolder, string fileName)
	{
		string? newestPath = null;
		DateTime newestTime = DateTime.MinValue;
		foreach (string folder in SessionFolders)
		{
			// The session's own folder is skipped, since the caller has already looked there.
			if (string.Equals(folder, sessionFolder, StringComparison.OrdinalIgnoreCase)) continue;
			string candidate = GetPath(rootPath, folder, fileName);
			if (!File.Exists(candidate)) continue;
			DateTime writeTime = File.GetLastWriteTimeUtc(candidate);
			// Compared by UTC last-write time; because of >=, a tie goes to the folder listed
			// later.
			if (newestPath == null || writeTime >= newestTime)
			{
				newestPath = candidate;
				newestTime = writeTime;
			}
		}
		return newestPath;
	}
	private static void DeleteOtherCopies(string rootPath, string sessionId, string fileName)
	{
		string sanitized = SanitizeSessionId(sessionId);
		foreach (string folder in SessionFolders)
		{
			if (string.Equals(folder, sanitized, StringComparison.OrdinalIgnoreCase)) continue;
			string folderPath = Path.Combine(rootPath, folder);
			string filePath = Path.Combine(folderPath, fileName);
			// Unlike TryDeleteFile, a failure to delete here reaches the caller.
			if (File.Exists(filePath)) File.Delete(filePath);
			TryDeleteEmptyDirectory(folderPath);
		}
	}
	private static void TryDeleteEmptyDirectory(string path)
	{
		try
		{
			// Only a folder with no entries left is removed, and errors are ignored.
			if (Directory.Exists(path) && !System.Linq.Enumerable.Any(Directory.EnumerateFileSystemEntries(path)))
			{
				Directory.Delete(path);
			}
		}
		catch (Exception) { }
	}
	private static string GetPath(string rootPath, string sessionFolder, string fileName)
	{
		return Path.Combine(rootPath, sessionFolder, fileName);
	}
	/// <summary>
	/// Puts the finished temp file in the target's place in one step, replacing any older target.
	/// </summary>
	private static void ReplaceFile(string tempPath, string targetPath)
	{
		File.Move(tempPath, targetPath, overwrite: true);
	}
}

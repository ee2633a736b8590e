/*
 * Declares what a host offers to the modules it runs: status text and views, exam lock bits,
 * speaker level, the current exam session id, and swapping to the next module. It also covers
 * saving, loading and deleting sealed files and an OS integrity check.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Briraria.Host.Contracts
{
    public interface IShellHost
    {
        void SetStatus(string message);
        /// <summary>
        /// Takes ExamSessionControl bits, which may come from ExamSessionPreset or its Shield
        /// helper.
        /// </summary>
        void SetExamLock(ExamSessionControl controls);
        void SetContent(object view);
        void ShowLoginSound();
        int SpeakerLevel { get; }
        void SetSpeakerLevel(int level);
        void OpenSpeakerFull();
        void ShowLoginFontCheck();
        string ExamSessionId { get; }
        void SetExamSession(string sessionId);
        void Swap(byte[] nextModulePlain, byte[] sessionOpaque);
        Task<bool> SaveSealedFileAsync(string suggestedFileName, byte[] sealedBytes, bool dialog, CancellationToken cancellationToken);
        Task<string> SaveLocalArchiveAsync(string suggestedFileName, byte[] sealedBytes, CancellationToken cancellationToken);
        Task<byte[]> LoadSealedFileAsync(string suggestedFileName, CancellationToken cancellationToken);
        Task DeleteSealedFileAsync(string suggestedFileName, CancellationToken cancellationToken);
        Task<bool> VerifyOsIntegrityAsync(OsIntegrityCheck check, CancellationToken cancellationToken);
    }
}

namespace Briraria.Linux;

/// <summary>
/// A push-style PCM sink: blocks are written in order, and Drain plays out what was written.
/// </summary>
internal interface IAudioBackend : IDisposable
{
    void Write(byte[] data, int count);

    void Drain();
}

using Briraria.Playback;
using Briraria.Ui.Login;
using NAudio.Wave;

namespace Briraria.Host;

/// <summary>
/// Plays the login sound for the speaker window through the same player stack as the sign-in
/// sound, at a rate from 0.01 to 1 of its own speed, and tells its listeners when playback stops.
/// </summary>
internal static class NowLivePlaybackApi
{
    private static readonly object Gate = new();
    private static Action? s_listeners;
    private static IWavePlayer? s_player;
    private static float s_rate = 1f;
    private static string s_lastError = string.Empty;

    public static void OnPlaybackStateChanged(Action listener)
    {
        lock (Gate) s_listeners += listener;
    }

    public static void UnSubscribePlaybackState(Action listener)
    {
        lock (Gate) s_listeners -= listener;
    }

    /// <summary>Takes effect from the next play.</summary>
    public static void SetSpeed(float rate)
    {
        lock (Gate) s_rate = Math.Clamp(rate, 0.01f, 1f);
    }

    public static string GetLastError()
    {
        lock (Gate) return s_lastError;
    }

    public static bool TryPlay(float rate, out string? error)
    {
        SetSpeed(rate);
        StopIfPlaying();
        try
        {
            var reader = new WaveFileReader(new MemoryStream(ProtectedPayload.Decrypt()));
            var player = AudioDriverPolicy.Create(1f);
            player.PlaybackStopped += (_, e) =>
            {
                lock (Gate)
                {
                    if (e.Exception is not null) s_lastError = e.Exception.Message;
                    if (ReferenceEquals(s_player, player)) s_player = null;
                }
                player.Dispose();
                reader.Dispose();
                Action? listeners;
                lock (Gate) listeners = s_listeners;
                listeners?.Invoke();
            };
            float current;
            lock (Gate) current = s_rate;
            player.Init(new RatedProvider(WaveProviderFactory.EnsurePcm16(reader), current));
            lock (Gate) s_player = player;
            player.Play();
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            lock (Gate) s_lastError = ex.Message;
            error = ex.Message;
            return false;
        }
    }

    public static void StopIfPlaying()
    {
        IWavePlayer? player;
        lock (Gate) player = s_player;
        if (player?.PlaybackState is PlaybackState.Playing or PlaybackState.Paused) player.Stop();
    }

    /// <summary>
    /// The same samples announced at a lower sample rate, so they play slower.
    /// </summary>
    private sealed class RatedProvider(IWaveProvider source, float rate) : IWaveProvider
    {
        public WaveFormat WaveFormat { get; } = new(Math.Max(1000, (int)(source.WaveFormat.SampleRate * rate)), 16, source.WaveFormat.Channels);

        public int Read(Span<byte> buffer) => source.Read(buffer);
    }
}

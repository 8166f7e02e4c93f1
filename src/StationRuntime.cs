using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace EvvaDor;

/// <summary>
/// El motor de UNA estación: la pone al aire (emisor) o la recibe (receptor). Informa solo
/// por sus callbacks, cada uno con el id de la estación primero.
/// </summary>
public sealed partial class StationRuntime
{
    private readonly Station _st;
    private readonly Action<string> _log;
    private readonly Action<string, string, string, string> _onStats;
    private readonly Action<string, bool> _onState;
    private readonly Action<string, string> _onSong;
    private readonly Action<string, bool> _onSilence;
    private readonly Action<string, bool> _onConnection;
    private readonly Action<string, float, float> _onPeaks;

    public StationRuntime(Station st, Action<string> log, Action<string, string, string, string> onStats,
                          Action<string, bool> onState, Action<string, string> onSong, Action<string, bool> onSilence,
                          Action<string, bool> onConnection, Action<string, float, float> onPeaks)
    {
        _st = st; _log = log; _onStats = onStats; _onState = onState; _onSong = onSong;
        _onSilence = onSilence; _onConnection = onConnection; _onPeaks = onPeaks;
    }

    /// <summary>El PCM que tiene la estación (captura o recepción), en <see cref="AudioFormat"/>; la grabación lo toma de acá.</summary>
    public event Action<byte[], int>? Audio;
    public WaveFormat? AudioFormat { get; private set; }

    /// <summary>La playlist del receptor mientras corre; null en un emisor.</summary>
    public ReceptorPlaylist? Playlist { get; private set; }

    public void Start(MMDevice device, bool input) => throw new NotImplementedException("issue 5");

    public void Stop()
    {
        DetenerEmisor();
        DetenerReceptor();
        _st.IsLive = false;
    }

    private void DetenerEmisor() => throw new NotImplementedException("issue 5");
}

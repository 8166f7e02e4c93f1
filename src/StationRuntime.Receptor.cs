using NAudio.Wave;

namespace EvvaDor;

public sealed partial class StationRuntime
{
    /// <summary>The playlist's peaks arrive linear (0..1) and go on in dBFS, the emitter's unit.</summary>
    public void StartReceiver()
    {
        var id = _st.Id;
        var lista = new ReceptorPlaylist(_st, _log,
            onStats: (time, kbps, speed) => _onStats(id, time, kbps, speed),
            onState: running => _onState(id, running),
            onEnlace: ok => _onConnection(id, ok),
            onPeaks: (l, r) => _onPeaks(id, ADbfs(l), ADbfs(r)),
            // RxSonando es lo que suena de la lista; el enlace propio (fuente 0) lo deja vacío.
            onSonando: titulo => { _st.RxSonando = Playlist?.Actual > 0 ? titulo : ""; _onSong(id, titulo); });
        // La grabación toma el PCM de la playlist: float 48 kHz estéreo.
        AudioFormat = WaveFormat.CreateIeeeFloatWaveFormat(ReceptorPlaylist.SampleRate, ReceptorPlaylist.Channels);
        lista.Pcm += (buf, n) => Audio?.Invoke(buf, n);
        Playlist = lista;
        _st.IsLive = true;
        lista.Start();
    }

    private void DetenerReceptor()
    {
        Playlist?.Stop();
        Playlist = null;
        _st.RxSonando = "";
    }
}

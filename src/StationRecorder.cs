using System.Diagnostics;
using System.IO;
using NAudio.Dmo;
using NAudio.Wave;

namespace EvvaDor;

/// <summary>Graba cada estación que corre en su propia subcarpeta.</summary>
/// <remarks>Each take is one FFmpeg process fed with the runtime's PCM on stdin; closing stdin
/// lets FFmpeg finish the file (an .m4a needs that to be playable).</remarks>
public sealed class StationRecorder
{
    private readonly Action<string> _log;
    private readonly Action? _onStopped;
    private readonly List<Toma> _tomas = new();
    private readonly object _lock = new();
    private Timer? _timer;

    public StationRecorder(Action<string> log, Action? onStopped = null)
    {
        _log = log; _onStopped = onStopped;
    }

    public bool IsRecording { get { lock (_lock) return _tomas.Count > 0; } }

    /// <summary>Los archivos de las tomas en curso.</summary>
    public List<string> Archivos { get { lock (_lock) return _tomas.Select(t => t.Archivo).ToList(); } }

    /// <summary>Cuándo la corta el temporizador; null sin temporizador.</summary>
    public DateTime? Termina { get; private set; }

    /// <summary>Empieza una toma por cada estación que ya tiene audio; devuelve cuántas empezaron.</summary>
    public int Start(string carpeta, string formato, int kbps, int minutos, IEnumerable<(Station st, StationRuntime rt)> estaciones)
    {
        int n = 0;
        foreach (var (st, rt) in estaciones)
        {
            if (rt.AudioFormat is null) { _log($"Grabación: \"{st.Name}\" todavía no tiene audio; no se graba."); continue; }
            var toma = Grabar(carpeta, st.Name, rt.AudioFormat, formato, kbps);
            if (toma is null) continue;
            rt.Audio += toma.Escribir;
            toma.Soltar = () => rt.Audio -= toma.Escribir;
            n++;
        }
        if (n > 0 && minutos > 0) Limitar(TimeSpan.FromMinutes(minutos));
        return n;
    }

    /// <summary>Abre la toma de una estación: FFmpeg espera el PCM en <see cref="Toma.Escribir"/>.</summary>
    internal Toma? Grabar(string carpeta, string estacion, WaveFormat fmt, string formato, int kbps)
    {
        bool aac = string.Equals(formato, "aac", StringComparison.OrdinalIgnoreCase);
        try
        {
            var dir = Path.Combine(carpeta, NombreSeguro(estacion));
            Directory.CreateDirectory(dir);
            var archivo = Path.Combine(dir, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + (aac ? ".m4a" : ".mp3"));
            bool flotante = fmt.Encoding == WaveFormatEncoding.IeeeFloat
                || (fmt is WaveFormatExtensible x && x.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);
            var p = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = FFmpegEncoder.Ruta,
                    Arguments = $"-hide_banner -loglevel error -f {(flotante ? "f32le" : "s16le")} -ar {fmt.SampleRate} -ac {fmt.Channels} -i pipe:0 " +
                                $"-c:a {(aac ? "aac" : "libmp3lame")} -b:a {kbps}k" + (fmt.SampleRate > 48000 ? " -ar 48000" : "") + $" -y \"{archivo}\"",
                    UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };
            p.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) _log($"Grabación \"{estacion}\": {e.Data}"); };
            p.Start();
            p.BeginErrorReadLine();
            var toma = new Toma(p, archivo);
            lock (_lock) _tomas.Add(toma);
            _log($"● Grabando \"{estacion}\" → {archivo}");
            return toma;
        }
        catch (Exception ex)
        {
            _log($"Grabación: no se pudo grabar \"{estacion}\": {ex.Message}");
            return null;
        }
    }

    /// <summary>Corta la grabación cuando pasa ese tiempo.</summary>
    internal void Limitar(TimeSpan tiempo)
    {
        lock (_lock)
        {
            _timer?.Dispose();
            Termina = DateTime.Now + tiempo;
            _timer = new Timer(_ => { _log("⏱ Grabación: se cumplió el tiempo."); Stop(); }, null, tiempo, Timeout.InfiniteTimeSpan);
        }
    }

    public void Stop()
    {
        List<Toma> tomas;
        lock (_lock)
        {
            tomas = new(_tomas);
            _tomas.Clear();
            _timer?.Dispose();
            _timer = null;
            Termina = null;
        }
        if (tomas.Count == 0) return;
        foreach (var t in tomas) { t.Soltar?.Invoke(); t.Cerrar(); }
        foreach (var t in tomas)
        {
            try { if (!t.P.WaitForExit(5000)) t.P.Kill(); } catch { }
            try { t.P.Dispose(); } catch { }
            _log($"■ Grabación guardada: {t.Archivo}");
        }
        _onStopped?.Invoke();
    }

    private static string NombreSeguro(string nombre)
    {
        var malos = Path.GetInvalidFileNameChars();
        var s = new string(nombre.Select(c => Array.IndexOf(malos, c) >= 0 ? '_' : c).ToArray()).Trim();
        return s.Length == 0 ? "radio" : s;
    }

    /// <summary>Una toma: el FFmpeg de una estación y su archivo.</summary>
    internal sealed class Toma(Process p, string archivo)
    {
        public Process P { get; } = p;
        public string Archivo { get; } = archivo;
        public Action? Soltar { get; set; }
        private bool _cerrada;

        /// <summary>Recibe el PCM de la estación (el evento <c>Audio</c> del motor).</summary>
        public void Escribir(byte[] buf, int n)
        {
            lock (this)
            {
                if (_cerrada) return;
                // Si FFmpeg murió, la toma deja de escribir; su error ya salió por el log.
                try { P.StandardInput.BaseStream.Write(buf, 0, n); }
                catch { _cerrada = true; }
            }
        }

        public void Cerrar()
        {
            lock (this)
            {
                _cerrada = true;
                try { P.StandardInput.Close(); } catch { }
            }
        }
    }
}

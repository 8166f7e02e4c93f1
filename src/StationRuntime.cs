using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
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

    /// <summary>Pone la estación al aire con el audio de ese dispositivo: de entrada, o la salida en loopback.</summary>
    public void Start(MMDevice device, bool input) =>
        Start(input ? new WasapiCapture(device) : new WasapiLoopbackCapture(device));

    public void Stop()
    {
        DetenerEmisor();
        DetenerReceptor();
        _st.IsLive = _st.IsReconnecting = _st.IsSilent = false;
    }

    // ---------------- el emisor ----------------

    /// <summary>Segundos de silencio absoluto antes de avisar que la estación está al aire sin audio.</summary>
    internal const int SegundosSilencio = 5;
    /// <summary>Pausa entre un corte de la salida y el siguiente intento.</summary>
    internal const int SegundosReintento = 3;
    /// <summary>Sin una línea de progreso en este tiempo, ffmpeg quedó trabado (la conexión murió sin cerrarse).</summary>
    private const int SegundosSinProgreso = 20;
    // Pico por debajo del cual el audio cuenta como silencio absoluto (-90 dBFS, el piso del vúmetro).
    private const float PisoSilencio = 0.0000316f;
    private static readonly HttpClient HttpTitulos = CrearHttpNavegador(TimeSpan.FromSeconds(10));

    private IWaveIn? _captura;
    private CancellationTokenSource? _ctsEmisor;
    private BlockingCollection<byte[]>? _colaPcm;
    private Thread? _hiloPcm;
    private volatile Process? _ffEmisor;
    private volatile TcpClient? _puente;
    private FdkAacEncoder? _fdk;
    private MetadataWatcher? _metadatos;
    // Si la salida está mandando; arranca en true para que un primer intento fallido ya cuente como corte.
    private volatile bool _enviando;
    private string? _ultimoMotivo;
    // El último título del archivo, para volver a publicarlo cuando la salida (re)conecta.
    private volatile string? _titulo;
    private long _ultimoProgreso;

    /// <summary>
    /// Everything after choosing the capture: tests hand it a capture of their own. Throws (and
    /// leaves nothing running) when the station can't go on air.
    /// </summary>
    internal void Start(IWaveIn captura)
    {
        _captura = captura;
        _ctsEmisor = new CancellationTokenSource();
        var ct = _ctsEmisor.Token;
        try
        {
            var encoder = new FFmpegEncoder();
            if (!encoder.FFmpegExists)
                throw new InvalidOperationException("No se encontró ffmpeg.exe junto al programa ni en el PATH.");
            var fmt = captura.WaveFormat;
            if (fmt.BitsPerSample != 32 && fmt.BitsPerSample != 16)
                throw new NotSupportedException($"formato de captura no soportado ({fmt}).");

            string codec = (_st.Codec ?? "aac").ToLowerInvariant();
            if (codec is "aac_he" or "aac_he_v2" && !encoder.HasLibfdkAac())
            {
                if (!FdkAacEncoder.IsAvailable())
                    throw new InvalidOperationException("AAC+ necesita libfdk-aac-2.dll junto al programa (o un ffmpeg con libfdk_aac).");
                _fdk = new FdkAacEncoder(fmt.SampleRate, Math.Min(fmt.Channels, 2), _st.Bitrate * 1000, codec == "aac_he_v2");
            }
            string args = ArgsEmisor(fmt, codec);

            AudioFormat = fmt;
            _colaPcm = new BlockingCollection<byte[]>(256);
            _enviando = true;
            _ultimoMotivo = null;
            captura.DataAvailable += AlCapturar;
            captura.RecordingStopped += AlCortarseCaptura;
            captura.StartRecording();

            _st.IsLive = true;
            _st.IsSilent = false;
            _hiloPcm = new Thread(() => AlimentarFfmpeg(ct)) { IsBackground = true, Name = "PCM " + _st.Name };
            _hiloPcm.Start();
            new Thread(() => SupervisarEmisor(args, codec, ct)) { IsBackground = true, Name = "FFmpeg " + _st.Name }.Start();

            if (!string.IsNullOrWhiteSpace(_st.MetadataFile))
            {
                // Solo una estación RENTATEC publica por el webhook del watcher; las demás, por su servidor.
                string clave = _st.Provider.Metadata == MetaMode.RentatecApi ? _st.StreamKey : "";
                _metadatos = new MetadataWatcher(_st.MetadataFile, clave, t => NuevoTitulo(t, ct), _log);
                _metadatos.Start();
            }
        }
        catch
        {
            DetenerEmisor();
            throw;
        }
    }

    private void DetenerEmisor()
    {
        var cts = _ctsEmisor;
        if (cts is null) return;   // no era un emisor
        _ctsEmisor = null;
        cts.Cancel();
        try { _metadatos?.Stop(); } catch { }
        _metadatos = null;
        var cap = _captura;
        _captura = null;
        if (cap is not null)
        {
            cap.DataAvailable -= AlCapturar;
            cap.RecordingStopped -= AlCortarseCaptura;
            try { cap.StopRecording(); } catch { }
            try { cap.Dispose(); } catch { }
        }
        MatarFfmpeg(_ffEmisor);
        try { _puente?.Dispose(); } catch { }
        // El codificador se libera solo cuando el hilo que lo usa ya terminó.
        if (_hiloPcm is null || _hiloPcm.Join(3000))
        {
            _fdk?.Dispose();
            _fdk = null;
        }
        _hiloPcm = null;
    }

    /// <summary>
    /// FFmpeg's arguments: PCM in on stdin (or ADTS already encoded by libfdk-aac-2.dll, only copied),
    /// the station's codec, bitrate, frequency and filter, its muxer, and the URL, or stdout for the
    /// Shoutcast bridge.
    /// </summary>
    private string ArgsEmisor(WaveFormat fmt, string codec)
    {
        string entrada, salida;
        if (_fdk is not null)
        {
            entrada = "-f aac -i pipe:0";
            salida = "-c:a copy";
        }
        else
        {
            entrada = $"-f {(fmt.BitsPerSample == 32 ? "f32le" : "s16le")} -ar {fmt.SampleRate} -ac {fmt.Channels} -i pipe:0";
            string filtro = _st.AudioFilter();
            string c = codec switch
            {
                "mp3" => "-c:a libmp3lame",
                "opus" => "-c:a libopus",
                "aac_he" => "-c:a libfdk_aac -profile:a aac_he",
                "aac_he_v2" => "-c:a libfdk_aac -profile:a aac_he_v2",
                _ => "-c:a aac"
            };
            // libopus solo codifica a 48 kHz (o sus divisores).
            int hz = codec == "opus" ? 48000 : _st.Frequency;
            salida = (filtro.Length > 0 ? $"-af \"{filtro}\" " : "") + $"{c} -b:a {_st.Bitrate}k -ar {hz}"
                     + (fmt.Channels > 2 ? " -ac 2" : "");
        }
        string destino = _st.Provider.UsesTcpBridge ? "pipe:1" : "\"" + _st.GetConstructedUrl().Replace("\"", "%22") + "\"";
        return $"-nostdin -hide_banner {entrada} {salida} {_st.GetMuxerArgs(codec)} {destino}";
    }

    private void AlCapturar(object? sender, WaveInEventArgs e)
    {
        if (e.BytesRecorded <= 0) return;
        var b = new byte[e.BytesRecorded];
        Buffer.BlockCopy(e.Buffer, 0, b, 0, e.BytesRecorded);
        // Si ffmpeg no da abasto, la cola llena descarta el bloque en vez de frenar la captura.
        _colaPcm?.TryAdd(b);
    }

    private void AlCortarseCaptura(object? sender, StoppedEventArgs e)
    {
        if (e.Exception is not null)
            _log($"\"{_st.Name}\": la captura de audio se cortó ({e.Exception.Message}); sigue al aire con silencio.");
    }

    /// <summary>
    /// Hands every PCM block to FFmpeg. When the capture delivers nothing for 100 ms (WASAPI
    /// loopback sends nothing while nothing plays) it feeds that much silence, so the stream
    /// stays up.
    /// </summary>
    private void AlimentarFfmpeg(CancellationToken ct)
    {
        var fmt = AudioFormat!;
        var cola = _colaPcm!;
        var ultimo = DateTime.UtcNow;
        var ultimoSonido = DateTime.UtcNow;
        short[] pcm16 = Array.Empty<short>();
        while (!ct.IsCancellationRequested)
        {
            if (!cola.TryTake(out var bloque, 50))
            {
                var falta = DateTime.UtcNow - ultimo;
                if (falta.TotalMilliseconds < 100) continue;
                int n = (int)(Math.Min(falta.TotalSeconds, 1) * fmt.AverageBytesPerSecond);
                bloque = new byte[n - n % fmt.BlockAlign];   // silencio inyectado
            }
            ultimo = DateTime.UtcNow;

            try { Audio?.Invoke(bloque, bloque.Length); } catch { /* quien graba no corta el aire */ }

            var (l, r) = PicosDe(bloque, fmt);
            _onPeaks(_st.Id, ADbfs(l), ADbfs(r));
            if (l > PisoSilencio || r > PisoSilencio)
            {
                ultimoSonido = ultimo;
                if (_st.IsSilent) { _st.IsSilent = false; _onSilence(_st.Id, false); }
            }
            else if (!_st.IsSilent && (ultimo - ultimoSonido).TotalSeconds >= SegundosSilencio)
            {
                _st.IsSilent = true;
                _onSilence(_st.Id, true);
            }

            var p = _ffEmisor;
            if (p is null) continue;
            try
            {
                var stdin = p.StandardInput.BaseStream;
                if (_fdk is not null)
                {
                    int cuenta = A16Bits(bloque, fmt, ref pcm16);
                    _fdk.Encode(pcm16, cuenta, stdin);
                }
                else
                {
                    stdin.Write(bloque, 0, bloque.Length);
                }
                stdin.Flush();
            }
            catch { /* ffmpeg se cayó: el supervisor lo vuelve a lanzar */ }
        }
    }

    /// <summary>Pico lineal del canal izquierdo y del derecho (el mismo en mono).</summary>
    private static (float l, float r) PicosDe(byte[] b, WaveFormat fmt)
    {
        float l = 0, r = 0;
        int ancho = fmt.BitsPerSample / 8;
        for (int i = 0; i + fmt.BlockAlign <= b.Length; i += fmt.BlockAlign)
        {
            float iz = Math.Abs(Muestra(b, i, ancho));
            float de = fmt.Channels > 1 ? Math.Abs(Muestra(b, i + ancho, ancho)) : iz;
            if (iz > l) l = iz;
            if (de > r) r = de;
        }
        return (l, r);
    }

    private static float Muestra(byte[] b, int i, int ancho) =>
        ancho == 4 ? BitConverter.ToSingle(b, i) : BitConverter.ToInt16(b, i) / 32768f;

    private static float ADbfs(float pico) => pico <= 0 ? -90f : Math.Max(-90f, 20f * MathF.Log10(pico));

    /// <summary>El bloque en 16 bits con los dos primeros canales, para libfdk-aac; devuelve cuántas muestras.</summary>
    private static int A16Bits(byte[] b, WaveFormat fmt, ref short[] pcm)
    {
        int ancho = fmt.BitsPerSample / 8, canales = Math.Min(fmt.Channels, 2);
        int tramas = b.Length / fmt.BlockAlign;
        if (pcm.Length < tramas * canales) pcm = new short[tramas * canales];
        int k = 0;
        for (int t = 0; t < tramas; t++)
            for (int c = 0; c < canales; c++)
                pcm[k++] = (short)Math.Clamp(Muestra(b, t * fmt.BlockAlign + c * ancho, ancho) * 32767f, -32768f, 32767f);
        return k;
    }

    /// <summary>Lanza ffmpeg una y otra vez hasta Stop: cada corte se avisa y se reintenta tras una pausa.</summary>
    private void SupervisarEmisor(string args, string codec, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            string motivo;
            try { motivo = EmitirUnaVez(args, codec, ct); }
            catch (Exception ex) { motivo = ex.Message; }
            if (ct.IsCancellationRequested) break;

            if (_enviando)
            {
                _enviando = false;
                _onConnection(_st.Id, false);
                _onState(_st.Id, false);
            }
            if (motivo != _ultimoMotivo)
            {
                _ultimoMotivo = motivo;
                _log($"\"{_st.Name}\": la salida se cortó ({motivo}); reintento en {SegundosReintento} s.");
            }
            ct.WaitHandle.WaitOne(SegundosReintento * 1000);
        }
    }

    /// <summary>Una sesión de ffmpeg (y del puente Shoutcast si hace falta) hasta que se corta; devuelve por qué.</summary>
    private string EmitirUnaVez(string args, string codec, CancellationToken ct)
    {
        TcpClient? puente = null;
        try
        {
            if (_st.Provider.UsesTcpBridge)
            {
                puente = ShoutcastBridge.Conectar(_st.Provider.BuildBridgeTarget(_st, codec)!, _log, ct);
                _puente = puente;
                if (ct.IsCancellationRequested) return "detenida";
            }

            using var p = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = FFmpegEncoder.Ruta, Arguments = args, UseShellExecute = false,
                    RedirectStandardInput = true, RedirectStandardError = true,
                    RedirectStandardOutput = puente is not null, CreateNoWindow = true
                }
            };
            p.Start();
            // Un SRT que escucha no avanza hasta que el otro extremo llama: no cuenta como trabado.
            bool escucha = _st.Provider is SrtProtocol && string.Equals(_st.SrtMode, "listener", StringComparison.OrdinalIgnoreCase);
            Volatile.Write(ref _ultimoProgreso, escucha ? long.MaxValue : Environment.TickCount64);
            _ffEmisor = p;
            if (ct.IsCancellationRequested) { MatarFfmpeg(p); return "detenida"; }
            var lector = Task.Run(() => LeerProgreso(p));

            string? motivo = null;
            if (puente is not null)
            {
                try { p.StandardOutput.BaseStream.CopyTo(puente.GetStream()); }
                catch (Exception ex) when (!p.HasExited) { motivo = "el servidor cortó la conexión: " + ex.Message; }
            }
            else
            {
                while (!p.WaitForExit(1000))
                    if (Environment.TickCount64 - Volatile.Read(ref _ultimoProgreso) > SegundosSinProgreso * 1000)
                    {
                        motivo = $"FFmpeg no avanzó en {SegundosSinProgreso} s";
                        break;
                    }
            }
            MatarFfmpeg(p);
            p.WaitForExit(2000);
            // El lector termina antes de avisar el corte, para que un progreso tardío no lo desmienta.
            lector.Wait(2000);
            _ffEmisor = null;
            if (motivo is not null) return motivo;
            string? error = lector.IsCompleted ? lector.Result : null;
            return error ?? $"FFmpeg terminó (código {(p.HasExited ? p.ExitCode : -1)})";
        }
        finally
        {
            _puente = null;
            puente?.Dispose();
        }
    }

    /// <summary>
    /// Reads FFmpeg's progress lines into onStats; the first one after a cut means it sends
    /// again. Returns the last error line, for the log.
    /// </summary>
    private string? LeerProgreso(Process p)
    {
        string? error = null;
        bool primera = true;
        try
        {
            string? linea;
            while ((linea = p.StandardError.ReadLine()) != null)
            {
                var m = Regex.Match(linea, @"time=(?<t>\d{2}:\d{2}:\d{2}\.\d{2}).*bitrate=\s*(?<b>\S+).*speed=\s*(?<s>\S+)");
                if (m.Success)
                {
                    Volatile.Write(ref _ultimoProgreso, Environment.TickCount64);
                    // El servidor recién toma títulos con la fuente conectada: va de nuevo el último.
                    if (primera)
                    {
                        primera = false;
                        if (_titulo is { } t) PublicarTitulo(t);
                    }
                    if (!_enviando)
                    {
                        _enviando = true;
                        _ultimoMotivo = null;
                        _onState(_st.Id, true);
                        _onConnection(_st.Id, true);
                    }
                    string b = m.Groups["b"].Value;
                    _onStats(_st.Id, m.Groups["t"].Value,
                             b.EndsWith("kbits/s") ? b[..^"kbits/s".Length] + " kbps" : "", m.Groups["s"].Value);
                }
                else if (Regex.IsMatch(linea, "error|failed|refused|denied|invalid|unable|timed out|not found", RegexOptions.IgnoreCase))
                {
                    // ffmpeg repite la URL con la clave: al log va enmascarada.
                    error = linea.Trim().Replace(_st.GetConstructedUrl(), _st.GetDisplayUrl());
                }
            }
        }
        catch { /* el proceso murió */ }
        return error;
    }

    private static void MatarFfmpeg(Process? p)
    {
        try { if (p is not null && !p.HasExited) p.Kill(); } catch { }
    }

    // ---------------- títulos ----------------

    /// <summary>Cada título nuevo del archivo: a la app y, según el protocolo, al servidor.</summary>
    private void NuevoTitulo(string titulo, CancellationToken ct)
    {
        if (ct.IsCancellationRequested) return;
        _onSong(_st.Id, titulo);
        _titulo = titulo;
        PublicarTitulo(titulo);
    }

    /// <summary>El título al admin de Icecast o Shoutcast; un fallo queda en el log y nunca corta el aire.</summary>
    private void PublicarTitulo(string titulo)
    {
        // RENTATEC: el webhook del propio MetadataWatcher ya lo publica.
        if (_st.Provider.Metadata is not (MetaMode.IcecastAdmin or MetaMode.ShoutcastAdmin)) return;
        if (_st.Provider.BuildMetadataPush(_st, titulo) is not { } push) return;
        _ = Task.Run(async () =>
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, push.url);
                if (!string.IsNullOrEmpty(push.user) && !string.IsNullOrEmpty(push.pass))
                    req.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(push.user + ":" + push.pass)));
                using var resp = await HttpTitulos.SendAsync(req);
                if (!resp.IsSuccessStatusCode)
                    _log($"Metadata: el servidor no tomó el título ({(int)resp.StatusCode} {resp.ReasonPhrase}).");
            }
            catch (Exception ex)
            {
                _log("Metadata: no se pudo enviar el título al servidor: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// El admin.cgi de Shoutcast y sus páginas de estado solo atienden a quien se presenta como
    /// navegador; a los demás les mandan el audio. La ventana lo usa también para los oyentes.
    /// </summary>
    internal static HttpClient CrearHttpNavegador(TimeSpan espera)
    {
        var http = new HttpClient { Timeout = espera };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (EvvaDor)");
        return http;
    }
}

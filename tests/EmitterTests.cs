using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using EvvaDor;
using NAudio.Wave;
using Xunit;

namespace EvvaDor.Tests;

/// <summary>El emisor de StationRuntime con FFmpeg de verdad contra servidores de la prueba en 127.0.0.1.</summary>
public class EmitterTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the ffmpeg.exe link is checked before every
    /// test; EnlazarFfmpeg skips it when it already exists.
    /// </summary>
    public EmitterTests() => Ayuda.EnlazarFfmpeg();

    /// <summary>Captura de NAudio para la prueba: un tono en float estéreo cada 20 ms, o nada.</summary>
    private sealed class Captura : IWaveIn
    {
        /// <summary>
        /// 32-bit float stereo at 48 kHz, one of the two sample widths Start accepts; each frame is
        /// 8 bytes.
        /// </summary>
        public WaveFormat WaveFormat { get; set; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
        /// <summary>
        /// When false, Bloque delivers nothing, as WASAPI loopback does while nothing plays. It is
        /// volatile because the test thread flips it while timer callbacks read it.
        /// </summary>
        public volatile bool Suena = true;
        public event EventHandler<WaveInEventArgs>? DataAvailable;
        public event EventHandler<StoppedEventArgs>? RecordingStopped;
        private Timer? _t;
        /// <summary>
        /// Running sample index, so the sine continues across blocks without a phase jump.
        /// </summary>
        private int _n;

        /// <summary>
        /// Fires at once and then every 20 ms on thread-pool threads, matching the block length
        /// built in Bloque.
        /// </summary>
        public void StartRecording() => _t = new Timer(_ => Bloque(), null, 0, 20);
        /// <summary>
        /// Raises RecordingStopped without an exception, so the runtime's handler logs nothing.
        /// </summary>
        public void StopRecording() { _t?.Dispose(); RecordingStopped?.Invoke(this, new StoppedEventArgs()); }
        public void Dispose() => _t?.Dispose();

        private void Bloque()
        {
            if (!Suena) return;
            // 960 frames at 48000 Hz is 20 ms; at 8 bytes a frame that is 7680 bytes.
            var b = new byte[960 * 8];
            for (int i = 0; i < 960; i++, _n++)
            {
                // A 440 Hz tone at amplitude 0.5, far above the silence floor; the same bytes go
                // to the left channel at offset 0 and the right at offset 4.
                var m = BitConverter.GetBytes(0.5f * MathF.Sin(_n * 2 * MathF.PI * 440 / 48000));
                m.CopyTo(b, i * 8);
                m.CopyTo(b, i * 8 + 4);
            }
            DataAvailable?.Invoke(this, new WaveInEventArgs(b, b.Length));
        }
    }

    private sealed class Eventos
    {
        /// <summary>
        /// Callbacks arrive from the PCM thread, the supervisor and the progress reader, hence
        /// concurrent queues and an Interlocked counter.
        /// </summary>
        public readonly ConcurrentQueue<string> Log = new(), Canciones = new();
        public readonly ConcurrentQueue<bool> Silencio = new(), Conexion = new();
        public int Stats;

        /// <summary>
        /// Log lines, silence and connection flags and song titles are kept in arrival order; stats
        /// are only counted; state and peaks are ignored.
        /// </summary>
        public StationRuntime Motor(Station st) => new(st, Log.Enqueue,
            (_, _, _, _) => Interlocked.Increment(ref Stats), (_, _) => { }, (_, t) => Canciones.Enqueue(t),
            (_, s) => Silencio.Enqueue(s), (_, c) => Conexion.Enqueue(c), (_, _, _) => { });
    }

    /// <summary>
    /// Checks the condition before sleeping, so one that already holds returns true at once;
    /// otherwise polls every 50 ms and returns false once ms have passed.
    /// </summary>
    private static bool Esperar(Func<bool> cond, int ms)
    {
        var sw = Stopwatch.StartNew();
        while (!cond())
        {
            if (sw.ElapsedMilliseconds > ms) return false;
            Thread.Sleep(50);
        }
        return true;
    }

    /// <summary>
    /// Reads one byte at a time, so nothing past fin is consumed, such as audio that follows the
    /// headers. Bytes become chars one to one, and a closed stream returns whatever was read.
    /// </summary>
    private static string LeerHasta(Stream s, string fin)
    {
        var sb = new StringBuilder();
        while (!sb.ToString().EndsWith(fin))
        {
            int c = s.ReadByte();
            if (c < 0) break;
            sb.Append((char)c);
        }
        return sb.ToString();
    }

    private static void Escribir(Stream s, string texto) => s.Write(Encoding.ASCII.GetBytes(texto));

    private static (UdpClient rx, Station st) EstacionUdp()
    {
        // Port 0 gets a free port, which then becomes the station's server port so ffmpeg sends
        // its UDP datagrams here; the 10 s timeout makes a missing stream fail instead of hang.
        var rx = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        rx.Client.ReceiveTimeout = 10000;
        int puerto = ((IPEndPoint)rx.Client.LocalEndPoint!).Port;
        return (rx, new Station { ProtocolType = "UDP", ServerHost = "127.0.0.1", ServerPort = puerto, Bitrate = 64 });
    }

    [Fact]
    public void Udp_llegan_paquetes_y_progreso_y_Stop_lo_corta()
    {
        var (rx, st) = EstacionUdp();
        using var _ = rx;
        var ev = new Eventos();
        var rt = ev.Motor(st);
        var ep = new IPEndPoint(IPAddress.Any, 0);
        rt.Start(new Captura());
        try
        {
            Assert.True(st.IsLive);
            Assert.NotEmpty(rx.Receive(ref ep));
            Assert.True(Esperar(() => ev.Stats > 0, 10000));
        }
        finally { rt.Stop(); }

        Assert.False(st.IsLive);
        // Lo que quedó en vuelo se vacía; después no llega nada más.
        rx.Client.ReceiveTimeout = 1500;
        bool callado = false;
        var fin = DateTime.UtcNow.AddSeconds(6);
        while (!callado && DateTime.UtcNow < fin)
        {
            try { rx.Receive(ref ep); }
            catch (SocketException) { callado = true; }
        }
        Assert.True(callado);
    }

    [Fact]
    public void Sin_PCM_se_inyecta_silencio_y_se_avisa_hasta_que_vuelve_el_sonido()
    {
        var (rx, st) = EstacionUdp();
        using var _ = rx;
        var ev = new Eventos();
        var rt = ev.Motor(st);
        long pcm = 0;
        // Counts the bytes raised through Audio, to show that the injected silence also reaches
        // recording.
        rt.Audio += (_, n) => Interlocked.Add(ref pcm, n);
        var captura = new Captura { Suena = false };
        var ep = new IPEndPoint(IPAddress.Any, 0);
        var reloj = Stopwatch.StartNew();
        rt.Start(captura);
        try
        {
            // La captura no entrega nada y el stream sigue saliendo.
            Assert.NotEmpty(rx.Receive(ref ep));
            // Waits up to SegundosSilencio + 5 s, 10 s with the current constant.
            Assert.True(Esperar(() => ev.Silencio.Contains(true), (StationRuntime.SegundosSilencio + 5) * 1000));
            // The clock starts before Start, so the warning must not come earlier than
            // SegundosSilencio, give or take 300 ms of slack.
            Assert.True(reloj.ElapsedMilliseconds >= StationRuntime.SegundosSilencio * 1000 - 300);
            Assert.True(st.IsSilent);
            Assert.Same(captura.WaveFormat, rt.AudioFormat);
            // The capture delivered nothing, so every byte counted here was injected silence.
            Assert.True(Interlocked.Read(ref pcm) > 0);

            captura.Suena = true;
            // The first block above the floor clears the flag, so it should appear within one or
            // two timer ticks.
            Assert.True(Esperar(() => ev.Silencio.Contains(false), 3000));
            Assert.False(st.IsSilent);
        }
        finally { rt.Stop(); }
    }

    [Fact]
    public void Caida_de_la_salida_se_avisa_y_se_reintenta()
    {
        // The port is released right away, so ffmpeg's RTMP connection is refused until the
        // listener below starts.
        int puerto = Ayuda.PuertoLibre();
        var st = new Station { ProtocolType = "RTMP", ServerHost = "127.0.0.1", ServerPort = puerto, StreamKey = "live/clave" };
        var ev = new Eventos();
        var rt = ev.Motor(st);
        var server = new TcpListener(IPAddress.Loopback, puerto);
        rt.Start(new Captura());
        try
        {
            // Nadie escucha: ffmpeg no conecta y termina.
            Assert.True(Esperar(() => ev.Conexion.Contains(false), 10000));
            Assert.True(Esperar(() => ev.Log.Any(l => l.Contains("se cortó")), 10000));
            // Error lines have the constructed URL replaced by the display URL, so the stream key
            // must not appear in the log.
            Assert.DoesNotContain(ev.Log, l => l.Contains("live/clave"));

            server.Start();
            var acepta = server.AcceptTcpClientAsync();
            // The retry comes after the SegundosReintento pause; 3 + 8 s leaves room for ffmpeg's
            // start-up.
            Assert.True(acepta.Wait((StationRuntime.SegundosReintento + 8) * 1000));
            acepta.Result.Dispose();
        }
        finally
        {
            rt.Stop();
            server.Stop();
        }
    }

    [Theory]
    [InlineData("SHOUTCAST_V1", true, "secreto\r\n")]
    [InlineData("SHOUTCAST_V2", false, "secreto:#2\r\n")]
    public void Shoutcast_saluda_y_manda_el_audio_tras_el_OK(string protocolo, bool enElSiguiente, string saludo)
    {
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        int puerto = ((IPEndPoint)server.LocalEndpoint).Port;
        // Sin puerto de fuente propio, el del servidor (puerto - 1, cerrado) rechaza y el puente prueba el siguiente.
        var st = new Station
        {
            ProtocolType = protocolo, ServerHost = "127.0.0.1", ServerPort = enElSiguiente ? puerto - 1 : puerto,
            Password = "secreto", Sid = "2", Codec = "mp3", Bitrate = 64, Name = "Radio Prueba"
        };
        var ev = new Eventos();
        var rt = ev.Motor(st);
        rt.Start(new Captura());
        try
        {
            var acepta = server.AcceptTcpClientAsync();
            Assert.True(acepta.Wait(10000));
            using var c = acepta.Result;
            var s = c.GetStream();
            s.ReadTimeout = 10000;
            Assert.Equal(saludo, LeerHasta(s, "\n"));
            // Answers as a server that accepts the source; the assertions below expect the header
            // block, ended by a blank line, only after this reply.
            Escribir(s, "OK2\r\nicy-caps:11\r\n\r\n");
            string cabeceras = LeerHasta(s, "\r\n\r\n");
            // content-type comes from the mp3 codec, icy-name from Name and icy-br from Bitrate
            // 64.
            Assert.Contains("content-type:audio/mpeg\r\n", cabeceras);
            Assert.Contains("icy-name:Radio Prueba\r\n", cabeceras);
            Assert.Contains("icy-br:64\r\n", cabeceras);
            // Después del OK llega el MP3 de ffmpeg.
            Assert.True(s.Read(new byte[4096]) > 0);
            Assert.True(Esperar(() => ev.Stats > 0, 10000));
        }
        finally
        {
            rt.Stop();
            server.Stop();
        }
    }

    [Fact]
    public void Shoutcast_con_clave_rechazada_es_una_caida_y_reintenta()
    {
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        int puerto = ((IPEndPoint)server.LocalEndpoint).Port;
        var st = new Station
        {
            ProtocolType = "SHOUTCAST_V1", ServerHost = "127.0.0.1", ServerPort = puerto, ShoutSourcePort = puerto,
            Password = "mala", Codec = "mp3", Bitrate = 64
        };
        var ev = new Eventos();
        var rt = ev.Motor(st);
        rt.Start(new Captura());
        try
        {
            var primera = server.AcceptTcpClientAsync();
            Assert.True(primera.Wait(10000));
            using (var c = primera.Result)
            {
                var s = c.GetStream();
                LeerHasta(s, "\n");
                // The rejection reply; the using block then closes the connection.
                Escribir(s, "invalid password\r\n");
            }
            Assert.True(Esperar(() => ev.Conexion.Contains(false), 5000));
            // The server's reply text is expected in the log as the reason for the cut.
            Assert.True(Esperar(() => ev.Log.Any(l => l.Contains("invalid password")), 10000));

            // El reintento llega y, con el OK, la estación vuelve a mandar.
            var segunda = server.AcceptTcpClientAsync();
            Assert.True(segunda.Wait((StationRuntime.SegundosReintento + 8) * 1000));
            using var c2 = segunda.Result;
            var s2 = c2.GetStream();
            LeerHasta(s2, "\n");
            Escribir(s2, "OK2\r\n\r\n");
            // Drains the audio so ffmpeg's output never blocks; the first progress line then
            // reports the connection.
            _ = s2.CopyToAsync(Stream.Null);
            Assert.True(Esperar(() => ev.Conexion.Contains(true), 10000));
        }
        finally
        {
            rt.Stop();
            server.Stop();
        }
    }

    [Fact]
    public void Titulo_del_archivo_llega_una_vez_y_se_publica_en_el_admin_de_Icecast()
    {
        int puerto = Ayuda.PuertoLibre();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{puerto}/");
        http.Start();
        var pedidos = new ConcurrentQueue<(string url, string? auth)>();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await http.GetContextAsync(); }
                catch { break; }
                // El PUT de ffmpeg (la fuente) se rechaza; solo interesa el título.
                bool meta = ctx.Request.Url!.AbsolutePath == "/admin/metadata";
                if (meta) pedidos.Enqueue((ctx.Request.RawUrl!, ctx.Request.Headers["Authorization"]));
                // Anything other than the admin path gets 404, so ffmpeg's source connection keeps
                // failing; the title is still pushed because NuevoTitulo publishes whether or not
                // the source is connected.
                try { ctx.Response.StatusCode = meta ? 200 : 404; ctx.Response.Close(); }
                catch { }
            }
        });
        var archivo = Path.GetTempFileName();
        File.WriteAllText(archivo, "Artista - Tema\n");
        var st = new Station
        {
            ProtocolType = "ICECAST", ServerHost = "127.0.0.1", ServerPort = puerto, Mount = "radio",
            Username = "", Password = "clave", MetadataFile = archivo
        };
        var ev = new Eventos();
        var rt = ev.Motor(st);
        rt.Start(new Captura());
        try
        {
            Assert.True(Esperar(() => !pedidos.IsEmpty, 10000), string.Join("\n", ev.Log));
            Assert.True(pedidos.TryPeek(out var p));
            // The expected URL has the mount with a leading slash and the space in the title
            // escaped as %20.
            Assert.Equal("/admin/metadata?mount=/radio&mode=updinfo&song=Artista%20-%20Tema", p.url);
            // A blank Username is expected to authenticate as the user source.
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("source:clave")), p.auth);

            // El mismo título reescrito no cuenta; uno nuevo sí.
            File.WriteAllText(archivo, "Artista - Tema\n");
            // Gives the watcher time to see the identical rewrite on its own before the title
            // changes.
            Thread.Sleep(700);
            File.WriteAllText(archivo, "Otro - Tema\n");
            Assert.True(Esperar(() => ev.Canciones.Count >= 2, 5000));
            // Exactly two songs, in order, show that the rewrite of the same title raised nothing.
            Assert.Equal(new[] { "Artista - Tema", "Otro - Tema" }, ev.Canciones.ToArray());
            // Una estación Icecast no publica por el webhook de RENTATEC.
            Assert.DoesNotContain(ev.Log, l => l.Contains("Webhook"));
        }
        finally
        {
            rt.Stop();
            File.Delete(archivo);
        }
    }
}

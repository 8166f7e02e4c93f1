using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using EvvaDor;
using NAudio.Wave;
using Xunit;

namespace EvvaDor.Tests;

public class ReceiverTests
{
    /// <summary>Un WAV de 3 s: seno de 440 Hz a media escala (-6 dBFS), 48 kHz estéreo s16.
    /// Con -fflags nobuffer el ffmpeg 5.1 pierde cerca del primer segundo: uno de 1 s no da audio.</summary>
    private static byte[] Wav()
    {
        const int sr = 48_000, frames = 3 * sr;
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write("RIFF"u8); w.Write(36 + frames * 4); w.Write("WAVEfmt "u8);
        w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(sr); w.Write(sr * 4); w.Write((short)4); w.Write((short)16);
        w.Write("data"u8); w.Write(frames * 4);
        for (var i = 0; i < frames; i++)
        {
            var v = (short)(16384 * Math.Sin(2 * Math.PI * 440 * i / sr));
            w.Write(v); w.Write(v);
        }
        return ms.ToArray();
    }

    /// <summary>Sirve el tono por HTTP en 127.0.0.1 y cuenta los pedidos.</summary>
    private static HttpListener Servir(out string url, Action alPedir)
    {
        var wav = Wav();
        var http = new HttpListener();
        url = $"http://127.0.0.1:{Ayuda.PuertoLibre()}/";
        http.Prefixes.Add(url);
        http.Start();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                try
                {
                    var ctx = await http.GetContextAsync();
                    alPedir();
                    ctx.Response.ContentType = "audio/wav";
                    ctx.Response.ContentLength64 = wav.Length;
                    await ctx.Response.OutputStream.WriteAsync(wav);
                    ctx.Response.Close();
                }
                catch { }
            }
        });
        return http;
    }

    [Fact]
    public void Receptor_sin_emisor_pasa_a_la_url_de_la_lista_y_Stop_lo_termina()
    {
        Ayuda.EnlazarFfmpeg();
        var http = Servir(out var url, () => { });

        // El enlace propio: SRT caller a un puerto de loopback donde nadie emite.
        var st = new Station
        {
            StationMode = "decoder", ProtocolType = "SRT", SrtMode = "caller",
            ServerHost = "127.0.0.1", ServerPort = Ayuda.PuertoLibre(), FailoverSeconds = 3, FailoverEnabled = true,
            RxPlaylist = { new RxItem { Tipo = "url", Ruta = url + "tono.wav" } }
        };
        var canciones = new ConcurrentQueue<string>();
        var picos = new ConcurrentQueue<float>();
        long pcm = 0;
        var rt = new StationRuntime(st, _ => { }, (_, _, _, _) => { }, (_, _) => { },
            (id, t) => { if (id == st.Id) canciones.Enqueue(t); }, (_, _) => { }, (_, _) => { },
            (_, l, r) => { picos.Enqueue(l); picos.Enqueue(r); });
        rt.Audio += (_, n) => Interlocked.Add(ref pcm, n);
        try
        {
            rt.StartReceiver();
            Assert.True(st.IsLive);
            Assert.NotNull(rt.Playlist);

            var limite = DateTime.UtcNow.AddSeconds(25);
            while (DateTime.UtcNow < limite && !(st.RxSonando.Contains("tono.wav") && picos.Any(p => p > -90f)))
                Thread.Sleep(200);

            Assert.Contains("tono.wav", st.RxSonando);
            Assert.Contains(canciones, c => c.Contains("tono.wav"));
            Assert.Equal(1, rt.Playlist!.Actual);
            // Picos en dBFS: el seno a media escala da unos -6 dB.
            Assert.InRange(picos.Max(), -9f, -3f);
            Assert.True(Interlocked.Read(ref pcm) > 0);
            Assert.Equal(WaveFormatEncoding.IeeeFloat, rt.AudioFormat!.Encoding);
            Assert.Equal(48_000, rt.AudioFormat.SampleRate);
        }
        finally
        {
            rt.Stop();
            http.Stop();
        }
        Assert.False(st.IsLive);
        Assert.Equal("", st.RxSonando);
        Assert.Null(rt.Playlist);
    }

    [Fact]
    public void Receptor_sin_la_casilla_de_respaldo_no_pasa_a_la_lista()
    {
        Ayuda.EnlazarFfmpeg();
        var pedidos = 0;
        var http = Servir(out var url, () => Interlocked.Increment(ref pedidos));
        var st = new Station
        {
            StationMode = "decoder", ProtocolType = "SRT", SrtMode = "caller",
            ServerHost = "127.0.0.1", ServerPort = Ayuda.PuertoLibre(), FailoverSeconds = 3, FailoverEnabled = false,
            RxPlaylist = { new RxItem { Tipo = "url", Ruta = url + "tono.wav" } }
        };
        var rt = new StationRuntime(st, _ => { }, (_, _, _, _) => { }, (_, _) => { },
            (_, _) => { }, (_, _) => { }, (_, _) => { }, (_, _, _) => { });
        try
        {
            rt.StartReceiver();
            // Pasado el plazo de caída y el reintento, sigue en su enlace.
            Thread.Sleep(10_000);
            Assert.Equal(0, rt.Playlist!.Actual);
            Assert.Equal("", st.RxSonando);
            Assert.Equal(0, Volatile.Read(ref pedidos));
        }
        finally
        {
            rt.Stop();
            http.Stop();
        }
    }
}

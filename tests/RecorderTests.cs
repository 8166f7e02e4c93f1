using System.Collections.Concurrent;
using System.Diagnostics;
using EvvaDor;
using NAudio.Wave;
using Xunit;

namespace EvvaDor.Tests;

public class RecorderTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "evvador-rec-" + Guid.NewGuid().ToString("N"));
    private readonly ConcurrentQueue<string> _log = new();

    public RecorderTests() => Ayuda.EnlazarFfmpeg();

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch { }
    }

    // Un segundo de tono en bloques de 100 ms, como los entrega el motor.
    private static void Alimentar(StationRecorder.Toma toma, WaveFormat fmt)
    {
        int frames = fmt.SampleRate / 10;
        var buf = new byte[frames * fmt.BlockAlign];
        for (int b = 0, k = 0; b < 10; b++)
        {
            for (int i = 0; i < frames; i++, k++)
            {
                float v = 0.3f * MathF.Sin(2 * MathF.PI * 440 * k / fmt.SampleRate);
                for (int c = 0; c < fmt.Channels; c++)
                {
                    int at = (i * fmt.Channels + c) * (fmt.BitsPerSample / 8);
                    if (fmt.Encoding == WaveFormatEncoding.IeeeFloat) BitConverter.TryWriteBytes(buf.AsSpan(at), v);
                    else BitConverter.TryWriteBytes(buf.AsSpan(at), (short)(v * short.MaxValue));
                }
            }
            toma.Escribir(buf, buf.Length);
        }
    }

    // codec y duración según ffprobe
    private static (string codec, double segundos) Probar(string archivo)
    {
        var p = Process.Start(new ProcessStartInfo("/usr/bin/ffprobe",
            $"-v error -select_streams a:0 -show_entries stream=codec_name:format=duration -of default=nw=1:nk=1 \"{archivo}\"")
        { RedirectStandardOutput = true })!;
        var lineas = p.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.True(p.WaitForExit(10_000));
        Assert.Equal(0, p.ExitCode);
        return (lineas[0].Trim(), double.Parse(lineas[1], System.Globalization.CultureInfo.InvariantCulture));
    }

    [Theory]
    [InlineData("mp3", ".mp3", "mp3")]
    [InlineData("aac", ".m4a", "aac")]
    public void El_audio_entregado_queda_en_un_archivo_del_formato_elegido(string formato, string ext, string codec)
    {
        var rec = new StationRecorder(_log.Enqueue);
        var fmt = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
        var toma = rec.Grabar(_dir, "Radio Uno", fmt, formato, 128);
        Assert.NotNull(toma);
        Assert.True(rec.IsRecording);

        Alimentar(toma!, fmt);
        rec.Stop();

        Assert.False(rec.IsRecording);
        var archivo = Assert.Single(Directory.GetFiles(Path.Combine(_dir, "Radio Uno")));
        Assert.Equal(ext, Path.GetExtension(archivo));
        var (c, s) = Probar(archivo);
        Assert.Equal(codec, c);
        Assert.InRange(s, 0.8, 1.3);
    }

    [Fact]
    public void El_temporizador_corta_la_toma_solo()
    {
        using var parado = new ManualResetEventSlim();
        var rec = new StationRecorder(_log.Enqueue, parado.Set);
        var fmt = new WaveFormat(44100, 16, 1);
        var toma = rec.Grabar(_dir, "Radio Dos", fmt, "mp3", 64);
        Alimentar(toma!, fmt);
        rec.Limitar(TimeSpan.FromMilliseconds(500));

        Assert.True(parado.Wait(TimeSpan.FromSeconds(10)), string.Join("\n", _log));
        Assert.False(rec.IsRecording);
        var archivo = Assert.Single(Directory.GetFiles(Path.Combine(_dir, "Radio Dos")));
        Assert.InRange(Probar(archivo).segundos, 0.8, 1.3);
    }
}

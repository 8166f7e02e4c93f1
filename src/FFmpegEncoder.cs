using System.Diagnostics;
using System.IO;

namespace EvvaDor;

/// <summary>Dónde está ffmpeg.exe y qué sabe hacer.</summary>
public class FFmpegEncoder
{
    private static bool? _enPath;
    private static bool? _fdk;

    /// <summary>ffmpeg.exe junto al programa; si no está, "ffmpeg.exe" a secas para que lo busque el PATH.</summary>
    internal static string Ruta
    {
        get
        {
            var local = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe");
            return File.Exists(local) ? local : "ffmpeg.exe";
        }
    }

    /// <summary>
    /// The local file is looked for every time (a download can drop it there); whether the PATH has
    /// one is asked once per run.
    /// </summary>
    public bool FFmpegExists =>
        File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe"))
        || (_enPath ??= Correr("ffmpeg.exe", "-hide_banner -version") is not null);

    /// <summary>Si el ffmpeg que se usa trae el codificador libfdk_aac. Se pregunta una vez, cuando ffmpeg corre.</summary>
    public bool HasLibfdkAac()
    {
        if (_fdk is bool sabido) return sabido;
        var salida = Correr(Ruta, "-hide_banner -encoders");
        if (salida is null) return false;
        _fdk = salida.Contains(" libfdk_aac ");
        return _fdk.Value;
    }

    /// <summary>La salida de ffmpeg con esos argumentos; null si no arrancó.</summary>
    private static string? Correr(string exe, string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                CreateNoWindow = true
            });
            if (p is null) return null;
            var err = p.StandardError.ReadToEndAsync();
            string salida = p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
            return salida + err.Result;
        }
        catch
        {
            return null;
        }
    }
}

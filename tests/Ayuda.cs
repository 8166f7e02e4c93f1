using System.Net;
using System.Net.Sockets;

namespace EvvaDor.Tests;

/// <summary>Lo que comparten las pruebas que corren FFmpeg o sirven en 127.0.0.1.</summary>
internal static class Ayuda
{
    /// <summary>El programa busca ffmpeg.exe junto a sí: acá es un enlace al FFmpeg de Debian.</summary>
    public static void EnlazarFfmpeg()
    {
        var link = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
        try { if (!File.Exists(link)) File.CreateSymbolicLink(link, "/usr/bin/ffmpeg"); }
        catch (IOException) { /* otra clase de pruebas lo creó recién */ }
    }

    public static int PuertoLibre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }
}

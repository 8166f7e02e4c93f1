using System.IO;
using System.Net.Sockets;
using System.Text;

namespace EvvaDor;

/// <summary>
/// Fuente Shoutcast v1/v2: ffmpeg no habla el protocolo, así que el puente se presenta al servidor
/// con la contraseña, espera su OK y manda las cabeceras del stream; después se le copia lo que
/// sale de ffmpeg (MP3 o ADTS).
/// </summary>
internal static class ShoutcastBridge
{
    private const int EsperaMs = 10_000;

    /// <summary>
    /// Connects and greets; throws with the server's answer when it doesn't say OK. Without a source
    /// port of its own, a refusal on the server port is retried on the next one, where classic
    /// servers take sources.
    /// </summary>
    public static TcpClient Conectar(ShoutcastTarget t, Action<string> log, CancellationToken ct)
    {
        try { return Saludar(t, t.SourcePort, ct); }
        catch (Exception ex) when (!t.ExplicitSourcePort && !ct.IsCancellationRequested)
        {
            log($"Shoutcast: {t.Host}:{t.SourcePort} no tomó la fuente ({ex.Message}); pruebo el puerto {t.SourcePort + 1}.");
            return Saludar(t, t.SourcePort + 1, ct);
        }
    }

    private static TcpClient Saludar(ShoutcastTarget t, int puerto, CancellationToken ct)
    {
        var c = new TcpClient { ReceiveTimeout = EsperaMs, SendTimeout = EsperaMs, NoDelay = true };
        try
        {
            using (var espera = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                espera.CancelAfter(EsperaMs);
                try { c.ConnectAsync(t.Host, puerto, espera.Token).AsTask().GetAwaiter().GetResult(); }
                catch (OperationCanceledException) { throw new IOException($"{t.Host}:{puerto} no respondió"); }
            }
            var s = c.GetStream();
            Enviar(s, t.V2 ? $"{t.Password}:#{t.Sid}\r\n" : $"{t.Password}\r\n");
            string respuesta = LeerLinea(s);
            if (!respuesta.StartsWith("OK", StringComparison.OrdinalIgnoreCase))
                throw new IOException(respuesta.Length > 0
                    ? $"el servidor respondió \"{respuesta}\""
                    : "el servidor cerró la conexión sin responder");
            Enviar(s, $"content-type:{t.ContentType}\r\nicy-name:{t.Name}\r\nicy-br:{t.Bitrate}\r\n\r\n");
            return c;
        }
        catch
        {
            c.Dispose();
            throw;
        }
    }

    private static void Enviar(Stream s, string texto)
    {
        var b = Encoding.UTF8.GetBytes(texto);
        s.Write(b, 0, b.Length);
    }

    /// <summary>Una línea de la respuesta, sin el fin de línea; vacía si el servidor cerró.</summary>
    private static string LeerLinea(Stream s)
    {
        var b = new List<byte>();
        int c;
        while (b.Count < 512 && (c = s.ReadByte()) >= 0 && c != '\n') b.Add((byte)c);
        return Encoding.UTF8.GetString(b.ToArray()).Trim();
    }
}

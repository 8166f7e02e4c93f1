namespace EvvaDor;

/// <summary>Cómo llega el título de la canción al servidor.</summary>
public enum MetaMode { None, IcecastAdmin, ShoutcastAdmin, RentatecApi }

/// <summary>Adónde y cómo el puente Shoutcast manda lo que sale de ffmpeg.</summary>
public class ShoutcastTarget
{
    public string Host { get; set; } = "";
    public int SourcePort { get; set; }
    /// <summary>
    /// False when the source port fell back to the server port; only then does the bridge also
    /// try the next port.
    /// </summary>
    public bool ExplicitSourcePort { get; set; }
    public string Password { get; set; } = "";
    public string Sid { get; set; } = "1";
    public bool V2 { get; set; }
    public string ContentType { get; set; } = "audio/mpeg";
    public int Bitrate { get; set; }
    public string Name { get; set; } = "";
}

/// <summary>
/// Un protocolo de salida: arma la URL y los argumentos de ffmpeg y dice qué campos
/// pide el formulario. Hay una sola instancia de cada uno (<see cref="Get"/>).
/// </summary>
public abstract class StreamProtocol
{
    private static readonly StreamProtocol[] Todos =
    {
        new RtmpProtocol(), new SrtProtocol(), new UdpProtocol(), new IcecastProtocol(),
        new ShoutcastV1Protocol(), new ShoutcastV2Protocol(), new RentatecRtmpProtocol(), new RentatecSrtProtocol()
    };

    /// <summary>
    /// Case-insensitive. "SHOUTCAST" is the old name of Shoutcast v2, and any other unknown value
    /// (blank, null, a typo) is RTMP, as Station.ProtocolLabel shows it.
    /// </summary>
    public static StreamProtocol Get(string? id)
    {
        string tipo = (id ?? "").Trim().ToUpperInvariant();
        if (tipo == "SHOUTCAST") tipo = "SHOUTCAST_V2";
        return Todos.FirstOrDefault(p => p.Id == tipo) ?? Todos[0];
    }

    public abstract string Id { get; }
    public abstract int DefaultPort { get; }

    public virtual bool ShowHostPort => true;
    public virtual bool ShowStreamKey => false;
    public virtual bool ShowMount => false;
    public virtual bool ShowSid => false;
    public virtual bool ShowIcecastAuth => false;
    public virtual bool ShowSrtAdvanced => false;
    /// <summary>ffmpeg no habla este protocolo: escribe a su salida y el puente lo envía.</summary>
    public virtual bool UsesTcpBridge => false;
    public virtual MetaMode Metadata => MetaMode.None;
    /// <summary>Los que aceptan todos los contenedores de acá (FLV, MPEG-TS, ADTS/MP3).</summary>
    public virtual string[] Codecs => new[] { "aac", "mp3" };

    public abstract string BuildUrl(Station s);
    public abstract string BuildMuxerArgs(Station s, string codec);

    /// <summary>La URL con los secretos de la estación enmascarados.</summary>
    public virtual string BuildDisplayUrl(Station s) =>
        Enmascarar(BuildUrl(s), s.Password, s.SrtPassphrase, RentatecCreds.Key(s));

    public virtual string? BuildReceiveUrl(Station s) => null;
    public virtual (string url, string? user, string? pass)? BuildMetadataPush(Station s, string song) => null;
    public virtual ShoutcastTarget? BuildBridgeTarget(Station s, string codec) => null;
    /// <summary>Null si la estación puede salir al aire; si no, el mensaje para el usuario.</summary>
    public virtual string? Validate(Station s) => null;

    // ---------------- ayudas para los protocolos ----------------

    /// <summary>El servidor que arma las URLs RENTATEC: el mismo al que apunta un perfil sin tocar.</summary>
    protected static string RentatecHost => Station.DefaultHost;

    protected static string Host(Station s, string fallback) =>
        string.IsNullOrWhiteSpace(s.ServerHost) ? fallback : s.ServerHost.Trim();

    protected static int Port(Station s) => s.EffectivePort();

    /// <summary>Example: "live" gives "/live", "//radio" gives "/radio", a blank mount "/stream".</summary>
    internal static string NormalizeMount(string? mount)
    {
        string m = (mount ?? "").Trim().TrimStart('/');
        return "/" + (m.Length > 0 ? m : "stream");
    }

    /// <summary>Salida icecast de ffmpeg: contenedor y content type según el codec, y después <paramref name="extra"/>.</summary>
    protected static string IceMux(string codec, string extra)
    {
        string mux = codec switch
        {
            "mp3" => "-f mp3 -content_type audio/mpeg",
            "opus" => "-f ogg -content_type audio/ogg",
            _ => "-f adts -content_type audio/aac"
        };
        return (mux + " " + extra).Trim();
    }

    protected static string ShoutContentType(string codec) => codec == "mp3" ? "audio/mpeg" : "audio/aacp";

    /// <summary>
    /// FFmpeg's srt options. SrtLatency is in ms and ffmpeg takes microseconds, so 1000 becomes
    /// latency=1000000. ffmpeg hands the stream id to SRT exactly as written (no %-decoding), so it
    /// goes raw, like the custom parameters.
    /// </summary>
    protected static string BuildSrtQuery(Station s, string mode, string? streamId)
    {
        var q = new List<string> { "mode=" + mode, "latency=" + (s.SrtLatency * 1000L) };
        if (!string.IsNullOrEmpty(s.SrtPassphrase)) q.Add("passphrase=" + s.SrtPassphrase);
        if (s.SrtPbKeyLen > 0) q.Add("pbkeylen=" + s.SrtPbKeyLen);
        if (!string.IsNullOrWhiteSpace(streamId)) q.Add("streamid=" + streamId.Trim());
        string extra = (s.SrtCustomParams ?? "").Trim().TrimStart('?', '&');
        if (extra.Length > 0) q.Add(extra);
        return string.Join("&", q);
    }

    /// <summary>Tapa cada secreto no vacío, tal cual y escapado, con puntos.</summary>
    internal static string Enmascarar(string url, params string?[] secretos)
    {
        foreach (var secreto in secretos)
            if (!string.IsNullOrEmpty(secreto))
                url = url.Replace(Uri.EscapeDataString(secreto), "••••").Replace(secreto, "••••");
        return url;
    }
}

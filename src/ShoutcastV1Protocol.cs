namespace EvvaDor;

/// <summary>
/// Shoutcast v1 (DNAS clásico). ffmpeg no habla el protocolo Shoutcast, así que el
/// codificador produce MP3 o AAC (ADTS) y un puente nativo lo envía al servidor.
/// </summary>
public class ShoutcastV1Protocol : StreamProtocol
{
    public override string Id => "SHOUTCAST_V1";
    public override int DefaultPort => 8000;
    public override bool ShowIcecastAuth => true;
    public override MetaMode Metadata => MetaMode.ShoutcastAdmin;
    public override bool UsesTcpBridge => true;

    public override string BuildUrl(Station s) => $"shoutcast://{Host(s, "localhost")}:{Port(s)}";

    /// <summary>
    /// Any codec other than "mp3" gets the ADTS muxer, so both "aac" and an unlisted value such as
    /// "opus" yield "-f adts".
    /// </summary>
    public override string BuildMuxerArgs(Station s, string codec) =>
        codec == "mp3" ? "-f mp3" : "-f adts";

    public override string BuildDisplayUrl(Station s) => $"shoutcast://{Host(s, "localhost")}:{Port(s)}";

    /// <summary>
    /// ExplicitSourcePort is true only when ShoutSourcePort is positive. SourcePort comes from
    /// EffectiveSourcePort either way, so a zero port leaves the choice to that method.
    /// </summary>
    public override ShoutcastTarget BuildBridgeTarget(Station s, string codec) => new()
    {
        Host = Host(s, "localhost"),
        SourcePort = s.EffectiveSourcePort(),
        ExplicitSourcePort = s.ShoutSourcePort > 0,
        Password = s.Password,
        V2 = false,
        ContentType = ShoutContentType(codec),
        Bitrate = s.Bitrate,
        Name = s.Name
    };

    public override (string url, string? user, string? pass)? BuildMetadataPush(Station s, string song)
    {
        // The password travels in the query string instead of separate credentials, which is why
        // user and pass come back null. Both the password and the song are percent-escaped.
        string url = $"http://{Host(s, "localhost")}:{Port(s)}/admin.cgi" +
                     $"?pass={Uri.EscapeDataString(s.Password)}&mode=updinfo&song={Uri.EscapeDataString(song)}";
        return (url, null, null);
    }

    public override string? Validate(Station s)
    {
        if (string.IsNullOrWhiteSpace(s.ServerHost)) return "Falta el servidor (host) Shoutcast.";
        if (string.IsNullOrWhiteSpace(s.Password)) return "Falta la contraseña de Shoutcast.";
        return null;
    }
}

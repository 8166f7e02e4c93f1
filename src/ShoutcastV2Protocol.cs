/*
 * Describes a Shoutcast DNAS v2 target that differs from v1 only by carrying a stream ID. The
 * display URL shows the SID, the bridge target includes it with V2 set, and the metadata request
 * adds it as the sid parameter. The muxer is MP3 for "mp3" and ADTS for every other codec, and the
 * TCP bridge sends the result.
 */
namespace EvvaDor;

/// <summary>
/// Shoutcast DNAS v2. Igual que v1, pero pasa el SID al puente y usa
/// <c>/admin.cgi?sid=</c> para los metadatos.
/// </summary>
public class ShoutcastV2Protocol : StreamProtocol
{
    public override string Id => "SHOUTCAST_V2";
    public override int DefaultPort => 8000;
    public override bool ShowSid => true;
    public override bool ShowIcecastAuth => true;
    public override MetaMode Metadata => MetaMode.ShoutcastAdmin;
    public override bool UsesTcpBridge => true;

    public override string BuildUrl(Station s) => $"shoutcast://{Host(s, "localhost")}:{Port(s)}";

    public override string BuildMuxerArgs(Station s, string codec) =>
        codec == "mp3" ? "-f mp3" : "-f adts";

    public override string BuildDisplayUrl(Station s) => $"shoutcast://{Host(s, "localhost")}:{Port(s)}  (SID {s.Sid})";

    public override ShoutcastTarget BuildBridgeTarget(Station s, string codec) => new()
    {
        Host = Host(s, "localhost"),
        SourcePort = s.EffectiveSourcePort(),
        ExplicitSourcePort = s.ShoutSourcePort > 0,
        Password = s.Password,
        Sid = s.Sid,
        V2 = true,
        ContentType = ShoutContentType(codec),
        Bitrate = s.Bitrate,
        Name = s.Name
    };

    public override (string url, string? user, string? pass)? BuildMetadataPush(Station s, string song)
    {
        // A blank SID falls back to "1" here, although Validate rejects a blank SID. A value such
        // as " 2 " is trimmed to "2" and placed in the URL without escaping.
        string sid = string.IsNullOrWhiteSpace(s.Sid) ? "1" : s.Sid.Trim();
        string url = $"http://{Host(s, "localhost")}:{Port(s)}/admin.cgi" +
                     $"?sid={sid}&pass={Uri.EscapeDataString(s.Password)}&mode=updinfo&song={Uri.EscapeDataString(song)}";
        return (url, null, null);
    }

    public override string? Validate(Station s)
    {
        if (string.IsNullOrWhiteSpace(s.ServerHost)) return "Falta el servidor (host) Shoutcast.";
        if (string.IsNullOrWhiteSpace(s.Password)) return "Falta la contraseña de Shoutcast.";
        // The SID is checked last, so a station missing both the host and the SID reports only the
        // missing host.
        if (string.IsNullOrWhiteSpace(s.Sid)) return "Falta el SID (Stream ID) de Shoutcast v2.";
        return null;
    }
}

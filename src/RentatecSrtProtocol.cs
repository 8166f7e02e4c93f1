namespace EvvaDor;

/// <summary>
/// RENTATEC SRT: solo el token. SRT llamador al servidor RENTATEC, con la cuenta en el
/// stream id (SRT Access Control).
/// </summary>
public class RentatecSrtProtocol : StreamProtocol
{
    public override string Id => "RENTATEC_SRT";
    public override int DefaultPort => 10080;

    public override bool ShowHostPort => false;
    public override bool ShowStreamKey => true;
    public override MetaMode Metadata => MetaMode.RentatecApi;

    /// <summary>
    /// The port is fixed like RENTATEC RTMP's, since host and port are hidden. Without a key the
    /// stream id carries no ",u=" part.
    /// </summary>
    public override string BuildUrl(Station s)
    {
        string key = RentatecCreds.Key(s);
        string id = $"#!::r=live/{RentatecCreds.Slug(s)},m=publish" + (key.Length > 0 ? ",u=" + key : "");
        return $"srt://{RentatecHost}:{DefaultPort}?{BuildSrtQuery(s, "caller", id)}";
    }

    public override string BuildMuxerArgs(Station s, string codec) => "-pes_payload_size 0 -f mpegts";

    /// <summary>Para recibir alcanza con el usuario de la radio.</summary>
    public override string? BuildReceiveUrl(Station s) =>
        $"srt://{RentatecHost}:{DefaultPort}?{BuildSrtQuery(s, "caller", $"#!::r=live/{RentatecCreds.Slug(s)},m=request")}";

    public override string? Validate(Station s)
    {
        if (string.IsNullOrWhiteSpace(s.StreamKey)) return "Falta el Token de RENTATEC.";
        if (RentatecCreds.Key(s).Length == 0) return "Falta la clave de RENTATEC (pega el token completo o escribe la clave aparte).";
        return null;
    }
}

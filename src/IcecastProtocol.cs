namespace EvvaDor;

/// <summary>Icecast / Icecast-KH mediante el protocolo icecast de ffmpeg.</summary>
public class IcecastProtocol : StreamProtocol
{
    public override string Id => "ICECAST";
    public override int DefaultPort => 8000;
    public override bool ShowMount => true;
    public override bool ShowIcecastAuth => true;
    public override MetaMode Metadata => MetaMode.IcecastAdmin;

    public override string BuildUrl(Station s)
    {
        // A blank or whitespace-only user name becomes "source"; otherwise surrounding spaces are
        // trimmed, so " dj " gives "dj".
        string user = string.IsNullOrWhiteSpace(s.Username) ? "source" : s.Username.Trim();
        // ffmpeg decodes the credentials, so '@', ':' or '/' in them are escaped.
        return $"icecast://{Uri.EscapeDataString(user)}:{Uri.EscapeDataString(s.Password)}@{Host(s, "localhost")}:{Port(s)}{NormalizeMount(s.Mount)}";
    }

    public override string[] Codecs => new[] { "aac", "mp3", "opus" };
    public override string BuildMuxerArgs(Station s, string codec) => IceMux(codec, "");

    public override (string url, string? user, string? pass)? BuildMetadataPush(Station s, string song)
    {
        string user = string.IsNullOrWhiteSpace(s.Username) ? "source" : s.Username.Trim();
        // The song is percent-escaped so that '&' or spaces in a title stay inside the song
        // parameter. The credentials stay out of this URL and are returned as the tuple's user and
        // pass.
        string url = $"http://{Host(s, "localhost")}:{Port(s)}/admin/metadata" +
                     $"?mount={NormalizeMount(s.Mount)}&mode=updinfo&song={Uri.EscapeDataString(song)}";
        return (url, user, s.Password);
    }

    public override string? Validate(Station s)
    {
        if (string.IsNullOrWhiteSpace(s.ServerHost)) return "Falta el servidor (host) Icecast.";
        if (string.IsNullOrWhiteSpace(s.Password)) return "Falta la contraseña de Icecast.";
        return null;
    }
}

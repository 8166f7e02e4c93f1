using System.Text.RegularExpressions;

namespace EvvaDor;

/// <summary>RENTATEC RTMP (custom-ngx-rtmp). FLV sobre RTMP con autenticación user/key.</summary>
public class RentatecRtmpProtocol : StreamProtocol
{
    public override string Id => "RENTATEC_RTMP";
    public override int DefaultPort => 1936;

    public override bool ShowHostPort => false;
    public override bool ShowStreamKey => true;
    public override MetaMode Metadata => MetaMode.RentatecApi;

    public override string BuildUrl(Station s)
    {
        string slug = RentatecCreds.Slug(s);
        string key = RentatecCreds.Key(s);
        // The port 1936 is fixed here and Port(s) is not used, since host and port are hidden
        // (ShowHostPort is false).
        return key.Length > 0
            ? $"rtmp://{RentatecHost}:{DefaultPort}/{slug}?user={Uri.EscapeDataString(key)}"
            : $"rtmp://{RentatecHost}:{DefaultPort}/{slug}";
    }

    public override string BuildMuxerArgs(Station s, string codec) => "-f flv";

    public override string? Validate(Station s) => string.IsNullOrWhiteSpace(s.StreamKey)
        ? "Falta el Token de RENTATEC." : null;
}

/// <summary>Datos de entrada que autentican a RENTATEC.</summary>
public static class RentatecCreds
{
    /// <summary>Identificador de cuenta: acepta uno guardado o un token pegado completo (r,u).</summary>
    public static string Slug(Station s)
    {
        string raw = (s.StreamKey ?? "").Trim();
        // Accepts "r=live/name" or "r=name" inside a pasted token; the value ends at a comma, '&'
        // or whitespace.
        Match m = Regex.Match(raw, @"r=(?:live/)?([^,&\s]+)");
        if (m.Success) return m.Groups[1].Value.Trim();
        // Otherwise a path-like value keeps its last segment, e.g. "live/name/" → "name"; a plain
        // value is returned as it is.
        if (raw.Contains('/')) { var parts = raw.TrimEnd('/').Split('/'); return parts[^1].Trim(); }
        return raw;
    }

    /// <summary>Contraseña que prueba la propiedad: la key aparte o el token ya armado.</summary>
    public static string Key(Station s)
    {
        // A separately stored key takes precedence over a "u=" value found inside StreamKey; no
        // match gives an empty string, which drops the query.
        string stored = (s.RentatecKey ?? "").Trim();
        if (stored.Length > 0) return stored;
        Match m = Regex.Match(s.StreamKey ?? "", @"u=([^,&\s]+)");
        return m.Success ? m.Groups[1].Value.Trim() : "";
    }
}

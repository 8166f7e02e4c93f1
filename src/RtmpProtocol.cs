namespace EvvaDor;

/// <summary>RTMP genérico: la clave lleva la ruta de la aplicación (p. ej. <c>live/miclave</c>).</summary>
public class RtmpProtocol : StreamProtocol
{
    public override string Id => "RTMP";
    public override int DefaultPort => 1935;
    public override bool ShowStreamKey => true;

    /// <summary>The key goes on as typed, so "live/mykey" gives rtmp://host:1935/live/mykey.</summary>
    public override string BuildUrl(Station s) => $"rtmp://{Host(s, "localhost")}:{Port(s)}/{s.StreamKey}";

    public override string BuildMuxerArgs(Station s, string codec) => "-f flv";

    public override string BuildDisplayUrl(Station s) => Enmascarar(BuildUrl(s), s.StreamKey);

    public override string? Validate(Station s)
    {
        if (string.IsNullOrWhiteSpace(s.ServerHost)) return "Falta el servidor (host) RTMP.";
        if (string.IsNullOrWhiteSpace(s.StreamKey)) return "Falta la clave de transmisión (stream key).";
        return null;
    }
}

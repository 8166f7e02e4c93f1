/*
 * Builds SRT URLs for sending and receiving, with the role taken from SrtMode. BuildSrtQuery adds
 * the chosen mode and the stream ID to the query.
 */
namespace EvvaDor;

/// <summary>SRT (modo llamador hacia un receptor, o escucha).</summary>
public class SrtProtocol : StreamProtocol
{
    public override string Id => "SRT";
    public override int DefaultPort => 10080;
    public override bool ShowSrtAdvanced => true;

    public override string BuildUrl(Station s)
    {
        bool listener = string.Equals(s.SrtMode, "listener", StringComparison.OrdinalIgnoreCase);
        string host = listener && string.IsNullOrWhiteSpace(s.ServerHost) ? "0.0.0.0" : Host(s, "localhost");
        string query = BuildSrtQuery(s, listener ? "listener" : "caller", s.SrtStreamId);
        return $"srt://{host}:{Port(s)}?{query}";
    }

    public override string BuildMuxerArgs(Station s, string codec) => "-pes_payload_size 0 -f mpegts";

    public override string? BuildReceiveUrl(Station s)
    {
        bool caller = string.Equals(s.SrtMode, "caller", StringComparison.OrdinalIgnoreCase);
        string host = caller ? Host(s, "localhost") : "0.0.0.0";
        string query = BuildSrtQuery(s, caller ? "caller" : "listener", s.SrtStreamId);
        return $"srt://{host}:{Port(s)}?{query}";
    }

    public override string? Validate(Station s)
    {
        // A host is required unless the mode is listener, the only mode in which BuildUrl can do
        // without one.
        if (!string.Equals(s.SrtMode, "listener", StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrWhiteSpace(s.ServerHost)) return "Falta el servidor (host) SRT.";
        return null;
    }
}

/*
 * Sends MPEG-TS over UDP to the host and port, and receives by listening on that port on all
 * interfaces.
 */
namespace EvvaDor;

/// <summary>Difusión MPEG-TS sobre UDP (send/recv sin conexión).</summary>
public class UdpProtocol : StreamProtocol
{
    public override string Id => "UDP";
    public override int DefaultPort => 1234;

    /// <summary>
    /// pkt_size=1316 carries seven 188-byte TS packets per datagram.
    /// </summary>
    public override string BuildUrl(Station s) => $"udp://{Host(s, "localhost")}:{Port(s)}?pkt_size=1316";
    public override string BuildMuxerArgs(Station s, string codec) => "-f mpegts";
    public override string? BuildReceiveUrl(Station s) => $"udp://0.0.0.0:{Port(s)}";

    public override string? Validate(Station s) => string.IsNullOrWhiteSpace(s.ServerHost)
        ? "Falta la IP destino (UDP)." : null;
}

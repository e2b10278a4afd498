using Altavel.Kern.Mitschnitt;

namespace Altavel.Kern;

/// One SIP packet in Altavel's data model (classic SIP or WebSocket).
public sealed class SipPacket
{
    public string Source { get; init; } = "";
    /// <summary>
    /// Ports are kept as text as read, not as numbers.
    /// </summary>
    public string SourcePort { get; init; } = "";
    public string Destination { get; init; } = "";
    public string DestinationPort { get; init; } = "";
    /// <summary>
    /// Null when the time of the packet is unknown.
    /// </summary>
    public DateTime? Timestamp { get; init; }
    /// Frame number in the capture.
    public int Frame { get; init; }
    /// <summary>
    /// Method is set for requests and StatusCode for responses; Kind tells which of the two
    /// applies.
    /// </summary>
    public string Kind { get; init; } = "";
    public string Method { get; init; } = "";
    public string StatusCode { get; init; } = "";
    public string CallId { get; init; } = "";
    public string FromUser { get; init; } = "";
    public string ToUser { get; init; } = "";
    public string FromAddr { get; init; } = "";
    public string ToAddr { get; init; } = "";
    public string UserAgent { get; init; } = "";
    public string CSeq { get; init; } = "";
    public string SdpAddress { get; init; } = "";
    /// <summary>
    /// 0 when the message carries no SDP media port.
    /// </summary>
    public int SdpPort { get; init; }
    /// 6.4 (C-3): reason phrase of a non-2xx final response — shown on the failed call leg.
    public string Reason { get; init; } = "";
    /// TLS/WSS annotation of the transport — applies to both endpoints.
    public string Tls { get; init; } = "";
    /// 6.4 (C-4): SRTP parameters from 'a=crypto' — parks the call on the RTP leg of its media.
    public string Srtp { get; init; } = "";

    /// <summary>
    /// Settable after construction: set when the packet has been assigned to a call.
    /// </summary>
    public bool Matched { get; set; }
    public bool Websocket { get; init; }
    public string File { get; init; } = "";
    public string FilePath { get; init; } = "";
    public string Folder { get; init; } = "";
    // Reassembled SDP candidates (6.6): (address, port) — media IP and port
    // correlation when the relay endpoint is not in the SIP text.
    public List<(string Address, int Port)> Kandidaten { get; init; } = [];
    /// Audio leg of the attached call (recognized via 5.2.5), None = unmatched.
    public AudioLegKind Leg { get; set; } = AudioLegKind.None;
}

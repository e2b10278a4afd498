namespace Altavel.Kern;

/// <summary>Ein RTP-Paket aus dem Mitschnitt.</summary>
public sealed record RtpPaket
{
    public double Zeit { get; init; }
    public string Quelle { get; init; } = "";
    public int Quellport { get; init; }
    public string Ziel { get; init; } = "";
    public int Zielport { get; init; }
    public uint Ssrc { get; init; }
    public int Seq { get; init; }
    public uint Zeitstempel { get; init; }
    public int Pt { get; init; }
    public bool Marker { get; init; }
    /// <summary>
    /// Nutzlast and Dscp may be null, while every other member always has a value.
    /// </summary>
    public byte[]? Nutzlast { get; init; }
    public int? Dscp { get; init; }

    /// <summary>
    /// Both endpoints use the address:port form, like SrcEndpoint and DstEndpoint on RtpStream.
    /// </summary>
    public string QuellEndpunkt => $"{Quelle}:{Quellport}";

    public string ZielEndpunkt => $"{Ziel}:{Zielport}";
}

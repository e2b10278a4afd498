namespace Altavel.Kern;

/// <summary>Der RTP-Streifen eines Streams: ein Feld je Sekunde und die Marken darüber.</summary>
public sealed class Taktreihe
{
    public required Streamauswertung Stream { get; init; }

    public List<Taktfeld> Felder { get; } = [];

    public List<Taktmarke> Marken { get; } = [];
}

/// <summary>Eine Sekunde im Streifen.</summary>
public sealed record Taktfeld(int Sekunde, Taktart Art, int Pakete, int Verloren, int ZuSpaet, double JitterMax, bool Gemeldet);

/// <summary>Eine Marke über dem Streifen, an einer Sekunde.</summary>
public sealed record Taktmarke(double Sekunde, string Art, string Text);

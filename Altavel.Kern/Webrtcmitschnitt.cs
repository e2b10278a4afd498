using Altavel.Kern.Mitschnitt;
using System.Text.Json;

namespace Altavel.Kern;

/// <summary>Eine Medienspur so, wie sie der Browser zählt.</summary>
public sealed class Webrtcspur
{
    /// <summary>
    /// Only "audio" counts as sound via IstTon; any other value is treated as video.
    /// </summary>
    public string Art { get; init; } = "";          // audio | video
    public string Codec { get; set; } = "";
    /// <summary>
    /// False means sent from the browser to the remote side.
    /// </summary>
    public bool Empfang { get; init; }               // von der Gegenstelle in den Browser
    public uint Ssrc { get; init; }

    public long Pakete { get; set; }
    public long Verloren { get; set; }
    /// <summary>
    /// Loss relative to everything expected: 10 lost beside 90 received gives 10 %; with nothing
    /// counted it is 0 rather than a division by zero.
    /// </summary>
    public double VerlustProzent => Pakete + Verloren > 0 ? 100.0 * Verloren / (Pakete + Verloren) : 0;
    public double? JitterMittelMs { get; set; }
    public double? JitterMaxMs { get; set; }
    public double? RttMittelMs { get; set; }
    public double? VerdecktProzent { get; set; }
    public double? JitterpufferMs { get; set; }
    /// <summary>
    /// Zero or less means no score; such tracks are left out of the connection's Mos.
    /// </summary>
    public double Mos { get; set; }
    public QualityRating Bewertung { get; set; } = QualityRating.Unknown;

    /// <summary>
    /// One entry per second of the call; findings take their time points from it.
    /// </summary>
    public List<Webrtcsekunde> Verlauf { get; } = [];
    public bool IstTon => Art == "audio";
}

/// <param name="Pegel">Mittlerer Pegel 0..1, nur beim Ton.</param>
public sealed record Webrtcsekunde(DateTime Zeit, long Pakete, long Verloren, double? JitterMs,
    double? RttMs, double? VerdecktProzent, double? Pegel, double? Kbit);

/// <summary>
/// Eine WebRTC-Verbindung Schicht für Schicht: das Steuerungsprotokoll (SDP, Trickle-ICE),
/// die Wege (Kandidatenpaare), die Zustände — und die Medien, gemessen so, wie der Browser zählt
/// (Verlust, Jitter, Laufzeit, Jitterpuffer, verdeckt, geschätzter Ton-Score MOS).
/// </summary>
public sealed class Webrtcverbindung
{
    public string Kennung { get; init; } = "";       // pc1, pc2…
    public string Url { get; init; } = "";
    public DateTime? Beginn { get; set; }
    public DateTime? Ende { get; set; }

    // der ausgehandelte Ort
    public string Kandidatenart { get; set; } = "";  // host | srflx | prflx | relay
    /// <summary>
    /// Compared in lower case against "tcp" and "tls" when judging the route.
    /// </summary>
    public string Protokoll { get; set; } = "";      // udp | tcp | tls
    public string Verschluesselung { get; set; } = "";   // DTLS-SRTP …
    public string Lokal { get; set; } = "";
    public string Fern { get; set; } = "";

    public List<Webrtcspur> Spuren { get; } = [];
    /// <summary>
    /// Item2 holds the state text checked for "disconnected" and "failed".
    /// </summary>
    public List<(DateTime Zeit, string Zustand)> Zustaende { get; } = [];   // new, connecting, connected, failed …

    /// <summary>SIP- oder Jingle-Anteil derselben Verbindung, falls eine Vermittlung dabei ist.</summary>
    public List<Sipnachricht> Sip { get; } = [];
    /// <summary>Wer sitzt am Arbeitsplatz.</summary>
    public string Benutzer { get; set; } = "";
    public string Rechner { get; set; } = "";
    /// <summary>
    /// Ordinal comparison, so the entries match only with exact case.
    /// </summary>
    public HashSet<string> Ufrags { get; } = new(StringComparer.Ordinal);

    /// <summary>Der schlechteste Ton-Score unter den Tonspuren.</summary>
    public double? Mos => Spuren.Where(s => s.IstTon && s.Mos > 0).Min(s => (double?)s.Mos);
    /// <summary>
    /// Zero when either end is missing or the end is not after the start.
    /// </summary>
    public double Dauer => Beginn is { } a && Ende is { } b && b > a ? (b - a).TotalSeconds : 0;
}

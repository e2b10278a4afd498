/*
 * Plain data holders for RTP stream analysis: a record for one gap in the stream, mutable
 * per-second counters, and a report summary with loss, jitter and round-trip values plus a history
 * list.
 */
namespace Altavel.Kern;

/// Lücke im RTP-Strom: Zeitpunkt, Dauer, verlorene Pakete und Art
public sealed record Luecke(
    DateTime Zeit,
    double DauerMs,
    int VerlorenePakete,
    Lueckenart Art);

/// Kennwerte eines Stroms je Sekunde
public sealed class Sekundenwert
{
    public DateTime Zeit { get; init; }
    public int Pakete { get; set; }
    public int Verloren { get; set; }
    public int ZuSpaet { get; set; }
    public double JitterMax { get; set; }
    /// <summary>
    /// Null means no level value was recorded for that second.
    /// </summary>
    public double? PegelDb { get; set; }
}

public sealed class Gegenbericht
{
    public int Berichte { get; set; }
    public double VerlustMaxProzent { get; set; }
    public int VerlorenGesamt { get; set; }
    public double VerlustProzent { get; set; }
    public double JitterMittelMs { get; set; }
    public double JitterMaxMs { get; set; }
    /// <summary>
    /// Mean and maximum are computed from RttMs on every read and stay null while the list is
    /// empty, so Average and Max are never called on an empty list.
    /// </summary>
    public double? RttMittelMs => RttMs.Count == 0 ? null : RttMs.Average();
    public double? RttMaxMs => RttMs.Count == 0 ? null : RttMs.Max();
    public List<double> RttMs { get; } = [];
    public List<(DateTime Zeit, double Verlust, double Jitter, double? Rtt)> Verlauf { get; } = [];
}

namespace Altavel.Kern.Aufzeichnung;

/// <summary>Die Updateregel eines Servers: wann er eine neue Fassung einspielt.</summary>
public sealed class Wartung
{
    public Updateart Art { get; set; }
    public List<DayOfWeek> Tage { get; set; } = [];
    public TimeOnly Von { get; set; }
    public TimeOnly Bis { get; set; }
}

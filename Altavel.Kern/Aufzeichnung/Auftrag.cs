// Ein Auftrag beschreibt eine Aufzeichnung.

using System.Text;

namespace Altavel.Kern.Aufzeichnung;

public sealed class Auftrag
{
    /// <summary>
    /// The default Kennung is the first 12 hex digits of a new GUID. Aufzeichner matches jobs by
    /// it, and Dateiname falls back to it.
    /// </summary>
    public string Kennung { get; set; } = Guid.NewGuid().ToString("N")[..12];
    public string Name { get; set; } = "";
    public bool Ein { get; set; } = true;

    public Aufzeichnungsweg Weg { get; set; } = Aufzeichnungsweg.Auto;
    public string Netzkarte { get; set; } = "";
    public string NetzkartenName { get; set; } = "";
    public Umfang Umfang { get; set; } = Umfang.Koepfe;
    public string SipPorts { get; set; } = "5060-5061";
    public string RtpPorts { get; set; } = "10000-20000";
    public string Hosts { get; set; } = "";

    public Zeitplan Zeitplan { get; set; } = new();

    public int TeilenMb { get; set; } = 100;
    public int TeilenMinuten { get; set; } = 15;
    public int BehaltenGb { get; set; } = 20;
    public int BehaltenTage { get; set; } = 14;
    public string Ordner { get; set; } = "";

    public string Dateiname
    {
        get
        {
            // Each space and each invalid file-name character becomes '-', and then '-' and '.'
            // are trimmed from both ends. For example, " Büro A/B " becomes "Büro-A-B", while a
            // name such as "..." leaves nothing and the Kennung is used instead.
            var b = new StringBuilder();
            foreach (var c in Name.Trim())
                b.Append(Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '-' : c);
            return b.ToString().Trim('-', '.') is { Length: > 0 } n ? n : Kennung;
        }
    }

    public Abholen Abholen { get; set; }
    public TimeOnly AbholenVon { get; set; } = new(19, 0);
    public TimeOnly AbholenBis { get; set; } = new(7, 0);
    public int AbholenMbJeSekunde { get; set; } = 2;
    public bool NachEmpfangLoeschen { get; set; } = true;

    public bool Sammelstelle { get; set; }

    /// <summary>
    /// Zeitfenster builds a weekly plan covering all seven days from AbholenVon to AbholenBis and
    /// asks it whether jetzt falls inside. Nie always refuses, and any other value allows
    /// collection at any time.
    /// </summary>
    public bool AbholenJetzt(DateTime jetzt) => Abholen switch
    {
        Abholen.Zeitfenster => new Zeitplan
        {
            Art = Zeitplanart.Woechentlich,
            Tage = [.. new[] {
                DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
                DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday }],
            Von = AbholenVon, Bis = AbholenBis,
        }.Aktiv(jetzt),
        Abholen.Nie => false,
        _ => true,
    };
}

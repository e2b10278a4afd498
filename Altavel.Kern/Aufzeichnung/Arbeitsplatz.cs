namespace Altavel.Kern.Aufzeichnung;

/// <summary>
/// Ein Arbeitsplatz, wie ihn die Sammelstelle kennt.
/// </summary>
public sealed class Arbeitsplatz
{
    public string Fingerabdruck { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public DateTime Seit { get; set; }
    public DateTime? Zuletzt { get; set; }
    /// <summary>
    /// Total calls since Seit; AnrufeHeute counts only the day in Tag.
    /// </summary>
    public int Anrufe { get; set; }
    public long Bytes { get; set; }
    public DateTime? Gesehen { get; set; }

    public string Erweiterung { get; set; } = "";
    public DateTime? ErweiterungZuletzt { get; set; }

    /// <summary>Wie oft der Arbeitsplatz an einem Tag angerufen hat.</summary>
    public int AnrufeHeute { get; set; }
    public DateOnly? Tag { get; set; }

    /// <summary>Die ersten acht Stellen des Fingerabdrucks.</summary>
    public string Kurz => Fingerabdruck.Length >= 8 ? Fingerabdruck[..8] : Fingerabdruck;
}

public sealed class Sammelcode
{
    public string Code { get; set; } = "";
    public DateTime BisUtc { get; set; }
    public int Hoechstens { get; set; }
    public int Vergeben { get; set; }
    public int Fehlversuche { get; set; }

    /// <summary>Wie viele sich noch eintragen dürfen.</summary>
    public int Rest => Math.Max(0, Hoechstens - Vergeben);
}

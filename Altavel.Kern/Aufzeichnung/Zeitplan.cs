namespace Altavel.Kern.Aufzeichnung;

/// <summary>
/// When recording runs on its own: always, once until a given moment,
/// or on chosen weekdays between two times.
/// </summary>
public sealed partial class Zeitplan
{
    public Zeitplanart Art { get; set; }

    public List<DayOfWeek> Tage { get; set; } = [];

    public TimeOnly Von { get; set; }

    public TimeOnly Bis { get; set; }

    /// <summary>
    /// End of <see cref="Zeitplanart.Einmal"/> — record, and nothing past this moment.
    /// Once passed, <see cref="Aktiv"/> stays false.
    /// </summary>
    public DateTime? EinmalBis { get; set; }

    public bool Aktiv(DateTime jetzt)
    {
        switch (Art)
        {
            case Zeitplanart.Dauernd:
                return true;
            case Zeitplanart.Einmal:
                // Without EinmalBis, a one-off schedule is never active.
                return EinmalBis is { } bis && jetzt < bis;
        }
        // A span past midnight belongs to the day it starts: Friday 16:00–08:00
        // runs from Friday, 16:00 to Saturday, 08:00.
        var zeit = TimeOnly.FromDateTime(jetzt);
        // Von equal to Bis means the whole day on the listed weekdays.
        if (Von == Bis) return Tage.Contains(jetzt.DayOfWeek);
        if (Von < Bis) return Tage.Contains(jetzt.DayOfWeek) && zeit >= Von && zeit < Bis;
        // When Von > Bis the span crosses midnight. The evening part is checked against today.
        if (zeit >= Von) return Tage.Contains(jetzt.DayOfWeek);         // evening
        // The early-morning part is checked against yesterday's weekday. For Friday 16:00–08:00,
        // Saturday 07:00 is active when Friday is listed.
        return zeit < Bis && Tage.Contains(jetzt.AddDays(-1).DayOfWeek); // morning after
    }

    /// <param name="t">Translation, passed in so the text follows the
    /// current language.</param>
    public string Kurz(Func<string, string> t, System.Globalization.CultureInfo kultur) => Art switch
    {
        Zeitplanart.Dauernd => t("dauernd"),
        Zeitplanart.Einmal when EinmalBis is { } b => string.Format(kultur,
            t("einmal bis {0}"),
            b.Date == DateTime.Today ? b.ToString("t", kultur) : b.ToString("g", kultur)),
        Zeitplanart.Einmal => t("einmal"),
        _ => (
            Tageskurz(Tage, kultur)
            + " "
            + (Von == Bis
                ? t("ganztags")
                : Von.ToString("HH:mm", kultur) + "–" + Bis.ToString("HH:mm", kultur))),
    };
}

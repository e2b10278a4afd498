namespace Altavel.Kern;

/// <summary>
/// Ein Land mit ISO-Kennung, Name und Vorwahl. Rufnummern kommen in ziemlich jeder Schreibweise,
/// die ein Mensch aus dem Kopf kennt: <c>sip:100@…</c>, <c>044 xxx xx xx</c>,
/// <c>+41 44 xxx xx xx</c> und <c>0041 44 xxx xx xx</c> meinen dasselbe. Einheitlich heissen
/// muss erst, was das Netz zu sehen bekommt.
///
/// Reine Funktionen ohne Welteingriff — nichts kommt ins Netz, nichts liest eine Datei.
/// </summary>
public sealed record Land(string Kennung, string Name, string Vorwahl);

public static class Rufnummer
{
    /// <summary>
    /// Die Länder, die das Programm kennt: ISO-Kennung, (deutscher) Name und Vorwahl
    /// ohne das Pluszeichen.
    /// </summary>
    public static readonly IReadOnlyList<Land> Laender =
    [
        new("CH", "Schweiz", "41"),
        new("DE", "Deutschland", "49"),
        new("AT", "Österreich", "43"),
        new("LI", "Liechtenstein", "423"),
        new("FR", "Frankreich", "33"),
        new("IT", "Italien", "39"),
        new("NL", "Niederlande", "31"),
        new("BE", "Belgien", "32"),
        new("LU", "Luxemburg", "352"),
        new("ES", "Spanien", "34"),
        new("PT", "Portugal", "351"),
        new("PL", "Polen", "48"),
        new("CZ", "Tschechien", "420"),
        new("DK", "Dänemark", "45"),
        new("SE", "Schweden", "46"),
        new("NO", "Norwegen", "47"),
        new("FI", "Finnland", "358"),
        new("GB", "Vereinigtes Königreich", "44"),
        new("IE", "Irland", "353"),
        new("US", "USA / Kanada", "1"),
    ];

    /// <summary>
    /// An unknown or null code falls back to the first entry, Switzerland, so callers always get a
    /// Land.
    /// </summary>
    public static Land LandVon(string kennung) =>
        Laender.FirstOrDefault(l => string.Equals(l.Kennung, kennung, StringComparison.OrdinalIgnoreCase))
        ?? Laender[0];

    /// Das Land der Betriebssystemregion, sofern bekannt, sonst die Schweiz.
    public static string VorgabeLand()
    {
        // Reading the current region can throw on some systems, and that failure must not stop
        // startup.
        try
        {
            var region = System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName;
            return Laender.Any(l => l.Kennung == region) ? region : "CH";
        }
        catch (Exception) { return "CH"; }
    }

    /// <summary>
    /// Bringt eine Rufnummer in die internationale Form <c>+</c>Vorwahl und Ziffern.
    /// <paramref name="roh"/> darf Leerzeichen, Striche und Klammern enthalten; was nach einem
    /// <c>@</c> steht, zählt nicht. Was sich nicht sicher auf <paramref name="land"/> deuten
    /// lässt, bleibt, wie es eingegeben wurde.
    /// </summary>
    public static string E164(string roh, Land land)
    {
        if (string.IsNullOrWhiteSpace(roh)) return "";
        var text = roh.Trim();
        var at = text.IndexOf('@');
        if (at >= 0) text = text[..at];
        var plus = text.StartsWith('+');
        var ziffern = new string(text.Where(char.IsDigit).ToArray());
        // Fewer than seven digits is taken as an extension or short code such as 100, and it is
        // returned trimmed but otherwise unchanged, with no plus sign.
        if (ziffern.Length < 7) return roh.Trim();
        if (plus) return "+" + ziffern;
        // A leading 00 is the international prefix: 0041 44… becomes +41 44….
        if (ziffern.StartsWith("00", StringComparison.Ordinal)) return "+" + ziffern[2..];
        // A single leading 0 is a national trunk prefix, so it is swapped for the country code:
        // 044 123 45 67 in CH becomes +41441234567.
        if (ziffern.StartsWith('0')) return "+" + land.Vorwahl + ziffern[1..];
        // Digits that already begin with the country code are accepted only when at least eight
        // digits follow it. This keeps a short local number that merely starts with those digits
        // from being read as international.
        if (ziffern.StartsWith(land.Vorwahl, StringComparison.Ordinal) && ziffern.Length >= land.Vorwahl.Length + 8)
            return "+" + ziffern;
        return roh.Trim();
    }

    /// Wie <see cref="Anzeige"/>, nach Möglichkeit mit dem Namen aus dem
    /// <see cref="Rufnummernverzeichnis"/>: <c>+41 44 xxx xx xx · Name</c>.
    public static string AnzeigeMitName(string roh, Land land, Rufnummernverzeichnis? eigene = null)
    {
        var vorne = Anzeige(roh, land);
        var nachher = (eigene ?? Rufnummernverzeichnis.Aktuell).Suchen(roh)?.Name;
        return nachher is null ? vorne : $"{vorne} · {nachher}";
    }

    /// <summary>
    /// Darstellung für Menschen: Vorwahl und Ziffern gegliedert — die Schweizer und
    /// Liechtensteiner Nummer wie auf dem Telefon (+41 44 xxx xx xx), sonst in Dreiergruppen.
    /// Was sich nicht als E.164 fassen lässt, bleibt, wie es eingegeben wurde.
    /// </summary>
    public static string Anzeige(string roh, Land land)
    {
        var e = E164(roh, land);
        // Anything E164 could not normalise is shown exactly as returned, with no grouping.
        if (!e.StartsWith('+')) return e;
        var text = e[1..];
        // Die längste bekannte Vorwahl, mit der die Nummer beginnt.
        var vw = Laender.Select(l => l.Vorwahl).Where(v => text.StartsWith(v, StringComparison.Ordinal))
                        .OrderByDescending(v => v.Length).FirstOrDefault();
        if (vw is null) return e;
        var sonst = text[vw.Length..];
        // Swiss and Liechtenstein numbers are grouped 2-3-2-2 only when exactly nine digits follow
        // the code. Any other length falls through to threes.
        if ((vw == "41" || vw == "423") && sonst.Length == 9)
            return $"+{vw} {sonst[..2]} {sonst[2..5]} {sonst[5..7]} {sonst[7..]}";
        var kette = new List<string>();
        // Groups of three are taken while more than four digits remain, so the tail is two to four
        // digits long. For eight digits this gives 123 45678 → "123 45678"; for ten digits it
        // gives "123 456 7890".
        for (var i = 0; sonst.Length - i > 4; i += 3)
            kette.Add(sonst.Substring(i, 3));
        kette.Add(sonst[(kette.Count * 3)..]);
        return "+" + vw + " " + string.Join(' ', kette);
    }
}

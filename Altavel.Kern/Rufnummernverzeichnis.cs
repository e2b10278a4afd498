namespace Altavel.Kern;

/// <summary>Ein Name und die Nummern, unter denen man jemanden anruft.</summary>
public sealed class Rufnummerneintrag
{
    public string Name { get; set; } = "";
    public string Muster { get; set; } = "";

    /// <summary>Ob diese Zeile ein brauchbares Name-und-Muster-Paar ist.</summary>
    public bool Gueltig(Land land) => Name.Trim().Length > 0 && Rufnummernverzeichnis.TryLesen(Muster, land, out _);
}

/// <summary>Ein zusammenhängender Bereich oder eine ganze Gruppe über Vorwahl.</summary>
public readonly record struct Rufnummernregel(string Von, string Bis, bool Vorwahl)
{
    public bool Enthaelt(string ziffern) =>
        Vorwahl ? ziffern.StartsWith(Von, StringComparison.Ordinal)
                : ziffern.Length == Von.Length && string.CompareOrdinal(ziffern, Von) >= 0
                  && string.CompareOrdinal(ziffern, Bis) <= 0;

    /// <summary>Wie viele Ziffernfolgen die Regel trifft — kleineres Muster rangiert beim Treffer zuerst.</summary>
    public double Umfang => Vorwahl
        ? Math.Pow(10, Math.Max(0, 15 - Von.Length)) + 1_000_000
        : double.Parse(Bis) - double.Parse(Von) + 1;
}

/// <summary>
/// Namen zu Rufnummern: jeder Eintrag gibt einer einzelnen Nummer, einem Bereich oder einer
/// Vorwahlgruppe einen Namen. Trifft eine Nummer mehrere Muster, gilt das engste.
/// </summary>
public sealed class Rufnummernverzeichnis
{
    public static Rufnummernverzeichnis Aktuell { get; set; } = new(Array.Empty<Rufnummerneintrag>(), Rufnummer.Laender[0]);

    readonly Land _land;
    readonly List<(Rufnummernregel Regel, Rufnummerneintrag Eintrag)> _regeln = [];

    public Rufnummernverzeichnis(IEnumerable<Rufnummerneintrag> eintraege, Land land)
    {
        _land = land;
        foreach (var e in eintraege)
            if (e.Name.Trim().Length > 0 && TryLesen(e.Muster, land, out var regel))
                _regeln.Add((regel, e));
    }

    public bool Leer => _regeln.Count == 0;
    public IEnumerable<Rufnummerneintrag> Eintraege => _regeln.Select(r => r.Eintrag);

    /// Welcher Eintrag die Rufnummer trifft; nicht der, der zuerst kommt, sondern der mit dem engsten Muster.
    public Rufnummerneintrag? Suchen(string nummer)
    {
        if (Leer || Ziffern(nummer) is not { } z) return null;
        // The hit with the smallest Umfang wins, so a single number beats a range and a range
        // beats a prefix. When two hits are equal, the one listed first wins, because OrderBy
        // keeps the original order.
        return _regeln.Where(r => r.Regel.Enthaelt(z)).OrderBy(r => r.Regel.Umfang).Select(r => r.Eintrag).FirstOrDefault();
    }

    /// Die Ziffern, die das Netz zu dieser Nummer zeigt.
    public string? Ziffern(string nummer)
    {
        var e = Rufnummer.E164(nummer, _land);
        return e.StartsWith('+') ? e[1..] : null;
    }

    /// Alle Einträge, deren Name den Text ohne Rücksicht auf Gross- und Kleinschreibung enthält;
    /// erst ab zwei Zeichen.
    public List<Rufnummerneintrag> NachName(string text)
    {
        var t = text.Trim();
        if (t.Length < 2) return [];
        return Eintraege.Where(e => e.Name.Contains(t, StringComparison.CurrentCultureIgnoreCase)).ToList();
    }

    // ---- Das Muster und die Geometrie ----

    /// Ob das Muster für das Land deutlich ist und welchem Stück Rufnummernraum es den Namen gibt.
    public static bool TryLesen(string muster, Land land, out Rufnummernregel regel)
    {
        regel = default;
        if (string.IsNullOrWhiteSpace(muster)) return false;
        var text = muster.Trim();
        if (text.EndsWith('*') || text.EndsWith('x') || text.EndsWith('X'))
        {
            // Seven zeros are appended so the stub is long enough for E164, and those seven digits
            // are then removed again. Example: "044 12*" becomes +41441200000000, so the prefix is
            // 4144120… minus the last seven digits, leaving 414412.
            var voll = Voll(text.TrimEnd('*', 'x', 'X', ' ') + "0000000", land);
            if (voll is null) return false;
            var vorwahl = voll[..^7];
            // A prefix with fewer than four digits, for example the bare country code, is rejected
            // because it would name far too many numbers.
            if (vorwahl.Length < 4) return false;   // zu kurze Vorwahl
            regel = new Rufnummernregel(vorwahl, vorwahl, true);
            return true;
        }

        // Der erste gefundene Bereichsstrich trennt Anfang und Ende.
        foreach (var strich in new[] { "–", "—", " - ", ".." })
        {
            var pos = text.IndexOf(strich, StringComparison.Ordinal);
            if (pos > 0) return Bereich(text[..pos], text[(pos + strich.Length)..], land, out regel);
        }
        var komma = text.LastIndexOf('-');
        // Am letzten Bindestrich: links eine Nummer mit mindestens sieben Ziffern,
        // rechts nur Ziffern.
        // A hyphen before it marks the groups of one number, not a range.
        if (komma > 0 && text.IndexOf('-') == komma
            && text[..komma].Count(char.IsDigit) >= 7
            && text[(komma + 1)..].Trim() is var rechts && rechts.All(char.IsDigit) && rechts.Length > 0)
            return Bereich(text[..komma], text[(komma + 1)..], land, out regel);

        var einzel = Voll(text, land);
        if (einzel is null) return false;
        regel = new Rufnummernregel(einzel, einzel, false);
        return true;
    }

    static bool Bereich(string links, string rechts, Land land, out Rufnummernregel regel)
    {
        regel = default;
        if (Voll(links, land) is not { } anfang) return false;
        var ziffern = new string(rechts.Where(char.IsDigit).ToArray());
        if (ziffern.Length == 0) return false;
        // Das Ende entweder als ganze Nummer mit Vorwahl oder als Kurzform,
        // die nur die letzten Ziffern des Anfangs ersetzt.
        var ende = ziffern.Length >= anfang.Length - 2 && Voll(rechts, land) is { } voll ? voll
                 : ziffern.Length >= anfang.Length ? ""
                 : anfang[..^ziffern.Length] + ziffern;
        // The end must have the same length as the start and must not come before it, which is the
        // same condition Enthaelt relies on.
        if (ende.Length != anfang.Length || string.CompareOrdinal(ende, anfang) < 0) return false;
        regel = new Rufnummernregel(anfang, ende, false);
        return true;
    }

    static string? Voll(string text, Land land)
    {
        var e = Rufnummer.E164(text, land);
        // Voll requires at least seven digits after the plus sign.
        return e.StartsWith('+') && e.Length >= 8 ? e[1..] : null;
    }

    // ---- Das CSV ----

    /// <summary>
    /// Liest ein Rufnummernverzeichnis aus einer CSV: je Zeile eine Rufnummer und ein Name, getrennt
    /// durch Semikolon, Tabulator oder Komma. Die erste Spalte mit lesbarem Muster ist die Nummer,
    /// die übrigen bilden den Namen; Kopfzeilen und Unlesbares gehen verloren.
    /// </summary>
    public static List<Rufnummerneintrag> AusCsv(string text, Land land)
    {
        var liste = new List<Rufnummerneintrag>();
        foreach (var zeile in text.Split('\n'))
        {
            var t = zeile.Trim().TrimEnd('\r');
            if (t.Length == 0) continue;
            // The separator is chosen per line, with semicolon first, then tab, then comma.
            var trenn = t.Contains(';') ? ';' : (t.Contains('\t') ? '\t' : ',');
            var teile = t.Split(trenn).Select(x => x.Trim().Trim('"').Trim()).Where(x => x.Length > 0).ToList();
            if (teile.Count < 2) continue;
            // Header lines have no readable pattern and are skipped. If a line has several
            // numbers, only the first becomes the pattern and the others become part of the name.
            var mitMuster = teile.FindIndex(teil => TryLesen(teil, land, out _));
            if (mitMuster < 0) continue;
            var name = string.Join(" ", teile.Where((_, i) => i != mitMuster));
            if (name.Length > 0) liste.Add(new Rufnummerneintrag { Muster = teile[mitMuster], Name = name });
        }
        return liste;
    }
}

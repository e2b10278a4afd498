namespace Altavel.Kern;

/// <summary>Eine Zeile der Rufnummernwertung: ein Eintrag, seine Anrufe und wie sie beurteilt wurden.</summary>
public sealed record Rufnummernzeile(Rufnummerneintrag Eintrag, int Anrufe, int Gut, int Maessig, int Schlecht);

/// <summary>
/// Zählt für jeden Eintrag des Verzeichnisses die Anrufe des geladenen Berichts, die von oder
/// an eine seiner Nummern gingen, getrennt nach Urteil.
/// </summary>
public static class Rufnummernuebersicht
{
    public static List<Rufnummernzeile> Bauen(Dateibericht b, Rufnummernverzeichnis v)
    {
        if (v.Leer) return [];
        var jeEintrag = new Dictionary<Rufnummerneintrag, List<Anrufzeile>>();
        foreach (var a in b.Anrufe)
            foreach (var e in new[] { v.Suchen(a.Von), v.Suchen(a.An) }.OfType<Rufnummerneintrag>().Distinct())
            {
                // The dictionary is keyed by object reference, because Rufnummerneintrag does not
                // override equality.
                if (!jeEintrag.TryGetValue(e, out var ts)) ts = jeEintrag[e] = [];
                ts.Add(a);
            }
        // Every entry gets a row, with zero counts when it had no calls. Distinct removes an entry
        // object that appears more than once so it produces only one row.
        return v.Eintraege.Distinct().Select(e =>
        {
            var ts = jeEintrag.TryGetValue(e, out var g) ? g : [];
            return new Rufnummernzeile(e, ts.Count, ts.Count(a => a.Urteil == Urteil.Gut),
                                       ts.Count(a => a.Urteil == Urteil.Maessig), ts.Count(a => a.Urteil == Urteil.Schlecht));
        }).ToList();
    }

    /// Ob ein Anruf von oder an eine Nummer geht, die dem Eintrag zugeordnet ist.
    public static bool Beruehrt(Anrufzeile a, Rufnummerneintrag e, Rufnummernverzeichnis v)
        => ReferenceEquals(v.Suchen(a.Von), e) || ReferenceEquals(v.Suchen(a.An), e);
}

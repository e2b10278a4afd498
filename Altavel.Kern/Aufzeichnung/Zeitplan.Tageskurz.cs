using System.Globalization;

namespace Altavel.Kern.Aufzeichnung;

public sealed partial class Zeitplan
{
    /// <summary>
    /// Die Wochentage kurz, ab Montag: drei und mehr Tage am Stück als Spanne ("Mo–Fr"), die
    /// übrigen einzeln ("Mo, Mi, Sa, So").
    /// </summary>
    private static string Tageskurz(List<DayOfWeek> tage, CultureInfo kultur)
    {
        List<int> woche = [.. Enumerable.Range(1, 7).Where(i => tage.Contains((DayOfWeek)(i % 7)))];
        List<string> teile = [];
        string Name(int i) => kultur.DateTimeFormat.GetAbbreviatedDayName((DayOfWeek)(i % 7)).TrimEnd('.');
        for (var a = 0; a < woche.Count;)
        {
            var e = a;
            while (e + 1 < woche.Count && woche[e + 1] == woche[e] + 1) e++;
            if (e - a >= 2) teile.Add(Name(woche[a]) + "–" + Name(woche[e]));
            else teile.AddRange(woche[a..(e + 1)].Select(Name));
            a = e + 1;
        }
        return string.Join(", ", teile);
    }
}

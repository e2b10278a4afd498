using Altavel.Kern;
using Altavel.Oberflaeche.Dienste;

namespace Altavel.Tests;

public class AnrufanalyseTests
{
    [Fact]
    public void Erkunden()
    {
        Dateibericht b = Anrufliste.Lesen(Beispiel.Pfade);
        foreach (var z in b.Anrufe)
        {
            var a = Anrufanalyse.Erstellen(z.Treffer, b.Mitschnitte);
            Console.WriteLine($"== {a.Urteil} | {a.Zusammenfassung} | {a.Hinweis} | {a.Schluss} | MOS {a.Mos} | {a.Bewertung} luecken {a.Aufzeichnungsluecken.Count}");
            foreach (var bein in a.Beine) Console.WriteLine($"  Bein {bein.Titel} {bein.Nummern} {bein.Gegenstelle} {bein.Zuordnung} in={bein.Hinein?.Pakete} out={bein.Hinaus?.Pakete}");
            foreach (var s in a.Streams) Console.WriteLine($"  {s.Zeichen} {s.Titel} {s.Quelle}->{s.Ziel} {s.Codec} {s.Pakete} verl {s.VerlustProzent:0.0} jit {s.JitterMittelMs:0.0} mos {s.Mos:0.00} {s.Bewertung} spielbar {s.Spielbar}");
            foreach (var f in a.AlleBefunde) Console.WriteLine($"  Befund {f.Schwere} {f.Titel} {f.Messung} {f.Stream} {f.ZeitpunkteText}");
            var leiter = Sipleiter.Bauen(a); Console.WriteLine($"  Leiter {leiter.Zeilen.Count}");
            var takt = Taktbild.Bauen(a); Console.WriteLine($"  Takt {takt.Reihen.Count} {string.Join(",", takt.Reihen.Select(r => r.Felder.Count(f => f.Art == Taktart.Verlust)))}");
            var dir = Path.Combine(Path.GetTempPath(), "wavtest" + Guid.NewGuid());
            foreach (var w in a.WavSchreiben(dir)) Console.WriteLine($"  wav {Path.GetFileName(w)} {new FileInfo(w).Length}");
            var html = Qualitaetsbericht.AlsHtml(a); Console.WriteLine($"  html {html.Length}");
        }
    }
}

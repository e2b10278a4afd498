using Altavel.Kern;
using Altavel.Oberflaeche.Dienste;

namespace Altavel.Tests;

public class AnruflisteTests
{
    [Fact]
    public void Beispiel_gibt_je_Anruf_eine_Zeile_mit_Beinen_Nummern_und_Urteil()
    {
        Dateibericht b = Anrufliste.Lesen(Beispiel.Pfade);

        Assert.Equal(3, b.Anrufe.Count);
        Assert.Equal("10.0.0.10", b.Server);
        foreach (var a in b.Anrufe) Console.WriteLine($"{a.Zeit} {a.Von} {a.An} {a.Dauer} {a.Beine} {a.Urteil} {a.Mos} {a.Schlusscode} {a.Streams.Count}");
    }
}

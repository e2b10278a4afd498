using Altavel.Kern.Aufzeichnung;

namespace Altavel.Tests;

public class KopplungTests
{
    [Fact]
    public void Beweis_passt_nur_zum_selben_Code_und_denselben_Ausweisen()
    {
        var code = Kopplungscode.Neu();
        var beweis = Kopplungscode.Beweis(code, "pc", "AGENT", "PC");

        Assert.True(Kopplungscode.Pruefen(code.ToLowerInvariant().Replace("-", " "), "pc", "AGENT", "PC", beweis.ToLowerInvariant()));
        Assert.False(Kopplungscode.Pruefen(Kopplungscode.Neu(), "pc", "AGENT", "PC", beweis));
        Assert.False(Kopplungscode.Pruefen(code, "pc", "AGENT", "ANDERER", beweis));
        Assert.False(Kopplungscode.Pruefen("0000-0000-0000", "pc", "AGENT", "PC", beweis));
    }
}

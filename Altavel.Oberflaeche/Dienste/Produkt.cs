namespace Altavel.Oberflaeche.Dienste;

/// <summary>Angaben zum Produkt.</summary>
public static class Produkt
{
    /// <summary>Wo die Lizenz gekauft wird.</summary>
    public static string Kaufseite => "https://shop.example/altavel";
}

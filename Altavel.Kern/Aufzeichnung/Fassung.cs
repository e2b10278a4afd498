namespace Altavel.Kern.Aufzeichnung;

/// <summary>Versionsnummern des Dienstes lesen und vergleichen.</summary>
public static class Fassung
{
    /// <summary>Die Version; was sich nicht lesen lässt, gilt als 0.0.</summary>
    public static Version Lesen(string? text)
        => Version.TryParse(Aktualisierung.Saeubern(text ?? ""), out var v) ? v : new Version(0, 0);

    /// <summary>Ist a neuer als b?</summary>
    public static bool Neuer(string a, string b) => Aktualisierung.IstNeuer(b, a);
}

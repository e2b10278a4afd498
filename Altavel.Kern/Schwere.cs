namespace Altavel.Kern;

/// <summary>Wie schwer ein Befund wiegt; der schlimmste sortiert am höchsten.</summary>
public enum Schwere
{
    Gut,
    Info,
    Hinweis,
    Warnung,
    Fehler,
}

using Altavel.Kern.Aufzeichnung;

namespace Altavel.Oberflaeche.Dienste;

/// <summary>
/// Eine Zeile der Agentenübersicht.
/// </summary>
public sealed record Agentenzeile(
    Agentenrolle Rolle, string Name, string Ueber,
    string? Fassung, bool Veraltet, bool Erreichbar,
    string? Zustand, string? Weg, string? Erweiterung, int AnrufeHeute,
    Rechnerstand? Server, Arbeitsplatz? Platz);

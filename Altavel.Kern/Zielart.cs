namespace Altavel.Kern;

/// <summary>Wohin ein Anruf geht.</summary>
public enum Zielart
{
    EigenesNetz,
    Intern,
    Anbieter,
    Unbekannt,
}

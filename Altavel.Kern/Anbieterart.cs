namespace Altavel.Kern;

/// <summary>Woher eine Anbieterauskunft stammt.</summary>
public enum Anbieterart
{
    Unbekannt,
    Regel,
    Nachgeschlagen,
    Intern,
    Offen,
}

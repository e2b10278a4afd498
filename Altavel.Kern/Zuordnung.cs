namespace Altavel.Kern;

/// <summary>Wie ein Bein an den Anruf kam.</summary>
public enum Zuordnung
{
    Zeit,
    Signalisiert,
    Messton,
    Gleichzeitig,
}

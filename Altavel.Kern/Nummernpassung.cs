namespace Altavel.Kern;

/// <summary>Wie gut die Nummern eines Treffers zur Anfrage passen.</summary>
public enum Nummernpassung
{
    Keine,
}

namespace Altavel.Kern.Aufzeichnung;

/// <summary>Wann der PC die Dateien eines Auftrags holt.</summary>
public enum Abholen
{
    Laufend,
    Zeitfenster,
    Nie,
}

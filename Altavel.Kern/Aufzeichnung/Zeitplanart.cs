namespace Altavel.Kern.Aufzeichnung;

/// <summary>Wann ein Zeitplan aufzeichnet.</summary>
public enum Zeitplanart
{
    Dauernd,
    Einmal,
    Woechentlich,
}

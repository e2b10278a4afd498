namespace Altavel.Kern.Aufzeichnung;

/// <summary>Womit ein Auftrag aufzeichnet.</summary>
public enum Aufzeichnungsweg
{
    Auto,
    Dumpcap,
    PktMon,
}

namespace Altavel.Kern.Aufzeichnung;

/// <summary>Wann ein Server eine neue Fassung einspielt.</summary>
public enum Updateart
{
    SobaldFrei,
    Fenster,
    Knopfdruck,
}

namespace Altavel.Kern.Verschluesselung;

/// <summary>Art eines gespeicherten Schlüssels; als Zahl in schluessel.json.</summary>
public enum Schluesselart
{
    Protokoll,
    Ordner,
    Serverschluessel,
}

namespace Altavel.Kern.Verschluesselung;

/// <summary>Wie weit eine TLS-Verbindung entschlüsselt werden konnte.</summary>
public enum Tlszustand
{
    Entschluesselt,
    Unvollstaendig,
    Abgebrochen,
    Fehlgeschlagen,
    SchluesselFehlt,
}

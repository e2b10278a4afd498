namespace Altavel.Kern.Aufzeichnung;

/// <summary>Was ein Auftrag mitschneidet.</summary>
public enum Umfang
{
    NurSip,
    Koepfe,
    Voll,
}

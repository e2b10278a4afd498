namespace Altavel.Kern.Verschluesselung;

/// <summary>Massenverschlüsselung eines TLS-Verfahrens.</summary>
public enum Chiffre
{
    Unbekannt,
    AesGcm,
    ChaCha20,
    AesCbc,
    TripleDesCbc,
}

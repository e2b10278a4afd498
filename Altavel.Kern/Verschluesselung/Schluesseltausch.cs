namespace Altavel.Kern.Verschluesselung;

/// <summary>Schlüsseltausch eines TLS-Verfahrens.</summary>
public enum Schluesseltausch
{
    Unbekannt,
    Rsa,
    Dhe,
    Ecdhe,
    Tls13,
}

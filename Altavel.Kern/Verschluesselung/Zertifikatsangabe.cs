using System.Security.Cryptography.X509Certificates;

namespace Altavel.Kern.Verschluesselung;

/// <summary>Was ein Zertifikat aus dem Handshake über sich sagt.</summary>
public sealed class Zertifikatsangabe
{
    /// <summary>Für wen es ausgestellt ist (CN, sonst der ganze Name).</summary>
    public string Fuer { get; init; } = "";

    /// <summary>Wer es ausgestellt hat.</summary>
    public string Von { get; init; } = "";

    /// <summary>Die DNS-Namen aus dem Feld Subject Alternative Name.</summary>
    public List<string> Namen { get; init; } = [];

    /// <summary>SHA-1 über das Zertifikat, hexadezimal.</summary>
    public string Fingerabdruck { get; init; } = "";

    /// <summary>Ende der Gültigkeit, in UTC.</summary>
    public DateTime GueltigBis { get; init; }

    /// <summary>Der RSA-Modul des öffentlichen Schlüssels; null bei anderen Schlüsseln.</summary>
    internal byte[]? Modul { get; init; }

    /// <summary>Liest ein DER-Zertifikat; null, wenn es sich nicht lesen lässt.</summary>
    public static Zertifikatsangabe? Lesen(byte[] der)
    {
        try
        {
            using var z = X509CertificateLoader.LoadCertificate(der);
            using var rsa = z.GetRSAPublicKey();
            List<string> namen = [];
            foreach (var e in z.Extensions)
            {
                if (e is X509SubjectAlternativeNameExtension san) namen.AddRange(san.EnumerateDnsNames());
            }
            return new Zertifikatsangabe
            {
                Fuer = Name(z.SubjectName, z.Subject),
                Von = Name(z.IssuerName, z.Issuer),
                Namen = namen,
                Fingerabdruck = z.Thumbprint,
                GueltigBis = z.NotAfter.ToUniversalTime(),
                Modul = rsa?.ExportParameters(false).Modulus,
            };
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Passt das Zertifikat zum Servernamen? Die SAN-Namen zählen, ohne sie der CN; ein Stern
    /// steht für genau eine Namensstufe (*.example.org passt auf a.example.org, nicht auf example.org).
    /// </summary>
    public bool Passt(string sni)
    {
        IEnumerable<string> namen = Namen.Count > 0 ? Namen : [Fuer];
        return namen.Any(n => n.StartsWith("*.", StringComparison.Ordinal)
            ? sni.IndexOf('.') is var punkt and > 0 && string.Equals(sni[(punkt + 1)..], n[2..], StringComparison.OrdinalIgnoreCase)
            : string.Equals(n, sni, StringComparison.OrdinalIgnoreCase));
    }

    private static string Name(X500DistinguishedName name, string ganz) => name.EnumerateRelativeDistinguishedNames()
        .FirstOrDefault(r => !r.HasMultipleElements && r.GetSingleElementType().Value == "2.5.4.3")?.GetSingleElementValue() is { Length: > 0 } cn ? cn : ganz;
}

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Altavel.Kern.Aufzeichnung;

/// <summary>
/// Der Ausweis eines Programms: ein selbst signiertes Zertifikat mit eigenem Schlüssel,
/// einmal angelegt und seither behalten. Unter Windows liegt es mit <c>ProtectedData</c>
/// für den aktuellen Benutzer verschlüsselt.
/// </summary>
public static class Ausweis
{
    /// <summary>
    /// Extra entropy for ProtectedData; it must match between Protect and Unprotect, so changing it
    /// makes every existing ausweis.dat unreadable and forces a new identity.
    /// </summary>
    private static readonly byte[] Zusatz = Encoding.UTF8.GetBytes("Altavel.Ausweis");

    /// <param name="ordner">Ordner, in dem der Ausweis liegt.</param>
    public static X509Certificate2 LadenOderAnlegen(string ordner)
    {
        var datei = Path.Combine(ordner, "ausweis.dat");
        if (File.Exists(datei))
        {
            try
            {
                // A file that cannot be decrypted or read (for example another Windows user, or a
                // damaged file) is not fatal; falling through creates a new certificate, which
                // changes the fingerprint that paired peers know.
                return Laden(Entschluesseln(File.ReadAllBytes(datei)));
            }
            catch (Exception ex) when (ex is CryptographicException or IOException)
            {
                // Unlesbar – unten neu anlegen.
            }
        }

        // P-256 with SHA-256 keeps the key small; the subject name only aids recognition, since
        // peers identify each other by fingerprint, not by name.
        using var schluessel = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var anfrage = new CertificateRequest(
            "CN=Altavel " + Environment.MachineName, schluessel,
            HashAlgorithmName.SHA256);
        // Marked as an end certificate, not a CA, with signing as its only key usage.
        anfrage.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        anfrage.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature, false));
        // Both EKUs are needed because the same certificate serves as TLS server on one side and
        // TLS client on the other.
        anfrage.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection
            {
                new("1.3.6.1.5.5.7.3.1"), // TLS-Server
                new("1.3.6.1.5.5.7.3.2"), // TLS-Client
            }, false));
        // Valid from one day back so that a peer whose clock is slightly behind does not reject it
        // as not yet valid.
        using var cert = anfrage.CreateSelfSigned(
            DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(30));
        var pfx = cert.Export(X509ContentType.Pfx);
        Directory.CreateDirectory(ordner);
        // Write to a temporary file and then replace, so a crash never leaves a half-written
        // ausweis.dat behind.
        var temp = datei + ".tmp";
        File.WriteAllBytes(temp, Verschluesseln(pfx));
        File.Move(temp, datei, true);
        return Laden(pfx);
    }

    /// <summary>
    /// Exportable so that the key can be exported again later.
    /// </summary>
    private static X509Certificate2 Laden(byte[] pfx) =>
        X509CertificateLoader.LoadPkcs12(pfx, null, X509KeyStorageFlags.Exportable);

    /// <summary>
    /// Outside Windows the PFX is stored without this encryption.
    /// </summary>
    private static byte[] Verschluesseln(byte[] klar) =>
        OperatingSystem.IsWindows()
          ? ProtectedData.Protect(klar, Zusatz, DataProtectionScope.CurrentUser)
          : klar;

    private static byte[] Entschluesseln(byte[] roh) =>
        OperatingSystem.IsWindows()
          ? ProtectedData.Unprotect(roh, Zusatz, DataProtectionScope.CurrentUser)
          : roh;

    /// <summary>Fingerabdruck: SHA-256 über das rohe öffentliche Zertifikat.</summary>
    public static string Fingerabdruck(X509Certificate cert) =>
        Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()));

    /// <summary>
    /// Die ersten sechzehn Zeichen des Fingerabdrucks in Vierergruppen, zum Abgleichen mit dem Auge.
    /// </summary>
    public static string Kurz(string fingerabdruck) =>
        fingerabdruck.Length < 16 ? fingerabdruck :
        string.Join(' ', Enumerable.Range(0, 4).Select(i => fingerabdruck.Substring(i * 4, 4))) + " …";
}

using System.Security.Cryptography;
using System.Text;

namespace Licensing;

/// <summary>Das Ergebnis der Prüfung einer Lizenzdatei.</summary>
public enum LicenseResult
{
    Valid,
    Unreadable,
    InvalidSignature,
    Expired,
}

/// <summary>
/// Prüft eine Lizenzdatei: Zeilen "Name: Wert" (Inhaber, Plaetze, Bis) und als letzte Zeile
/// "Signatur: …", eine ECDSA-P-256-Unterschrift mit SHA-256 über die Zeilen davor, gemacht mit dem
/// privaten Schlüssel des Produkts und hier gegen seinen öffentlichen geprüft.
/// </summary>
public static class LicenseVerifier
{
    /// <summary>Der öffentliche Schlüssel des Produkts (SubjectPublicKeyInfo, ECDSA P-256).</summary>
    private const string OeffentlicherSchluessel =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE1DEZkfgxB3iDkJgJMYFp7IFNPZkBdFM7tUJf6pTOAbAs+EMqBOsesywVeLk93pH0MhLav9cTFThadSU3EmXwxg==";

    /// <summary>Prüft den Text einer Lizenzdatei am gegebenen Tag.</summary>
    public static LicenseResult Verify(string text, DateTime heute)
    {
        List<string> zeilen = [.. text.Replace("\r\n", "\n").Split('\n').Select(z => z.Trim()).Where(z => z.Length > 0)];
        if (zeilen.Count < 2 || !zeilen[^1].StartsWith("Signatur:", StringComparison.Ordinal)) return LicenseResult.Unreadable;
        byte[] signatur;
        try { signatur = Convert.FromBase64String(zeilen[^1]["Signatur:".Length..].Trim()); }
        catch (FormatException) { return LicenseResult.Unreadable; }
        if (Field(text, "Bis") is not { } bisText || !DateOnly.TryParse(bisText, System.Globalization.CultureInfo.InvariantCulture, out var bis))
            return LicenseResult.Unreadable;

        using var schluessel = ECDsa.Create();
        schluessel.ImportSubjectPublicKeyInfo(Convert.FromBase64String(OeffentlicherSchluessel), out _);
        var inhalt = Encoding.UTF8.GetBytes(string.Join("\n", zeilen[..^1]));
        if (!schluessel.VerifyData(inhalt, signatur, HashAlgorithmName.SHA256)) return LicenseResult.InvalidSignature;
        return DateOnly.FromDateTime(heute) > bis ? LicenseResult.Expired : LicenseResult.Valid;
    }

    /// <summary>Der Wert einer Zeile "Name: Wert", sonst null.</summary>
    public static string? Field(string text, string name) => text.Replace("\r\n", "\n").Split('\n')
        .Select(z => z.Trim()).FirstOrDefault(z => z.StartsWith(name + ":", StringComparison.Ordinal))?[(name.Length + 1)..].Trim();

    /// <summary>Das Ergebnis in deutschen Worten; der Aufrufer übersetzt sie.</summary>
    public static string Describe(LicenseResult ergebnis) => ergebnis switch
    {
        LicenseResult.Valid => "Lizenz gültig",
        LicenseResult.Unreadable => "Keine lesbare Lizenzdatei",
        LicenseResult.InvalidSignature => "Lizenz nicht echt — die Unterschrift passt nicht",
        LicenseResult.Expired => "Lizenz abgelaufen",
        _ => "Lizenz ungültig",
    };
}

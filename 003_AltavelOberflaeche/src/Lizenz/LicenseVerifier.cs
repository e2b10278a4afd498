using System.Security.Cryptography;
using System.Text;

namespace Licensing;

/// <summary>The outcome of checking a licence file.</summary>
public enum LicenseResult
{
    Valid,
    Unreadable,
    InvalidSignature,
    Expired,
}

/// <summary>
/// Checks a licence file: lines "Name: value" (Inhaber, Plaetze, Bis) and a last line
/// "Signatur: …", an ECDSA P-256 signature with SHA-256 over the lines before it, made with the
/// product's private key and checked here against its public key.
/// </summary>
public static class LicenseVerifier
{
    /// <summary>The product's public key (SubjectPublicKeyInfo, ECDSA P-256).</summary>
    private const string OeffentlicherSchluessel =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE1DEZkfgxB3iDkJgJMYFp7IFNPZkBdFM7tUJf6pTOAbAs+EMqBOsesywVeLk93pH0MhLav9cTFThadSU3EmXwxg==";

    /// <summary>Checks the text of a licence file on the given day.</summary>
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

    /// <summary>The value of a line "name: value", or null.</summary>
    public static string? Field(string text, string name) => text.Replace("\r\n", "\n").Split('\n')
        .Select(z => z.Trim()).FirstOrDefault(z => z.StartsWith(name + ":", StringComparison.Ordinal))?[(name.Length + 1)..].Trim();

    /// <summary>The result in German words; the caller translates them.</summary>
    public static string Describe(LicenseResult ergebnis) => ergebnis switch
    {
        LicenseResult.Valid => "Lizenz gültig",
        LicenseResult.Unreadable => "Keine lesbare Lizenzdatei",
        LicenseResult.InvalidSignature => "Lizenz nicht echt — die Unterschrift passt nicht",
        LicenseResult.Expired => "Lizenz abgelaufen",
        _ => "Lizenz ungültig",
    };
}

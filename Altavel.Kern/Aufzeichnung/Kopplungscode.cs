using System.Security.Cryptography;
using System.Text;

namespace Altavel.Kern.Aufzeichnung;

/// <summary>
/// Der Kopplungscode: zwölf Zeichen, von Hand abgelesen. Er ist ein gemeinsames Geheimnis;
/// übertragen wird nicht er selbst, sondern ein Beweis, der die Rolle und die Fingerabdrücke
/// beider Ausweise einbezieht.
/// </summary>
public static class Kopplungscode
{
    /// <summary>Wie lange ein ausgegebener Code gilt.</summary>
    public static readonly TimeSpan Gueltig = TimeSpan.FromMinutes(60);
    // Ohne 0, 1, I, L und O.
    private const string Zeichen = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";

    /// <summary>
    /// Format XXXX-XXXX-XXXX; 31 possible characters per position, 12 positions, so roughly 59 bits
    /// of randomness.
    /// </summary>
    public static string Neu()
    {
        var zeichen = new StringBuilder();
        for (var i = 0; i < 12; i++)
        {
            if (i > 0 && i % 4 == 0) zeichen.Append('-');
            zeichen.Append(Zeichen[RandomNumberGenerator.GetInt32(Zeichen.Length)]);
        }
        return zeichen.ToString();
    }

    /// <summary>Der Code ohne Leerzeichen, Bindestriche und in Großbuchstaben; null, wenn er so nicht taugt.</summary>
    public static string? Normal(string? eingabe)
    {
        if (eingabe == null) return null;
        // Hyphens and spaces are optional, and lowercase is accepted; "abcd efgh-jkmn" becomes
        // "ABCDEFGHJKMN".
        var code = new string(eingabe.ToUpperInvariant().Where(c => c is not (' ' or '-')).ToArray());
        // Rejects anything not exactly 12 characters from the alphabet, including 0, 1, I, L and
        // O.
        return code.Length == 12 && code.All(Zeichen.Contains) ? code : null;
    }

    /// <summary>
    /// Der Kopplungsbeweis: HMAC-SHA256 mit dem normalisierten Code als Schlüssel über
    /// Rolle und beide Fingerabdrücke, als Hex-Zeichenkette.
    /// </summary>
    public static string Beweis(string code, string rolle, string agentFingerabdruck, string pcFingerabdruck)
    => Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(Normal(code)
            ?? throw new ArgumentException("Kein Kopplungscode", nameof(code))),
        Encoding.UTF8.GetBytes($"{rolle}|{agentFingerabdruck}|{pcFingerabdruck}")));

    /// <summary>
    /// Vergleicht einen Kopplungsbeweis in gleicher Zeit. Ohne Beweis oder ohne gültigen Code false.
    /// </summary>
    public static bool Pruefen(string code, string rolle, string agentFingerabdruck, string pcFingerabdruck, string? beweis)
    {
        // An invalid code would make Beweis throw, so it is ruled out beforehand.
        if (beweis == null || Normal(code) == null) return false;
        var richtig = Encoding.ASCII.GetBytes(Beweis(code, rolle, agentFingerabdruck, pcFingerabdruck));
        // Beweis produces uppercase hex; the offered proof is uppercased too, so case differences
        // in transit do not matter. FixedTimeEquals returns false at once when the lengths differ.
        var angeboten = Encoding.ASCII.GetBytes(beweis.ToUpperInvariant());
        return CryptographicOperations.FixedTimeEquals(richtig, angeboten);
    }
}

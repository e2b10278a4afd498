using System.Globalization;
using System.Text.RegularExpressions;

namespace Altavel.Kern;

/// <summary>
/// Q.850-Ursachen, wie sie im SIP-Reason-Header als
/// <c>Q.850;cause=NNN</c> stehen. Der Klartext erscheint in der Sprache
/// des Programms.
/// </summary>
public static partial class Q850
{
    /// <summary>Die Ursachen-Nummer, die der Text hergibt (<see langword="null"/> wenn keine enthalten ist).</summary>
    public static int? Aus(string reason)
    {
        // A null or empty reason has no cause to find, so it returns null without running the
        // pattern.
        if (string.IsNullOrEmpty(reason)) return null;
        // Only the first match counts, so a reason with several causes yields the earliest one.
        var m = UrsacheRe().Match(reason);
        return m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var ursache)
            ? ursache
            : null;
    }

    /// <summary>
    /// Case does not matter, and spaces may surround the semicolon and the equals sign, so "q.850 ;
    /// CAUSE = 17" yields 17.
    /// </summary>
    [GeneratedRegex(@"Q\.850\s*;\s*cause\s*=\s*(\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex UrsacheRe();

    /// <summary>Der Klartext der Ursache in der Sprache des Programms.</summary>
    public static string Text(int ursache) => ursache switch
    {
        1 => Sprache.T("Nummer unbekannt"),
        3 => Sprache.T("kein Weg zum Ziel"),
        16 => Sprache.T("normal"),
        17 => Sprache.T("besetzt"),
        18 => Sprache.T("keine Antwort"),
        19 => Sprache.T("nicht abgenommen"),
        21 => Sprache.T("abgewiesen"),
        22 => Sprache.T("Nummer geändert"),
        27 => Sprache.T("Ziel gestört"),
        28 => Sprache.T("Nummer unvollständig"),
        31 => Sprache.T("normal, ohne Angabe"),
        34 => Sprache.T("keine Leitung frei"),
        38 => Sprache.T("Netz gestört"),
        41 => Sprache.T("vorübergehende Störung"),
        42 => Sprache.T("Vermittlung überlastet"),
        47 => Sprache.T("Mittel nicht verfügbar"),
        102 => Sprache.T("Zeit abgelaufen"),
        111 => Sprache.T("Protokollfehler"),
        127 => Sprache.T("Störung beim Zusammenschalten"),
        _ => Sprache.T("SIP-Code als Ursache"),
    };
}

using System.Text.RegularExpressions;

namespace Altavel.Kern.Aufzeichnung;

/// <summary>
/// Der Serverinstaller: sein Dateiname trägt den Kopplungscode und, wenn nicht voreingestellt,
/// den Port. So braucht der neue PC weder Code noch Port eingetippt zu bekommen.
/// </summary>
public static partial class Serverinstaller
{
    /// <param name="name">Der Name des Servers.</param>
    /// <param name="port">Der gebundene Port; der voreingestellte steht nicht im Namen.</param>
    public static string Dateiname(string name, string code, int port)
    {
        // Anything other than letters, digits, '.' and '_' becomes '-', so the name cannot
        // introduce path separators or extra hyphens that the pattern would misread; an empty or
        // whitespace-only name falls back to "Server".
        var n = new string((name.Trim().Length > 0 ? name.Trim() : "Server")
          .Select(c => char.IsLetterOrDigit(c) || c is '.' or '_' ? c : '-').ToArray()).Trim('-', '.');
        // Capped at 40 characters to keep the file name short.
        if (n.Length > 40) n = n[..40];
        // 47823 is the default port and is left out; "Box", "ABCD-EFGH-JKMN", 5000 gives
        // "Altavel-Server-Box-ABCD-EFGH-JKMN-p5000.exe".
        return $"Altavel-Server-{(n.Length > 0 ? n : "Server")}-{code}{(port != Netz.Port ? $"-p{port}" : "")}.exe";
    }

    /// <summary>Code und Port aus dem Namen einer Datei; null, wenn es keine Serverdatei ist.</summary>
    public static (string Code, int? Port)? Lesen(string? dateiname)
    {
        if (dateiname == null) return null;
        var m = Muster().Match(Path.GetFileName(dateiname));
        // The pattern also matches lowercase, so the code is checked again through Normal.
        if (!m.Success || Kopplungscode.Normal(m.Groups[1].Value) == null) return null;
        // A port outside 1 to 65535 counts as absent rather than as an error.
        int? port = m.Groups[2].Success && int.TryParse(m.Groups[2].Value, out var p) && p is > 0 and < 65536
            ? p : null;
        return (m.Groups[1].Value.ToUpperInvariant(), port);
    }

    // Port und ein angehängtes " (n)" eines Downloads dürfen fehlen, der Code nicht.
    [GeneratedRegex(@"^Altavel-Server-.*?([2-9A-HJKMNP-Z]{4}-[2-9A-HJKMNP-Z]{4}-[2-9A-HJKMNP-Z]{4})(?:-p(\d{1,5}))?(?: \(\d+\))?\.exe$",
        RegexOptions.IgnoreCase)]
    private static partial Regex Muster();
}

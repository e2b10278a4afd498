using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Altavel.Kern.Aufzeichnung;

/// <summary>
/// Der Arbeitsplatz-Installer: sein Dateiname trägt den Sammler (Name oder IPv4), den Sammelcode
/// und, wenn nicht voreingestellt, den Port.
/// </summary>
public static partial class Arbeitsplatzinstaller
{
    /// <summary>Der Dateiname; null, wenn die Adresse weder ein Rechnername noch IPv4 ist.</summary>
    public static string? Dateiname(string adresse, string code, int port)
    {
        var a = adresse.Trim();
        var ipv4 = IPAddress.TryParse(a, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork && a.Split('.').Length == 4;
        if (!ipv4 && !Rechnername().IsMatch(a)) return null;
        return $"Altavel-Arbeitsplatz-{a}-{code}{(port != Netz.Port ? $"-p{port}" : "")}.exe";
    }

    /// <summary>Sammler, Code und Port aus dem Namen einer Datei; null, wenn es keine Arbeitsplatzdatei ist.</summary>
    public static (string Adresse, string Code, int Port)? Lesen(string? dateiname)
    {
        if (dateiname == null) return null;
        var m = Muster().Match(Path.GetFileName(dateiname));
        if (!m.Success || Kopplungscode.Normal(m.Groups[2].Value) == null) return null;
        var port = m.Groups[3].Success && int.TryParse(m.Groups[3].Value, out var p) && p is > 0 and < 65536 ? p : Netz.Port;
        return (m.Groups[1].Value, m.Groups[2].Value.ToUpperInvariant(), port);
    }

    [GeneratedRegex(@"^(?=.{1,253}$)[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?(\.[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?)*$")]
    private static partial Regex Rechnername();

    // A " (n)" appended by a download may be there.
    [GeneratedRegex(@"^Altavel-Arbeitsplatz-(.+?)-([2-9A-HJKMNP-Z]{4}-[2-9A-HJKMNP-Z]{4}-[2-9A-HJKMNP-Z]{4})(?:-p(\d{1,5}))?(?: \(\d+\))?\.exe$",
        RegexOptions.IgnoreCase)]
    private static partial Regex Muster();
}

using System.Text;

namespace Altavel.Kern.Mitschnitt;

/// <summary>
/// Liest SIP-Nachrichten aus Bytes: Startzeile, Köpfe (auch in Kurzform), Länge über
/// Content-Length und das SDP im Inhalt.
/// </summary>
public static class Sipleser
{
    /// <summary>Die Methoden samt folgendem Leerzeichen, als Bytes: IstSip prüft jedes UDP-Paket.</summary>
    private static readonly byte[][] Methoden = [.. new[] { "INVITE", "ACK", "BYE", "CANCEL", "REGISTER", "OPTIONS", "PRACK", "SUBSCRIBE", "NOTIFY", "PUBLISH", "INFO", "REFER", "MESSAGE", "UPDATE" }
        .Select(m => Encoding.ASCII.GetBytes(m + " "))];

    /// <summary>Die Kurzformen der Köpfe (RFC 3261, 7.3.3).</summary>
    private static readonly Dictionary<string, string> Kurzformen = new(StringComparer.OrdinalIgnoreCase)
    {
        ["i"] = "Call-ID", ["f"] = "From", ["t"] = "To", ["l"] = "Content-Length",
        ["c"] = "Content-Type", ["m"] = "Contact", ["v"] = "Via",
    };

    /// <summary>Beginnt hier eine SIP-Nachricht: eine Antwort "SIP/2.0 " oder eine Anfrage "METHODE sip…".</summary>
    public static bool IstSip(ReadOnlySpan<byte> daten)
    {
        if (daten.StartsWith("SIP/2.0 "u8)) return true;
        foreach (byte[] m in Methoden)
        {
            if (daten.Length > m.Length + 3 && daten.StartsWith(m))
            {
                ReadOnlySpan<byte> rest = daten[m.Length..];
                return rest.StartsWith("sip:"u8) || rest.StartsWith("sips:"u8) || rest.StartsWith("tel:"u8);
            }
        }
        return false;
    }

    /// <summary>Die Länge der ersten Nachricht samt Inhalt; -1, solange sie unvollständig ist.</summary>
    public static int NachrichtLaenge(ReadOnlySpan<byte> daten)
    {
        int kopfende = KopfEnde(daten, out int trenner);
        if (kopfende < 0) return -1;
        int inhalt = 0;
        foreach (string zeile in Encoding.UTF8.GetString(daten[..kopfende]).Split('\n'))
        {
            int dp = zeile.IndexOf(':');
            if (dp > 0 && Name(zeile[..dp]) == "Content-Length" && int.TryParse(zeile[(dp + 1)..].Trim(), out int l)) inhalt = l;
        }
        int gesamt = kopfende + trenner + inhalt;
        return gesamt <= daten.Length ? gesamt : -1;
    }

    /// <summary>Zerlegt eine Nachricht; null, wenn die Startzeile keine SIP-Zeile ist.</summary>
    public static Sipnachricht? Zerlegen(ReadOnlySpan<byte> daten, Transportpaket t)
    {
        if (!IstSip(daten)) return null;
        string text = Encoding.UTF8.GetString(daten);
        int kopfende = KopfEnde(daten, out int trenner);
        string kopf = kopfende < 0 ? text : Encoding.UTF8.GetString(daten[..kopfende]);
        string[] zeilen = kopf.Replace("\r\n", "\n").Split('\n');
        string[] start = zeilen[0].Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (start.Length < 2) return null;
        Sipnachricht n = new()
        {
            Rahmen = t.Rahmen, Epoche = t.Epoche, Quelle = t.Quelle, Ziel = t.Ziel,
            Quellport = t.Quellport, Zielport = t.Zielport, Text = text,
        };
        if (start[0] == "SIP/2.0")
        {
            if (start[1].Length != 3 || !start[1].All(char.IsAsciiDigit)) return null;
            n.Status = start[1];
        }
        else
        {
            n.Methode = start[0];
        }

        string typ = "";
        int laenge = -1;
        foreach (string zeile in zeilen.Skip(1))
        {
            int dp = zeile.IndexOf(':');
            if (dp <= 0) continue;
            string wert = zeile[(dp + 1)..].Trim();
            switch (Name(zeile[..dp]))
            {
                case "Call-ID": n.CallId = wert; break;
                case "From": (n.VonNutzer, n.VonAdresse) = Adresse(wert); break;
                case "To": (n.AnNutzer, n.AnAdresse) = Adresse(wert); break;
                case "User-Agent": n.UserAgent = wert; break;
                case "Server" when n.UserAgent.Length == 0: n.UserAgent = wert; break;
                case "CSeq": n.CSeq = wert; break;
                case "Reason": n.Reason = wert; break;
                case "Content-Type": typ = wert; break;
                case "Content-Length": laenge = int.TryParse(wert, out int l) ? l : -1; break;
            }
        }

        if (kopfende >= 0 && typ.Contains("application/sdp", StringComparison.OrdinalIgnoreCase))
        {
            ReadOnlySpan<byte> inhalt = daten[(kopfende + trenner)..];
            if (laenge >= 0 && laenge < inhalt.Length) inhalt = inhalt[..laenge];
            n.Sdp = Sdpinhalt.Lesen(Encoding.UTF8.GetString(inhalt));
        }
        return n;
    }

    /// <summary>Der volle Name eines Kopfes; Kurzformen werden ausgeschrieben.</summary>
    private static string Name(string roh)
    {
        string name = roh.Trim();
        if (Kurzformen.TryGetValue(name, out string? lang)) return lang;
        foreach (string bekannt in (string[])["Call-ID", "From", "To", "User-Agent", "Server", "CSeq", "Reason", "Content-Type", "Content-Length"])
        {
            if (string.Equals(name, bekannt, StringComparison.OrdinalIgnoreCase)) return bekannt;
        }
        return name;
    }

    /// <summary>Nutzer und URI aus From oder To, etwa "Max" &lt;sip:100@h&gt;;tag=1 → (100, sip:100@h).</summary>
    private static (string Nutzer, string Uri) Adresse(string wert)
    {
        int auf = wert.IndexOf('<');
        string uri = auf >= 0 && wert.IndexOf('>', auf) is var zu and > 0
            ? wert[(auf + 1)..zu]
            : wert.Split(';')[0].Trim();
        int schema = uri.IndexOf(':');
        string rest = schema >= 0 ? uri[(schema + 1)..] : uri;
        int at = rest.IndexOf('@');
        string nutzer = at >= 0 ? rest[..at].Split(';')[0] : (uri.StartsWith("tel:", StringComparison.OrdinalIgnoreCase) ? rest.Split(';')[0] : "");
        return (Uri.UnescapeDataString(nutzer), uri);
    }

    /// <summary>Wo die Köpfe enden; trenner ist die Länge der Leerzeile (4 bei CRLF, 2 bei LF).</summary>
    private static int KopfEnde(ReadOnlySpan<byte> daten, out int trenner)
    {
        int crlf = daten.IndexOf("\r\n\r\n"u8);
        int lf = daten.IndexOf("\n\n"u8);
        if (crlf >= 0 && (lf < 0 || crlf < lf)) { trenner = 4; return crlf; }
        trenner = 2;
        return lf;
    }
}

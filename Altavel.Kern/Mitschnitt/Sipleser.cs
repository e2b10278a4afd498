/*
 * Recognises and parses SIP messages from raw bytes. IstSip checks the start line, NachrichtLaenge
 * finds where the first message in a buffer ends from the blank line and Content-Length, and
 * Zerlegen builds a Sipnachricht from the Transportpaket's fields and the known headers. When
 * Content-Type names SDP, the body goes to Sdpinhalt.Lesen. Name maps short and differently cased
 * header names to one spelling, so both methods compare names with plain equality.
 */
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
        foreach (var m in Methoden)
        {
            // Requires at least four bytes after the method so a scheme can follow; the first
            // method matching the prefix decides the result.
            if (daten.Length > m.Length + 3 && daten.StartsWith(m))
            {
                var rest = daten[m.Length..];
                return rest.StartsWith("sip:"u8) || rest.StartsWith("sips:"u8) || rest.StartsWith("tel:"u8);
            }
        }
        return false;
    }

    /// <summary>Die Länge der ersten Nachricht samt Inhalt; -1, solange sie unvollständig ist.</summary>
    public static int NachrichtLaenge(ReadOnlySpan<byte> daten)
    {
        var kopfende = KopfEnde(daten, out var trenner);
        if (kopfende < 0) return -1;
        var inhalt = 0;
        foreach (var zeile in Encoding.UTF8.GetString(daten[..kopfende]).Split('\n'))
        {
            var dp = zeile.IndexOf(':');
            // The last Content-Length line wins, the short form "l" also counts, and without one
            // the body length is 0.
            if (dp > 0 && Name(zeile[..dp]) == "Content-Length" && int.TryParse(zeile[(dp + 1)..].Trim(), out var l)) inhalt = l;
        }
        // Headers ending at 200 with CRLF and Content-Length 150 give 200 + 4 + 150 = 354; with
        // fewer bytes in the buffer the result is -1.
        var gesamt = kopfende + trenner + inhalt;
        return gesamt <= daten.Length ? gesamt : -1;
    }

    /// <summary>Zerlegt eine Nachricht; null, wenn die Startzeile keine SIP-Zeile ist.</summary>
    public static Sipnachricht? Zerlegen(ReadOnlySpan<byte> daten, Transportpaket t)
    {
        if (!IstSip(daten)) return null;
        var text = Encoding.UTF8.GetString(daten);
        var kopfende = KopfEnde(daten, out var trenner);
        // With no blank line the whole text is treated as headers.
        var kopf = kopfende < 0 ? text : Encoding.UTF8.GetString(daten[..kopfende]);
        var zeilen = kopf.Replace("\r\n", "\n").Split('\n');
        // At most three parts, so a reason phrase with spaces stays in one piece.
        var start = zeilen[0].Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (start.Length < 2) return null;
        var n = new Sipnachricht
        {
            Rahmen = t.Rahmen, Epoche = t.Epoche, Quelle = t.Quelle, Ziel = t.Ziel,
            Quellport = t.Quellport, Zielport = t.Zielport, Text = text,
        };
        if (start[0] == "SIP/2.0")
        {
            // A response needs a three-digit status, otherwise there is no message.
            if (start[1].Length != 3 || !start[1].All(char.IsAsciiDigit)) return null;
            n.Status = start[1];
        }
        else
        {
            n.Methode = start[0];
        }

        var typ = "";
        var laenge = -1;
        foreach (var zeile in zeilen.Skip(1))
        {
            var dp = zeile.IndexOf(':');
            if (dp <= 0) continue;
            var wert = zeile[(dp + 1)..].Trim();
            switch (Name(zeile[..dp]))
            {
                case "Call-ID": n.CallId = wert; break;
                case "From": (n.VonNutzer, n.VonAdresse) = Adresse(wert); break;
                case "To": (n.AnNutzer, n.AnAdresse) = Adresse(wert); break;
                case "User-Agent": n.UserAgent = wert; break;
                // Server is used only while no User-Agent has been seen; a later User-Agent line
                // overwrites it.
                case "Server" when n.UserAgent.Length == 0: n.UserAgent = wert; break;
                case "CSeq": n.CSeq = wert; break;
                case "Reason": n.Reason = wert; break;
                case "Content-Type": typ = wert; break;
                // An unreadable Content-Length gives -1, and then the whole rest is taken as the
                // body.
                case "Content-Length": laenge = int.TryParse(wert, out var l) ? l : -1; break;
            }
        }

        if (kopfende >= 0 && typ.Contains("application/sdp", StringComparison.OrdinalIgnoreCase))
        {
            var inhalt = daten[(kopfende + trenner)..];
            // The body is cut to Content-Length, so bytes of a following message are not read as
            // SDP.
            if (laenge >= 0 && laenge < inhalt.Length) inhalt = inhalt[..laenge];
            n.Sdp = Sdpinhalt.Lesen(Encoding.UTF8.GetString(inhalt));
        }
        return n;
    }

    /// <summary>Der volle Name eines Kopfes; Kurzformen werden ausgeschrieben.</summary>
    private static string Name(string roh)
    {
        var name = roh.Trim();
        if (Kurzformen.TryGetValue(name, out var lang)) return lang;
        // Unknown names come back trimmed but otherwise as written.
        foreach (var bekannt in (string[])["Call-ID", "From", "To", "User-Agent", "Server", "CSeq", "Reason", "Content-Type", "Content-Length"])
        {
            if (string.Equals(name, bekannt, StringComparison.OrdinalIgnoreCase)) return bekannt;
        }
        return name;
    }

    /// <summary>Nutzer und URI aus From oder To, etwa "Max" &lt;sip:100@h&gt;;tag=1 → (100, sip:100@h).</summary>
    private static (string Nutzer, string Uri) Adresse(string wert)
    {
        var auf = wert.IndexOf('<');
        // For "Max" <sip:100@h>;tag=1 the URI is sip:100@h; without angle brackets the parameters
        // after the first ';' are dropped.
        var uri = auf >= 0 && wert.IndexOf('>', auf) is var zu and > 0
            ? wert[(auf + 1)..zu]
            : wert.Split(';')[0].Trim();
        var schema = uri.IndexOf(':');
        var rest = schema >= 0 ? uri[(schema + 1)..] : uri;
        var at = rest.IndexOf('@');
        // A tel URI has no '@', so its number before ';' is the user; other URIs without '@' give
        // an empty user. The user is percent-decoded.
        var nutzer = at >= 0 ? rest[..at].Split(';')[0] : (uri.StartsWith("tel:", StringComparison.OrdinalIgnoreCase) ? rest.Split(';')[0] : "");
        return (Uri.UnescapeDataString(nutzer), uri);
    }

    /// <summary>Wo die Köpfe enden; trenner ist die Länge der Leerzeile (4 bei CRLF, 2 bei LF).</summary>
    private static int KopfEnde(ReadOnlySpan<byte> daten, out int trenner)
    {
        var crlf = daten.IndexOf("\r\n\r\n"u8);
        var lf = daten.IndexOf("\n\n"u8);
        // The earlier of the two blank-line forms wins, so a message that uses LF only gets a
        // separator of 2.
        if (crlf >= 0 && (lf < 0 || crlf < lf)) { trenner = 4; return crlf; }
        trenner = 2;
        return lf;
    }
}

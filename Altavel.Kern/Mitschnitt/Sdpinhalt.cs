namespace Altavel.Kern.Mitschnitt;

/// <summary>Der SDP-Inhalt einer SIP-Nachricht.</summary>
public sealed class Sdpinhalt
{
    /// <summary>Der Wert der ersten c=-Zeile, etwa "IN IP4 10.0.0.1".</summary>
    public string Verbindung { get; set; } = "";

    /// <summary>Die Werte der m=-Zeilen, etwa "audio 4000 RTP/AVP 8 0".</summary>
    public List<string> Medien { get; } = [];

    /// <summary>Die a=-Werte ab der ersten m=-Zeile.</summary>
    public List<string> Medienattribute { get; } = [];

    /// <summary>Die a=-Werte vor der ersten m=-Zeile.</summary>
    public List<string> Sitzungsattribute { get; } = [];

    /// <summary>Der Port der ersten m=-Zeile, sonst 0.</summary>
    public int ErsterPort => Medien.Count > 0 && Medien[0].Split(' ', StringSplitOptions.RemoveEmptyEntries) is { Length: > 1 } m
        && int.TryParse(m[1].Split('/')[0], out var p) ? p : 0;

    /// <summary>Liest den SDP-Text Zeile für Zeile.</summary>
    public static Sdpinhalt Lesen(string text)
    {
        var s = new Sdpinhalt();
        foreach (var roh in text.Split('\n'))
        {
            var z = roh.TrimEnd('\r');
            if (z.Length < 2 || z[1] != '=') continue;
            var wert = z[2..].Trim();
            switch (z[0])
            {
                case 'c' when s.Verbindung.Length == 0: s.Verbindung = wert; break;
                case 'm': s.Medien.Add(wert); break;
                case 'a': (s.Medien.Count > 0 ? s.Medienattribute : s.Sitzungsattribute).Add(wert); break;
            }
        }
        return s;
    }
}

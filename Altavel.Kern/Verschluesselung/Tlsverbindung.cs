namespace Altavel.Kern.Verschluesselung;

/// <summary>
/// Eine TLS-Sitzung: Handschlag, eingesetzte Verfahren, Zertifikate und der Rest um den
/// Datenaustausch herum.
/// </summary>
public sealed class Tlsverbindung
{
    public int Clientport { get; set; }
    public int Serverport { get; set; }

    public double Beginn { get; set; }
    public double Ende { get; set; }

    /// <summary>
    /// Die im Handschlag vereinbarte Fassung.
    /// </summary>
    public ushort Version { get; set; }

    /// <summary>
    /// A Version of 0 means no handshake fixed a version yet, so the text stays empty. Unknown
    /// values show as hex, for example 0x7F1C.
    /// </summary>
    public string VersionText => Version switch
    {
        0x0300 => "SSL 3",
        0x0301 => "1.0",
        0x0302 => "1.1",
        0x0303 => "1.2",
        0x0304 => "1.3",
        0 => "",
        _ => $"0x{Version:X4}",
    };

    /// <summary>
    /// Die gewählte Gruppe aus Schlüsseltausch, Chiffre und Hash.
    /// </summary>
    public Tlsverfahren? Verfahren { get; set; }

    /// <summary>
    /// Die Kette aus dem Serverzertifikat, Blatt zuerst.
    /// </summary>
    public List<Zertifikatsangabe> Zertifikate { get; } = new();

    /// <summary>
    /// The chain is stored leaf first, so index 0 is the server's own certificate. An empty chain
    /// gives null.
    /// </summary>
    public Zertifikatsangabe? Serverzertifikat => Zertifikate.Count > 0 ? Zertifikate[0] : null;

    public string Schluesselquelle { get; set; } = "";

    /// <summary>
    /// Der letzte Alarm dieser Verbindung.
    /// </summary>
    public Tlsalarm? Alarm { get; set; }

    /// <summary>
    /// True, wenn die Nutzdaten tatsächlich entschlüsselt werden konnten.
    /// </summary>
    public bool Entschluesselt { get; set; }

    public string Servername { get; set; } = "";
    public string Client { get; set; } = "";
    public string Server { get; set; } = "";

    /// <summary>
    /// Without SNI the peer is shown as server address and port, for example "host:443".
    /// </summary>
    public string Gegenstelle => Servername.Length > 0 ? Servername : $"{Server}:{Serverport}";

    public string Datei { get; set; } = "";

    /// <summary>
    /// True, wenn die Sitzung auf einer früheren aufsetzt – ID oder Ticket – und deshalb kein
    /// vollständiger Austausch ist.
    /// </summary>
    public bool Wiederaufnahme { get; set; }

    /// <summary>
    /// Wie viele Meldungen sich nicht auswerten ließen.
    /// </summary>
    public int Fehler { get; set; }

    /// <summary>
    /// Wie groß der Verkehr oben darüber war.
    /// </summary>
    public int SipNachrichten { get; set; }
    public long Bytes { get; set; }
    public bool ClientHelloGesehen { get; set; }
    public bool ServerHelloGesehen { get; set; }

    /// <summary>
    /// Wie weit die Auswertung dieser Verbindung gekommen ist.
    /// </summary>
    public Tlszustand Zustand
    {
        get
        {
            // The order matters: a successful decryption outranks every later check, even a fatal
            // alarm.
            if (Entschluesselt) return Tlszustand.Entschluesselt;
            // Seeing neither hello means the capture began mid-session, not that the session
            // failed.
            if (!ClientHelloGesehen && !ServerHelloGesehen) return Tlszustand.Unvollstaendig;
            if (!ServerHelloGesehen) return Tlszustand.Abgebrochen;
            // Code > 0 leaves out close_notify (0) and an alarm that was itself encrypted (-1), so
            // neither of those counts as an abort even when flagged fatal.
            if (Alarm is { Fatal: true } && Alarm.Code > 0) return Tlszustand.Abgebrochen;
            if (Fehler > 0) return Tlszustand.Fehlgeschlagen;
            // The handshake completed cleanly, so only key material is lacking.
            return Tlszustand.SchluesselFehlt;
        }
    }
}

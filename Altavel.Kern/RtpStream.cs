using System.ComponentModel;

namespace Altavel.Kern;

/// Rtp Stream Objekt
public sealed class RtpStream : INotifyPropertyChanged
{
    /// <summary>
    /// Backing fields for the only two observable properties; the other stream figures are set once
    /// by the analysis and are not watched.
    /// </summary>
    private Anbieterauskunft? _quellAnbieter;
    private Anbieterauskunft? _zielAnbieter;

    /// Benachrichtigung bei Eigenschaftsänderungen
    public event PropertyChangedEventHandler? PropertyChanged;

    /// Anbieter der Quelle
    public Anbieterauskunft? QuellAnbieter
    {
        // Holds the source carrier looked up for this stream; the setter always raises
        // PropertyChanged, even when the value is unchanged, so bound views refresh after every
        // lookup.
        get => _quellAnbieter;
        set
        {
            // The field is assigned before the event fires, so handlers reading QuellAnbieter
            // already see the new value.
            _quellAnbieter = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(QuellAnbieter)));
        }
    }

    /// Anbieter des Ziels
    public Anbieterauskunft? ZielAnbieter
    {
        // Same pattern as QuellAnbieter: the setter always notifies, and only the two carrier
        // properties raise PropertyChanged; the other setters notify no one.
        get => _zielAnbieter;
        set
        {
            // Assigned before notifying, so a handler reads the new destination carrier.
            _zielAnbieter = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ZielAnbieter)));
        }
    }

    /// Quelle
    public string Source { get; init; } = "";

    /// Quellport
    public string SourcePort { get; init; } = "";

    /// Ziel
    public string Destination { get; init; } = "";

    /// Zielport
    public string DestinationPort { get; init; } = "";

    /// Synchronisierungsquelle
    public string Ssrc { get; init; } = "";

    /// Codecbezeichnung
    public string Codec { get; set; } = "";

    /// Stream-Datei
    public string File { get; init; } = "";

    /// Stream-Ordner
    public string Folder { get; init; } = "";

    /// <summary>WebRTC-Zuordnung ("" wenn nicht WebRTC)</summary>
    public string Webrtc { get; set; } = "";

    /// Anzahl Pakete
    public int Packets { get; set; }

    /// Erste Paket-Zeit
    public DateTime? Start { get; set; }

    /// Letzte Paket-Zeit
    public DateTime? End { get; set; }

    /// Dauer in SEkunden
    public double DurationSeconds { get; set; }

    /// Anzahl verlorene Pakete
    public int Lost { get; set; }

    /// Anzahl verlorene Pakete (%)
    public double LostPercent { get; set; }

    /// Minimaler Jitter in ms
    public double MinJitterMs { get; set; }

    /// Jitter-Einzelwerte in ms
    public List<double> Jitter { get; } = [];

    /// Mittlerer Jitter in ms
    public double MeanJitterMs { get; set; }

    /// Maximaler Jitter in ms
    public double MaxJitterMs { get; set; }

    /// Maximale Paketzeit-Abnahme in ms
    public double MaxDeltaMs { get; set; }

    /// Anzahl (verspätete) Pakete
    public int ZuSpaet { get; set; }

    /// Verlustsekunden: Sekunden, in denen Pakete fehlen (Zeitpunkt,
    /// Anzahl)
    public List<(DateTime Zeit, int Verloren)> Verlustsekunden { get; set; } = [];

    /// Anzahl vom Aufzeichnen verpasster Pakete (Aufnahmelücken)
    public int NichtAufgezeichnet { get; set; }

    /// Taktdrift in ppm – `null`, wenn nicht ermittelt.
    public double? TaktdriftPpm { get; set; }

    /// Gibt es Aufnahmelücken?
    public bool HatAufzeichnungsluecke => NichtAufgezeichnet > 0;

    /// MOS
    public double Mos { get; set; }

    /// MOS-Bewertung
    public QualityRating Rating { get; set; }

    /// Übertragungstyp
    public AudioLegKind Leg { get; set; }

    /// Relevanz
    public bool Relevant { get; set; }

    /// Rufnummern des Anrufs
    public List<CallNumberRef> CallNumbers { get; set; } = [];

    /// Anrufnummer des Anrufs
    public string CallNumber => string.Join(", ", CallNumbers.Select(c => c.Number));

    /// Anrufnummern vorhanden?
    public bool HasCall => CallNumbers.Count > 0;

    /// Call-ID
    public string CallId { get; set; } = "";

    /// Stromendpunkt
    public string SrcEndpoint => Source + ":" + SourcePort;

    /// Zielendpunkt
    public string DstEndpoint => Destination + ":" + DestinationPort;

    /// Übertrangungsweg
    public string Direction => SrcEndpoint + " → " + DstEndpoint;
}

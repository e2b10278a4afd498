namespace Altavel.Kern;

/// <summary>Auswertung einer einzelnen Medien-Richtung (Stream): die einzelne RTP-Schicht, aus der parallele Sprach-, Video- und Begleitmedienströme bestehen können.</summary>
public sealed class Streamauswertung
{
    private int _nr;

    /// <summary>Rolle dieser Medien-Richtung.</summary>
    public Streamrolle Rolle { get; init; }

    /// <summary>Wurde diese Richtung auf dem Weg zum Server gemessen.</summary>
    public bool AmServerGemessen { get; init; }

    /// <summary>Sendender Endpunkt, Beispiel 192.168.1.147:20194.</summary>
    public string Quelle { get; init; } = "";

    /// <summary>Empfangender Endpunkt, Beispiel 192.168.1.27:28450.</summary>
    public string Ziel { get; init; } = "";

    /// <summary>Codec-Name in SDP-Schreibweise, Beispiel g711a.</summary>
    public string Codec { get; set; } = "";

    /// <summary>Takt in Hz.</summary>
    public int Takt { get; set; } = 8000;

    /// <summary>Payload-Typ der eigentlichen Stimme.</summary>
    public int SprachPt { get; set; } = -1;

    /// <summary>fmtp-Zeile der Payload-Art.</summary>
    public string Fmtp { get; set; } = "";

    /// <summary>Paketierungsintervall in Millisekunden.</summary>
    public double PtimeMs { get; set; } = 20;

    /// <summary>SSRC-Kennungen dieser Strecke.</summary>
    public List<uint> Ssrcs { get; } = new();

    /// <summary>Verlustschübe: Zeitpunkt und Anzahl der fehlenden Pakete.</summary>
    public List<(DateTime Beginn, int Anzahl)> Verluste { get; } = new();

    /// <summary>Lücken im Paketfluss.</summary>
    public List<Luecke> Luecken { get; } = new();

    /// <summary>Paketanzahl je Payload-Typ.</summary>
    public Dictionary<int, int> PayloadTypen { get; } = new();

    /// <summary>Alle Pakete dieser Richtung.</summary>
    public List<RtpPaket> PaketListe { get; } = new();

    /// <summary>Anzahl der RTP-Pakete.</summary>
    public int Pakete { get; set; }

    /// <summary>Nummer im Gespräch, 1 für die erste. Ohne gesetzten Wert der Zahlenwert der Rolle.</summary>
    public int Nummer
    {
        // Falls back to the enum value of the role while no number has been assigned.
        get => _nr > 0 ? _nr : (int)Rolle;
        set => _nr = value;
    }

    /// <summary>Gehört diese Richtung zur Nebenstelle.</summary>
    public bool IstAgent => Bein?.IstAgent ?? Rolle is Streamrolle.ServerZumAgenten or Streamrolle.AgentZumServer;

    /// <summary>Kann diese Strecke als Ton abgespielt werden.</summary>
    public bool Spielbar => PaketListe.Any(p => p.Pt == SprachPt && p.Nutzlast is not null)
                            && Tondecoder.Kann(Codec);

    /// <summary>Erwartete Paketmenge.</summary>
    public int Erwartet { get; set; }

    /// <summary>Verlorene Pakete.</summary>
    public int Verloren { get; set; }

    /// <summary>Verlustanteil in Prozent.</summary>
    public double VerlustProzent { get; set; }

    /// <summary>Zu spät eingetroffene Pakete.</summary>
    public int ZuSpaet { get; set; }

    /// <summary>Verlust einschließlich zu spät eingetroffener Pakete in Prozent.</summary>
    public double WirksamerVerlustProzent { get; set; }

    /// <summary>Doppelt eingetroffene Pakete.</summary>
    public int Doppelt { get; set; }

    /// <summary>Pakete außerhalb der Reihenfolge.</summary>
    public int Vertauscht { get; set; }

    /// <summary>Anzahl der Verlustschübe ab zwei Paketen.</summary>
    public int Schuebe => Verluste.Count(v => v.Anzahl >= 2);

    /// <summary>Größter Verlustschub in Paketen.</summary>
    public int LaengsterSchub => Verluste.Count > 0 ? Verluste.Max(v => v.Anzahl) : 0;

    /// <summary>Längste Lücke in Millisekunden, Sendepausen nicht mitgezählt.</summary>
    public double LaengsteLueckeMs => Luecken.Where(l => l.Art != Lueckenart.Sendepause).Select(l => l.DauerMs).DefaultIfEmpty(0).Max();

    /// <summary>Mittlerer Jitter in Millisekunden.</summary>
    public double JitterMittelMs { get; set; }

    /// <summary>Höchster Jitter in Millisekunden.</summary>
    public double JitterMaxMs { get; set; }

    /// <summary>Größter Paketabstand in Millisekunden.</summary>
    public double MaxAbstandMs { get; set; }

    /// <summary>Anzahl der gesendeten DTMF-Tasten.</summary>
    public int DtmfTasten { get; set; }

    /// <summary>Abweichung der Taktrate von der sauberen Vielfachen in ppm.</summary>
    public double? TaktdriftPpm { get; set; }

    /// <summary>Anzahl der Zeitstempelsprünge.</summary>
    public int Zeitspruenge { get; set; }

    /// <summary>Anzahl der SSRC-Wechsel.</summary>
    public int SsrcWechsel => Math.Max(0, Ssrcs.Count - 1);

    /// <summary>Comfort-Noise-Pakete.</summary>
    public int CnPakete { get; set; }

    /// <summary>Hauptsächlich verwendeter DSCP-Wert.</summary>
    public int? DscpHaupt { get; set; }

    /// <summary>Wurde der Pegel gelesen.</summary>
    public bool PegelBekannt { get; set; }

    /// <summary>Mittlerer Sprachpegel in dB.</summary>
    public double? SprachpegelDb { get; set; }

    /// <summary>Anteil der stillen Pakete.</summary>
    public double StilleAnteil { get; set; }

    /// <summary>Anteil der Sekunden mit Sprache.</summary>
    public double AktivAnteil { get; set; }

    /// <summary>Anteil der übersteuerten Abtastwerte.</summary>
    public double UebersteuertAnteil { get; set; }

    /// <summary>Zeitpunkt des ersten Pakets.</summary>
    public DateTime? Erstes { get; set; }

    /// <summary>Zeitpunkt des letzten Pakets.</summary>
    public DateTime? Letztes { get; set; }

    /// <summary>Laufzeit in Sekunden.</summary>
    public double DauerSekunden => Erstes is { } e && Letztes is { } l ? (l - e).TotalSeconds : 0;

    /// <summary>Messwerte je Sekunde.</summary>
    public List<Sekundenwert> Verlauf { get; } = new();

    /// <summary>Jitter gemessen in Millisekunden.</summary>
    public List<double> Jitter { get; } = new();

    /// <summary>Bericht der Gegenseite.</summary>
    public Gegenbericht? Rueckmeldung { get; set; }

    /// <summary>Mean Opinion Score.</summary>
    public double Mos { get; set; }

    /// <summary>Schlechtestes MOS-Fenster über fünf Sekunden.</summary>
    public double? MosSchlechtestes { get; set; }

    /// <summary>Einstufung dieser Strecke.</summary>
    public QualityRating Bewertung { get; set; }

    /// <summary>Woher die Einstufung stammt.</summary>
    public string Bewertungsquelle { get; set; } = "";

    /// <summary>Übersetzte Quelle der Bewertung.</summary>
    public string BewertungsquelleText => Sprache.T(Bewertungsquelle);

    /// <summary>Befunde je Auffälligkeit.</summary>
    public List<Befund> Befunde { get; } = new();

    /// <summary>Selbsterklärende Bezeichnung der Richtung, Beispiel «Agent → Server».</summary>
    public string Titel => Bein is { } b
        ? (AmServerGemessen ? Anzeigename(b.Titel) + " → " + Mitte : Mitte + " → " + Anzeigename(b.Titel))
        : Rolle switch
        {
            Streamrolle.KundeZumServer => Sprache.T("Kunde → Server"),
            Streamrolle.ServerZumKunden => Sprache.T("Server → Kunde"),
            Streamrolle.ServerZumAgenten => Sprache.T("Server → Nebenstelle"),
            Streamrolle.AgentZumServer => Sprache.T("Nebenstelle → Server"),
            _ => ""
        };

    /// <summary>Übersetzt einen Namen für die englische Anzeige, samt Klammerzusatz und angehängter Nummer.</summary>
    public static string Anzeigename(string name)
    {
        if (!Sprache.IstEnglisch || name.Length == 0) return name;
        var klammer = name.IndexOf(" (", StringComparison.Ordinal);
        // A trailing parenthesised suffix is translated separately and put back in parentheses.
        if (klammer > 0 && name.EndsWith(')'))
            return Anzeigename(name[..klammer]) + " (" + Anzeigename(name[(klammer + 2)..^1]) + ")";
        var leer = name.LastIndexOf(' ');
        // A trailing number is kept as is, and only the text before it is translated.
        if (leer > 0 && leer < name.Length - 1 && name[(leer + 1)..].All(char.IsDigit))
            return Sprache.T(name[..leer]) + " " + name[(leer + 1)..];
        return Sprache.T(name);
    }

    /// <summary>Das Zeichen im Gespräch — ①, ②, … für Nummern bis 20, sonst die Nummer in Klammern.</summary>
    public string Zeichen
    {
        get
        {
            var n = Nummer;
            // U+2460 is circled digit one; the circled digits run up to 20.
            return n is >= 1 and <= 20 ? ((char)(0x2460 + Nummer - 1)).ToString() : $"({Nummer})";
        }
    }

    /// <summary>Die Strecke, über die diese Richtung läuft, in Senderichtung beschrieben.</summary>
    public string Ort
    {
        get
        {
            var strecke = Bein?.Strecke is { } st ? Anzeigename(st) : Sprache.T(IstAgent ? "Nebenstelle" : "Anbieter");
            if (Bein is { Gegenseite.Length: > 0 } b)
                return AmServerGemessen
                    ? Sprache.T("Strecke {0} → {1}", strecke, b.Gegenseite)
                    : Sprache.T("Strecke {0} → {1}", b.Gegenseite, strecke);
            return AmServerGemessen
                ? Sprache.T("Strecke {0} → Telefonieserver", strecke)
                : Sprache.T("Strecke Telefonieserver → {0}", strecke);
        }
    }

    private string Mitte => Bein is { Gegenseite.Length: > 0 } b ? b.Gegenseite : "Server";

    /// <summary>Das Anrufbein, zu dem diese Medien-Richtung gehört, oder <see langword="null"/>.</summary>
    public Anrufbein? Bein { get; set; }

    /// <summary>Ist diese Medien-Richtung eine Videoübertragung — erkennbar an einem Takt von 90 Kilohertz.</summary>
    public bool IstVideo => Codec == "Video" || Takt == 90000;

    /// <summary>Trennt die Pakete in Ton und Bild; Bild sind dynamische Payload-Typen mit einem Takt von 90 Kilohertz.</summary>
    public static List<List<RtpPaket>> TonUndBild(List<RtpPaket> pakete)
    {
        // Video is a dynamic payload type (96 and up) whose estimated clock is 90 kHz. Without
        // video the list is returned unchanged as one element.
        var bild = pakete.GroupBy(p => p.Pt)
            .Where(g => g.Key >= 96 && Taktschaetzung(g) == 90000)
            .Select(g => g.Key).ToHashSet();
        if (bild.Count == 0) return [pakete];
        var ton = pakete.Where(p => !bild.Contains(p.Pt)).ToList();
        var video = pakete.Where(p => bild.Contains(p.Pt)).ToList();
        if (ton.Count != 0) return [ton, video];
        return [video];
    }

    /// <summary>Schätzt den Takt aus Zeitstempeln und Ankunftszeiten der längsten SSRC-Folge; 0, wenn kein üblicher Takt passt.</summary>
    public static int Taktschaetzung(IEnumerable<RtpPaket> pakete)
    {
        double laengste = 0, rate = 0;
        foreach (var gruppe in pakete.GroupBy(p => p.Ssrc))
        {
            RtpPaket? erstes = null, letztes = null;
            foreach (var p in gruppe)
            {
                erstes ??= p;
                letztes = p;
            }
            if (erstes is null || letztes is null) continue;
            var dauer = letztes.Zeit - erstes.Zeit;
            // Only SSRC runs lasting at least one second are used, and only the longest of them.
            if (dauer < 1 || dauer <= laengste) continue;
            long takte = letztes.Zeitstempel - erstes.Zeitstempel;
            laengste = dauer;
            rate = takte / dauer;
        }
        if (rate <= 0) return 0;
        var naechster = new[] { 8000, 16000, 24000, 32000, 44100, 48000, 90000 }.MinBy(u => Math.Abs(u - rate));
        // Accepted only within 15 % of a common clock: 7800 becomes 8000, 6500 gives 0.
        return Math.Abs(naechster - rate) <= 0.15 * naechster ? naechster : 0;
    }

    /// <summary>Misst eine Medien-Richtung aus ihren RTP-Paketen: Codec, Verlust, Jitter, Lücken, Taktdrift, Pegel und Bewertung.</summary>
    public static Streamauswertung Messen(Streamrolle rolle, IReadOnlyList<RtpPaket> pakete, bool amServer,
        IReadOnlyDictionary<int, (string Name, int Takt)> rtpmap, IReadOnlyDictionary<int, string>? fmtp = null)
    {
        var s = new Streamauswertung
        {
            Rolle = rolle,
            AmServerGemessen = amServer,
            Quelle = pakete.Count > 0 ? pakete[0].QuellEndpunkt : "",
            Ziel = pakete.Count > 0 ? pakete[0].ZielEndpunkt : ""
        };
        s.PaketListe.AddRange(pakete);
        if (pakete.Count == 0) return s;

        foreach (var p in pakete)
            s.PayloadTypen[p.Pt] = s.PayloadTypen.GetValueOrDefault(p.Pt) + 1;

        // FirstOrDefault yields key 0 when no telephone-event mapping exists. Zero is therefore
        // read as absent and 101 is assumed.
        var dtmfPt = rtpmap.FirstOrDefault(kv => kv.Value.Name.Equals("telephone-event", StringComparison.OrdinalIgnoreCase)).Key;
        if (dtmfPt == 0) dtmfPt = 101;
        // The voice payload type is the most frequent one, leaving out DTMF and comfort noise
        // (13). It is -1 when nothing else is present.
        var sprachPt = s.PayloadTypen.Where(kv => kv.Key != dtmfPt && kv.Key != 13)
            .OrderByDescending(kv => kv.Value).Select(kv => kv.Key).DefaultIfEmpty(-1).First();

        s.Codec = rtpmap.TryGetValue(sprachPt, out var eintrag) ? eintrag.Name : sprachPt switch
        {
            0 => "PCMU",
            8 => "PCMA",
            9 => "G722",
            18 => "G729",
            3 => "GSM",
            4 => "G723",
            15 => "G728",
            10 or 11 => "L16",
            _ => sprachPt >= 0 ? $"PT {sprachPt}" : ""
        };
        // Without an rtpmap clock, L16 (10, 11) uses 44100 Hz and everything else 8000 Hz.
        s.Takt = rtpmap.TryGetValue(sprachPt, out var takt) && takt.Takt > 0 ? takt.Takt : sprachPt is 10 or 11 ? 44100 : 8000;
        s.SprachPt = sprachPt;
        s.Fmtp = fmtp is not null && fmtp.TryGetValue(sprachPt, out var zeile) ? zeile : "";
        // G.722 always uses an 8000 Hz RTP clock even though it samples at 16 kHz, so any rtpmap
        // value is overridden.
        if (sprachPt == 9) s.Takt = 8000;
        // Dynamic types without rtpmap get their clock estimated from the packets. A 48 kHz clock
        // is taken as opus and 90 kHz as video.
        if (sprachPt >= 96 && !rtpmap.ContainsKey(sprachPt))
        {
            var geschaetzt = Taktschaetzung(pakete.Where(p => p.Pt == sprachPt));
            if (geschaetzt > 0)
            {
                s.Takt = geschaetzt;
                if (s.Codec == $"PT {sprachPt}")
                    s.Codec = geschaetzt switch { 48000 => "opus", 90000 => "Video", _ => s.Codec };
            }
        }

        // A DTMF event repeats its packets with the same timestamp. Distinct SSRC and timestamp
        // pairs count one key each.
        s.DtmfTasten = pakete.Where(p => p.Pt == dtmfPt).Select(p => (p.Ssrc, p.Zeitstempel)).Distinct().Count();
        s.CnPakete = s.PayloadTypen.GetValueOrDefault(13);

        var sprache = pakete.Where(p => p.Pt == sprachPt).ToList();
        // If no voice packets exist, all packets are measured instead, so the results are not
        // empty.
        if (sprache.Count == 0) sprache = pakete.ToList();
        s.Erstes = Datum(pakete[0].Zeit);
        s.Letztes = Datum(pakete[^1].Zeit);
        s.Pakete = pakete.Count;
        foreach (var p in pakete)
            if (!s.Ssrcs.Contains(p.Ssrc)) s.Ssrcs.Add(p.Ssrc);

        // Paketierungsintervall aus dem Median der Zeitstempelschritte aufeinanderfolgender Pakete
        var schritte = new List<long>();
        for (var i = 1; i < sprache.Count && schritte.Count < 500; i++)
            if (sprache[i].Ssrc == sprache[i - 1].Ssrc && sprache[i].Seq == ((sprache[i - 1].Seq + 1) & 0xFFFF))
                schritte.Add((long)(sprache[i].Zeitstempel - sprache[i - 1].Zeitstempel));
        // Median step over at most 500 consecutive pairs. The fallback is one fiftieth of the
        // clock, i.e. 20 ms; for example 160 at 8000 Hz gives 20 ms.
        long schritt = schritte.Count > 0 ? schritte.OrderBy(x => x).ElementAt(schritte.Count / 2) : s.Takt / 50;
        // A step of zero, a negative step or one longer than a second falls back to 20 ms.
        if (schritt <= 0 || schritt > s.Takt) schritt = s.Takt / 50;
        s.PtimeMs = 1000.0 * schritt / s.Takt;

        double jitter = 0, jitterSumme = 0;
        var jitterZahl = 0;
        var jeSekunde = new SortedDictionary<long, Sekundenwert>();
        Sekundenwert Sekunde(double t)
        {
            var k = (long)Math.Floor(t);
            if (!jeSekunde.TryGetValue(k, out var w))
                jeSekunde[k] = w = new Sekundenwert { Zeit = Datum(k)!.Value };
            return w;
        }
        // Gap threshold is three packet intervals, but at least 60 ms: 60 ms at 20 ms packets, 90
        // ms at 30 ms packets.
        var lueckeAb = Math.Max(3 * s.PtimeMs, 60) / 1000;
        var versatzJe2s = new SortedDictionary<long, double>();

        foreach (var gruppe in sprache.GroupBy(p => p.Ssrc))
        {
            var gesehen = new HashSet<long>();
            long ueberlauf = 0, hoechste = -1;
            var letzteSeq = -1;
            double? letzterVersatz = null;
            var letzteAnkunft = double.NaN;
            var verspaetet = false;
            var lueckeBei = -1;
            var zaehler = 0;
            double korrektur = 0;
            var fenster = new LinkedList<(double Zeit, double Versatz)>();
            RtpPaket? vorher = null;
            long vorherSeq = -1;
            var ankunft = new Dictionary<long, double>();

            foreach (var p in gruppe.ToList())
            {
                // Handles the 16-bit sequence wrap. If the previous number was above 61440 and
                // this one is below 4096, the counter wrapped. Every later number is then raised
                // by 65536, so 65535 followed by 0 gives 65535 and 65536.
                if (letzteSeq >= 0 && p.Seq < 4096 && letzteSeq > 61440) ueberlauf += 65536;
                var seq = ueberlauf + p.Seq;
                // Handles a late packet from before the wrap that arrives after it, such as 61500
                // after 3. It is moved back into the previous cycle so it is not counted 65536
                // ahead, and the wrap check goes on from 3, so the wrap is not counted again.
                if (letzteSeq >= 0 && p.Seq > 61440 && letzteSeq < 4096) seq -= 65536;
                else letzteSeq = p.Seq;

                // The second's packet count includes duplicates, which are counted before being
                // skipped.
                var sek = Sekunde(p.Zeit);
                sek.Pakete++;
                if (!gesehen.Add(seq))
                {
                    s.Doppelt++;
                    continue;
                }
                ankunft[seq] = p.Zeit;
                if (hoechste >= 0 && seq < hoechste) s.Vertauscht++;

                // Offset is the arrival time minus the media time in seconds. Its change between
                // packets is the transit variation. The correction removes timestamp jumps already
                // recognised, so one jump does not count as jitter for the rest of the stream.
                var versatz = p.Zeit - (double)p.Zeitstempel / s.Takt - korrektur;
                if (letzterVersatz is { } alt)
                {
                    var sprung = versatz - alt;
                    var abstand = p.Zeit - letzteAnkunft;
                    // Treated as a sender timestamp jump in three cases: a change of more than 3
                    // s; more than 40 ms on a marker packet; or more than 120 ms while packets
                    // keep arriving less than 100 ms apart. The offset is held at the previous
                    // value, so the jump adds no jitter.
                    if (Math.Abs(sprung) > 3 || (p.Marker && Math.Abs(sprung) > 0.04) || (Math.Abs(sprung) > 0.12 && abstand < 0.1))
                    {
                        // Zeitstempelsprung des Senders: Bezug neu setzen
                        korrektur += sprung;
                        versatz = alt;
                    }
                    else if (verspaetet && abstand >= 0.6 * s.PtimeMs / 1000 && Math.Abs(sprung) < 0.01
                             && fenster.Count > 0 && alt - fenster.First!.Value.Versatz > 0.12)
                    {
                        // Dauerhaft verschobener Bezug: neu einrasten, die letzte Stau-Lücke war eine Sendepause
                        var neu = versatz - fenster.First.Value.Versatz;
                        korrektur += neu;
                        versatz -= neu;
                        fenster.Clear();
                        // If the last gap was recorded at this packet's position and marked as
                        // congestion, it was really the sender pausing. It is reclassified so it
                        // drops out of the longest-gap figure.
                        if (lueckeBei == zaehler && s.Luecken.Count > 0 && s.Luecken[^1].Art == Lueckenart.Gestaut)
                            s.Luecken[^1] = s.Luecken[^1] with { Art = Lueckenart.Sendepause };
                    }
                }
                letzteAnkunft = p.Zeit;
                zaehler++;

                if (letzterVersatz is { } vor)
                {
                    var abweichung = Math.Abs(versatz - vor);
                    // Running jitter smoothed by 1/16 per packet, as in the RTP interarrival
                    // jitter estimate. A single 16 ms deviation from zero raises it to 1 ms.
                    jitter += (abweichung - jitter) / 16;
                    s.Jitter.Add(jitter * 1000);
                    sek.JitterMax = Math.Max(sek.JitterMax, jitter * 1000);
                    jitterSumme += jitter * 1000;
                    jitterZahl++;
                }
                letzterVersatz = versatz;

                // Kleinster Versatz der letzten fünf Sekunden als Bezug für verspätete Pakete
                while (fenster.Count > 0 && fenster.First!.Value.Zeit < p.Zeit - 5) fenster.RemoveFirst();
                while (fenster.Count > 0 && fenster.Last!.Value.Versatz >= versatz) fenster.RemoveLast();
                fenster.AddLast((p.Zeit, versatz));
                // A packet counts as late when its offset is more than 150 ms above that minimum.
                // It still counts as received, but it is added to the effective loss.
                verspaetet = versatz - fenster.First!.Value.Versatz > 0.15;
                if (verspaetet)
                {
                    s.ZuSpaet++;
                    sek.ZuSpaet++;
                }

                // Minimum offset per two-second bucket. Queueing only adds delay, so the minimum
                // tracks the clock ratio.
                var zweiSekunden = (long)Math.Floor(p.Zeit / 2);
                // Only the first SSRC feeds the drift estimate. After an SSRC change the offsets
                // of the new source have an unrelated baseline.
                if (gruppe.Key == sprache[0].Ssrc)
                    versatzJe2s[zweiSekunden] = versatzJe2s.TryGetValue(zweiSekunden, out var kleinster) ? Math.Min(kleinster, versatz) : versatz;

                // The previous packet only advances on a higher sequence number. A reordered
                // packet is therefore not used to measure gaps or timestamp steps.
                if (vorher is not null && seq > vorherSeq)
                {
                    var abstand = p.Zeit - vorher.Zeit;
                    s.MaxAbstandMs = Math.Max(s.MaxAbstandMs, abstand * 1000);
                    var seqSchritt = seq - vorherSeq;
                    long tsSchritt = p.Zeitstempel - vorher.Zeitstempel;
                    // A timestamp step that differs from the packet step by more than half, on
                    // consecutive numbers without a marker, counts as a timestamp jump. A step of
                    // zero is not counted.
                    if (seqSchritt == 1 && !p.Marker && Math.Abs(tsSchritt - schritt) > schritt / 2 && tsSchritt != 0)
                        s.Zeitspruenge++;
                    if (abstand >= lueckeAb)
                    {
                        // A gap with missing sequence numbers is loss. Without missing numbers it
                        // is a sender pause if a marker is set, or if the timestamp advanced more
                        // than 1.5 packets and roughly by the elapsed time (within 60 ms or 30 %).
                        // Otherwise the packets were held back on the way.
                        var art = seqSchritt > 1
                            ? Lueckenart.Verlust
                            : p.Marker || (tsSchritt > schritt * 1.5 && Math.Abs((double)tsSchritt / s.Takt - abstand) < Math.Max(0.06, abstand * 0.3))
                                ? Lueckenart.Sendepause
                                : Lueckenart.Gestaut;
                        s.Luecken.Add(new Luecke(Datum(vorher.Zeit)!.Value, abstand * 1000, (int)Math.Max(0, seqSchritt - 1), art));
                        lueckeBei = zaehler;
                    }
                }
                if (seq > hoechste) hoechste = seq;
                if (vorher is null || seq > vorherSeq)
                {
                    vorher = p;
                    vorherSeq = seq;
                }
            }

            if (gesehen.Count == 0) continue;
            var folge = gesehen.OrderBy(x => x).ToList();
            // Expected count is the span of extended sequence numbers. Duplicates are already kept
            // out by the set, so 100 to 199 with 95 seen gives 100 expected and 5 lost.
            var erwartet = folge[^1] - folge[0] + 1;
            s.Erwartet += (int)erwartet;
            s.Verloren += (int)(erwartet - folge.Count);
            for (var i = 1; i < folge.Count; i++)
            {
                var fehlt = folge[i] - folge[i - 1] - 1;
                if (fehlt <= 0) continue;
                // A loss burst is dated by the arrival of the first packet after it.
                var zeit = ankunft[folge[i]];
                s.Verluste.Add((Datum(zeit)!.Value, (int)fehlt));
                Sekunde(zeit).Verloren += (int)fehlt;
            }
        }

        // Taktdrift als Steigung des kleinsten Versatzes je zwei Sekunden
        if (versatzJe2s.Count >= 10)
        {
            var xs = versatzJe2s.Keys.Select(k => k * 2.0).ToList();
            var ys = versatzJe2s.Values.ToList();
            var mx = xs.Average();
            var my = ys.Average();
            var sxx = xs.Sum(x => (x - mx) * (x - mx));
            if (sxx > 0 && xs[^1] - xs[0] >= 20)
            {
                // The least-squares slope of the minimum offset, in seconds per second, times one
                // million gives ppm. An offset that grows by 1 ms over 20 s gives 50 ppm. Slopes
                // beyond 20000 ppm are discarded.
                var ppm = xs.Zip(ys, (x, y) => (x - mx) * (y - my)).Sum() / sxx * 1e6;
                if (Math.Abs(ppm) <= 20000) s.TaktdriftPpm = ppm;
            }
        }

        s.Verluste.Sort((a, b) => a.Beginn.CompareTo(b.Beginn));
        s.Luecken.Sort((a, b) => a.Zeit.CompareTo(b.Zeit));
        s.VerlustProzent = s.Erwartet > 0 ? 100.0 * s.Verloren / s.Erwartet : 0;
        s.WirksamerVerlustProzent = s.Erwartet > 0 ? 100.0 * (s.Verloren + s.ZuSpaet) / s.Erwartet : 0;
        s.JitterMittelMs = jitterZahl > 0 ? jitterSumme / jitterZahl : 0;
        s.JitterMaxMs = s.Jitter.Count > 0 ? s.Jitter.Max() : 0;
        var dscp = pakete.Where(p => p.Dscp.HasValue).GroupBy(p => p.Dscp!.Value)
            .OrderByDescending(g => g.Count()).FirstOrDefault();
        s.DscpHaupt = dscp?.Key;

        PegelMessen(s, sprache, Sekunde);
        s.Verlauf.AddRange(jeSekunde.Values);
        // Video gets no MOS. Directions measured away from the server get their rating later from
        // the far end's report.
        if (s.IstVideo)
        {
            s.Bewertungsquelle = "Video";
        }
        else if (amServer)
        {
            s.Mos = TraceEngine.EstimateMos(s.WirksamerVerlustProzent, s.JitterMittelMs);
            s.MosSchlechtestes = SchlechtestesFenster(s);
            s.Bewertung = TraceEngine.RateMos(s.Mos);
            s.Bewertungsquelle = "gemessen";
        }
        return s;
    }

    private static void PegelMessen(Streamauswertung s, List<RtpPaket> sprache, Func<double, Sekundenwert> sek)
    {
        var mitTon = sprache.Where(p => p.Nutzlast is { Length: > 0 }).ToList();
        if (mitTon.Count == 0) return;
        long proben = 0, uebersteuert = 0, stillePakete = 0, gelesen = 0;
        var jeSekunde = new Dictionary<long, (double Energie, long Proben)>();
        Tondecoder? deko = null; uint? ssrc = null;
        try
        {
            foreach (var p in mitTon)
            {
                // Each SSRC gets a fresh decoder, because decoder state from one source must not
                // carry into another.
                if (ssrc != p.Ssrc)
                {
                    deko?.Dispose();
                    try { deko = Tondecoder.Fuer(s.Codec, s.Takt, s.Fmtp); } catch (Exception) { deko = null; }
                    // If no decoder can be built, level measurement stops completely and the level
                    // stays unknown.
                    if (deko is null) return;
                    ssrc = p.Ssrc;
                }
                short[] ton;
                try { ton = deko.Dekodieren(p.Nutzlast!); }
                catch (Exception) { continue; }
                if (ton.Length == 0) continue;
                double energie = 0;
                var still = true;
                foreach (var x in ton)
                {
                    energie += (double)x * x;
                    var betrag = Math.Abs((int)x);
                    // Samples with a magnitude of 32000 or more count as clipped.
                    if (betrag >= 32000) uebersteuert++;
                    // A packet is silent only if every sample stays within ±24.
                    if (betrag > 24) still = false;
                }
                proben += ton.Length;
                gelesen++;
                if (still) stillePakete++;
                var sekunde = (long)Math.Floor(p.Zeit);
                var bisher = jeSekunde.GetValueOrDefault(sekunde);
                jeSekunde[sekunde] = (bisher.Energie + energie, bisher.Proben + ton.Length);
            }
        }
        finally { deko?.Dispose(); }
        if (gelesen == 0) return;

        s.PegelBekannt = true;
        var sprachpegel = new List<double>();
        foreach (var (sekunde, (energie, anzahl)) in jeSekunde)
        {
            // Pegel bezogen auf Vollaussteuerung (32768²)
            var db = anzahl > 0 && energie > 0 ? 10 * Math.Log10(energie / anzahl / 1073741824.0) : -96;
            sek(sekunde).PegelDb = Math.Round(db, 1);
            // Only seconds louder than -45 dB count as speech, both for the activity share and for
            // the mean level.
            if (db > -45) sprachpegel.Add(db);
        }
        s.StilleAnteil = (double)stillePakete / gelesen;
        s.AktivAnteil = jeSekunde.Count > 0 ? (double)sprachpegel.Count / jeSekunde.Count : 0;
        s.UebersteuertAnteil = proben > 0 ? (double)uebersteuert / proben : 0;
        if (sprachpegel.Count > 0) s.SprachpegelDb = Math.Round(sprachpegel.Average(), 1);
    }

    private static double? SchlechtestesFenster(Streamauswertung s)
    {
        if (s.Verlauf.Count < 5) return null;
        double? schlechtestes = null;
        for (var i = 0; i + 5 <= s.Verlauf.Count; i++)
        {
            var fenster = s.Verlauf.Skip(i).Take(5).ToList();
            var angekommen = fenster.Sum(x => x.Pakete);
            var fehlend = fenster.Sum(x => x.Verloren + x.ZuSpaet);
            // Windows with fewer than 50 packets, counting both arrived and missing, are skipped
            // so that sparse seconds do not dominate.
            if (angekommen + fehlend < 50) continue;
            // The window's jitter is the average of the per-second maxima.
            var mos = TraceEngine.EstimateMos(100.0 * fehlend / (angekommen + fehlend), fenster.Average(x => x.JitterMax));
            if (schlechtestes is null || mos < schlechtestes) schlechtestes = mos;
        }
        return schlechtestes;
    }

    /// <summary>Wertet die RTCP-Empfängerberichte der Gegenseite zu dieser Strecke aus: Verlust, Jitter und Rundlaufzeit; ohne eigene Messung auch MOS und Bewertung.</summary>
    public void RueckmeldungAuswerten(IReadOnlyList<RtcpPaket> rtcp, string empfaengerIp)
    {
        if (Ssrcs.Count == 0) return;
        var meine = Ssrcs.ToHashSet();
        // Eigene Senderberichte nach der mittleren NTP-Kurzform, um LSR zuzuordnen
        var unsere = rtcp.Where(r => r.IstSenderbericht && meine.Contains(r.Absender) && r.NtpMitte != 0)
            .GroupBy(r => r.NtpMitte).ToDictionary(g => g.Key, g => g.First().Zeit);
        var gb = new Gegenbericht();
        double jitterSumme = 0;
        foreach (var r in rtcp.Where(r => r.Quelle == empfaengerIp))
        foreach (var block in r.Bloecke.Where(b => meine.Contains(b.Ssrc)))
        {
            gb.Berichte++;
            // Fraction lost is an 8-bit share of 256. Dividing by 2.56 gives percent, so 64 is 25
            // %.
            var prozent = block.Anteil / 2.56;
            // RTCP jitter is in timestamp units. At 8000 Hz, 80 units give 10 ms.
            var jitterMs = 1000.0 * block.Jitter / Takt;
            gb.VerlustMaxProzent = Math.Max(gb.VerlustMaxProzent, prozent);
            gb.VerlorenGesamt = Math.Max(gb.VerlorenGesamt, block.Kumuliert);
            gb.JitterMaxMs = Math.Max(gb.JitterMaxMs, jitterMs);
            jitterSumme += jitterMs;
            // Rundlaufzeit: Ankunft des Berichts minus Absendezeit des Senderberichts minus DLSR
            double? rttMs = null;
            if (block.Lsr != 0 && unsere.TryGetValue(block.Lsr, out var wann))
            {
                // DLSR is in units of 1/65536 s. Only values from 0 to 5 s are kept as round-trip
                // time.
                var ms = ((r.Zeit - wann) - block.Dlsr / 65536.0) * 1000;
                if (ms >= 0 && ms < 5000) { rttMs = ms; gb.RttMs.Add(ms); }
            }
            gb.Verlauf.Add((Datum(r.Zeit)!.Value, prozent, jitterMs, rttMs));
        }
        if (gb.Berichte == 0) return;
        gb.JitterMittelMs = jitterSumme / gb.Berichte;
        // Cumulative loss is related to the sent packets plus those lost. 10 lost out of 990
        // received gives 1 %.
        gb.VerlustProzent = Pakete > 0 ? 100.0 * gb.VerlorenGesamt / (Pakete + Math.Max(0, gb.VerlorenGesamt)) : 0;
        Rueckmeldung = gb;
        if (!AmServerGemessen && !IstVideo)
        {
            // Ohne eigene Messung stammt die Bewertung aus dem Bericht der Gegenseite
            Mos = TraceEngine.EstimateMos(gb.VerlustProzent, gb.JitterMittelMs, (gb.RttMittelMs ?? 0) / 2);
            Bewertung = TraceEngine.RateMos(Mos);
            Bewertungsquelle = "RTCP";
        }
    }

    /// <summary>Abtastrate, die der Decoder liefert; 0, wenn der Codec nicht dekodiert werden kann.</summary>
    public int Abspielrate
    {
        get
        {
            try { using var d = Tondecoder.Fuer(Codec, Takt, Fmtp); return d?.Rate ?? 0; }
            catch (Exception) { return 0; }
        }
    }

    /// <summary>Dekodiert die Sprachpakete in eine Tonspur ab <paramref name="beginn"/> mit der gegebenen Abtastrate.</summary>
    public short[]? Tonspur(double beginn, double dauerSekunden, int rate)
    {
        var zeit = PaketListe.Where(p => p.Pt == SprachPt && p.Nutzlast is not null).ToList();
        if (zeit.Count == 0 || Takt <= 0) return null;
        const int hoechstsecondenProTonstueck = 14400; // Vier Stunden am Stueck
        // The track is limited to 14400 seconds. A negative duration gives an empty array.
        var groesse = (int)Math.Max(0, Math.Min(dauerSekunden, hoechstsecondenProTonstueck) * rate);
        var schwarz = new short[groesse];
        Tondecoder? deko = null; uint? ssrc = null;
        long wo = 0; uint erster = 0;
        try
        {
            foreach (var p in zeit)
            {
                if (ssrc != p.Ssrc)
                {
                    deko?.Dispose();
                    try { deko = Tondecoder.Fuer(Codec, Takt, Fmtp); } catch (Exception) { deko = null; }
                    if (deko is null) return null; // Abgebrochen
                    ssrc = p.Ssrc;
                    erster = p.Zeitstempel;
                    // Startposition nach der Ankunftszeit des ersten Pakets dieser SSRC
                    wo = (long)Math.Round((p.Zeit - beginn) * rate);
                }
                short[] ton; try { ton = Tondecoder.Umrechnen(deko.Dekodieren(p.Nutzlast!), deko.Rate, rate); }
                catch (Exception) { continue; }
                // Position nach dem RTP-Zeitstempel relativ zum ersten Paket dieser SSRC
                var start = wo + (long)Math.Round((unchecked((int)(p.Zeitstempel - erster))) * (double)rate / Takt);
                // Audio that would start before the track is dropped. Audio past its end is cut
                // off.
                if (start < 0) continue;
                for (var i = 0; i < ton.Length && start + i < schwarz.Length; i++) schwarz[start + i] = ton[i];
            }
        }
        finally { deko?.Dispose(); }
        return schwarz;
    }

    /// <summary>Pakete, die in Zeiträume fielen, in denen die Aufzeichnung stehen blieb, und deshalb nicht als Verlust zählen.</summary>
    public int NichtAufgezeichnet { get; private set; }

    /// <summary>Zieht Verluste und Lücken ab, die in Aufzeichnungslücken fallen; <see cref="VerlustProzent"/> und <see cref="Mos"/> werden neu ausgerechnet.</summary>
    public void AufzeichnungslueckenAbziehen(IReadOnlyList<(DateTime von, DateTime bis)> luecken)
    {
        if (luecken.Count == 0) return;
        bool InLuecke(DateTime t) => luecken.Any(l => t >= l.von && t <= l.bis);
        // A loss burst counts as unrecorded when its start time lies inside a recording gap,
        // bounds included.
        var abzuziehen = Verluste.Where(v => InLuecke(v.Beginn)).ToList();
        if (abzuziehen.Count == 0 && !Luecken.Any(l => InLuecke(l.Zeit))) return;
        foreach (var v in abzuziehen)
        {
            Verluste.Remove(v);
            NichtAufgezeichnet += v.Anzahl;
            Verloren -= v.Anzahl;
            Erwartet -= v.Anzahl;
            // Seconds in the timeline are whole seconds, so the loss time is truncated to its
            // second to find its bucket.
            var sekunde = Verlauf.FirstOrDefault(x => x.Zeit == v.Beginn.AddMilliseconds(-v.Beginn.Millisecond));
            if (sekunde is not null) sekunde.Verloren = Math.Max(0, sekunde.Verloren - v.Anzahl);
        }
        // Gaps are removed if they start or end inside a recording gap.
        Luecken.RemoveAll(l => InLuecke(l.Zeit) || InLuecke(l.Zeit.AddMilliseconds(l.DauerMs)));
        VerlustProzent = Erwartet > 0 ? 100.0 * Verloren / Erwartet : 0;
        WirksamerVerlustProzent = Erwartet > 0 ? 100.0 * (Verloren + ZuSpaet) / Erwartet : 0;
        if (AmServerGemessen && !IstVideo)
        {
            Mos = TraceEngine.EstimateMos(WirksamerVerlustProzent, JitterMittelMs);
            MosSchlechtestes = SchlechtestesFenster(this);
            Bewertung = TraceEngine.RateMos(Mos);
        }
    }

    /// <summary>Wandelt Unix-Sekunden in lokale Zeit; <see langword="null"/> außerhalb des gültigen Bereichs.</summary>
    public static DateTime? Datum(double epoch)
    {
        // Fractional milliseconds are dropped. Out-of-range values give null rather than throwing.
        try { return DateTimeOffset.FromUnixTimeMilliseconds((long)(epoch * 1000)).LocalDateTime; }
        catch (ArgumentOutOfRangeException) { return null; }
    }
}

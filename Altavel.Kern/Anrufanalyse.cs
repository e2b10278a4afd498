/*
 * Evaluates one call from its SIP dialogs and captured media. Erstellen narrows the captures to
 * the call's time widened by a minute on each side, reads the media data for the call's dialogs
 * and server ports, and hands it to AusDaten. AusDaten measures each leg's streams at the media
 * server, finds recording gaps, numbers the streams and adds their findings, assigns the legs and
 * adds call-wide findings. Beurteilen runs last, deriving rating, MOS, verdict, summary and end
 * text, because it reads every finding. WavSchreiben later turns the playable streams into
 * per-stream and stereo WAV files.
 */
using NAudio.Wave;

namespace Altavel.Kern;

/// <summary>
/// Die Auswertung eines Anrufs: seine Beine, die Medien-Richtungen je Bein, die Befunde, das
/// Urteil in einem Satz und der Ton zum Anhören.
/// </summary>
public sealed class Anrufanalyse
{
    public required Anruftreffer Treffer { get; init; }

    public Mediendaten? Daten { get; init; }

    public List<Anrufbein> Beine { get; } = [];

    public List<Streamauswertung> Streams { get; } = [];

    /// <summary>Die Befunde zum ganzen Anruf.</summary>
    public List<Befund> Befunde { get; } = [];

    /// <summary>Die Befunde des Anrufs und aller Streams.</summary>
    public IEnumerable<Befund> AlleBefunde => Befunde.Concat(Streams.SelectMany(s => s.Befunde));

    /// <summary>Zeiten, in denen der Mitschnitt selbst stand: alle Streams schweigen zugleich.</summary>
    public List<(DateTime Von, DateTime Bis)> Aufzeichnungsluecken { get; } = [];

    /// <summary>
    /// Holds the worst stream rating, raised to at least Poor when any finding is an error, or
    /// Unknown when no stream was rated.
    /// </summary>
    public QualityRating Bewertung { get; private set; }

    /// <summary>Der MOS des schlechtesten Streams.</summary>
    public double? Mos { get; private set; }

    /// <summary>Das Urteil in einem Satz.</summary>
    public string Urteil { get; private set; } = "";

    public string Zusammenfassung { get; private set; } = "";

    public string Hinweis { get; private set; } = "";

    /// <summary>Wie der Anruf endete.</summary>
    public string Schluss { get; private set; } = "";

    /// <summary>Liest die Medien des Anrufs aus den Mitschnitten und wertet sie aus.</summary>
    public static Anrufanalyse Erstellen(Anruftreffer treffer, IEnumerable<string> mitschnitte,
        ProgressReporter? fortschritt = null, CancellationToken abbruch = default)
    {
        // Dialogs come from the external, agent and further legs, de-duplicated by Call-ID. The
        // ports are the server's media ports across all of them.
        var dialoge = Dialoge(treffer);
        var server = Medienserver(treffer);
        List<int> ports = [.. dialoge.SelectMany(d => Serverports(d, server)).Distinct()];
        // Only the files that can touch the call's time; without files, those of the hit.
        List<string> alle = [.. mitschnitte];
        // For a call from 10:00:00 to 10:05:00, the kept files are those that can touch 09:59:00
        // to 10:06:00. A missing begin or end is passed on as null.
        var dateien = TraceEngine.FilterCapturesByWindow(alle.Count > 0 ? alle : treffer.Mitschnitte,
            treffer.Beginn?.AddMinutes(-1), treffer.Ende?.AddMinutes(1));
        var daten = Mediendaten.Lesen(dateien, dialoge.Select(d => d.CallId), server, ports, fortschritt, abbruch);
        return AusDaten(treffer, daten);
    }

    /// <summary>Baut die Auswertung aus den schon gelesenen Daten.</summary>
    public static Anrufanalyse AusDaten(Anruftreffer treffer, Mediendaten daten)
    {
        var a = new Anrufanalyse { Treffer = treffer, Daten = daten };
        var server = Medienserver(treffer);
        foreach (var d in Dialoge(treffer))
        {
            a.BeinMessen(d, server, daten);
        }
        a.LueckenFinden();
        // Streams are numbered from 1 in the order BeinMessen added them: leg by leg, incoming
        // before outgoing.
        for (var i = 0; i < a.Streams.Count; i++)
        {
            a.Streams[i].Nummer = i + 1;
            a.Streams[i].Befunde.AddRange(StreamBefunde(a.Streams[i]));
        }
        a.Zuordnen();
        a.AnrufBefunde(daten, server);
        a.Beurteilen();
        return a;
    }

    /// <summary>
    /// OfType drops null legs. A dialog that appears both as Extern and among WeitereBeine counts
    /// once, and its first occurrence is kept.
    /// </summary>
    private static List<SipDialog> Dialoge(Anruftreffer t)
        => [.. new[] { t.Extern, t.Agent }.Concat(t.WeitereBeine).OfType<SipDialog>().DistinctBy(d => d.CallId)];

    /// <summary>Wo die Medien gemessen werden: der eigene Server, ohne ihn das Ziel des ersten INVITE.</summary>
    private static string Medienserver(Anruftreffer t)
        => t.Server.Length > 0 ? t.Server : t.Extern.Messages.FirstOrDefault(m => m.Method == "INVITE")?.Destination ?? "";

    /// <summary>Die Medienports des Servers in diesem Dialog: aus dem SDP, bei WebRTC ohne SIP aus den Medien.</summary>
    private static IEnumerable<int> Serverports(SipDialog d, string server)
        => d.MediaEndpoints.Where(e => e.Ip == server && e.Port > 0).Select(e => e.Port).Distinct();

    /// <summary>
    /// Creates one leg for dialog d and measures what the server received on the leg's ports and
    /// what it sent from them. A direction without packets stays null, which AnrufBefunde reads as
    /// one-way audio.
    /// </summary>
    private void BeinMessen(SipDialog d, string server, Mediendaten daten)
    {
        // Only the external dialog is the customer leg. Every other dialog becomes an extension
        // leg.
        var extern_ = d == Treffer.Extern;
        var invite = d.Messages.FirstOrDefault(m => m.Method == "INVITE");
        // The far end is the first IP of the dialog that is not the server, or empty if there is
        // none.
        var gegenstelle = d.Ips.FirstOrDefault(ip => ip != server) ?? "";
        // The extension is the first From or To user that is non-empty and not a Rufnummer.
        // Failing that, it is the To user, or empty.
        var nebenstelle = new[] { invite?.FromUser, invite?.ToUser }.FirstOrDefault(n => n is { Length: > 0 } && !Anrufsuche.IstRufnummer(n)) ?? invite?.ToUser ?? "";
        var bein = new Anrufbein
        {
            Dialog = d,
            Titel = extern_ ? "Kunde" : "Nebenstelle " + nebenstelle,
            Sprecher = extern_ ? Sprache.T("der Kunde") : Sprache.T("die Nebenstelle"),
            Strecke = extern_ ? "Anbieter" : "Nebenstelle",
            IstAgent = !extern_,
            Index = Beine.Count,
            Nummern = extern_ ? $"{invite?.FromUser} → {invite?.ToUser}" : nebenstelle,
            Gegenstelle = gegenstelle,
        };
        Beine.Add(bein);

        // Ports come from this dialog only, so legs on the same server keep their packets apart by
        // port.
        HashSet<int> ports = [.. Serverports(d, server)];
        var rtpmap = new Dictionary<int, (string Name, int Takt)>();
        var fmtp = new Dictionary<int, string>();
        // Later SDP entries for a payload type overwrite earlier ones, so the last mapping in
        // daten.Sdp order wins.
        foreach (var s in daten.Sdp.Where(s => s.CallId == d.CallId))
        {
            foreach (var (pt, art) in s.Rtpmap) rtpmap[pt] = art;
            foreach (var (pt, zeile) in s.Fmtp) fmtp[pt] = zeile;
        }
        // A stream that no key opened carries ciphertext: its timing and loss count, its sound does not.
        RtpPaket Klar(RtpPaket p) => daten.Srtp.TryGetValue(p.Ssrc, out var s) && !s.Entschluesselt ? p with { Nutzlast = null } : p;
        // Incoming packets are those addressed to the server on one of the leg's ports. Outgoing
        // packets are those sent from such a port.
        List<RtpPaket> hinein = [.. daten.Rtp.Where(p => p.Ziel == server && ports.Contains(p.Zielport)).Select(Klar)];
        List<RtpPaket> hinaus = [.. daten.Rtp.Where(p => p.Quelle == server && ports.Contains(p.Quellport)).Select(Klar)];
        if (hinein.Count > 0)
        {
            bein.Hinein = Messen(extern_ ? Streamrolle.KundeZumServer : Streamrolle.AgentZumServer, hinein, true, rtpmap, fmtp, bein);
            // Receiver reports are matched by the server for the incoming stream, and by the first
            // outgoing packet's destination for the outgoing one.
            bein.Hinein.RueckmeldungAuswerten(daten.Rtcp, server);
        }
        if (hinaus.Count > 0)
        {
            bein.Hinaus = Messen(extern_ ? Streamrolle.ServerZumKunden : Streamrolle.ServerZumAgenten, hinaus, false, rtpmap, fmtp, bein);
            bein.Hinaus.RueckmeldungAuswerten(daten.Rtcp, hinaus[0].Ziel);
        }
    }

    private Streamauswertung Messen(Streamrolle rolle, List<RtpPaket> pakete, bool amServer,
        Dictionary<int, (string Name, int Takt)> rtpmap, Dictionary<int, string> fmtp, Anrufbein bein)
    {
        // Only the sound counts for the rating; a video stream beside it is left out.
        var s = Streamauswertung.Messen(rolle, Streamauswertung.TonUndBild(pakete)[0], amServer, rtpmap, fmtp);
        // The link back to the leg lets WavSchreiben separate the first leg's streams from the
        // others.
        s.Bein = bein;
        Streams.Add(s);
        return s;
    }

    /// <summary>Schweigen alle am Server gemessenen Streams zugleich, stand der Mitschnitt.</summary>
    private void LueckenFinden()
    {
        // Only streams measured at the server can show recording gaps. With fewer than two, no
        // simultaneous silence can be shown.
        List<Streamauswertung> gemessen = [.. Streams.Where(s => s.AmServerGemessen)];
        if (gemessen.Count < 2) return;
        // Each non-pause gap of the first stream is narrowed to its overlap with one gap from each
        // other stream. For example, 10.0–12.0 s and 10.5–13.0 s leave 10.5–12.0 s. If any stream
        // has no overlapping gap, von is set to bis and nothing is added.
        foreach (var l in gemessen[0].Luecken.Where(l => l.Art != Lueckenart.Sendepause))
        {
            DateTime von = l.Zeit, bis = l.Zeit.AddMilliseconds(l.DauerMs);
            foreach (var s in gemessen.Skip(1))
            {
                var andere = s.Luecken.FirstOrDefault(x => x.Zeit < bis && x.Zeit.AddMilliseconds(x.DauerMs) > von);
                if (andere is null) { von = bis; break; }
                if (andere.Zeit > von) von = andere.Zeit;
                if (andere.Zeit.AddMilliseconds(andere.DauerMs) < bis) bis = andere.Zeit.AddMilliseconds(andere.DauerMs);
            }
            if (bis > von) Aufzeichnungsluecken.Add((von, bis));
        }
        // The common gaps are removed from every stream, not only from those measured at the
        // server.
        foreach (var s in Streams) s.AufzeichnungslueckenAbziehen(Aufzeichnungsluecken);
    }

    /// <summary>
    /// Das erste Bein ist das gesuchte; ein weiteres ist per Ton bestätigt, wenn die Stimme des
    /// Kunden 40–400 ms später bei ihm ankommt, sonst, wenn beide zugleich endeten, gleichzeitig.
    /// </summary>
    private void Zuordnen()
    {
        // The first leg counts as signalled. The customer's incoming envelope is compared with
        // each further leg's outgoing stream.
        if (Beine.Count == 0) return;
        Beine[0].Zuordnung = Zuordnung.Signalisiert;
        var kunde = Beine[0].Hinein is { } k ? Beinpruefung.Huellkurve(k) : null;
        foreach (var b in Beine.Skip(1))
        {
            // A leg that is neither confirmed by sound nor the reliably known agent leg keeps the
            // Zuordnung it already had.
            if (kunde is not null && b.Hinaus is { } h && Beinpruefung.Vergleichen(kunde, Beinpruefung.Huellkurve(h)).Verbunden)
                b.Zuordnung = Zuordnung.Messton;
            else if (b.Dialog == Treffer.Agent && Treffer.AgentSicher)
                b.Zuordnung = Zuordnung.Gleichzeitig;
        }
    }

    private static IEnumerable<Befund> StreamBefunde(Streamauswertung s)
    {
        // Loss comes from the server's own count, else from the receiver's RTCP report, else 0.
        // For example, 2.5 % gives a warning, 3 % or more an error, and below 1 % nothing.
        var verlust = s.AmServerGemessen ? s.VerlustProzent : s.Rueckmeldung?.VerlustProzent ?? 0;
        if (verlust >= 1)
        {
            var b = new Befund
            {
                Schwere = verlust >= 3 ? Schwere.Fehler : Schwere.Warnung,
                Stream = s.Zeichen, Ort = s.Ort,
                Titel = s.Schuebe >= 2 ? Sprache.T("Verlust in Schüben") : Sprache.T("Paketverlust"),
                Messung = s.AmServerGemessen
                    ? Sprache.T("{0:0.0} % verloren ({1:N0} von {2:N0} Paketen), in {3} Sekunden des Gesprächs.", s.VerlustProzent, s.Verloren, s.Erwartet, s.Verlauf.Count(x => x.Verloren > 0))
                    : Sprache.T("Der Empfänger meldet {0:0.0} % Verlust (RTCP).", verlust),
                Ursache = Sprache.T("Auf dieser Strecke gehen Pakete verloren: volle Leitung, WLAN oder ein überlasteter Router."),
            };
            // The ten seconds with the most loss, in time order.
            b.Zeitpunkte.AddRange(s.Verlauf.Where(x => x.Verloren > 0).OrderByDescending(x => x.Verloren).Take(10).Select(x => x.Zeit).Order());
            yield return b;
        }
        var jitter = s.AmServerGemessen ? s.JitterMittelMs : s.Rueckmeldung?.JitterMittelMs ?? 0;
        var spitze = s.AmServerGemessen ? s.JitterMaxMs : s.Rueckmeldung?.JitterMaxMs ?? 0;
        // Jitter triggers at a 30 ms mean or a 100 ms peak. Only a mean of 50 ms or more makes it
        // an error, so a 120 ms peak with a 20 ms mean stays a warning.
        if (jitter >= 30 || spitze >= 100)
        {
            var b = new Befund
            {
                Schwere = jitter >= 50 ? Schwere.Fehler : Schwere.Warnung,
                Stream = s.Zeichen, Ort = s.Ort, Titel = Sprache.T("Ungleichmässige Ankunft (Jitter)"),
                Messung = Sprache.T("Jitter im Mittel {0:0} ms, höchstens {1:0} ms.", jitter, spitze),
                Ursache = Sprache.T("Die Pakete kommen unregelmässig — meist WLAN oder eine ausgelastete Leitung. Der Browser gleicht es aus, das kostet Verzögerung oder Aussetzer."),
            };
            // Takes up to ten seconds whose peak reaches 50 ms, in Verlauf order rather than
            // sorted by size as the loss finding is.
            b.Zeitpunkte.AddRange(s.Verlauf.Where(x => x.JitterMax >= 50).Take(10).Select(x => x.Zeit));
            yield return b;
        }
    }

    private void AnrufBefunde(Mediendaten daten, string server)
    {
        // Unanswered calls get no call-wide findings.
        if (Treffer.Angenommen is null) return;
        if (Streams.Count == 0)
        {
            Befunde.Add(new Befund
            {
                Schwere = Schwere.Hinweis, Titel = Sprache.T("Kein RTP im Mitschnitt"),
                Messung = Sprache.T("Zum angenommenen Anruf fand sich kein Ton am Server."),
            });
        }
        // Picks legs with exactly one measured direction: the two null checks differ. A leg with
        // incoming audio but no outgoing audio is reported as sound toward the server only.
        foreach (var b in Beine.Where(b => (b.Hinein is null) != (b.Hinaus is null)))
        {
            Befunde.Add(new Befund
            {
                Schwere = Schwere.Fehler, Titel = Sprache.T("Ton nur in eine Richtung"), Stream = (b.Hinein ?? b.Hinaus)!.Zeichen,
                Ort = Streamauswertung.Anzeigename(b.Titel),
                Messung = b.Hinein is null ? Sprache.T("Vom Server kommt Ton, zum Server keiner.") : Sprache.T("Zum Server kommt Ton, vom Server keiner."),
                Ursache = Sprache.T("Meist NAT oder eine Firewall, die die Medienports nur in eine Richtung öffnet."),
            });
        }
        // An outgoing call through DNS: how long the setup took until the INVITE.
        if (Treffer.Ausgehend && Rufaufbau.Messen(Treffer.Extern, daten.Dns, server) is { } r
            && (r.Unbeantwortet > 0 || r.Fehler > 0 || r.DnsMs >= 1000))
        {
            Befunde.Add(new Befund
            {
                Schwere = Schwere.Warnung, Titel = Sprache.T("Langsamer Rufaufbau"), Ort = Sprache.T("DNS"),
                Messung = Sprache.T("{0:N0} ms DNS vor dem INVITE, {1} Abfragen, {2} ohne Antwort, {3} mit Fehler.", r.DnsMs, r.Abfragen, r.Unbeantwortet, r.Fehler),
            });
        }
    }

    private void Beurteilen()
    {
        List<Streamauswertung> bewertet = [.. Streams.Where(s => s.Bewertung != QualityRating.Unknown)];
        Bewertung = bewertet.Count > 0 ? bewertet.Max(s => s.Bewertung) : QualityRating.Unknown;
        // Most severe first, so FirstOrDefault below picks the worst finding for the verdict.
        List<Befund> alle = [.. AlleBefunde.OrderByDescending(b => b.Schwere)];
        if (alle.Any(b => b.Schwere == Schwere.Fehler) && Bewertung < QualityRating.Poor) Bewertung = QualityRating.Poor;
        List<Streamauswertung> mitMos = [.. Streams.Where(s => s.Mos > 0)];
        // MOS is the lowest positive value. Streams with a MOS of 0 or less are ignored.
        Mos = mitMos.Count > 0 ? mitMos.Min(s => s.Mos) : null;
        Schluss = Schlusstext();

        if (Treffer.Angenommen is null)
        {
            Urteil = Sprache.T("nicht angenommen");
            // An unanswered call gets only its final SIP answer as summary, for example "SIP 486
            // Busy Here" when the code is known.
            Zusammenfassung = Treffer.Schlusscode.Length > 0 ? "SIP " + SipText(Treffer.Schlusscode) : "";
            return;
        }
        var stufe = Bewertung switch
        {
            QualityRating.Good => Sprache.T("Gut"),
            QualityRating.Fair => Sprache.T("Mässig"),
            QualityRating.Poor or QualityRating.Bad => Sprache.T("Schlecht"),
            _ => Sprache.T("Ohne Bewertung"),
        };
        // Findings below warning level never reach the verdict. A warning produces the rating
        // word, a dash, the finding's title and, if it has one, its stream mark in brackets.
        var f = alle.FirstOrDefault(b => b.Schwere >= Schwere.Warnung);
        Urteil = f is null ? Sprache.T("{0} — keine Auffälligkeiten", stufe)
            : stufe + " — " + f.Titel + (f.Stream.Length > 0 ? " (" + f.Stream + ")" : "");
        // The summary names the stream with the lowest MOS, the same one that sets Mos.
        var schlechtester = mitMos.MinBy(s => s.Mos);
        Zusammenfassung = schlechtester is null
            ? Sprache.T("{0} Beine, {1} Streams, keiner am Server messbar.", Beine.Count, Streams.Count)
            : Sprache.T("{0} Beine, {1} Streams; am schlechtesten {2} {3}: {4:0.0} % Verlust, Jitter {5:0} ms.", Beine.Count, Streams.Count,
                schlechtester.Zeichen, schlechtester.Titel, schlechtester.WirksamerVerlustProzent, schlechtester.JitterMittelMs);
        // The hint appears when a stream the server sent has no RTCP report to judge it by.
        if (Streams.Any(s => !s.AmServerGemessen && s.Rueckmeldung is null))
            Hinweis = Sprache.T("Was der Server verschickt, beurteilt nur der Empfänger per RTCP; ohne diese Rückmeldung ist die Richtung nicht messbar.");
    }

    /// <summary>Wer auflegte und warum, oder die Schlussantwort eines nicht angenommenen Anrufs.</summary>
    private string Schlusstext()
    {
        // The earliest BYE of the external dialog decides who hung up. The first Reason that Q850
        // can read adds its text.
        var bye = Treffer.Extern.Messages.Where(m => m.Method == "BYE").MinBy(m => m.Timestamp);
        var grund = Treffer.Extern.Messages.Select(m => m.Reason).FirstOrDefault(r => Q850.Aus(r) is not null) is { } reason
            ? " · " + Q850.Text(Q850.Aus(reason)!.Value) : "";
        if (bye is not null)
        {
            var invite = Treffer.Extern.Messages.FirstOrDefault(m => m.Method == "INVITE");
            // On an incoming call, a BYE from the INVITE's source is the customer's. On an
            // outgoing call the opposite holds, which the comparison with Ausgehend expresses.
            var vomKunden = invite is not null && (bye.Source == invite.Source) != Treffer.Ausgehend;
            return (vomKunden ? Sprache.T("Kunde legt auf") : Sprache.T("Nebenstelle legt auf")) + grund;
        }
        // Without a BYE, only an unanswered call with a final code gets an end text.
        return Treffer.Angenommen is null && Treffer.Schlusscode.Length > 0 ? "SIP " + SipText(Treffer.Schlusscode) + grund : "";
    }

    /// <summary>Ein SIP-Code mit seinem Text, etwa "486 Busy Here"; ein unbekannter bleibt, wie er ist.</summary>
    public static string SipText(string code) => SipCodes.All.FirstOrDefault(c => c.Token == code)?.Display ?? code;

    /// <summary>
    /// Schreibt je spielbarem Stream eine WAV-Datei (Name mit _Nummer_) und das Gespräch in Stereo
    /// (_Gespraech_): links das erste Bein, rechts die anderen. Ohne spielbaren Stream keine Datei.
    /// </summary>
    public List<string> WavSchreiben(string ordner)
    {
        // Only playable streams with a positive rate are used. With none, no folder is created and
        // the list comes back empty.
        List<Streamauswertung> spielbar = [.. Streams.Where(s => s.Spielbar && s.Abspielrate > 0)];
        List<string> dateien = [];
        if (spielbar.Count == 0) return dateien;
        Directory.CreateDirectory(ordner);
        // All tracks share one time span, from the earliest packet to the latest plus 0.1, so the
        // per-stream and stereo files line up.
        var beginn = spielbar.SelectMany(s => s.PaketListe).Min(p => p.Zeit);
        var ende = spielbar.SelectMany(s => s.PaketListe).Max(p => p.Zeit) + 0.1;
        // Files are named by the call's start, or by the current time when the start is unknown. A
        // stream whose Tonspur is null gets no file.
        var basis = "Anruf-" + (Treffer.Beginn ?? DateTime.Now).ToString("yyyyMMdd-HHmmss");
        foreach (var s in spielbar)
        {
            if (s.Tonspur(beginn, ende - beginn, s.Abspielrate) is not { } ton) continue;
            var pfad = Path.Combine(ordner, $"{basis}_{s.Nummer}_{s.Codec}.wav");
            Schreiben(pfad, s.Abspielrate, ton);
            dateien.Add(pfad);
        }

        // Left the voice of the first leg, right that of the others; where one is missing, the
        // server's stream to the far side, which carries the same voice, takes its place.
        var erstes = Beine.FirstOrDefault();
        List<Streamauswertung> links = [.. spielbar.Where(s => s.Bein == erstes && s.AmServerGemessen)];
        List<Streamauswertung> rechts = [.. spielbar.Where(s => s.Bein != erstes && s.AmServerGemessen)];
        if (links.Count == 0) links = [.. spielbar.Where(s => s.Bein != erstes && !s.AmServerGemessen)];
        if (rechts.Count == 0) rechts = [.. spielbar.Where(s => s.Bein == erstes && !s.AmServerGemessen)];
        if (links.Count + rechts.Count == 0) return dateien;
        // Both channels use the highest rate among their streams, and each stream is rendered at
        // that rate.
        var rate = links.Concat(rechts).Max(s => s.Abspielrate);
        short[]? l = Mischen(links, beginn, ende - beginn, rate), r = Mischen(rechts, beginn, ende - beginn, rate);
        // The shorter channel is padded with silence to the longer one, and the samples are
        // interleaved as left, right per frame.
        var laenge = Math.Max(l?.Length ?? 0, r?.Length ?? 0);
        var stereo = new short[laenge * 2];
        for (var i = 0; i < laenge; i++)
        {
            stereo[2 * i] = l is not null && i < l.Length ? l[i] : (short)0;
            stereo[2 * i + 1] = r is not null && i < r.Length ? r[i] : (short)0;
        }
        var gespraech = Path.Combine(ordner, $"{basis}_Gespraech_stereo.wav");
        Schreiben(gespraech, rate, stereo, 2);
        dateien.Add(gespraech);
        return dateien;
    }

    private static short[]? Mischen(List<Streamauswertung> streams, double beginn, double dauer, int rate)
    {
        short[]? summe = null;
        foreach (var s in streams)
        {
            if (s.Tonspur(beginn, dauer, rate) is not { } ton) continue;
            summe ??= new short[ton.Length];
            // Samples are summed and clamped to the 16-bit range, so 30000 + 10000 becomes 32767.
            // The length comes from the first usable track, and longer tracks are cut to it.
            for (var i = 0; i < ton.Length && i < summe.Length; i++) summe[i] = (short)Math.Clamp(summe[i] + ton[i], short.MinValue, short.MaxValue);
        }
        return summe;
    }

    private static void Schreiben(string pfad, int rate, short[] proben, int kanaele = 1)
    {
        using WaveFileWriter w = new(pfad, new WaveFormat(rate, 16, kanaele));
        // Writes 16-bit PCM at the given rate and channel count. For stereo, proben holds
        // interleaved frames.
        w.WriteSamples(proben, 0, proben.Length);
    }
}

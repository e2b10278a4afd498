using Altavel.Kern.Mitschnitt;
using Altavel.Kern.Verschluesselung;

namespace Altavel.Kern;

/// <summary>
/// Stellt aus Mitschnitten und WebRTC-Abzügen die Liste der Anrufe zusammen:
/// Signalisierung, zugehörige RTP-Ströme und die Statistik des Browsers.
/// </summary>
public static class Anrufliste
{
    /// <summary>
    /// Liest einen oder mehrere Mitschnitte und richtet die Anrufe her.
    ///
    /// Abzüge aus <c>chrome://webrtc-internals</c> werden getrennt gelesen;
    /// jede darin enthaltene Verbindung wird mit ihrer Statistik zum Anruf.
    /// </summary>
    public static Dateibericht Lesen(IReadOnlyList<string> dateien,
        ProgressReporter? fortschritt = null,
        CancellationToken abbruch = default)
    {
        var laufzeit = System.Diagnostics.Stopwatch.StartNew();

        // Webrtc-Dateien liest Webrtcstatistik; sie sind kein Fehler, sondern die
        // getrennte Mitschnittart, der Rest geht an die Mitschnittlese.
        var webrtcDateien = dateien.Where(Webrtcstatistik.IstAbzug).ToList();
        // Except also removes duplicate paths, so a capture named twice is read only once here,
        // while Bytes below still counts it twice.
        var uebrige       = dateien.Except(webrtcDateien).ToList();
        var webrtc = webrtcDateien
            .SelectMany(d => { try { return Webrtcstatistik.Lesen(d); }
                               catch (Exception u) when (u is IOException or System.Text.Json.JsonException or InvalidDataException)
                               { return new List<Webrtcverbindung>(); } })
            .ToList();
        // Zwei Abzüge desselben Gesprächs — derselbe Webrtc-Identifikator und
        // dieselben Medienpaket-Identifikatoren, nahe beieinander — werden zu einer
        // Verbindung. Ohne das steht jeder Gesprächsverlauf zweimal in der Sicht.
        var geordnet = new List<Webrtcverbindung>();
        // Connections with more packets come first, so of several captures of the same call the
        // fullest one is kept and the later ones are dropped as duplicates.
        foreach (var v in webrtc.OrderByDescending(v => v.Spuren.Sum(s => s.Pakete)))
        {
            var schluessel = $"{v.Lokal}|{v.Fern}|{string.Join(",", v.Spuren.Select(s => s.Ssrc).Order())}";
            // A connection counts as a duplicate only if local address, remote address and the
            // sorted SSRC list match and both starts are known and less than 60 seconds apart; a
            // connection without a start is always kept.
            if (geordnet.Any(b => $"{b.Lokal}|{b.Fern}|{string.Join(",", b.Spuren.Select(s => s.Ssrc).Order())}" == schluessel
                                  && b.Beginn is { } a && v.Beginn is { } lo && Math.Abs((a - lo).TotalSeconds) < 60)) continue;
            geordnet.Add(v);
        }
        webrtc = geordnet;
        Anrufsuche.Behalten(uebrige);
        var scan = TraceEngine.AnalyzeFiles(uebrige, fortschritt, abbruch);
        var sipListe = uebrige.SelectMany(Anrufsuche.SipLesen).ToList();
        var sip = sipListe;

        // Alle Anrufe, in denen die Signalisierung sie zeigt. Der Anrufversuch ist
        // hier Pflicht; ob der Anruf angenommen wurde und wie es mit den Medien
        // lief, ist Auswertung daran.
        var anfrage = new Anrufanfrage(null, "", "");
        var anrufe = Anrufsuche.Finden(sip, anfrage);

        // Zu jedem Gespräch die RTP-Ströme, die sein Call-ID tragen.
        var verbraucht = new HashSet<string>(StringComparer.Ordinal);
        var jeCallId = scan.Streams.Where(s => s.CallId.Length > 0)
                                   .GroupBy(s => s.CallId)
                                   .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

        var sipZeiten  = sipListe.Select(p => p.Timestamp);
        var medienZeiten = scan.Streams.SelectMany(s => new[] { s.Start, s.End });
        var webrtcVerbindungen = webrtc;
        var alleZeiten = sipZeiten.Concat(medienZeiten).Concat(
                         webrtcVerbindungen.SelectMany(v => new[] { v.Beginn, v.Ende }))
            .Where(t => t.HasValue).Select(t => t!.Value).ToList();

        var zustand = new Dateibericht
        {
            Server       = anrufe.FirstOrDefault()?.Server ?? "",
            Von          = alleZeiten.Count > 0 ? alleZeiten.Min() : null,
            Bis          = alleZeiten.Count > 0 ? alleZeiten.Max() : null,
            Bytes        = dateien.Sum(Groesse),
            Lesezeit     = laufzeit.Elapsed,
        };
        zustand.Dateien.AddRange(dateien);
        zustand.Mitschnitte.AddRange(uebrige);
        zustand.Streams.AddRange(scan.Streams);
        zustand.Sip.AddRange(sipListe);
        // Die TLS-Verbindungen aller Mitschnitte, nach ihrem Beginn geordnet.
        zustand.Verbindungen.AddRange(uebrige.SelectMany(Anrufsuche.TlsLesen).OrderBy(v => v.Beginn));

        foreach (var treffer in anrufe.OrderBy(t => t.Beginn))
        {
            // A call whose external dialog was already taken as a leg of an earlier call gets no
            // line of its own; because the loop walks by start time, the earliest call keeps the
            // shared dialog.
            if (verbraucht.Contains(treffer.Extern.CallId)) continue;

            // The external dialog always stays, even if its Call-ID is marked as used; further
            // legs and the agent are dropped once an earlier call has claimed them. OfType removes
            // a missing agent.
            var beine = new[] { treffer.Extern }.Concat(treffer.WeitereBeine)
                                                .Concat([treffer.Agent])
                                                .OfType<SipDialog>()
                                                .Where(d => ReferenceEquals(d, treffer.Extern)
                                                         || !verbraucht.Contains(d.CallId))
                                                .ToList();
            foreach (var beinchen in beine) verbraucht.Add(beinchen.CallId);

            // Streams are grouped by their stored Call-ID, so the dialog's Call-ID must be
            // shortened by CallIdShort before the lookup; a stream that several legs share appears
            // only once through Distinct.
            var streams = beine.SelectMany(d => jeCallId.TryGetValue(TraceEngine.CallIdShort(d.CallId), out var l) ? l : [])
                               .Distinct().ToList();
            // Streams with a MOS of zero or less count as unmeasured; the call takes the worst
            // measured MOS, so a single bad stream decides the verdict.
            var messbare = streams.Where(s => s.Mos > 0).ToList();
            var mos = messbare.Count > 0 ? messbare.Min(s => s.Mos) : (double?)null;
            var erstNachricht = treffer.Extern.Messages.FirstOrDefault(m => m.Method == "INVITE");
            // Numbers from the first INVITE win; if the INVITE is missing or a user part is empty,
            // the numbers of the match are used.
            var nummerA = erstNachricht?.FromUser is { Length: > 0 } f ? f : treffer.NummerA;
            var nummerB = erstNachricht?.ToUser   is { Length: > 0 } g ? g : treffer.NummerB;

            // A call that was never answered gets no quality verdict, even if streams were
            // measured.
            zustand.Anrufe.Add(new Anrufzeile(treffer, treffer.Beginn, nummerA, nummerB,
                treffer.Gespraechsdauer, beine.Count,
                treffer.Angenommen is not null ? AusMos(mos) : Urteil.Unbewertet, mos, streams));
        }

        // Die WebRTC-Gespräche, die Webrtcanrufe aus den Medienströmen bildet.
        foreach (var (anruf, strom) in Webrtcanrufe.Bilden(scan.Streams, uebrige))
        {
            var messbare = strom.Where(s => s.Mos > 0).ToList();
            var mos      = messbare.Count > 0 ? messbare.Min(s => s.Mos) : (double?)null;
            zustand.Anrufe.Add(new Anrufzeile(anruf, anruf.Beginn, anruf.NummerA, anruf.NummerB,
                anruf.Gespraechsdauer, 1, AusMos(mos), mos, strom));
        }

        // Jede Chrome-Statistik wird zum Anruf; fehlt ihre Signalisierung, stehen
        // die Adressen der Verbindung an Stelle der Nummern.
        foreach (var v in webrtcVerbindungen)
        {
            var anruf = Chromeanruf(v);
            var meldung = anruf.Extern.Messages.Count > 0;
            // Without captured signalling the local and remote addresses stand in for the numbers;
            // if they are empty, "Chrome" and the page URL are used.
            var nummerA = meldung ? anruf.NummerA : (v.Lokal.Length > 0 ? v.Lokal : "Chrome");
            var nummerB = meldung ? anruf.NummerB : (v.Fern.Length > 0 ? v.Fern : v.Url);
            zustand.Anrufe.Add(new Anrufzeile(anruf, anruf.Beginn, nummerA, nummerB,
                anruf.Gespraechsdauer, 1,
                anruf.Angenommen is not null ? AusMos(v.Mos) : Urteil.Unbewertet, v.Mos, [])
                { Statistik = v });
        }

        // Statistik und Signalisierung desselben Gesprächs zu einem Eintrag.
        Verknuepfen(zustand.Anrufe);
        // Sobald andere als Signalisierungsanrufe dazugekommen sind, wird die
        // Liste nach der Zeit geordnet.
        if (zustand.Anrufe.Any(a => a.Art != Anrufart.Signalisierung))
        {
            // Entries without a time go to the end; OrderBy is stable, so equal times keep their
            // previous order.
            var geordnetZeitlich = zustand.Anrufe.OrderBy(a => a.Zeit is { } zz ? zz : DateTime.MaxValue).ToList();
            zustand.Anrufe.Clear();
            zustand.Anrufe.AddRange(geordnetZeitlich);
        }
        return zustand;
    }

    /// <summary>
    /// Führt den Eintrag einer Chrome-Statistik mit dem Anruf der Signalisierung
    /// zusammen, der dasselbe Gespräch zeigt. Fehlt der Dialog der Statistik unter
    /// dessen Beinen, wird er dort als Agent eingetragen. Der Eintrag der Statistik
    /// verschwindet danach.
    /// </summary>
    public static void Verknuepfen(List<Anrufzeile> anrufe)
    {
        // The list is copied because entries are replaced and removed inside the loop; only
        // statistics with their own captured signalling can be matched.
        foreach (var chromezeile in anrufe.Where(z => z.Art == Anrufart.Chromestatistik && z.Statistik is not null
                                      && z.Treffer.Extern.Messages.Count > 0).ToList())
        {
            // Zuerst über die Call-ID, sonst über ein Gesprächsende innerhalb von
            // anderthalb Sekunden.
            var cd = chromezeile.Treffer.Extern;
            var sipzeile = anrufe.FirstOrDefault(z => z.Art == Anrufart.Signalisierung && z.Statistik is null
                                      && Anrufliste.Dialoge(z).Any(d => d.CallId == cd.CallId));
            // A distance of 0 marks a match through the Call-ID; a match by end time stores the
            // actual gap in seconds.
            double? abstand = sipzeile is not null ? 0 : null;
            if (sipzeile is null && chromezeile.Treffer.Ende is { } ende)
            {
                // The fallback takes only calls without an agent, so a signalling call never
                // receives a second statistics dialog; of several candidates within 1.5 s the
                // closest end wins.
                sipzeile = anrufe.Where(z => z.Art == Anrufart.Signalisierung && z.Statistik is null
                    && z.Treffer.Agent is null
                    && z.Treffer.Ende is { } e && Math.Abs((e - ende).TotalSeconds) <= 1.5)
                    .OrderBy(z => Math.Abs((z.Treffer.Ende!.Value - ende).TotalSeconds)).FirstOrDefault();
                if (sipzeile?.Treffer.Ende is { } sipEnde)
                    abstand = Math.Abs((sipEnde - ende).TotalSeconds);
            }
            if (sipzeile is null) continue;
            // Fehlt der Dialog der Statistik unter den Beinen, kommt er als Agent hinzu.
            var dialogFehlt = !Anrufliste.Dialoge(sipzeile).Any(d => d.CallId == cd.CallId);
            // The agent is set on the shared match object, so the change is visible through every
            // reference to it, including the old line.
            if (dialogFehlt)
                sipzeile.Treffer.Agent = cd;
            if (dialogFehlt)
                sipzeile.Treffer.AgentEndabstand = abstand;
            // Anrufzeile is a record; the line is replaced by a copy with the statistics attached,
            // and the leg count grows by one only when the agent was added.
            anrufe[anrufe.IndexOf(sipzeile)] = sipzeile with { Statistik = chromezeile.Statistik,
                Beine = sipzeile.Beine + (dialogFehlt ? 1 : 0) };
            anrufe.Remove(chromezeile);
        }
    }

    /// <summary>
    /// Bildet aus einer Chrome-Statistik den Anruf: aus den mitgeschnittenen
    /// SIP-Nachrichten (INVITE, Antworten, BYE oder CANCEL), wenn ein INVITE
    /// vorliegt, sonst aus den Adressen und Zeiten der Verbindung.
    /// </summary>
    public static Anruftreffer Chromeanruf(Webrtcverbindung v)
    {
        var paket = v.Sip.Select(n => Mitschnittleser.AlsSipPacket(n, "")).ToList();
        // Of several dialogs in the captured messages, the one with the most messages counts as
        // the call.
        var dialog = paket.Count > 0
            ? TraceEngine.BuildDialogs(paket).OrderByDescending(d => d.Messages.Count).First()
            : new SipDialog { CallId = "chrome:" + v.Kennung };
        var invite = dialog.Messages.FirstOrDefault(m => m.Method == "INVITE");
        // Without an INVITE the start of the connection also counts as answered, so such a
        // statistics entry is always rated.
        if (invite is null)
            return new Anruftreffer
            {
                Anfrage    = new Anrufanfrage(null, "", ""),
                Art        = Anrufart.Chromestatistik,
                Extern     = dialog,
                NummerA    = v.Lokal,
                NummerB    = v.Fern,
                Beginn     = v.Beginn,
                Angenommen = v.Beginn,
                Ende       = v.Ende,
            };
        // Only final answers (status 200 or higher) to the INVITE count; the last one gives the
        // end code, the first 200 gives the answer time.
        var antworten = dialog.Messages
            .Where(m => m.StatusCode.Length > 0 && m.CSeq.Contains("INVITE", StringComparison.Ordinal)
                && int.TryParse(m.StatusCode, out var z) && z >= 200)
            .OrderBy(m => m.Timestamp).ToList();
        var ok    = antworten.FirstOrDefault(m => m.StatusCode == "200");
        // The earliest BYE or CANCEL ends the call; without one, the end of the connection is
        // used.
        var ende  = dialog.Messages.Where(m => m.Method is "BYE" or "CANCEL").OrderBy(m => m.Timestamp).FirstOrDefault();
        return new Anruftreffer
        {
            Anfrage    = new Anrufanfrage(null, "", ""),
            Art        = Anrufart.Chromestatistik,
            Extern     = dialog,
            NummerA    = invite.FromUser,
            NummerB    = invite.ToUser,
            Ausgehend  = invite.Source == "Browser",
            Server     = invite.Source == "Browser" ? invite.Destination : invite.Source,
            Beginn     = invite.Timestamp,
            Angenommen = ok?.Timestamp,
            Ende       = ende?.Timestamp ?? v.Ende,
            Schlusscode = antworten.LastOrDefault()?.StatusCode ?? "",
        };
    }

    /// <summary>
    /// A missing MOS is rated as 0, and whatever RateMos returns for that, beyond the four ratings,
    /// becomes Unbewertet.
    /// </summary>
    public static Urteil AusMos(double? mos) => TraceEngine.RateMos(mos ?? 0) switch
    {
        QualityRating.Good => Urteil.Gut,
        QualityRating.Fair => Urteil.Maessig,
        QualityRating.Poor or QualityRating.Bad => Urteil.Schlecht,
        _ => Urteil.Unbewertet,
    };

    /// <summary>
    /// An unreadable file adds 0 bytes to the total instead of stopping the reading.
    /// </summary>
    private static long Groesse(string pfad)
    { try { return new FileInfo(pfad).Length; } catch (IOException) { return 0; } }

    internal static IEnumerable<SipDialog> Dialoge(Anrufzeile z) =>
        new[] { z.Treffer.Extern }.Concat(z.Treffer.WeitereBeine).Concat([z.Treffer.Agent]).OfType<SipDialog>();
}

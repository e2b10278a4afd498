/*
 * Turns a finished call analysis into two reports. AlsHtml builds a printable, standalone page:
 * the CSS from Stil is inlined and the charts are inline SVG. AlsMarkdown builds a shorter text
 * version with one table row per stream and one flat list of findings. Both formats get the header
 * line from Eckdaten, the time offset from Abweichung, and loss and jitter text from VerlustText
 * and JitterText, so they print the same figures. Those helpers use the server's per-packet
 * measurement when AmServerGemessen is set, otherwise the receiver's RTCP data in Rueckmeldung,
 * and print a dash when neither exists.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace Altavel.Kern;

/// <summary>
/// Der Qualitäts-Bericht zum Anruf: je Strom eine eigene Seite mit Diagrammen, dazu Gesamtbild und
/// der Gegenbericht des Empfängers (RTCP) — als HTML (zum Drucken) und als Markdown.
/// </summary>
public static class Qualitaetsbericht
{
    /// <summary>
    /// Both reports end with this text after passing it through Sprache.T. The HTML version encodes
    /// it first.
    /// </summary>
    public const string Vorbehalt = "Gemessen am Telefonieserver. Was dort ankommt (die Streams «… → Server»), ist Paket für Paket gemessen; was der Server verschickt («Server → …»), beurteilt der Empfänger selbst per RTCP — fehlt diese Rückmeldung, ist die Richtung nicht messbar. Welche Beine zusammengehören, zeigt der Ton: Die Stimme des einen kommt 40–400 ms später beim anderen an. Der MOS ist nach einem vereinfachten E-Modell geschätzt (Verlust, Jitter, Laufzeit). Die Ursachen sind mögliche Ursachen: Die Mitschnitte zeigen die Wirkung am Server, nicht das WLAN oder den Router auf dem Weg.";

    /// <summary>
    /// This culture formats every number a reader sees. SVG coordinates ignore it and go through Z
    /// instead.
    /// </summary>
    private static CultureInfo De => Sprache.Kultur;

    public static (string links, string rechts) Anzeigenummern(Anruftreffer t)
    {
        // Only for extension calls are the numbers taken from the first INVITE; an empty From or
        // To user falls back to the numbers of the hit. The country for formatting is the one
        // matching the configured dialling code, else the first in the list.
        if (t.Art != Anrufart.Nebenanschluss) return (t.NummerA, t.NummerB);
        var invite = t.Extern.Messages.FirstOrDefault(m => m.Method == "INVITE");
        var links = invite?.FromUser is { Length: > 0 } f ? f : t.NummerA;
        var rechts = invite?.ToUser is { Length: > 0 } o ? o : t.NummerB;
        var land = Rufnummer.Laender.FirstOrDefault(l => l.Vorwahl == PhoneNumber.Landesvorwahl)
            ?? Rufnummer.Laender[0];
        return (Rufnummer.AnzeigeMitName(links, land), Rufnummer.AnzeigeMitName(rechts, land));
    }

    /// <summary>Dateiname ohne Endung.</summary>
    public static string Dateiname(Anrufanalyse a, string endung)
        => $"Sprachqualitaet_{a.Treffer.Beginn:yyyy-MM-dd_HHmmss}_{a.Treffer.NummerA}_{a.Treffer.NummerB}{endung}"
            .Replace("+", "").Replace(" ", "");

    // ---------------------------------------------------------------------
    // HTML
    // ---------------------------------------------------------------------

    public static string AlsHtml(Anrufanalyse a, DateTime? erstellt = null)
    {
        var t = a.Treffer;
        var sb = new StringBuilder();
        // The lang attribute follows the current UI language. The charset is declared so that
        // arrows, dashes and umlauts in the text display correctly.
        sb.AppendLine($"<!doctype html><html lang=\"{Sprache.Aktuell}\"><head><meta charset=\"utf-8\">");
        var (anzeigeLinks, anzeigeRechts) = Anzeigenummern(t);
        sb.Append("<title>").Append(H(Sprache.T("Sprachqualität {0} → {1}", anzeigeLinks, anzeigeRechts))).AppendLine("</title>");
        // The stylesheet is inlined so the saved HTML file prints correctly on its own. The class
        // names used below have to match the selectors in Stil.
        sb.AppendLine("<style>").Append(Stil()).AppendLine("</style></head><body>");

        sb.Append("<div class=\"marke\">").Append(Sprache.T("Altavel · Sprachqualität")).AppendLine("</div>");
        sb.Append("<h1>").Append(H(anzeigeLinks + " → " + anzeigeRechts)).AppendLine("</h1>");
        sb.Append("<div class=\"zeile\">").Append(H(Eckdaten(a))).AppendLine("</div>");
        sb.Append("<div class=\"zeile klein\">");
        // The order line with its deviation appears only when there is order text. The creation
        // time is always written, and it uses the current local time when no timestamp is passed.
        if (t.Anfrage.Text.Length > 0)
        {
            sb.Append(Sprache.T("Auftrag")).Append(": ").Append(H(t.Anfrage.Text));
            if (t.Abweichung is { } ab) sb.Append(" · ").Append(Sprache.T("Abweichung")).Append(' ').Append(H(Abweichung(ab)));
            sb.Append(" · ");
        }
        sb.Append(Sprache.T("Erstellt")).Append(' ').Append(Sprache.Zeit(erstellt ?? DateTime.Now,
            "dd.MM.yyyy HH:mm", "MM/dd/yyyy h:mm tt")).AppendLine("</div>");

        // The left border of the verdict box is coloured by the overall rating through
        // Farbe(QualityRating). The MOS figure is added only when the analysis has one.
        sb.Append("<p class=\"urteil\" style=\"border-color:").Append(Farbe(a.Bewertung)).Append("\">")
            .Append("<b>").Append(H(a.Urteil)).Append("</b>");
        if (a.Mos is { } m) sb.Append(" <span class=\"klein\">MOS ").Append(m.ToString("0.00", De)).Append("</span>");
        sb.Append("<br>").Append(H(a.Zusammenfassung)).AppendLine("</p>");
        if (a.Hinweis.Length > 0) sb.Append("<p class=\"klein\">").Append(H(a.Hinweis)).AppendLine("</p>");

        // der Weg des Anrufs
        sb.Append("<h2>").Append(Sprache.T("Weg des Anrufs")).AppendLine("</h2>");
        sb.AppendLine(WegSvg(a));

        // Befunde über den ganzen Anruf
        if (a.Befunde.Count > 0)
        {
            sb.Append("<h2>").Append(Sprache.T("Zum ganzen Anruf")).AppendLine("</h2>");
            Befundtabelle(sb, a.Befunde);
        }

        // je Stream eine Seite
        foreach (var s in a.Streams)
        {
            sb.AppendLine("<section class=\"stream\">");
            // The badge shows the MOS when it is above zero. Otherwise it shows the text of the
            // rating source, and a dash when that source is empty. Its background colour comes
            // from the stream's rating.
            sb.Append("<h2><span class=\"nr\">").Append(s.Zeichen).Append("</span>")
                .Append(H(s.Titel)).Append(" <span class=\"klein\">")
                .Append(H($"{s.Quelle} → {s.Ziel} · {s.Codec}")).Append("</span>")
                .Append("<span class=\"marke-mos\" style=\"background:").Append(Farbe(s.Bewertung)).Append("\">")
                .Append(s.Mos > 0 ? "MOS " + s.Mos.ToString("0.00", De) : H(s.Bewertungsquelle.Length > 0 ? s.BewertungsquelleText : "–"))
                .AppendLine("</span></h2>");

            sb.Append("<table class=\"zahlen\"><tr>");
            foreach (var (wert, label) in Kennzahlen(s))
                sb.Append("<td><b>").Append(H(wert)).Append("</b><br><span class=\"klein\">").Append(H(label)).Append("</span></td>");
            sb.AppendLine("</tr></table>");

            // The chart is drawn only when there are at least two per-second samples. A stream
            // with a single second of data gets figures and findings but no chart.
            if (s.Verlauf.Count > 1) sb.AppendLine(VerlaufSvg(s));

            // The stream's own findings are listed most severe first. The whole-call findings
            // above keep the order in which the analysis supplies them.
            var eigene = s.Befunde.OrderByDescending(b => b.Schwere).ToList();
            if (eigene.Count > 0) Befundtabelle(sb, eigene);

            sb.AppendLine("</section>");
        }

        sb.Append("<h2>").Append(Sprache.T("Grundlage")).AppendLine("</h2><ul class=\"grundlage\">");
        // The listed source files come from the loaded data when there is any, otherwise from the
        // recordings recorded on the hit.
        foreach (var datei in a.Daten?.Dateien ?? t.Mitschnitte)
            sb.Append("<li>").Append(H(datei)).AppendLine("</li>");
        sb.AppendLine("</ul>");

        sb.Append("<p class=\"vorbehalt\">").Append(H(Sprache.T(Vorbehalt))).AppendLine("</p>");
        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    // ---------------------------------------------------------------------
    // Markdown
    // ---------------------------------------------------------------------

    public static string AlsMarkdown(Anrufanalyse a, DateTime? erstellt = null)
    {
        var t = a.Treffer;
        var sb = new StringBuilder();
        // The Markdown title uses the hit's raw NummerA and NummerB, not the formatted display
        // numbers from Anzeigenummern.
        sb.AppendLine("# " + Sprache.T("Sprachqualität {0} → {1}", t.NummerA, t.NummerB));
        sb.AppendLine();
        sb.AppendLine($"{Eckdaten(a)}  ");
        sb.AppendLine($"{Sprache.T("Auftrag")}: {t.Anfrage.Text}" +
            (t.Abweichung is { } ab ? " · " + Sprache.T("Abweichung") + " " + Abweichung(ab) : "") +
            $" · {Sprache.T("Erstellt")} {Sprache.Zeit(erstellt ?? DateTime.Now, "dd.MM.yyyy HH:mm", "MM/dd/yyyy h:mm tt")}");
        sb.AppendLine();
        sb.AppendLine($"**{a.Urteil}**" + (a.Mos is { } m ? $" (MOS {m.ToString("0.00", De)})" : "") + "  ");
        sb.AppendLine(a.Zusammenfassung);
        sb.AppendLine();

        // The header row goes through Sprache.T as one string. The separator row below must keep
        // the same count of seven columns.
        sb.AppendLine(Sprache.T("| Stream | Weg | Codec | Bewertung | Verlust | Jitter Ø/max | Laufzeit |"));
        sb.AppendLine("|---|---|---|---|---|---|---|");
        foreach (var s in a.Streams)
            sb.AppendLine($"| {s.Zeichen} {s.Titel} | {s.Quelle} → {s.Ziel} | {s.Codec} | " +
                $"{(s.Mos > 0 ? "MOS " + s.Mos.ToString("0.00", De) : s.BewertungsquelleText)} ({s.BewertungsquelleText}) | " +
                $"{VerlustText(s)} | {JitterText(s)} | " +
                $"{(s.Rueckmeldung?.RttMittelMs is { } rtt ? rtt.ToString("N0", De) + " ms" : "–")} |");
        sb.AppendLine();

        // Info-level findings are dropped except the one titled "Halten dicht". That title is
        // matched both as written and as translated, so it survives in either language.
        var befunde = a.AlleBefunde.Where(b => b.Schwere > Schwere.Info || b.Titel == "Halten dicht" || b.Titel == Sprache.T("Halten dicht")).ToList();
        sb.AppendLine("## " + Sprache.T("Befunde"));
        sb.AppendLine();
        if (befunde.Count == 0) sb.AppendLine(Sprache.T("Keine Auffälligkeiten."));
        foreach (var b in befunde)
        {
            // Each finding becomes one bullet: a severity symbol, an optional stream mark, the
            // title and the measurement. Cause, place and time follow as indented sub-bullets,
            // each only when it is non-empty.
            sb.AppendLine($"- **{Symbol(b.Schwere)} {(b.Stream.Length > 0 ? b.Stream + " " : "")}{b.Titel}** — {b.Messung}");
            if (b.Ursache.Length > 0) sb.AppendLine($"  - {Sprache.T("Mögliche Ursache")}: {b.Ursache}");
            if (b.Ort.Length > 0) sb.AppendLine($"  - {Sprache.T("Wo")}: {b.Ort}");
            if (b.Zeitpunkte.Count > 0) sb.AppendLine($"  - {Sprache.T("Wann")}: {b.ZeitpunkteText}");
        }
        sb.AppendLine();
        sb.AppendLine($"_{Sprache.T(Vorbehalt)}_");
        return sb.ToString();
    }

    // ---------------------------------------------------------------------
    // Bausteine
    // ---------------------------------------------------------------------

    public static string Eckdaten(Anrufanalyse a)
    {
        var t = a.Treffer;
        // Without a start time the first part is an empty string. string.Join still places the
        // separator after it, so the line then begins with " · ".
        var teile = new List<string>
        {
            t.Beginn is { } beginn ? Sprache.Zeit(beginn, "dd.MM.yyyy HH:mm:ss", "MM/dd/yyyy h:mm:ss tt") : "",
            t.Ausgehend ? Sprache.T("ausgehend") : Sprache.T("eingehend"),
        };
        // For a call that was never answered, the SIP final code is added as text when present.
        // For an answered call, the conversation length is formatted by Dauer.
        teile.Add(t.Angenommen is null
            ? Sprache.T("nicht angenommen") + (t.Schlusscode.Length > 0 ? " (" + Anrufanalyse.SipText(t.Schlusscode) + ")" : "")
            : Sprache.T("Gespräch {0}", Dauer(t.Gespraechsdauer)));
        // The first leg is skipped, and each further leg is described. Agent legs are labelled as
        // an extension; other legs get the display name derived from their title. When there are
        // no legs at all, the agent name from the hit stands in.
        foreach (var weiter in a.Beine.Skip(1))
            teile.Add(weiter.IstAgent ? Sprache.T("Nebenstelle {0}", weiter.Nummern)
                : Streamauswertung.Anzeigename(weiter.Titel) + " " + weiter.Nummern);
        if (a.Beine.Count == 0 && t.AgentName.Length > 0) teile.Add(Sprache.T("Nebenstelle {0}", t.AgentName));
        if (a.Schluss.Length > 0) teile.Add(a.Schluss);
        return string.Join(" · ", teile);
    }

    /// <summary>
    /// Yields the value and caption pairs for the HTML figure row, in display order. A stream
    /// measured at the server yields six to nine pairs. A stream known only from RTCP yields three,
    /// or four when a round-trip time exists. The figures for effective loss, bursts, longest gap,
    /// level and DSCP exist only for server measurements.
    /// </summary>
    public static IEnumerable<(string Wert, string Titel)> Kennzahlen(Streamauswertung s)
    {
        yield return (s.Pakete.ToString("N0", De), Sprache.T("Pakete"));
        // The caption changes with the source, so readers can tell that an RTCP figure is the
        // receiver's own report.
        yield return (VerlustText(s), s.AmServerGemessen ? Sprache.T("Verlust") : Sprache.T("Verlust beim Empfänger"));
        if (s.AmServerGemessen)
        {
            yield return (s.WirksamerVerlustProzent.ToString("0.0", De) + " %", Sprache.T("wirksam (inkl. zu spät)"));
            yield return ($"{s.Schuebe}", Sprache.T("Schübe"));
            yield return (s.LaengsteLueckeMs.ToString("N0", De) + " ms", Sprache.T("längste Lücke"));
        }
        yield return (JitterText(s), Sprache.T("Jitter Ø / max"));
        if (s.Rueckmeldung?.RttMittelMs is { } rtt)
            yield return (rtt.ToString("N0", De) + " ms", Sprache.T("Laufzeit hin+zurück"));
        if (s.AmServerGemessen && s.SprachpegelDb is { } pegel)
            yield return (pegel.ToString("N0", De) + " dBFS", Sprache.T("Sprachpegel"));
        if (s.AmServerGemessen && s.DscpHaupt is { } dscp)
            yield return (dscp == 46 ? "EF" : dscp.ToString(), "DSCP");
    }

    /// <summary>
    /// The source is chosen in order: server measurement, then the receiver report, then "–".
    /// JitterText below uses the same order, with the mean to one decimal and the maximum as a
    /// whole number.
    /// </summary>
    private static string VerlustText(Streamauswertung s)
        => s.AmServerGemessen ? s.VerlustProzent.ToString("0.0", De) + " %"
        : s.Rueckmeldung is { } r ? r.VerlustProzent.ToString("0.0", De) + " %" : "–";

    private static string JitterText(Streamauswertung s)
        => s.AmServerGemessen
            ? s.JitterMittelMs.ToString("0.0", De) + " / " + s.JitterMaxMs.ToString("0", De) + " ms"
        : s.Rueckmeldung is { } r
            ? r.JitterMittelMs.ToString("0.0", De) + " / " + r.JitterMaxMs.ToString("0", De) + " ms" : "–";

    /// <summary>
    /// The absolute value picks the unit and a separate sign is prepended. For example, −200 s
    /// gives 200/60 ≈ 3.33, which formats as "−3 min". 5400 s gives "+1.5 h", with the decimal
    /// separator of the report culture.
    /// </summary>
    public static string Abweichung(double sekunden)
    {
        var abs = Math.Abs(sekunden);
        var zeichen = sekunden < 0 ? "−" : "+";
        if (abs < 60) return zeichen + abs.ToString("N0", De) + " s";
        if (abs < 3600) return zeichen + (abs / 60).ToString("N0", De) + " min";
        return zeichen + (abs / 3600).ToString("N1", De) + " h";
    }

    /// <summary>
    /// Below one minute the seconds are rounded, so 59.6 prints as "60 s". From one minute on,
    /// minutes and seconds are truncated: 125 s gives 2 and 5, shown as "2:05 min".
    /// </summary>
    public static string Dauer(double sekunden)
        => sekunden < 60 ? sekunden.ToString("N0", De) + " s"
            : $"{(int)(sekunden / 60)}:{((int)sekunden) % 60:00} min";

    /// <summary>
    /// Writes one table row per finding, with a coloured dot for its severity. Place and time text
    /// are joined with " · " and empty parts left out, so the small line appears only when at least
    /// one of them is set.
    /// </summary>
    private static void Befundtabelle(StringBuilder sb, IEnumerable<Befund> befunde)
    {
        sb.AppendLine("<table class=\"befunde\"><tbody>");
        foreach (var b in befunde)
        {
            sb.Append("<tr><td class=\"pkt\"><span class=\"punkt\" style=\"background:").Append(Farbe(b.Schwere))
              .Append("\"></span></td><td>")
              .Append("<b>").Append(H(b.Titel)).Append("</b> — ").Append(H(b.Messung));
            if (b.Ursache.Length > 0)
                sb.Append("<br><span class=\"ursache\">").Append(Sprache.T("Mögliche Ursache")).Append(": ").Append(H(b.Ursache)).Append("</span>");
            if (b.Zeitpunkte.Count > 0 || b.Ort.Length > 0)
                sb.Append("<br><span class=\"klein\">").Append(H(string.Join(" · ",
                    new[] { b.Ort, b.ZeitpunkteText }.Where(x => x.Length > 0)))).Append("</span>");
            sb.AppendLine("</td></tr>");
        }
        sb.AppendLine("</tbody></table>");
    }

    private static string WegSvg(Anrufanalyse a)
    {
        // The layout is computed for a width of 640, matching the viewBox. The extra 18 units of
        // height leave room for the legend line drawn at hoehe − 3.
        var plan = Anrufwegplan.Bauen(a, 640);
        var sb = new StringBuilder();
        var hoehe = plan.Hoehe + 18;
        sb.Append($"<svg viewBox=\"0 0 {Z(640)} {Z(hoehe)}\" class=\"bild\" xmlns=\"http://www.w3.org/2000/svg\">");
        // The arrowhead marker is defined once per SVG. Every line below references it through
        // url(#sp).
        sb.Append("<defs><marker id=\"sp\" viewBox=\"0 0 10 10\" refX=\"9\" refY=\"5\" markerWidth=\"6\" markerHeight=\"6\" orient=\"auto\"><path d=\"M0 0L10 5L0 10z\" fill=\"#7D8187\"/></marker></defs>");
        foreach (var k in plan.Kaesten)
        {
            sb.Append($"<rect x=\"{Z(k.X)}\" y=\"{Z(k.Y)}\" width=\"{Z(k.B)}\" height=\"{Z(k.H)}\" rx=\"4\" fill=\"#F5F5F2\" stroke=\"#D5D5D0\"/>");
            var y0 = k.Y + k.H / 2;
            sb.Append($"<text x=\"{Z(k.X + k.B / 2)}\" y=\"{Z(y0 - 2)}\" text-anchor=\"middle\" class=\"wert\">{H(k.Titel)}</text>");
            sb.Append($"<text x=\"{Z(k.X + k.B / 2)}\" y=\"{Z(y0 + 12)}\" text-anchor=\"middle\" class=\"achse\">{H(k.Unter)}</text>");
        }
        foreach (var p in plan.Pfeile)
        {
            // An arrow without a stream is drawn in grey with no label. A stream measured only by
            // RTCP is drawn dashed, which is what the legend explains.
            var farbe = p.Stream is null ? "#B0B3B8" : Farbe(p.Stream.Bewertung);
            var gestrichelt = p.Stream is { AmServerGemessen: false } ? " stroke-dasharray=\"5 4\"" : "";
            var text = p.Stream is { } s ? s.Zeichen + " " + (s.Mos > 0 ? s.Mos.ToString("0.0", De) : s.BewertungsquelleText) : "";
            sb.Append($"<line x1=\"{Z(p.X1)}\" y1=\"{Z(p.Y)}\" x2=\"{Z(p.X2)}\" y2=\"{Z(p.Y)}\" stroke=\"{farbe}\" stroke-width=\"2.5\"{gestrichelt} marker-end=\"url(#sp)\"/>");
            // The label sits 13 units below the arrow or 5 units above it, depending on the plan's
            // TextUnten flag.
            sb.Append($"<text x=\"{Z((p.X1 + p.X2) / 2)}\" y=\"{Z(p.TextUnten ? p.Y + 13 : p.Y - 5)}\" class=\"achse\" text-anchor=\"middle\">{H(text)}</text>");
        }
        sb.Append($"<text x=\"{Z(320)}\" y=\"{Z(hoehe - 3)}\" text-anchor=\"middle\" class=\"achse\">{Sprache.T("durchgezogen = am Server gemessen · gestrichelt = Rückmeldung des Empfängers (RTCP)")}</text>");
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>Verlauf als kleine Liniengrafik: Balken = verlorene Pakete je Sekunde, blaue Linie = Jitter.</summary>
    private static string VerlaufSvg(Streamauswertung s)
    {
        var v = s.Verlauf;
        // Fixed canvas: the plot runs from x 34 to 636, so plotbreite is 602. The baseline is at
        // oben + hohe = 8 + 66 = 74, and the bottom 16 units hold the axis texts.
        const double B = 640, H = 90, links = 34, rechts = 636, oben = 8;
        var t0 = 0.0;
        // Adding one second gives the last sample its own slot. For samples from 12:00:00 to
        // 12:00:09, t1 = 10, and X maps the 9-second point to 34 + 9/10 · 602 = 575.8.
        var t1 = (v[^1].Zeit - v[0].Zeit).TotalSeconds + 1;
        // The jitter scale is at least 20 ms. The per-second JitterMax values set it for server
        // streams, the RTCP maximum otherwise, and a missing report leaves it at 20.
        var max = Math.Max(20, s.AmServerGemessen ? v.Max(x => x.JitterMax) : (s.Rueckmeldung?.JitterMaxMs ?? 0));
        var plotbreite = rechts - links;
        double X(DateTime z) => links + (((z - v[0].Zeit).TotalSeconds - t0) / (t1 - t0) * plotbreite);
        var hohe = H - oben - 16;

        // The loss scale is at least 5 packets. With that floor, one lost packet gives a bar of
        // 1/5 · 66 = 13.2 units, and every bar is at least 2 units tall.
        var maxVerlust = Math.Max(5, v.Max(x => x.Verloren + x.ZuSpaet));
        var sb = new StringBuilder();
        sb.Append($"<svg viewBox=\"0 0 {B} {H}\" class=\"bild\" xmlns=\"http://www.w3.org/2000/svg\">");
        sb.Append($"<line x1=\"{links}\" y1=\"{oben + hohe}\" x2=\"{rechts}\" y2=\"{oben + hohe}\" stroke=\"#D5D5D0\"/>");
        // Each bar is about one second wide: with t1 = 10 it is 602/10 − 0.5 = 59.7. Long calls
        // are floored at 1.5 units.
        var breiteBalken = Math.Max(1.5, plotbreite / Math.Max(1, t1) - 0.5);
        foreach (var x in v.Where(x => x.Verloren + x.ZuSpaet > 0))
        {
            var h = Math.Max(2, (double)(x.Verloren + x.ZuSpaet) / maxVerlust * hohe);
            sb.Append($"<rect x=\"{Z(X(x.Zeit))}\" y=\"{Z(oben + hohe - h)}\" width=\"{Z(breiteBalken)}\" height=\"{Z(h)}\" fill=\"#B5543C\" opacity=\"0.8\"/>");
        }
        // Builds a polyline from the samples whose value is not null. Values are clamped to the
        // min–max band before scaling. With fewer than two points it returns an empty string and
        // nothing is drawn.
        string Linie(Func<Sekundenwert, double?> wert, double max, double min, string farbe)
        {
            var punkte = v.Where(x => wert(x) is not null).Select(x =>
            {
                var y = oben + hohe - (Math.Clamp((wert(x)!.Value - min) / (max - min), 0, 1) * hohe);
                return Z(X(x.Zeit)) + "," + Z(y);
            }).ToList();
            return punkte.Count < 2 ? "" : $"<polyline fill=\"none\" stroke=\"{farbe}\" stroke-width=\"1.2\" points=\"{string.Join(" ", punkte)}\"/>";
        }
        // The level line maps −60 to the baseline and 0 to the top. For example, −30 dB lands at
        // 74 − 33 = 41.
        if (s.PegelBekannt) sb.Append(Linie(x => x.PegelDb, 0, -60, "#9AA6B2"));
        // Jitter: gemessen am Server oder — wenn nur der Empfänger etwas geschickt hat — dessen RTCP-Wert
        if (s.AmServerGemessen) sb.Append(Linie(x => x.JitterMax, max, 0, "#1565C0"));
        else if (s.Rueckmeldung is { Verlauf.Count: > 0 } g)
            foreach (var w in g.Verlauf)
            {
                // RTCP reports are drawn as separate dots, because they arrive only now and then.
                // Their loss bars use a fixed scale where 10 fills the full height. Any loss is
                // drawn at least 5 % high so that it stays visible.
                sb.Append($"<circle cx=\"{Z(X(w.Zeit))}\" cy=\"{Z(oben + hohe - (Math.Clamp(w.Jitter / max, 0, 1) * hohe))}\" r=\"2.2\" fill=\"#1565C0\"/>");
                if (w.Verlust > 0) sb.Append($"<rect x=\"{Z(X(w.Zeit))}\" y=\"{Z(oben + hohe - (Math.Clamp(w.Verlust / 10, 0.05, 1) * hohe))}\" width=\"3\" height=\"{Z(Math.Clamp(w.Verlust / 10, 0.05, 1) * hohe)}\" fill=\"#B5543C\" opacity=\"0.8\"/>");
            }
        // The axis is labelled with the jitter scale only. The loss bars have their own scale,
        // which is not labelled.
        sb.Append($"<text x=\"2\" y=\"{oben + 8}\" class=\"achse\">{max.ToString("N0", De)} ms</text>");
        sb.Append($"<text x=\"2\" y=\"{oben + hohe}\" class=\"achse\">0</text>");
        sb.Append($"<text x=\"{links}\" y=\"{H - 3}\" class=\"achse\">{v[0].Zeit:HH:mm:ss}</text>");
        sb.Append($"<text x=\"{rechts}\" y=\"{H - 3}\" class=\"achse\" text-anchor=\"end\">{v[^1].Zeit:HH:mm:ss}</text>");
        sb.Append($"<text x=\"{links + (B - links) / 2}\" y=\"{H - 3}\" class=\"achse\" text-anchor=\"middle\">{Sprache.T("rot = verloren/zu spät · blau = Jitter · grau = Pegel")}</text>");
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>
    /// SVG attributes need a dot as the decimal separator, so coordinates use the invariant culture
    /// whatever culture De holds.
    /// </summary>
    private static string Z(double x) => x.ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Ratings outside the four listed ones, and severities below Hinweis in the overload below,
    /// fall back to neutral grey.
    /// </summary>
    public static string Farbe(QualityRating r) => r switch
    {
        QualityRating.Good => "#7D8187",
        QualityRating.Fair => "#B8921C",
        QualityRating.Poor => "#B5543C",
        QualityRating.Bad => "#9C3F2A",
        _ => "#B0B3B8",
    };

    public static string Farbe(Schwere s) => s switch
    {
        Schwere.Fehler => "#B5543C",
        Schwere.Warnung => "#B8921C",
        Schwere.Hinweis => "#7D8187",
        _ => "#B0B3B8",
    };

    /// <summary>
    /// Only Warnung and Fehler get their own symbol. Every other severity, including Hinweis, gets
    /// the info sign.
    /// </summary>
    private static string Symbol(Schwere s) => s switch { Schwere.Warnung => "⚠", Schwere.Fehler => "⛔", _ => "ℹ" };

    /// <summary>
    /// A null string becomes empty before encoding, so callers can pass optional text directly.
    /// </summary>
    private static string H(string? s) => WebUtility.HtmlEncode(s ?? "");

    private static string Stil() => """
        @page { size: A4; margin: 14mm 13mm 16mm 13mm; }
        * { box-sizing: border-box; }
        body { font-family: "Segoe UI", "Helvetica Neue", Arial, sans-serif; color: #2A2C30; font-size: 10pt; line-height: 1.45; margin: 0; }
        h1 { font-size: 19pt; font-weight: 600; color: #1C1D1F; margin: 0 0 2mm; }
        h2 { font-size: 12pt; font-weight: 600; color: #1C1D1F; margin: 6mm 0 2.5mm; border-bottom: 1px solid #C9A227; padding-bottom: 1.5mm; }
        .nr { display: inline-block; min-width: 7mm; color: #8F7419; }
        .marke { font-size: 9pt; letter-spacing: .08em; text-transform: uppercase; color: #8F7419; margin-bottom: 6mm; }
        .zeile { color: #5F6268; }
        .klein { font-size: 8.5pt; color: #5F6268; font-weight: normal; }
        .urteil { font-size: 11pt; border-left: 4px solid #7D8187; padding: 2.5mm 0 2.5mm 4mm; margin: 5mm 0 2mm; background: #F5F5F2; }
        .marke-mos { float: right; color: #fff; font-size: 9pt; padding: .5mm 2.5mm; border-radius: 3px; }
        .stream { page-break-inside: avoid; }
        table { width: 100%; border-collapse: collapse; margin: 2mm 0 3mm; }
        td { padding: 1.5mm 2mm; border-bottom: 1px solid #ECECE8; vertical-align: top; font-size: 9pt; }
        .zahlen td { background: #F5F5F2; border: 2px solid #fff; text-align: left; }
        .zahlen b { font-size: 11pt; font-weight: 600; }
        .befunde .pkt { width: 5mm; }
        .punkt { display: inline-block; width: 8px; height: 8px; border-radius: 50%; margin-top: 4px; }
        .ursache { color: #5F6268; }
        .bild { width: 100%; height: auto; }
        .achse { font-size: 8px; fill: #5F6268; font-family: "Segoe UI", Arial, sans-serif; }
        .wert { font-size: 9px; fill: #2A2C30; font-family: "Segoe UI", Arial, sans-serif; font-weight: 600; }
        .grundlage { font-family: Consolas, "Courier New", monospace; font-size: 8pt; color: #5F6268; padding-left: 5mm; }
        .vorbehalt { font-size: 8pt; color: #5F6268; border-top: 1px solid #E3E3DF; padding-top: 2mm; margin-top: 4mm; }
        """;
}

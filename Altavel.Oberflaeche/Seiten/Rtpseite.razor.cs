/*
 * Shows the open call's timeline. With no call there is a placeholder. A call of kind
 * `Chromestatistik` with samples shows only the WebRTC timeline. Otherwise the page draws the RTP
 * picture from `Z.Takt`: a legend, one row per stream with colour-coded seconds, incident marks
 * and a play button, and a time axis. If the call also carries browser statistics, the WebRTC
 * timeline follows under its own heading. All data is read from the injected `Zustand` on each
 * render.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Altavel.Kern;
using Altavel.Oberflaeche.Dienste;

namespace Altavel.Oberflaeche.Seiten;

/// <summary>Filmstreifen und Abspielen für ein geöffnetes Gespräch.</summary>
public partial class Rtpseite : ComponentBase, IDisposable
{
    /// <summary>
    /// Shared state holding the open call, its analysis and its timeline picture; every render
    /// reads from it.
    /// </summary>
    [Inject] private Zustand Z { get; set; } = default!;

    /// <summary>
    /// Fixes the legend's order and display names. The CSS class comes from the lowercased enum
    /// name, so `LueckeImMitschnitt` becomes "feld-lueckeimmitschnitt".
    /// </summary>
    private static readonly (Taktart Art, string Name)[] Arten =
    {
        (Taktart.Gut, "Gut"),
        (Taktart.Verlust, "Verlust"),
        (Taktart.ZuSpaet, "Zu spät"),
        (Taktart.Sendepause, "Sendepause"),
        (Taktart.LueckeImMitschnitt, "Lücke im Mitschnitt"),
    };

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Without a call only the placeholder is rendered.
        if (Z.Anruf is null)
        {
            __builder.OpenComponent<Leeranruf>(0);
            __builder.CloseComponent();
            return;
        }
        __builder.OpenComponent<Anrufkopf>(1);
        __builder.CloseComponent();
        // A browser-statistics call without any samples falls through to the RTP path below.
        if (Z.Anruf.Art == Anrufart.Chromestatistik && Z.Anruf.Statistik is { } webrtc && webrtc.Spuren.Any(s => s.Verlauf.Count > 0))
        {
            __builder.AddContent(2, ChromeVerlauf(webrtc));
            return;
        }
        var bild = Z.Takt;
        // Without a timeline picture or analysis only the header is shown.
        if (bild is null || Z.Analyse is null) return;
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "legende");
        foreach (var (art, name) in Arten)
        {
            __builder.OpenElement(5, "span");
            __builder.OpenElement(6, "i");
            __builder.AddAttribute(7, "class", "feld-" + art.ToString().ToLowerInvariant());
            __builder.CloseElement();
            __builder.AddContent(8, Sprache.T(name));
            __builder.CloseElement();
        }
        __builder.OpenElement(9, "span");
        __builder.AddMarkupContent(10, "<i class=\"marke-neuansatz\"></i>");
        __builder.AddContent(11, Sprache.T("Neuansatz"));
        __builder.CloseElement();
        __builder.AddMarkupContent(12, "\n            ");
        __builder.OpenElement(13, "span");
        __builder.AddMarkupContent(14, "<i class=\"marke-stau\"></i>");
        __builder.AddContent(15, Sprache.T("Stau"));
        __builder.CloseElement();
        __builder.AddMarkupContent(16, "\n            ");
        __builder.OpenElement(17, "span");
        __builder.AddMarkupContent(18, "<i class=\"marke-unterbruch\"></i>");
        __builder.AddContent(19, Sprache.T("Unterbruch"));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(20, "\n        ");
        // This "rumpf" element stays open to the end, so the rows, the time axis and the Chrome
        // section all sit inside it; the last `CloseElement` closes it.
        __builder.OpenElement(21, "div");
        __builder.AddAttribute(22, "class", "rumpf");
        foreach (var zeile in bild.Reihen)
        {
            // Each iteration has its own `s`, so every button's click handler plays its own
            // stream.
            var s = zeile.Stream;
            __builder.OpenElement(23, "div");
            __builder.AddAttribute(24, "class", "taktreihe");
            __builder.OpenElement(25, "div");
            __builder.AddAttribute(26, "class", "taktkopf");
            __builder.OpenElement(27, "span");
            __builder.AddAttribute(28, "class", "zeichen " + Anrufseite.Klasse(s));
            __builder.AddContent(29, s.Zeichen);
            __builder.CloseElement();
            __builder.AddMarkupContent(30, "\n                        ");
            __builder.OpenElement(31, "span");
            __builder.AddAttribute(32, "class", "titel");
            __builder.AddAttribute(33, "title", s.Quelle + " → " + s.Ziel);
            __builder.AddContent(34, s.Titel);
            __builder.CloseElement();
            __builder.AddMarkupContent(35, "\n                        ");
            __builder.OpenElement(36, "span");
            __builder.AddAttribute(37, "class", "neben");
            __builder.AddContent(38, Kennzeile(s));
            __builder.CloseElement();
            __builder.AddMarkupContent(39, "\n                        ");
            __builder.OpenElement(40, "span");
            __builder.AddAttribute(41, "class", "rechtsbuendig");
            if (!s.AmServerGemessen)
            {
                // RTCP kommt vom Empfänger per Gegenbericht, nicht vom Server – genau darum passen hier die
                // rohen Zähler nicht.
                __builder.OpenElement(42, "span");
                __builder.AddAttribute(43, "class", "neben");
                __builder.AddAttribute(44, "title", Sprache.T("Was der Server verschickt, verlässt ihn sauber — hier zählt, was der Empfänger per RTCP meldet"));
                __builder.AddContent(45, "RTCP");
                __builder.CloseElement();
            }
            __builder.OpenElement(46, "button");
            __builder.AddAttribute(47, "class", "knopf flach");
            // A stream that cannot be played gets a disabled button whose tooltip names the
            // missing codec.
            __builder.AddAttribute(48, "disabled", !s.Spielbar);
            __builder.AddAttribute(49, "title", s.Spielbar
                ? Sprache.T("Nur diese Richtung anhören")
                : Sprache.T("Kein Decoder für {0}", s.Codec));
            // Because the callback is created with `this` as receiver, the page re-renders once
            // `AnhoerenAsync` finishes.
            __builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.AnhoerenAsync(s)));
            __builder.AddMarkupContent(51, "▶");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(52, "\n                    ");
            __builder.OpenElement(53, "svg");
            __builder.AddAttribute(54, "class", "takt");
            // The viewBox spans the picture's seconds, so field positions are plain second offsets
            // from `bild.Beginn`.
            __builder.AddAttribute(55, "viewBox", "0 0 " + bild.Sekunden + " 10");
            __builder.AddAttribute(56, "preserveAspectRatio", "none");
            foreach (var f in zeile.Felder)
            {
                __builder.OpenElement(57, "rect");
                __builder.AddAttribute(58, "x", f.Sekunde);
                __builder.AddAttribute(59, "y", "0");
                __builder.AddAttribute(60, "width", "1.02");
                __builder.AddAttribute(61, "height", "10");
                // The grade from `Stufe` is added as a second class only for loss fields.
                __builder.AddAttribute(62, "class", "feld-" + f.Art.ToString().ToLowerInvariant() + " " + Stufe(f));
                __builder.OpenElement(63, "title");
                __builder.AddContent(64, Feldtext(bild, f));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            foreach (var m in zeile.Marken)
            {
                // Neuansatz und Stau sind kein Zustand, der ein Feld färbt, sondern ein Vorfall.
                __builder.OpenElement(65, "rect");
                // Unlike fields, a mark can sit at a fractional second, so its position goes
                // through `Zahl`.
                __builder.AddAttribute(66, "x", Zahl(m.Sekunde));
                __builder.AddAttribute(67, "y", "0");
                // Uses the same width rule as the WebRTC interruption marks: 1/400 of the axis, at
                // least 0.25 s.
                __builder.AddAttribute(68, "width", Zahl(Math.Max(0.25, bild.Sekunden / 400.0)));
                __builder.AddAttribute(69, "height", "10");
                // `m.Art` is used verbatim as the CSS class suffix.
                __builder.AddAttribute(70, "class", "marke-" + m.Art);
                __builder.OpenElement(71, "title");
                __builder.AddContent(72, bild.Beginn.AddSeconds(m.Sekunde).ToString("HH:mm:ss", Sprache.Kultur) + " · " + m.Text);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // With no rows, the time axis is left out as well.
        if (bild.Reihen.Count > 0)
        {
            __builder.OpenElement(73, "div");
            __builder.AddAttribute(74, "class", "zeitachse");
            __builder.OpenElement(75, "span");
            __builder.AddContent(76, bild.Beginn.ToString(Sprache.IstEnglisch ? "h:mm:ss tt" : "HH:mm:ss", Sprache.Kultur));
            __builder.CloseElement();
            __builder.AddMarkupContent(77, "\n                    ");
            __builder.OpenElement(78, "span");
            __builder.AddContent(79, Dauer(bild.Sekunden / 2.0));
            __builder.CloseElement();
            __builder.AddMarkupContent(80, "\n                    ");
            __builder.OpenElement(81, "span");
            __builder.AddContent(82, bild.Beginn.AddSeconds(bild.Sekunden).ToString(Sprache.IstEnglisch ? "h:mm:ss tt" : "HH:mm:ss", Sprache.Kultur));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // A call analysed from RTP can also carry browser statistics. The WebRTC timeline then
        // follows below the RTP rows, still inside the "rumpf" element.
        var st = Z.Anruf.Statistik;
        if (st is not null && st.Spuren.Any(s => s.Verlauf.Count > 0))
        {
            __builder.OpenElement(83, "div");
            __builder.AddAttribute(84, "class", "kopfzeile");
            __builder.OpenElement(85, "strong");
            __builder.AddContent(86, Sprache.T("Nebenstelle laut Chrome"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddContent(87, ChromeVerlauf(st));
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// Uses invariant culture so SVG attributes always use a dot as decimal separator; 4.5 gives
    /// "4.50" even in German.
    /// </summary>
    private static string Zahl(double x) => x.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Below one hour the result is "+m:ss", so 95 s gives "+1:35". From 3600 s on it is
    /// "+h:mm:ss", so 3725 s gives "+1:02:05". Fractions of a second are dropped.
    /// </summary>
    private static string Dauer(double s)
    {
        var t = TimeSpan.FromSeconds(s);
        return "+" + t.ToString(s >= 3600 ? @"h\:mm\:ss" : @"m\:ss");
    }

    /// <summary>
    /// Loss and jitter come from the server's own measurement when it has one, otherwise from the
    /// receiver's report. If neither exists, the text names where the rating comes from.
    /// </summary>
    private static string Kennzeile(Streamauswertung s)
    {
        var teile = new List<string> { s.Codec };
        if (s.Mos > 0) teile.Add("MOS " + s.Mos.ToString("0.0", Sprache.Kultur));
        if (s.AmServerGemessen)
        {
            teile.Add(Sprache.T("Verlust {0} %", s.WirksamerVerlustProzent.ToString("0.0", Sprache.Kultur)));
            teile.Add(Sprache.T("Jitter {0} ms", s.JitterMittelMs.ToString("0.0", Sprache.Kultur)));
        }
        else if (s.Rueckmeldung is { } g)
        {
            teile.Add(Sprache.T("Verlust {0} %", g.VerlustProzent.ToString("0.0", Sprache.Kultur)));
            teile.Add(Sprache.T("Jitter {0} ms", g.JitterMittelMs.ToString("0.0", Sprache.Kultur)));
        }
        else
        {
            // Weder am Server gemessen noch eine Rückmeldung vorhanden: die Kennzeile sagt, woher die Bewertung stammt.
            teile.Add(s.BewertungsquelleText);
        }
        // SSRC changes are listed as restarts only when there is at least one.
        if (s.SsrcWechsel > 0) teile.Add(Sprache.T("{0}× Neuansatz", s.SsrcWechsel));
        return string.Join(" · ", teile.Where(t => t.Length > 0));
    }
}

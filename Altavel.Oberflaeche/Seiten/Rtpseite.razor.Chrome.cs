/*
 * Draws the call's timeline from the statistics the browsers reported over WebRTC. It starts with
 * a legend, then adds one bar per track that has samples, with a rectangle for each sample second
 * coloured by `Chromefeld`. Disconnected and failed connection states are laid over every bar as
 * marks, and a time axis closes the view. `Spurtitel`, `Chromezeile` and `Chrometext` supply the
 * labels and tooltips. `Stufe` and `Feldtext` serve the RTP timeline in `BuildRenderTree`, and the
 * page's `Zahl` and `Dauer` format the numbers for both views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Altavel.Kern;

namespace Altavel.Oberflaeche.Seiten;

public partial class Rtpseite
{
    /// <summary>
    /// Der WebRTC-Anruf zeichnet dieselbe Zeitachse aus den Meldungen der Browser, einen Balken je Richtung
    /// samt Marken für Unterbrüche der Verbindung.
    /// </summary>
    private RenderFragment ChromeVerlauf(Webrtcverbindung st)
    {
        // `Min` throws on an empty sequence, so at least one track must hold a sample; both
        // callers check `Verlauf.Count > 0` on some track before calling. Empty tracks add nothing
        // to the `SelectMany`.
        var beginn = st.Spuren.SelectMany(s => s.Verlauf).Min(x => x.Zeit);
        // The span gets one extra second so the last sample's rectangle of about one second still
        // fits, and it is at least 1. For example, samples at 10:00:00 and 10:00:09 give 9 + 1 =
        // 10 seconds, and a single sample gives 1.
        var sekunden = Math.Max(1.0, st.Spuren.SelectMany(s => s.Verlauf).Max(x => x.Zeit)
            .Subtract(beginn).TotalSeconds + 1.0);
        // `beginn` and `sekunden` are computed once when the fragment is built and captured by the
        // lambda. Its sequence numbers 88–159 continue above the 0–87 used in `BuildRenderTree`.
        return __builder2 =>
        {
            __builder2.AddMarkupContent(88, "\n    ");
            __builder2.OpenElement(89, "div");
            __builder2.AddAttribute(90, "class", "legende");
            __builder2.OpenElement(91, "span");
            __builder2.AddMarkupContent(92, "<i class=\"feld-gut\"></i>");
            __builder2.AddContent(93, Sprache.T("Gut"));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(94, "\n        ");
            __builder2.OpenElement(95, "span");
            __builder2.AddMarkupContent(96, "<i class=\"feld-verlust\"></i>");
            __builder2.AddContent(97, Sprache.T("Verlust"));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(98, "\n        ");
            __builder2.OpenElement(99, "span");
            __builder2.AddMarkupContent(100, "<i class=\"feld-spaet\"></i>");
            __builder2.AddContent(101, Sprache.T("Aussetzer oder Jitter"));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(102, "\n        ");
            __builder2.OpenElement(103, "span");
            __builder2.AddMarkupContent(104, "<i class=\"feld-pause\"></i>");
            __builder2.AddContent(105, Sprache.T("Keine Pakete"));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(106, "\n        ");
            __builder2.OpenElement(107, "span");
            __builder2.AddMarkupContent(108, "<i class=\"marke-unterbruch\"></i>");
            __builder2.AddContent(109, Sprache.T("Unterbruch"));
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(110, "\n    ");
            __builder2.OpenElement(111, "div");
            __builder2.AddAttribute(112, "class", "rumpf");
            // Tracks without samples get no row at all.
            foreach (var z in st.Spuren.Where(s => s.Verlauf.Count > 0))
            {
                __builder2.OpenElement(113, "div");
                __builder2.AddAttribute(114, "class", "taktreihe");
                __builder2.OpenElement(115, "div");
                __builder2.AddAttribute(116, "class", "taktkopf");
                __builder2.OpenElement(117, "span");
                __builder2.AddAttribute(118, "class", "zeichen " + Anrufseite.Klasse(z.Bewertung));
                // The down arrow marks a received track and the up arrow a sent one.
                __builder2.AddContent(119, z.Empfang ? "↓" : "↑");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(120, "\n                    ");
                __builder2.OpenElement(121, "span");
                __builder2.AddAttribute(122, "class", "titel");
                __builder2.AddContent(123, Spurtitel(z));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(124, "\n                    ");
                __builder2.OpenElement(125, "span");
                __builder2.AddAttribute(126, "class", "neben");
                __builder2.AddContent(127, Chromezeile(z));
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(128, "\n                ");
                __builder2.OpenElement(129, "svg");
                __builder2.AddAttribute(130, "class", "takt");
                // The viewBox width is the duration in seconds, so one user unit is one second.
                // `preserveAspectRatio="none"` stretches that axis to the bar's width.
                __builder2.AddAttribute(131, "viewBox", "0 0 " + Zahl(sekunden) + " 10");
                __builder2.AddAttribute(132, "preserveAspectRatio", "none");
                foreach (var x in z.Verlauf)
                {
                    var (art, stufe) = Chromefeld(x);
                    __builder2.OpenElement(133, "rect");
                    // x is the sample's offset from the earliest sample of any track. A sample at
                    // 10:00:04 with `beginn` at 10:00:00 lands at "4.00".
                    __builder2.AddAttribute(134, "x", Zahl((x.Zeit - beginn).TotalSeconds));
                    __builder2.AddAttribute(135, "y", "0");
                    // A width of 1.02 is slightly more than one second, so neighbouring fields
                    // overlap by 0.02.
                    __builder2.AddAttribute(136, "width", "1.02");
                    __builder2.AddAttribute(137, "height", "10");
                    __builder2.AddAttribute(138, "class", "feld-" + art + " " + stufe);
                    __builder2.OpenElement(139, "title");
                    __builder2.AddContent(140, Chrometext(x));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                // Ein Unterbruch ist ein Ereignis auf der ganzen Zeitachse und betrifft deshalb jeden Balken.
                foreach (var zustand in st.Zustaende.Where(z => z.Zustand is "disconnected" or "failed"))
                {
                    // Only the states "disconnected" and "failed" produce a mark, and each such
                    // state is drawn again in every track's bar.
                    __builder2.OpenElement(141, "rect");
                    __builder2.AddAttribute(142, "x", Zahl((zustand.Zeit - beginn).TotalSeconds));
                    __builder2.AddAttribute(143, "y", "0");
                    // The mark is 1/400 of the axis but never narrower than 0.25 s. 60 s gives
                    // 0.25, 400 s gives 1.0 and 1000 s gives 2.5.
                    __builder2.AddAttribute(144, "width", Zahl(Math.Max(0.25, sekunden / 400.0)));
                    __builder2.AddAttribute(145, "height", "10");
                    __builder2.AddAttribute(146, "class", "marke-unterbruch");
                    __builder2.OpenElement(147, "title");
                    // The tooltip always uses the 24-hour format, also in English, unlike the axis
                    // labels below.
                    __builder2.AddContent(148, zustand.Zeit.ToString("HH:mm:ss", Sprache.Kultur) + " · " + Sprache.T("Verbindung") + " " + zustand.Zustand);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            // The axis shows the start, the half duration as an offset and the end as `beginn`
            // plus `sekunden`. For 10 s that is the start, "+0:05" and start + 10 s.
            __builder2.OpenElement(149, "div");
            __builder2.AddAttribute(150, "class", "zeitachse");
            __builder2.OpenElement(151, "span");
            // English shows a 12-hour clock with AM/PM; every other language shows 24 hours.
            __builder2.AddContent(152, beginn.ToString(Sprache.IstEnglisch ? "h:mm:ss tt" : "HH:mm:ss", Sprache.Kultur));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(153, "\n            ");
            __builder2.OpenElement(154, "span");
            __builder2.AddContent(155, Dauer(sekunden / 2.0));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(156, "\n            ");
            __builder2.OpenElement(157, "span");
            __builder2.AddContent(158, beginn.AddSeconds(sekunden).ToString(Sprache.IstEnglisch ? "h:mm:ss tt" : "HH:mm:ss", Sprache.Kultur));
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(159, "\n        ");
        };
    }

    /// <summary>
    /// Sent tracks are labelled as reported by the other side, because their figures come from the
    /// peer's report.
    /// </summary>
    private static string Spurtitel(Webrtcspur s) => s.Empfang
        ? Sprache.T(s.IstTon ? "Ton empfangen" : "Bild empfangen")
        : Sprache.T(s.IstTon ? "Ton gesendet (Meldung der Gegenseite)" : "Bild gesendet (Meldung der Gegenseite)");

    private static string Chromezeile(Webrtcspur s)
    {
        // Codec, MOS only when positive, loss always, jitter and dropouts only when present. The
        // final filter removes empty parts such as a blank codec so no stray separator appears.
        var teile = new List<string> { s.Codec };
        if (s.Mos > 0) teile.Add("MOS " + s.Mos.ToString("0.0", Sprache.Kultur));
        teile.Add(Sprache.T("Verlust {0} %", s.VerlustProzent.ToString("0.0", Sprache.Kultur)));
        if (s.JitterMittelMs is { } j) teile.Add(Sprache.T("Jitter {0} ms", j.ToString("0.0", Sprache.Kultur)));
        if (s.VerdecktProzent is { } v) teile.Add(Sprache.T("Aussetzer {0} %", v.ToString("0.0", Sprache.Kultur)));
        return string.Join(" · ", teile.Where(t => t.Length > 0));
    }

    /// <summary>
    /// Order matters. A second with neither packets nor losses is a pause. Any loss outranks jitter
    /// and dropouts. Only a loss-free second with packets is checked for lateness.
    /// </summary>
    private static (string Art, string Stufe) Chromefeld(Webrtcsekunde x)
    {
        if (x.Pakete == 0 && x.Verloren == 0) return ("pause", "");
        if (x.Verloren > 0)
        {
            // The denominator is positive because `Verloren > 0`. For example, 90 packets and 10
            // lost give 10 / 100 = 0.10, which is "mittel". Losses without any packets give 1.0,
            // which is "stark".
            var anteil = (double)x.Verloren / (x.Pakete + x.Verloren);
            return ("verlust", anteil >= 0.15 ? "stark" : anteil >= 0.05 ? "mittel" : "leicht");
        }
        // Null values do not match the `is >= 5` and `is >= 50` patterns, so missing jitter or
        // dropout figures count as good.
        return x.VerdecktProzent is >= 5 || x.JitterMs is >= 50 ? ("spaet", "") : ("gut", "");
    }

    /// <summary>
    /// Builds the tooltip of one second. Time and packet count always appear, and every other
    /// figure only when present.
    /// </summary>
    private static string Chrometext(Webrtcsekunde x)
    {
        var teile = new List<string> { x.Zeit.ToString("HH:mm:ss", Sprache.Kultur), Sprache.T("{0} Pakete", x.Pakete) };
        if (x.Verloren > 0) teile.Add(Sprache.T("{0} verloren", x.Verloren));
        if (x.JitterMs is { } j) teile.Add(Sprache.T("Jitter {0} ms", j.ToString("0", Sprache.Kultur)));
        if (x.RttMs is { } r) teile.Add(Sprache.T("Laufzeit {0} ms", r.ToString("0", Sprache.Kultur)));
        // Unlike `Chromezeile`, a dropout share of 0 is left out here.
        if (x.VerdecktProzent is { } v && v > 0) teile.Add(Sprache.T("Aussetzer {0} %", v.ToString("0.0", Sprache.Kultur)));
        // The level is scaled by 100 and rounded, so 0.37 shows as 37.
        if (x.Pegel is { } p) teile.Add(Sprache.T("Pegel {0}", (p * 100).ToString("0", Sprache.Kultur)));
        if (x.Kbit is { } kb) teile.Add(kb.ToString("0", Sprache.Kultur) + " kbit/s");
        return string.Join(" · ", teile);
    }

    // Wie stark die Sekunde beeinträchtigt ist: unter 5 % Verlust leicht, unter 15 % mittel, darüber stark.
    private static string Stufe(Taktfeld f)
    {
        // Non-loss fields get no grade. A loss field with zero packets and zero losses, which
        // happens when only RTCP reported a loss, also gets none, which avoids dividing by zero.
        if (f.Art != Taktart.Verlust || f.Pakete + f.Verloren == 0) return "";
        var anteil = (double)f.Verloren / (f.Pakete + f.Verloren);
        return anteil >= 0.15 ? "stark" : anteil >= 0.05 ? "mittel" : "leicht";
    }

    private static string Feldtext(Taktbild b, Taktfeld f)
    {
        // The field's time is the picture's start plus the field's second.
        var wann = b.Beginn.AddSeconds(f.Sekunde).ToString("HH:mm:ss", Sprache.Kultur);
        return f.Art switch
        {
            Taktart.Verlust => wann + " · " + (f.Gemeldet && f.Verloren == 0
                ? Sprache.T("Verlust laut RTCP des Empfängers")
                : Sprache.T("{0} Pakete verloren", f.Verloren)),
            Taktart.ZuSpaet => wann + " · " + Sprache.T("{0} Pakete zu spät", f.ZuSpaet),
            Taktart.Sendepause => wann + " · " + Sprache.T("Sendepause"),
            Taktart.LueckeImMitschnitt => wann + " · " + Sprache.T("Lücke im Mitschnitt"),
            _ => wann + " · " + Sprache.T("{0} Pakete, Jitter bis {1} ms", f.Pakete, f.JitterMax.ToString("0", Sprache.Kultur)),
        };
    }
}

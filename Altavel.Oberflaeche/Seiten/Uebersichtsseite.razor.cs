/*
 * Renders an overview page of a call capture directly into a RenderTreeBuilder, reading all data
 * from the injected Zustand. The page subscribes to Zustand.Geaendert on initialisation,
 * re-renders on each notification and unsubscribes on Dispose. Until both a picture and a report
 * exist it shows a start view with a single open button. Once both exist it emits, in this order,
 * a toolbar, count tiles, an SVG seating chart, a destination table and, when there are rows, a
 * phone-number table. The counting mode chosen in the toolbar is stored in Zustand and decides
 * whether tiles and the destination table use per-call or per-direction counters.
 */
using System.Globalization;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using Altavel.Kern;
using Altavel.Oberflaeche.Dienste;

namespace Altavel.Oberflaeche.Seiten;

/// <summary>Das Netz in einem Bild, darunter alles nachlesbar als Tabelle.</summary>
public class Uebersichtsseite : ComponentBase, IDisposable
{
    /// <summary>
    /// Invariant culture for SVG coordinates and CSS widths, where a culture with a comma decimal
    /// separator would produce numbers the browser cannot read; text meant for people uses
    /// Sprache.Kultur instead.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Set by the framework's injection before OnInitialized runs; the null! only silences the
    /// nullable warning.
    /// </summary>
    [Inject] private Zustand Z { get; set; } = null!;

    /// <summary>
    /// Subscribes once per component instance; the matching unsubscription in Dispose keeps Zustand
    /// from holding and calling a page that is gone.
    /// </summary>
    protected override void OnInitialized() => Z.Geaendert += Neu;
    /// <summary>
    /// InvokeAsync moves StateHasChanged onto the renderer's dispatcher, so the event may be raised
    /// from any thread; the returned task is not awaited.
    /// </summary>
    private void Neu() => InvokeAsync(StateHasChanged);
    public void Dispose() => Z.Geaendert -= Neu;

    /// <summary>
    /// Every builder call uses a fixed literal sequence number that Blazor's diff uses to match
    /// frames between renders. The numbers rise across all helper methods without repeats, and loop
    /// bodies reuse the same numbers on each iteration. New calls need new, unused constants rather
    /// than computed ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // Both values must be present; if either is null the start view replaces the whole page.
        // The pattern also binds non-null locals for the sections below.
        if (Z.Bild is not { } bild || Z.Bericht is not { } bericht)
        {
            Leer(b);
            return;
        }

        // Read once so the toolbar, tiles and table all agree on the mode within one render.
        var jeAnruf = Z.Zaehlweise == Zaehlweise.Anrufe;
        Werkzeugleiste(b, bild, bericht, jeAnruf);
        Kacheln(b, bild, jeAnruf);
        Sitzordnung(b, bild);
        Zieltabelle(b, bild, jeAnruf);
        Rufnummerntabelle(b);
    }

    /// <summary>
    /// Start view: logo plus one large button whose action depends on the licence state.
    /// </summary>
    private void Leer(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "leer");
        b.AddMarkupContent(2, "<img src=\"_content/Altavel.Oberflaeche/marke/altavel-logo.svg\" alt=\"Altavel\" class=\"leer-logo\">");
        // With a valid licence the button opens the user's own capture through Z.OeffnenAsync;
        // otherwise it loads the sample capture through Z.BeispielOeffnenAsync. Only one of the
        // two buttons is ever emitted.
        if (Z.Lizenz.Gueltig)
        {
            b.OpenElement(3, "button");
            b.AddAttribute(4, "class", "knopf haupt gross");
            // Blazor omits a boolean attribute whose value is false, so Z.Liest maps directly onto
            // the button being enabled or disabled.
            b.AddAttribute(5, "disabled", Z.Liest);
            b.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Z.OeffnenAsync));
            b.AddAttribute(7, "title", Sprache.T("pcap / pcapng öffnen (Strg+O)"));
            b.AddContent(8, Sprache.T("Öffnen …"));
            b.CloseElement();
        }
        else
        {
            b.OpenElement(9, "button");
            b.AddAttribute(10, "class", "knopf haupt gross");
            b.AddAttribute(11, "disabled", Z.Liest);
            b.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Z.BeispielOeffnenAsync));
            b.AddAttribute(13, "title", Sprache.T("Ohne Lizenz zeigt Altavel alles am Beispiel-Mitschnitt. Eigene Mitschnitte öffnen und aufzeichnen braucht eine Lizenz."));
            b.AddContent(14, Sprache.T("Beispiel-Mitschnitt öffnen"));
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// Toolbar with the file label, an optional suggestion button and the two-button mode switch.
    /// </summary>
    private void Werkzeugleiste(RenderTreeBuilder b, Uebersichtsbild bild, Dateibericht bericht, bool jeAnruf)
    {
        b.OpenElement(15, "div");
        b.AddAttribute(16, "class", "werkzeug");

        b.OpenElement(17, "span");
        b.AddAttribute(18, "class", "dateiinfo");
        // The tooltip lists every file in the report, one per line, while the visible label comes
        // from Zustand.Name.
        b.AddAttribute(19, "title", string.Join("\n", bericht.Dateien));
        b.AddContent(20, Zustand.Name(bericht.Dateien));
        b.CloseElement();

        // An empty Vorschlag means there is nothing to suggest, and the button is left out
        // entirely.
        if (bild.Vorschlag.Length > 0)
        {
            b.OpenElement(21, "button");
            b.AddAttribute(22, "class", "knopf vorschlag");
            b.AddAttribute(23, "title", Sprache.T("Die Adresse in den meisten Gesprächen ist vermutlich das System, an dem mitgeschnitten wurde"));
            b.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Z.VorschlagUebernehmen));
            b.AddContent(25, Sprache.T("{0} als eigenes System merken", bild.Vorschlag));
            b.CloseElement();
        }

        b.OpenElement(26, "span");
        b.AddAttribute(27, "class", "umschalter");
        b.OpenElement(28, "button");
        // Exactly one of the two buttons gets the class "an", marking the active mode. A click
        // only stores the new mode in Zustand; the page reflects it on its next render.
        b.AddAttribute(29, "class", jeAnruf ? "an" : "");
        b.AddAttribute(30, "title", Sprache.T("Qualität je Anruf"));
        b.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => Z.ZaehlweiseSetzen(Zaehlweise.Anrufe)));
        b.AddContent(32, Sprache.T("Anrufe"));
        b.CloseElement();
        // Whitespace markup keeps the same inline gap between the buttons that markup formatting
        // would give.
        b.AddMarkupContent(33, "\n            ");
        b.OpenElement(34, "button");
        b.AddAttribute(35, "class", jeAnruf ? "" : "an");
        b.AddAttribute(36, "title", Sprache.T("Qualität je Richtung (ein Anruf hat mindestens zwei)"));
        b.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => Z.ZaehlweiseSetzen(Zaehlweise.Richtungen)));
        b.AddContent(38, Sprache.T("Richtungen"));
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>
    /// Five tiles. Calls and directions always show raw totals; only the Mässig and Schlecht tiles
    /// switch between the per-call (A) and per-direction (R) counters of the picture.
    /// </summary>
    private static void Kacheln(RenderTreeBuilder b, Uebersichtsbild bild, bool jeAnruf)
    {
        b.OpenElement(39, "div");
        b.AddAttribute(40, "class", "kacheln fuenf");

        b.OpenElement(41, "div");
        b.AddAttribute(42, "class", "kachel ruhig");
        b.OpenElement(43, "span");
        b.AddAttribute(44, "class", "name");
        b.AddContent(45, Sprache.T("Anrufe"));
        b.CloseElement();
        b.OpenElement(46, "span");
        b.AddAttribute(47, "class", "zahl");
        b.AddContent(48, Ganz(bild.Anrufe));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(49, "\n        ");

        b.OpenElement(50, "div");
        b.AddAttribute(51, "class", "kachel ruhig");
        b.OpenElement(52, "span");
        b.AddAttribute(53, "class", "name");
        b.AddContent(54, Sprache.T("Richtungen"));
        b.CloseElement();
        b.OpenElement(55, "span");
        b.AddAttribute(56, "class", "zahl");
        b.AddContent(57, Ganz(bild.Richtungen));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(58, "\n        ");

        b.OpenElement(59, "div");
        b.AddAttribute(60, "class", "kachel ruhig");
        b.OpenElement(61, "span");
        b.AddAttribute(62, "class", "name");
        b.AddContent(63, Sprache.T("Mässig"));
        b.CloseElement();
        b.OpenElement(64, "span");
        b.AddAttribute(65, "class", "zahl maessig");
        b.AddContent(66, Ganz(jeAnruf ? bild.MaessigA : bild.MaessigR));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(67, "\n        ");

        b.OpenElement(68, "div");
        b.AddAttribute(69, "class", "kachel ruhig");
        b.OpenElement(70, "span");
        b.AddAttribute(71, "class", "name");
        b.AddContent(72, Sprache.T("Schlecht"));
        b.CloseElement();
        b.OpenElement(73, "span");
        b.AddAttribute(74, "class", "zahl schlecht");
        b.AddContent(75, Ganz(jeAnruf ? bild.SchlechtA : bild.SchlechtR));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(76, "\n        ");

        b.OpenElement(77, "div");
        b.AddAttribute(78, "class", "kachel ruhig");
        b.AddAttribute(79, "title", Sprache.T("Abgelehnt von Anbieter, Leitung oder Server (403, 408, 488, 5xx …)"));
        b.OpenElement(80, "span");
        b.AddAttribute(81, "class", "name");
        b.AddContent(82, Sprache.T("SIP-Fehler"));
        b.CloseElement();
        b.OpenElement(83, "span");
        // The SIP error count turns red only when above zero; at zero the class is just "zahl".
        b.AddAttribute(84, "class", "zahl " + (bild.SipFehler > 0 ? "schlecht" : ""));
        b.AddContent(85, Ganz(bild.SipFehler));
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>
    /// The SVG uses a 1000 by 360 viewBox anchored to the bottom centre. Rings are drawn as upper
    /// half-ellipses around (500, 326), and the own-system node sits just above that centre.
    /// </summary>
    private void Sitzordnung(RenderTreeBuilder b, Uebersichtsbild bild)
    {
        b.OpenElement(86, "svg");
        b.AddAttribute(87, "class", "sitzordnung");
        b.AddAttribute(88, "viewBox", "0 0 1000 360");
        b.AddAttribute(89, "preserveAspectRatio", "xMidYMax meet");

        foreach (var ring in Uebersichtsbild.Ringe)
        {
            b.OpenElement(90, "path");
            b.AddAttribute(91, "d", Bogen(ring));
            b.AddAttribute(92, "class", "ring");
            b.CloseElement();
        }

        // Falls back to a translated label when no own system is known; the same text feeds the
        // tooltip and, cut to 22 characters, the caption.
        var eigenes = bild.EigenesSystem.Length > 0 ? bild.EigenesSystem : Sprache.T("Eigenes System");
        b.OpenElement(93, "g");
        b.AddAttribute(94, "class", "mitte");
        b.AddAttribute(95, "transform", $"translate({Zahl(500)} {Zahl(318)})");
        b.OpenElement(96, "title");
        b.AddContent(97, eigenes);
        b.CloseElement();
        // A static server icon drawn relative to the group's translated origin.
        b.AddMarkupContent(98, "\n            <rect x=\"-34\" y=\"-30\" width=\"68\" height=\"40\" rx=\"6\"></rect>\n            <line x1=\"-24\" y1=\"-18\" x2=\"24\" y2=\"-18\"></line><line x1=\"-24\" y1=\"-8\" x2=\"24\" y2=\"-8\"></line>\n            ");
        b.OpenElement(99, "text");
        b.AddAttribute(100, "y", "28");
        b.AddContent(101, Kurz(eigenes, 22));
        b.CloseElement();
        b.CloseElement();

        foreach (var s in bild.Sitzordnung)
        {
            b.OpenElement(102, "g");
            // Classes combine the verdict colour with "fern" for targets of unknown type and
            // "rest" for the overflow seat, which has no Ziel and stands for s.Weitere further
            // targets.
            b.AddAttribute(103, "class", "sitz " + Klasse(s.Urteil) + " "
                + (s.Art == Zielart.Unbekannt ? "fern" : "") + " "
                + (s.Ziel is null ? "rest" : ""));
            // The foreach variable is fresh on each iteration, so each handler captures its own
            // seat. Clicking the overflow seat does nothing because it has no target to show.
            b.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                if (s.Ziel is not null) Z.RichtungZeigen(s.Ziel);
            }));
            b.OpenElement(105, "title");
            b.AddContent(106, Tooltip(s));
            b.CloseElement();
            b.AddMarkupContent(107, "\n                ");
            b.OpenElement(108, "circle");
            b.AddAttribute(109, "cx", Zahl(s.X));
            b.AddAttribute(110, "cy", Zahl(s.Y));
            b.AddAttribute(111, "r", Zahl(s.Radius));
            b.CloseElement();
            b.AddMarkupContent(112, "\n                ");
            b.OpenElement(113, "text");
            b.AddAttribute(114, "x", Zahl(s.X));
            // The caption sits 19 units below the circle's lower edge; with Y 200 and Radius 12 it
            // lands at y 231.
            b.AddAttribute(115, "y", Zahl(s.Y + s.Radius + 19));
            b.AddContent(116, Kurz(s.Ziel is null ? Sprache.T("+ {0} weitere", s.Weitere) : s.Beschriftung, 20));
            b.CloseElement();
            b.CloseElement();
        }

        b.CloseElement();
    }

    /// <summary>
    /// Destination table with one clickable row per target in bild.Ziele. A click hands the row to
    /// Z.RichtungZeigen.
    /// </summary>
    private void Zieltabelle(RenderTreeBuilder b, Uebersichtsbild bild, bool jeAnruf)
    {
        b.OpenElement(117, "div");
        b.AddAttribute(118, "class", "tabelle-rahmen");
        b.OpenElement(119, "table");
        b.AddAttribute(120, "class", "tabelle");
        b.AddMarkupContent(121, "<colgroup><col><col style=\"width:110px\"><col style=\"width:86px\"><col style=\"width:150px\"><col style=\"width:70px\"><col style=\"width:70px\"><col style=\"width:96px\"></colgroup>\n            ");

        b.OpenElement(122, "thead");
        b.OpenElement(123, "tr");
        b.OpenElement(124, "th");
        b.AddContent(125, Sprache.T("Ziel"));
        b.CloseElement();
        b.OpenElement(126, "th");
        b.AddContent(127, Sprache.T("Art"));
        b.CloseElement();
        b.OpenElement(128, "th");
        b.AddAttribute(129, "class", "rechts");
        b.AddContent(130, jeAnruf ? Sprache.T("Anrufe") : Sprache.T("Richtungen"));
        b.CloseElement();
        b.OpenElement(131, "th");
        b.AddContent(132, Sprache.T("Qualität"));
        b.CloseElement();
        b.OpenElement(133, "th");
        b.AddAttribute(134, "class", "rechts");
        b.AddContent(135, Sprache.T("Verlust"));
        b.CloseElement();
        b.OpenElement(136, "th");
        b.AddAttribute(137, "class", "rechts");
        b.AddContent(138, Sprache.T("Jitter"));
        b.CloseElement();
        b.OpenElement(139, "th");
        b.AddAttribute(140, "class", "rechts");
        b.AddContent(141, Sprache.T("SIP-Fehler"));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(142, "\n            ");

        b.OpenElement(143, "tbody");
        foreach (var z in bild.Ziele)
        {
            // Picks good, moderate and bad counts and their total by mode. Per call the total is
            // z.Anrufe; per direction it is the number of directions the target has.
            var (gut, maessig, schlecht, menge) = jeAnruf
                ? (z.GutA, z.MaessigA, z.SchlechtA, z.Anrufe)
                : (z.GutR, z.MaessigR, z.SchlechtR, z.Richtungen.Count);

            b.OpenElement(144, "tr");
            b.AddAttribute(145, "class", "klickbar");
            b.AddAttribute(146, "title", ZeilenTooltip(z));
            b.AddAttribute(147, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.RichtungZeigen(z)));

            b.OpenElement(148, "td");
            // nurAuffaellig keeps good and unrated names uncoloured, so only moderate and bad rows
            // stand out in the list.
            b.AddAttribute(149, "class", Klasse(z.Schlechtestes, true));
            b.AddContent(150, Zielname(z));
            b.CloseElement();
            b.AddMarkupContent(151, "\n                        ");

            b.OpenElement(152, "td");
            b.AddAttribute(153, "class", "neben");
            b.AddContent(154, Artname(z.Art));
            b.CloseElement();
            b.AddMarkupContent(155, "\n                        ");

            b.OpenElement(156, "td");
            b.AddAttribute(157, "class", "rechts");
            b.AddContent(158, Ganz(menge));
            b.CloseElement();
            b.AddMarkupContent(159, "\n                        ");

            b.OpenElement(160, "td");
            b.OpenElement(161, "div");
            b.AddAttribute(162, "class", "balken");
            // The three bar segments are only drawn for a non-zero total, because Prozent divides
            // by it. With 3 good, 1 moderate and 0 bad out of 4, the widths are 75%, 25% and 0%.
            if (menge > 0)
            {
                b.OpenElement(163, "span");
                b.AddAttribute(164, "class", "gut");
                b.AddAttribute(165, "style", "width:" + Prozent(gut, menge));
                b.CloseElement();
                b.AddMarkupContent(166, "\n                                    ");
                b.OpenElement(167, "span");
                b.AddAttribute(168, "class", "maessig");
                b.AddAttribute(169, "style", "width:" + Prozent(maessig, menge));
                b.CloseElement();
                b.AddMarkupContent(170, "\n                                    ");
                b.OpenElement(171, "span");
                b.AddAttribute(172, "class", "schlecht");
                b.AddAttribute(173, "style", "width:" + Prozent(schlecht, menge));
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(174, "\n                        ");

            b.OpenElement(175, "td");
            b.AddAttribute(176, "class", "rechts");
            // Loss and jitter are only shown when the target has directions; otherwise a dash
            // appears. Both use the display culture, since they are text rather than CSS.
            b.AddContent(177, z.Richtungen.Count > 0 ? z.VerlustProzent.ToString("0.0", Sprache.Kultur) + " %" : "–");
            b.CloseElement();
            b.AddMarkupContent(178, "\n                        ");

            b.OpenElement(179, "td");
            b.AddAttribute(180, "class", "rechts");
            b.AddContent(181, z.Richtungen.Count > 0 ? z.JitterMs.ToString("0", Sprache.Kultur) + " ms" : "–");
            b.CloseElement();
            b.AddMarkupContent(182, "\n                        ");

            b.OpenElement(183, "td");
            b.AddAttribute(184, "class", "rechts " + (z.SipFehler > 0 ? "schlecht" : "neben"));
            b.AddContent(185, z.SipFehler);
            b.CloseElement();

            b.CloseElement();
        }
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Per-number table, always counted per call. When Zustand returns no rows, nothing at all is
    /// rendered, not even the header.
    /// </summary>
    private void Rufnummerntabelle(RenderTreeBuilder b)
    {
        var zeilen = Z.Rufnummernzeilen();
        if (zeilen.Count == 0) return;

        b.OpenElement(186, "div");
        b.AddAttribute(187, "class", "tabelle-rahmen rufnummernblock");
        b.OpenElement(188, "table");
        b.AddAttribute(189, "class", "tabelle");
        b.AddMarkupContent(190, "<colgroup><col><col style=\"width:86px\"><col style=\"width:150px\"><col style=\"width:236px\"></colgroup>\n                ");

        b.OpenElement(191, "thead");
        b.OpenElement(192, "tr");
        b.OpenElement(193, "th");
        b.AddContent(194, Sprache.T("Eigene Rufnummer"));
        b.CloseElement();
        b.OpenElement(195, "th");
        b.AddAttribute(196, "class", "rechts");
        b.AddContent(197, Sprache.T("Anrufe"));
        b.CloseElement();
        b.OpenElement(198, "th");
        b.AddContent(199, Sprache.T("Qualität"));
        b.CloseElement();
        b.OpenElement(200, "th");
        b.AddAttribute(201, "class", "rechts");
        b.AddContent(202, Sprache.T("Mässig / schlecht"));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(203, "\n                ");

        b.OpenElement(204, "tbody");
        foreach (var r in zeilen)
        {
            b.OpenElement(205, "tr");
            b.AddAttribute(206, "class", "klickbar");
            // The tooltip names the entry and appends its pattern after a middle dot.
            b.AddAttribute(207, "title", Sprache.T("Nur die Anrufe von «{0}» zeigen", r.Eintrag.Name) + " · " + r.Eintrag.Muster);
            b.AddAttribute(208, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.RufnummerZeigen(r.Eintrag)));

            b.OpenElement(209, "td");
            // Bad takes precedence over moderate for the name colour; a row with neither stays
            // uncoloured.
            b.AddAttribute(210, "class", r.Schlecht > 0 ? "schlecht" : r.Maessig > 0 ? "maessig" : "");
            b.AddContent(211, r.Eintrag.Name);
            b.CloseElement();
            b.AddMarkupContent(212, "\n                            ");

            b.OpenElement(213, "td");
            b.AddAttribute(214, "class", "rechts");
            b.AddContent(215, Ganz(r.Anrufe));
            b.CloseElement();
            b.AddMarkupContent(216, "\n                            ");

            b.OpenElement(217, "td");
            b.OpenElement(218, "div");
            b.AddAttribute(219, "class", "balken");
            if (r.Anrufe > 0)
            {
                b.OpenElement(220, "span");
                b.AddAttribute(221, "class", "gut");
                b.AddAttribute(222, "style", "width:" + Prozent(r.Gut, r.Anrufe));
                b.CloseElement();
                b.AddMarkupContent(223, "\n                                        ");
                b.OpenElement(224, "span");
                b.AddAttribute(225, "class", "maessig");
                b.AddAttribute(226, "style", "width:" + Prozent(r.Maessig, r.Anrufe));
                b.CloseElement();
                b.AddMarkupContent(227, "\n                                        ");
                b.OpenElement(228, "span");
                b.AddAttribute(229, "class", "schlecht");
                b.AddAttribute(230, "style", "width:" + Prozent(r.Schlecht, r.Anrufe));
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(231, "\n                            ");

            b.OpenElement(232, "td");
            b.AddAttribute(233, "class", "rechts neben");
            // Shares are whole percentages in the display culture: 1 moderate and 2 bad out of 3
            // calls give "33 % / 67 %". The dash covers rows with no calls, which would otherwise
            // divide by zero.
            b.AddContent(234, r.Anrufe > 0 ? Anteil(r.Maessig, r.Anrufe) + " / " + Anteil(r.Schlecht, r.Anrufe) : "–");
            b.CloseElement();

            b.CloseElement();
        }
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Whole number with the display culture's group separators, e.g. 12345 becomes "12.345" in a
    /// German culture.
    /// </summary>
    private static string Ganz(int v) => v.ToString("N0", Sprache.Kultur);
    /// <summary>
    /// At most one decimal and a dot separator, as SVG attributes need: 500 gives "500", 12.34
    /// gives "12.3".
    /// </summary>
    private static string Zahl(double v) => v.ToString("0.#", Inv);
    /// <summary>
    /// Half-ellipse from (500 − 1.68r, 326) to (500 + 1.68r, 326) with radii 1.68r and r. Sweep
    /// flag 1 carries it over the top. For r = 100 the path is "M332 326 A168 100 0 0 1 668 326".
    /// </summary>
    private static string Bogen(double r)
    {
        var a = r * 1.68; var cx = 500.0; var cy = 326.0;
        return $"M{Zahl(cx - a)} {Zahl(cy)} A{Zahl(a)} {Zahl(r)} 0 0 1 {Zahl(cx + a)} {Zahl(cy)}";
    }
    /// <summary>
    /// CSS width with up to two decimals in invariant culture: 1 of 3 gives "33.33%". The caller
    /// must ensure ganz is above zero.
    /// </summary>
    private static string Prozent(int teil, int ganz)
        => (100.0 * teil / ganz).ToString("0.##", Inv) + "%";
    /// <summary>
    /// Rounded to whole percent with a space before the sign, for display; ganz must be above zero,
    /// as in Prozent.
    /// </summary>
    private static string Anteil(int teil, int ganz)
        => (100.0 * teil / ganz).ToString("0", Sprache.Kultur) + " %";
    /// <summary>
    /// Longer strings are cut to n − 1 characters plus an ellipsis, so the result is at most n
    /// characters long: "abcdefg" with n 5 becomes "abcd…".
    /// </summary>
    private static string Kurz(string s, int n) => s.Length > n ? s[..(n - 1)] + "…" : s;

    /// <summary>
    /// Internal targets named "Intern …" get their prefix translated. Index 7 is the length of
    /// "Intern ", so "Intern Büro" becomes T("Intern {0}", "Büro"); other names pass through
    /// unchanged.
    /// </summary>
    private static string Zielname(Zielzeile z)
        => z.Art == Zielart.Intern && z.Name.StartsWith("Intern ", StringComparison.Ordinal)
            ? Sprache.T("Intern {0}", z.Name[7..])
            : z.Name;
    /// <param name="nurAuffaellig">Grün zeigen die Anmerkungen sonst nicht bunt —
    /// in Listen dagegen zieht Grün das Auge.</param>
    private static string Klasse(Urteil u, bool nurAuffaellig = false) => u switch
    {
        Urteil.Schlecht => "schlecht",
        Urteil.Maessig => "maessig",
        Urteil.Gut => nurAuffaellig ? "" : "gut",
        _ => nurAuffaellig ? "" : "ohne",
    };
    /// <summary>
    /// Unknown, and any value not listed, shows as "Unbekannt".
    /// </summary>
    private static string Artname(Zielart a) => a switch
    {
        Zielart.EigenesNetz => Sprache.T("Eigenes Netz"),
        Zielart.Intern => Sprache.T("Intern"),
        Zielart.Anbieter => Sprache.T("Anbieter"),
        _ => Sprache.T("Unbekannt"),
    };

    /// <summary>
    /// Seat tooltip. The overflow seat points the user to the table; a real target gets name and
    /// type, then call and direction counts. Bad and moderate call counts follow only when any
    /// exist, and SIP codes only when errors occurred.
    /// </summary>
    private static string Tooltip(Sitzplatz s)
    {
        var z = s.Ziel;
        if (z is null) return Sprache.T("{0} weitere Ziele — alle in der Tabelle", s.Weitere);
        return Zielname(z) + " · " + Artname(z.Art) + "\n"
            + Sprache.T("{0} Anrufe · {1} Richtungen", z.Anrufe, z.Richtungen.Count)
            + (z.SchlechtA + z.MaessigA > 0
                ? "\n" + Sprache.T("{0} schlecht · {1} mässig", z.SchlechtA, z.MaessigA) : "")
            + (z.SipFehler > 0 ? "\n" + Sprache.T("SIP-Fehler: {0}", Codes(z)) : "");
    }

    /// <summary>
    /// Lists at most the first 12 addresses and appends how many were left out: with 15 addresses
    /// the text ends in " … (+3)".
    /// </summary>
    private static string ZeilenTooltip(Zielzeile z)
    {
        var beispiele = z.Adressen.Take(12).ToList();
        var txt = string.Join(", ", beispiele)
            + (z.Adressen.Count > beispiele.Count ? $" … (+{z.Adressen.Count - beispiele.Count})" : "");
        // Der häufigste Fehlercode ist die Antwort auf «warum nicht».
        if (z.SipFehler > 0) txt += "\n" + Sprache.T("SIP-Fehler: {0}", Codes(z));
        return txt;
    }

    /// <summary>Wie oft, und wofür steht die Zahl.</summary>
    private static string Codes(Zielzeile z) => string.Join(", ", z.Fehlercodes
        .OrderByDescending(c => c.Value).Select(c => $"{Anrufanalyse.SipText(c.Key)} ×{c.Value}"));
}

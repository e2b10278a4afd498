/*
 * Renders the detail view of one call from the shared Zustand, and chooses between two layouts. If
 * the call is of kind Chromestatistik and carries Chrome statistics, it shows a verdict box, the
 * connection path sentence, a per-track table and Chrome's findings. Otherwise, once Z.Analyse
 * exists, it draws an SVG path diagram from Anrufwegplan, then a table of call legs, the optional
 * Chrome track table and a merged findings table sorted by severity. The component re-renders
 * whenever Zustand raises Geaendert; it subscribes in OnInitialized and unsubscribes in Dispose.
 * Static helpers turn ratings into CSS class names, format numbers for SVG and text, and build
 * tooltip and label strings that both layouts share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Altavel.Kern;
using Altavel.Oberflaeche.Dienste;

namespace Altavel.Oberflaeche.Seiten;

/// <summary>
/// Ein Anruf: Urteil, Wegplan, Beine und Befunde; bei WebRTC die Statistik von Chrome.
/// </summary>
public class Anrufseite : ComponentBase, IDisposable
{
    /// <summary>
    /// Shared state read on every render: the current call, its analysis and the Chrome findings
    /// all come from here. The view keeps no copy of its own, so it shows whatever Zustand holds at
    /// render time.
    /// </summary>
    [Inject] private Zustand Z { get; set; } = null!;

    /// <summary>Breite der Zeichenfläche; die Höhe ergibt sich aus dem Plan.</summary>
    private const double Breite = 1000d;

    /// <summary>
    /// Hooks the state's change event once per component instance. Each raise re-renders through
    /// Neu, so a change to the call or its findings made elsewhere shows up here without any
    /// parameter change.
    /// </summary>
    protected override void OnInitialized() => Z.Geaendert += Neu;
    /// <summary>
    /// The event may fire outside the renderer's synchronization context, so StateHasChanged is
    /// marshalled through InvokeAsync rather than called directly. The returned task is not
    /// awaited.
    /// </summary>
    private void Neu() => InvokeAsync(StateHasChanged);
    /// <summary>
    /// Detaches the handler that OnInitialized attached. Without this, Zustand would keep the
    /// disposed component reachable and keep asking it to re-render.
    /// </summary>
    public void Dispose() => Z.Geaendert -= Neu;

    /// <summary>
    /// Builds the markup by hand in RenderTreeBuilder form. Sequence numbers are fixed per source
    /// position, not per item, so loop bodies reuse the same numbers on every pass and the diff
    /// matches elements by position. When editing, keep each number unique and stable, or elements
    /// will be mismatched between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // With no call selected, only the Leeranruf placeholder is rendered. The early return lets
        // the rest of the method dereference Z.Anruf freely.
        if (Z.Anruf == null) { __builder.OpenComponent<Leeranruf>(0); __builder.CloseComponent(); return; }
        __builder.OpenComponent<Anrufkopf>(1);
        __builder.CloseComponent();

        // Chrome-only layout, which needs both conditions. A call of kind Chromestatistik whose
        // Statistik is null falls through to the analysis branch below, and that branch renders
        // nothing unless Z.Analyse is set.
        if (Z.Anruf.Art == Anrufart.Chromestatistik && Z.Anruf.Statistik is { } st)
        {
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "rumpf");
            __builder.OpenElement(4, "div");
            // The colour class comes from ChromeKlasse. Any finding of severity Fehler gives
            // schlecht; otherwise any Warnung gives maessig; otherwise the MOS is rated through
            // TraceEngine.RateMos, with 0 used when Chrome reported no MOS.
            __builder.AddAttribute(5, "class", "urteilskasten " + (
                ChromeKlasse(st)
            ));
            __builder.OpenElement(6, "span");
            __builder.AddAttribute(7, "class", "urteil");
            __builder.AddAttribute(8, "title", (
                Sprache.T("Statistik von Chrome")
            ));
            // Webrtcbefunde.Urteil builds the verdict text from the statistics plus the same
            // Chrome findings that set the box colour, so text and colour share one input.
            __builder.AddContent(9, (
                Webrtcbefunde.Urteil(st, Z.ChromeBefunde)
            ));
            __builder.CloseElement();
            // The MOS badge appears only when the statistics carry a value. It is shown with one
            // decimal in Sprache.Kultur, so 4.16 becomes 4.2 with that culture's decimal mark.
            if (st.Mos is { } mos)
            {
                __builder.OpenElement(10, "span");
                __builder.AddAttribute(11, "class", "mos");
                __builder.AddAttribute(12, "title", (
                    Sprache.T("Geschätzter MOS (1–4,5) der schlechtesten Tonspur")
                ));
                __builder.AddContent(13, "MOS ");
                __builder.AddContent(14, (
                    mos.ToString("0.0", Sprache.Kultur)
                ));
                __builder.CloseElement();
            }

            // The path sentence from Wegsatz carries the page URL as hover text, so a non-empty
            // URL appears both at the end of the sentence and in the tooltip.
            __builder.OpenElement(15, "span");
            __builder.AddAttribute(16, "class", "satz");
            __builder.AddAttribute(17, "title", (
                st.Url
            ));
            __builder.AddContent(18, (
                Wegsatz(st)
            ));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(19, "\n            ");
            // Spurtabelle returns a RenderFragment closed over st. Adding it as content renders
            // the track table at this point, after the verdict box and inside the rumpf div.
            __builder.AddContent(20, (
                Spurtabelle(st)
            ));

            // The findings table is left out entirely when Chrome reported no findings. Rows keep
            // the order in which the list holds them; unlike the analysis layout, no sort is
            // applied here.
            if (Z.ChromeBefunde.Count > 0)
            {
                __builder.OpenElement(21, "div");
                __builder.AddAttribute(22, "class", "tabelle-rahmen fest");
                __builder.OpenElement(23, "table");
                __builder.AddAttribute(24, "class", "tabelle befunde");
                // Five columns, matching the five header cells below: dot, finding, cause, place
                // and time. Only the finding column has no fixed width, so it takes the rest.
                __builder.AddMarkupContent(25, "<colgroup><col style=\"width:28px\"><col><col style=\"width:28%\"><col style=\"width:150px\"><col style=\"width:130px\"></colgroup>\n                        ");
                __builder.OpenElement(26, "thead");
                __builder.OpenElement(27, "tr");
                __builder.AddMarkupContent(28, "<th></th>");
                __builder.OpenElement(29, "th");
                __builder.AddContent(30, (
                    Sprache.T("Befund")
                ));
                __builder.CloseElement();
                __builder.OpenElement(31, "th");
                __builder.AddContent(32, (
                    Sprache.T("Mögliche Ursache")
                ));
                __builder.CloseElement();
                __builder.OpenElement(33, "th");
                __builder.AddContent(34, (
                    Sprache.T("Wo")
                ));
                __builder.CloseElement();
                __builder.OpenElement(35, "th");
                __builder.AddContent(36, (
                    Sprache.T("Wann")
                ));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(37, "\n                        ");
                __builder.OpenElement(38, "tbody");
                // One row per Chrome finding. The dot's class comes from Klasse(Schwere), which
                // maps Fehler, Warnung and Hinweis to schlecht, maessig and hinweis, and every
                // other value to gut.
                foreach (var b in Z.ChromeBefunde)
                {
                    __builder.OpenElement(39, "tr");
                    __builder.OpenElement(40, "td");
                    __builder.AddAttribute(41, "class", "punktspalte");
                    __builder.OpenElement(42, "span");
                    __builder.AddAttribute(43, "class", "punkt " + (
                        Klasse(b.Schwere)
                    ));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(44, "\n                                    ");
                    __builder.OpenElement(45, "td");
                    __builder.AddAttribute(46, "class", "umbruch");
                    __builder.OpenElement(47, "b");
                    // A non-empty stream label goes before the bold title with a middle dot, so
                    // stream A and title Verlust give 'A · Verlust'. An empty Stream adds nothing.
                    __builder.AddContent(48, (
                        b.Stream.Length > 0 ? b.Stream + " · " : ""
                    ));
                    __builder.AddContent(49, (
                        b.Titel
                    ));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(50, " — ");
                    __builder.AddContent(51, (
                        b.Messung
                    ));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(52, "\n                                    ");
                    __builder.OpenElement(53, "td");
                    __builder.AddAttribute(54, "class", "umbruch neben");
                    __builder.AddContent(55, (
                        b.Ursache
                    ));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(56, "\n                                    ");
                    __builder.OpenElement(57, "td");
                    __builder.AddAttribute(58, "class", "umbruch neben");
                    __builder.AddContent(59, (
                        b.Ort
                    ));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(60, "\n                                    ");
                    __builder.OpenElement(61, "td");
                    __builder.AddAttribute(62, "class", "umbruch neben");
                    __builder.AddContent(63, (
                        b.ZeitpunkteText
                    ));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }

                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }

            __builder.CloseElement();
        }
        else
        {
            {
                // Analysis layout. Until a finished analysis is present, this branch adds nothing
                // below the call header.
                var a = Z.Analyse;

                if (a != null)
                {
                    // The layout is rebuilt on every render from the analysis and the fixed width
                    // of 1000 units. Its boxes, arrows and total height drive every SVG coordinate
                    // below.
                    var plan = Anrufwegplan.Bauen(a, Breite);

                    __builder.OpenElement(64, "div");
                    __builder.AddAttribute(65, "class", "rumpf");
                    __builder.OpenElement(66, "div");
                    // The box colour follows the analysis rating: Good gives gut, Fair gives
                    // maessig, Poor and Bad give schlecht, and any other value gives ohne.
                    __builder.AddAttribute(67, "class", "urteilskasten " + (
                        Klasse(a.Bewertung)
                    ));
                    __builder.OpenElement(68, "span");
                    __builder.AddAttribute(69, "class", "urteil");
                    __builder.AddContent(70, (
                        a.Urteil
                    ));
                    __builder.CloseElement();
                    if (a.Mos is { } mos)
                    {
                        __builder.OpenElement(71, "span");
                        __builder.AddAttribute(72, "class", "mos");
                        __builder.AddAttribute(73, "title", (
                            Sprache.T("Geschätzter MOS (1–4,5) des schlechtesten Streams")
                        ));
                        __builder.AddContent(74, "MOS ");
                        __builder.AddContent(75, (
                            mos.ToString("0.0", Sprache.Kultur)
                        ));
                        __builder.CloseElement();
                    }

                    // An empty Zusammenfassung is skipped, so no empty span is left inside the
                    // verdict box.
                    if (a.Zusammenfassung.Length > 0)
                    {
                        __builder.OpenElement(76, "span");
                        __builder.AddAttribute(77, "class", "satz");
                        __builder.AddContent(78, (
                            a.Zusammenfassung
                        ));
                        __builder.CloseElement();
                    }

                    __builder.CloseElement();
                    __builder.AddMarkupContent(79, "\n\n            ");
                    __builder.OpenElement(80, "svg");
                    __builder.AddAttribute(81, "class", "weg");
                    // The viewBox spans the fixed width and the plan height plus 6 units. Zahl
                    // formats both with the invariant culture and one decimal, so a plan height of
                    // 240 gives '0 0 1000.0 246.0'. A comma as decimal mark here would corrupt the
                    // attribute, which is why these values bypass Sprache.Kultur.
                    __builder.AddAttribute(82, "viewBox", "0 0 " + (
                        Zahl(Breite)
                    ) + " " + (
                        Zahl(plan.Hoehe + 6)
                    ));
                    // meet scales the whole drawing to fit the available area without cropping,
                    // centres it horizontally and pins it to the top.
                    __builder.AddAttribute(83, "preserveAspectRatio", "xMidYMin meet");
                    // Defines the arrowhead marker once per drawing. Each arrow line refers to it
                    // through marker-end with the id spitze, so renaming the id means changing
                    // that reference too.
                    __builder.AddMarkupContent(84, "<defs><marker id=\"spitze\" viewBox=\"0 0 10 10\" refX=\"9\" refY=\"5\" markerWidth=\"6\" markerHeight=\"6\" orient=\"auto\"><path d=\"M0 0L10 5L0 10z\" class=\"spitze\"></path></marker></defs>");
                    // Each box is a rounded rectangle with two centred text lines. SVG paints
                    // later elements over earlier ones, so the arrows drawn after this loop sit on
                    // top of the boxes.
                    foreach (var k in plan.Kaesten)
                    {
                        __builder.OpenElement(85, "g");
                        __builder.OpenElement(86, "rect");
                        __builder.AddAttribute(87, "x", (
                            Zahl(k.X)
                        ));
                        __builder.AddAttribute(88, "y", (
                            Zahl(k.Y)
                        ));
                        __builder.AddAttribute(89, "width", (
                            Zahl(k.B)
                        ));
                        __builder.AddAttribute(90, "height", (
                            Zahl(k.H)
                        ));
                        __builder.AddAttribute(91, "rx", "6");
                        __builder.AddAttribute(92, "class", "kasten");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(93, "\n                        ");
                        __builder.OpenElement(94, "text");
                        __builder.AddAttribute(95, "x", (
                            Zahl(k.X + k.B / 2)
                        ));
                        __builder.AddAttribute(96, "y", (
                            Zahl(k.Y + k.H / 2 - 2)
                        ));
                        __builder.AddAttribute(97, "class", "titel");
                        __builder.AddContent(98, (
                            k.Titel
                        ));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(99, "\n                        ");
                        __builder.OpenElement(100, "text");
                        __builder.AddAttribute(101, "x", (
                            Zahl(k.X + k.B / 2)
                        ));
                        __builder.AddAttribute(102, "y", (
                            Zahl(k.Y + k.H / 2 + 14)
                        ));
                        __builder.AddAttribute(103, "class", "unter");
                        __builder.AddContent(104, (
                            k.Unter
                        ));
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }

                    // One group per arrow. Pfeil.Stream may be null, and every helper used here
                    // accepts that: the arrow then gets class ohne, the tooltip 'Kein Stream' and
                    // an empty label, and clicks on it do nothing.
                    foreach (var pfeil in plan.Pfeile)
                    {
                        var stream = pfeil.Stream;

                        __builder.OpenElement(105, "g");
                        // The classes combine the rating with gemeldet for streams not measured at
                        // the server. A null stream fails the property pattern, so it never gets
                        // gemeldet. For example, a Fair stream that was only reported yields
                        // 'pfeil maessig gemeldet'.
                        __builder.AddAttribute(106, "class", "pfeil " + (
                            Klasse(stream)
                        ) + " " + (
                            stream is { AmServerGemessen: false } ? "gemeldet" : ""
                        ));
                        // The handler captures this iteration's local stream. Clicking an arrow
                        // that has a stream moves the shared state to the RTP page through
                        // Z.Zeigen; clicks on arrows without a stream are ignored.
                        __builder.AddAttribute(107, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                                                                       () =>
                                                                                       {
                                                                                           if (stream != null) Z.Zeigen(Seite.Rtp);
                                                                                       }
                                                                                       ));
                        // An SVG title child serves as the hover tooltip for the whole group.
                        // Pfeiltext joins its lines with newlines, so they appear as separate
                        // lines there.
                        __builder.OpenElement(108, "title");
                        __builder.AddContent(109, (
                            Pfeiltext(stream)
                        ));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(110, "\n                        ");
                        // Arrows are horizontal because both ends share pfeil.Y. The direction
                        // comes only from the order of X1 and X2, since the marker sits at the X2
                        // end.
                        __builder.OpenElement(111, "line");
                        __builder.AddAttribute(112, "x1", (
                            Zahl(pfeil.X1)
                        ));
                        __builder.AddAttribute(113, "y1", (
                            Zahl(pfeil.Y)
                        ));
                        __builder.AddAttribute(114, "x2", (
                            Zahl(pfeil.X2)
                        ));
                        __builder.AddAttribute(115, "y2", (
                            Zahl(pfeil.Y)
                        ));
                        __builder.AddAttribute(116, "marker-end", "url(#spitze)");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(117, "\n                        ");
                        __builder.OpenElement(118, "text");
                        __builder.AddAttribute(119, "x", (
                            Zahl((pfeil.X1 + pfeil.X2) / 2)
                        ));
                        // The label sits at the arrow's midpoint, either 16 units below the line
                        // or 7 above it. The smaller upward offset allows for text rising from its
                        // baseline. With X1 100, X2 500 and Y 80, the label lands at 300, 96 or at
                        // 300, 73.
                        __builder.AddAttribute(120, "y", (
                            Zahl(pfeil.TextUnten ? pfeil.Y + 16 : pfeil.Y - 7)
                        ));
                        __builder.AddContent(121, (
                            Beschriftung(stream)
                        ));
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }

                    __builder.CloseElement();
                    __builder.AddMarkupContent(122, "\n\n            ");
                    __builder.OpenElement(123, "div");
                    __builder.AddAttribute(124, "class", "tabelle-rahmen fest");
                    __builder.OpenElement(125, "table");
                    __builder.AddAttribute(126, "class", "tabelle");
                    __builder.AddMarkupContent(127, "<colgroup><col style=\"width:130px\"><col><col style=\"width:150px\"><col style=\"width:110px\"><col style=\"width:110px\"><col style=\"width:110px\"></colgroup>\n                    ");
                    __builder.OpenElement(128, "thead");
                    __builder.OpenElement(129, "tr");
                    __builder.OpenElement(130, "th");
                    __builder.AddContent(131, (
                        Sprache.T("Bein")
                    ));
                    __builder.CloseElement();
                    __builder.OpenElement(132, "th");
                    __builder.AddContent(133, (
                        Sprache.T("Nummern")
                    ));
                    __builder.CloseElement();
                    __builder.OpenElement(134, "th");
                    __builder.AddContent(135, (
                        Sprache.T("Gegenstelle")
                    ));
                    __builder.CloseElement();
                    __builder.OpenElement(136, "th");
                    __builder.AddContent(137, (
                        Sprache.T("Zuordnung")
                    ));
                    __builder.CloseElement();
                    __builder.OpenElement(138, "th");
                    __builder.AddContent(139, (
                        Sprache.T("Hinein")
                    ));
                    __builder.CloseElement();
                    __builder.OpenElement(140, "th");
                    __builder.AddContent(141, (
                        Sprache.T("Hinaus")
                    ));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(142, "\n                    ");
                    __builder.OpenElement(143, "tbody");
                    // One row per call leg: title, numbers, remote side, how the leg was
                    // attributed to the call, and the inbound and outbound stream summaries.
                    foreach (Anrufbein b in a.Beine)
                    {
                        __builder.OpenElement(144, "tr");
                        __builder.OpenElement(145, "td");
                        __builder.AddContent(146, (
                            b.Titel
                        ));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(147, "\n                                ");
                        __builder.OpenElement(148, "td");
                        // The dialog's CallId is available only as hover text over the numbers.
                        __builder.AddAttribute(149, "title", (
                            b.Dialog.CallId
                        ));
                        __builder.AddContent(150, (
                            b.Nummern
                        ));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(151, "\n                                ");
                        __builder.OpenElement(152, "td");
                        __builder.AddAttribute(153, "class", "neben");
                        __builder.AddContent(154, (
                            b.Gegenstelle
                        ));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(155, "\n                                ");
                        __builder.OpenElement(156, "td");
                        __builder.AddAttribute(157, "class", "neben");
                        __builder.AddAttribute(158, "title", (
                            Zuordnungstitel(b.Zuordnung)
                        ));
                        // Attribution shows a short label with a longer tooltip. Gleichzeitig has
                        // no short label of its own and shows 'Nach der Zeit' like any other
                        // unlisted value.
                        __builder.AddContent(159, (
                            Zuordnungstext(b.Zuordnung)
                        ));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(160, "\n                                ");
                        __builder.OpenElement(161, "td");
                        // Each direction cell takes its colour, tooltip and text from the same
                        // stream. A missing stream shows '–', with class ohne and the tooltip
                        // 'Kein Stream'.
                        __builder.AddAttribute(162, "class", (
                            Klasse(b.Hinein)
                        ));
                        __builder.AddAttribute(163, "title", (
                            Pfeiltext(b.Hinein)
                        ));
                        __builder.AddContent(164, (
                            Kurzwert(b.Hinein)
                        ));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(165, "\n                                ");
                        __builder.OpenElement(166, "td");
                        __builder.AddAttribute(167, "class", (
                            Klasse(b.Hinaus)
                        ));
                        __builder.AddAttribute(168, "title", (
                            Pfeiltext(b.Hinaus)
                        ));
                        __builder.AddContent(169, (
                            Kurzwert(b.Hinaus)
                        ));
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }

                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();

                    // Chromes Wort zum gleichen Weg.
                    if (Z.Anruf.Statistik is { } statistik)
                    {
                        // If the call also has Chrome statistics, they appear here as a secondary
                        // block: a heading, the path sentence with the URL as hover text, and then
                        // the same track table the Chrome layout uses.
                        __builder.OpenElement(170, "div");
                        __builder.AddAttribute(171, "class", "kopfzeile");
                        __builder.OpenElement(172, "strong");
                        __builder.AddContent(173, (
                            Sprache.T("Nebenstelle laut Chrome")
                        ));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(174, "\n                    ");
                        __builder.OpenElement(175, "span");
                        __builder.AddAttribute(176, "class", "neben klein");
                        __builder.AddAttribute(177, "title", (
                            statistik.Url
                        ));
                        __builder.AddContent(178, (
                            Wegsatz(statistik)
                        ));
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddContent(179, (
                            Spurtabelle(statistik)
                        ));
                    }

                    // This findings table is rendered even when there are no findings, leaving
                    // only the header row. Its place column is 120px here, against 150px in the
                    // Chrome layout.
                    __builder.OpenElement(180, "div");
                    __builder.AddAttribute(181, "class", "tabelle-rahmen fest");
                    __builder.OpenElement(182, "table");
                    __builder.AddAttribute(183, "class", "tabelle befunde");
                    __builder.AddMarkupContent(184, "<colgroup><col style=\"width:28px\"><col><col style=\"width:28%\"><col style=\"width:120px\"><col style=\"width:130px\"></colgroup>\n                    ");
                    __builder.OpenElement(185, "thead");
                    __builder.OpenElement(186, "tr");
                    __builder.AddMarkupContent(187, "<th></th>");
                    __builder.OpenElement(188, "th");
                    __builder.AddContent(189, (
                        Sprache.T("Befund")
                    ));
                    __builder.CloseElement();
                    __builder.OpenElement(190, "th");
                    __builder.AddContent(191, (
                        Sprache.T("Mögliche Ursache")
                    ));
                    __builder.CloseElement();
                    __builder.OpenElement(192, "th");
                    __builder.AddContent(193, (
                        Sprache.T("Wo")
                    ));
                    __builder.CloseElement();
                    __builder.OpenElement(194, "th");
                    __builder.AddContent(195, (
                        Sprache.T("Wann")
                    ));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(196, "\n                    ");
                    __builder.OpenElement(197, "tbody");
                    // Analysis findings and Chrome findings are merged into one sequence and
                    // sorted by descending Schwere value. OrderByDescending is a stable sort, so
                    // among equal severities the analysis findings keep their order and come
                    // before Chrome's.
                    foreach (Befund b in a.AlleBefunde.Concat(Z.ChromeBefunde)
                             .OrderByDescending(b => b.Schwere))
                    {
                        __builder.OpenElement(198, "tr");
                        __builder.OpenElement(199, "td");
                        __builder.AddAttribute(200, "class", "punktspalte");
                        __builder.OpenElement(201, "span");
                        __builder.AddAttribute(202, "class", "punkt " + (
                            Klasse(b.Schwere)
                        ));
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(203, "\n                                ");
                        __builder.OpenElement(204, "td");
                        __builder.AddAttribute(205, "class", "umbruch");
                        __builder.OpenElement(206, "b");
                        // Here a plain space separates the stream prefix from the title, so stream
                        // A and title Verlust read 'A Verlust'.
                        __builder.AddContent(207, (
                            b.Stream.Length > 0 ? b.Stream + " " : ""
                        ));
                        __builder.AddContent(208, (
                            b.Titel
                        ));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(209, " — ");
                        __builder.AddContent(210, (
                            b.Messung
                        ));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(211, "\n                                ");
                        __builder.OpenElement(212, "td");
                        __builder.AddAttribute(213, "class", "umbruch neben");
                        __builder.AddContent(214, (
                            b.Ursache
                        ));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(215, "\n                                ");
                        __builder.OpenElement(216, "td");
                        __builder.AddAttribute(217, "class", "umbruch neben");
                        __builder.AddContent(218, (
                            b.Ort
                        ));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(219, "\n                                ");
                        __builder.OpenElement(220, "td");
                        __builder.AddAttribute(221, "class", "umbruch neben");
                        __builder.AddContent(222, (
                            b.ZeitpunkteText
                        ));
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }

                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
        }
    }

    /// <summary>
    /// Zahlen für das SVG immer mit Punkt: ein „1234,5" im viewBox hätte das Bild verschoben.
    /// </summary>
    private static string Zahl(double x) => x.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Die Ampelfarben sind Klassen, keine Farbwerte.
    /// </summary>
    internal static string Klasse(Schwere s) => s switch
    {
        Schwere.Fehler => "schlecht",
        Schwere.Warnung => "maessig",
        Schwere.Hinweis => "hinweis",
        _ => "gut",
    };

    /// <summary>
    /// Maps a quality rating to a traffic-light CSS class. Poor and Bad share schlecht, and any
    /// value not listed falls back to ohne.
    /// </summary>
    internal static string Klasse(QualityRating r) => r switch
    {
        QualityRating.Good => "gut",
        QualityRating.Fair => "maessig",
        QualityRating.Poor or QualityRating.Bad => "schlecht",
        _ => "ohne",
    };

    /// <summary>
    /// Null-accepting wrapper used for arrows and leg cells: a missing stream gets ohne, otherwise
    /// the stream's Bewertung is mapped by the overload above.
    /// </summary>
    internal static string Klasse(Streamauswertung? s) => s is null ? "ohne" : Klasse(s.Bewertung);

    /// <summary>
    /// Short arrow label: the stream's symbol, then its MOS with one decimal. When Mos is 0 or
    /// below, the text naming the rating's source appears instead. Null gives an empty label, so
    /// the text element stays but shows nothing.
    /// </summary>
    private static string Beschriftung(Streamauswertung? s) => s is null
        ? ""
        : s.Zeichen + " " + (s.Mos > 0 ? s.Mos.ToString("0.0", Sprache.Kultur) : s.BewertungsquelleText);

    /// <summary>
    /// Compact cell text with the MOS and the effective loss, each with one decimal in
    /// Sprache.Kultur: Mos 3.84 and loss 1.27 give the symbol, then 3.8 · 1.3 %. Without a positive
    /// MOS, only the symbol and the rating source appear. A null stream becomes an en dash.
    /// </summary>
    internal static string Kurzwert(Streamauswertung? s) => s is null
        ? "–"
        : s.Mos > 0
            ? $"{s.Zeichen} {s.Mos.ToString("0.0", Sprache.Kultur)} · {s.WirksamerVerlustProzent.ToString("0.0", Sprache.Kultur)} %"
            : s.Zeichen + " " + s.BewertungsquelleText;

    /// <summary>
    /// Multi-line tooltip text for a stream, used both by the arrows and by the direction cells of
    /// the leg table.
    /// </summary>
    internal static string Pfeiltext(Streamauswertung? s)
    {
        if (s is null) return Sprache.T("Kein Stream");
        // The lines are, in order: symbol and title, source → target, codec, then one 'Titel:
        // Wert' line per metric, in the order Qualitaetsbericht.Kennzahlen returns them.
        IEnumerable<string> zeilen = [
            s.Zeichen + " " + s.Titel,
            s.Quelle + " → " + s.Ziel,
            s.Codec,
            ..Qualitaetsbericht.Kennzahlen(s).Select(k => k.Titel + ": " + k.Wert),
        ];
        // Empty lines are dropped before joining with newlines. The first two lines and each
        // metric line always contain separator text, so in practice only an empty codec line
        // disappears.
        return string.Join("\n", zeilen.Where(x => x.Length > 0));
    }

    /// <summary>
    /// Die Spuren der Verbindung als Tabelle.
    /// </summary>
    private RenderFragment Spurtabelle(Webrtcverbindung st) => __builder2 =>
    {
        // Builds the track table as a deferred fragment: the closure reads st only when the
        // renderer invokes it, so it shows the track list as it is at render time. Its sequence
        // numbers, from 223 on, belong to the fragment's own region and do not clash with the
        // caller's.
        __builder2.AddMarkupContent(223, "\n");
        __builder2.OpenElement(224, "div");
        __builder2.AddAttribute(225, "class", "tabelle-rahmen fest");
        __builder2.OpenElement(226, "table");
        __builder2.AddAttribute(227, "class", "tabelle");
        // Eight columns, matching the header cells: track, codec, packets, loss, jitter, round
        // trip, concealment and MOS. The track column has no fixed width and takes the rest.
        __builder2.AddMarkupContent(228, "<colgroup><col><col style=\"width:90px\"><col style=\"width:90px\"><col style=\"width:90px\"><col style=\"width:120px\"><col style=\"width:100px\"><col style=\"width:100px\"><col style=\"width:70px\"></colgroup>\n        ");
        __builder2.OpenElement(229, "thead");
        __builder2.OpenElement(230, "tr");
        __builder2.OpenElement(231, "th");
        __builder2.AddContent(232, (
            Sprache.T("Spur")
        ));
        __builder2.CloseElement();
        __builder2.OpenElement(233, "th");
        __builder2.AddContent(234, (
            Sprache.T("Codec")
        ));
        __builder2.CloseElement();
        __builder2.OpenElement(235, "th");
        __builder2.AddAttribute(236, "class", "rechts");
        __builder2.AddContent(237, (
            Sprache.T("Pakete")
        ));
        __builder2.CloseElement();
        __builder2.OpenElement(238, "th");
        __builder2.AddAttribute(239, "class", "rechts");
        __builder2.AddContent(240, (
            Sprache.T("Verlust")
        ));
        __builder2.CloseElement();
        __builder2.AddMarkupContent(241, "\n                ");
        __builder2.OpenElement(242, "th");
        __builder2.AddAttribute(243, "class", "rechts");
        __builder2.AddAttribute(244, "title", (
            Sprache.T("Mittel / grösster Wert")
        ));
        __builder2.AddContent(245, (
            Sprache.T("Jitter")
        ));
        __builder2.CloseElement();
        __builder2.OpenElement(246, "th");
        __builder2.AddAttribute(247, "class", "rechts");
        __builder2.AddAttribute(248, "title", (
            Sprache.T("Hin und zurück")
        ));
        __builder2.AddContent(249, (
            Sprache.T("Laufzeit")
        ));
        __builder2.CloseElement();
        __builder2.AddMarkupContent(250, "\n                ");
        __builder2.OpenElement(251, "th");
        __builder2.AddAttribute(252, "class", "rechts");
        __builder2.AddAttribute(253, "title", (
            Sprache.T("Verdeckte Abtastwerte: was der Hörer als Aussetzer erlebt")
        ));
        __builder2.AddContent(254, (
            Sprache.T("Aussetzer")
        ));
        __builder2.CloseElement();
        __builder2.AddMarkupContent(255, "<th class=\"rechts\">MOS</th>");
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(256, "\n        ");
        __builder2.OpenElement(257, "tbody");
        // One row per track in st.Spuren. An empty list leaves only the header row.
        foreach (var s in st.Spuren)
        {
            __builder2.OpenElement(258, "tr");
            __builder2.OpenElement(259, "td");
            // The SSRC appears only as hover text, in hexadecimal padded to eight digits, so 43981
            // becomes 'SSRC 0x0000ABCD'.
            __builder2.AddAttribute(260, "title", "SSRC 0x" + s.Ssrc.ToString("X8"));
            __builder2.AddContent(262, (
                Spurname(s)
            ));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(263, "\n                    ");
            __builder2.OpenElement(264, "td");
            __builder2.AddAttribute(265, "class", "neben");
            __builder2.AddContent(266, (
                s.Codec
            ));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(267, "\n                    ");
            __builder2.OpenElement(268, "td");
            __builder2.AddAttribute(269, "class", "rechts");
            // Packet counts use the group separators of Sprache.Kultur and show no decimals.
            __builder2.AddContent(270, (
                s.Pakete.ToString("N0", Sprache.Kultur)
            ));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(271, "\n                    ");
            __builder2.OpenElement(272, "td");
            __builder2.AddAttribute(273, "class", "rechts");
            __builder2.AddContent(274, (
                s.VerlustProzent.ToString("0.0", Sprache.Kultur)
            ));
            __builder2.AddContent(275, " %");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(276, "\n                    ");
            __builder2.OpenElement(277, "td");
            __builder2.AddAttribute(278, "class", "rechts");
            // Jitter shows the mean and the maximum rounded to whole milliseconds. Without a
            // maximum the mean is repeated, so a mean of 12.4 with no maximum gives '12 / 12 ms'.
            // Without a mean the cell shows '–', even if a maximum exists.
            __builder2.AddContent(279, (
                s.JitterMittelMs is { } j ? j.ToString("0", Sprache.Kultur) + " / "
                    + (s.JitterMaxMs ?? j).ToString("0", Sprache.Kultur) + " ms" : "–"
            ));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(280, "\n                    ");
            __builder2.OpenElement(281, "td");
            __builder2.AddAttribute(282, "class", "rechts");
            // Round-trip time shows only its mean, in whole milliseconds, or '–' when there is no
            // value.
            __builder2.AddContent(283, (
                s.RttMittelMs is { } r ? r.ToString("0", Sprache.Kultur) + " ms" : "–"
            ));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(284, "\n                    ");
            __builder2.OpenElement(285, "td");
            __builder2.AddAttribute(286, "class", "rechts");
            // Share of concealed samples with one decimal, or '–' when the track has no such
            // value.
            __builder2.AddContent(287, (
                s.VerdecktProzent is { } v ? v.ToString("0.0", Sprache.Kultur) + " %" : "–"
            ));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(288, "\n                    ");
            __builder2.OpenElement(289, "td");
            // The MOS cell is coloured by the track's Bewertung. A Mos of 0 or less counts as
            // absent and shows '–', but the colour class still comes from the rating.
            __builder2.AddAttribute(290, "class", "rechts " + (
                Klasse(s.Bewertung)
            ));
            __builder2.AddContent(291, (
                s.Mos > 0 ? s.Mos.ToString("0.0", Sprache.Kultur) : "–"
            ));
            __builder2.CloseElement();
            __builder2.CloseElement();
        }

        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.CloseElement();
        __builder2.AddMarkupContent(292, "\n    ");
    };

    /// <summary>Chromes Befunde als Klasse; ohne schweren Befund die Bewertung des MOS.</summary>
    private string ChromeKlasse(Webrtcverbindung st) =>
        Z.ChromeBefunde.Any(b => b.Schwere == Schwere.Fehler) ? "schlecht"
        : Z.ChromeBefunde.Any(b => b.Schwere == Schwere.Warnung) ? "maessig"
        : Klasse(TraceEngine.RateMos(st.Mos.GetValueOrDefault()));

    /// <summary>Was diese Spur ist: Ton oder Bild, empfangen oder gesendet.</summary>
    private static string Spurname(Webrtcspur s)
    {
        // Four labels from two flags: direction from Empfang and media kind from IstTon. Sent
        // tracks are labelled as reports of the other side.
        if (s.Empfang)
            return s.IstTon ? Sprache.T("Ton empfangen") : Sprache.T("Bild empfangen");
        return s.IstTon ? Sprache.T("Ton gesendet (Meldung der Gegenseite)")
            : Sprache.T("Bild gesendet (Meldung der Gegenseite)");
    }

    /// <summary>
    /// Der Weg des Tons mit seinen Vorsilben: <c>lokal → fern · host · udp ·
    /// DTLS-SRTP · https://…</c>.
    /// </summary>
    private static string Wegsatz(Webrtcverbindung v)
    {
        // Collects the non-empty parts and joins them with middle dots. If every field is empty,
        // the result is an empty string.
        var teile = new List<string>();
        // The endpoint pair is added when either side is known, so a single known side still
        // shows: 'A → ' when only Lokal is set.
        if (v.Lokal.Length > 0 || v.Fern.Length > 0)
            teile.Add(v.Lokal + " → " + v.Fern);
        // The candidate type relay is replaced by a translated phrase naming the TURN relay. Any
        // other non-empty type, such as host, is shown as it is.
        if (v.Kandidatenart == "relay") teile.Add(Sprache.T("über ein TURN-Relais"));
        else if (v.Kandidatenart.Length > 0) teile.Add(v.Kandidatenart);
        // The protocol is uppercased without regard to culture, so udp becomes UDP. Encryption and
        // URL follow as given, and a full sentence reads 'A → B · host · UDP · DTLS-SRTP · URL'.
        if (v.Protokoll.Length > 0) teile.Add(v.Protokoll.ToUpperInvariant());
        if (v.Verschluesselung.Length > 0) teile.Add(v.Verschluesselung);
        if (v.Url.Length > 0) teile.Add(v.Url);
        return string.Join(" · ", teile);
    }

    /// <summary>Wie ein Bein an den Anruf kam.</summary>
    private static string Zuordnungstext(Zuordnung z) => z switch
    {
        Zuordnung.Signalisiert => Sprache.T("Gesucht"),
        Zuordnung.Messton => Sprache.T("Per Ton bestätigt"),
        _ => Sprache.T("Nach der Zeit"),
    };

    /// <summary>
    /// Tooltip for the attribution cell: Messton explains the 40–400 ms delay check, and
    /// Gleichzeitig the simultaneous end without audio. Every other value, Signalisiert included,
    /// returns an empty string.
    /// </summary>
    private static string Zuordnungstitel(Zuordnung z) => z switch
    {
        Zuordnung.Messton => Sprache.T("Die Stimme des einen Beins kommt 40–400 ms später beim anderen an"),
        Zuordnung.Gleichzeitig => Sprache.T("Gleichzeitig beendet — ohne Ton nicht prüfbar"),
        _ => "",
    };
}

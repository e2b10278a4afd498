/*
 * Renders a SIP call as an SVG ladder diagram plus a detail panel for the selected message,
 * reading everything from the shared state service Z. The render tree is built directly with
 * RenderTreeBuilder. With no call it shows Leeranruf. Otherwise it shows Anrufkopf and, if
 * Z.Leiter exists, one labelled vertical line per column and one clickable arrow row per ladder
 * row. Clicks go through Z.SprosseWaehlen: the component keeps no selection of its own and reads
 * Z.Sprosse on every render. Z.Geaendert triggers the re-render, so the subscription made at
 * initialization must be removed in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Altavel.Kern;
using Altavel.Oberflaeche.Dienste;

namespace Altavel.Oberflaeche.Seiten;

/// <summary>
/// SIP als Treppe: jede Stufe ist eine Nachricht, jede Spalte ein Teilnehmer
/// mit seiner Leitung — links die Uhrzeit und der Abstand zum Beginn.
/// Ein Klick wählt eine Stufe und zeigt ihren Text, bei SDP Angebot und
/// Antwort nebeneinander.
/// </summary>
public class Sipseite : ComponentBase, IDisposable
{
    /// <summary>Breite der Zeichnung, ohne die SDP-Tabelle darunter.</summary>
    private const double Breite = 1000;

    /// <summary>
    /// Left strip for the time stamps and offsets. Columns are spread across the remaining 850
    /// units (Breite minus this).
    /// </summary>
    private const double Zeitspalte = 150;
    /// <summary>
    /// Header band for the names (y 16) and IPs (y 32). The vertical lines start at 40, just above
    /// the first row.
    /// </summary>
    private const double Kopf = 44;
    /// <summary>
    /// Height of each row: row k occupies y from 44+28k to 72+28k.
    /// </summary>
    private const double Sprossenhoehe = 28;

    /// <summary>
    /// The null! only silences the nullable warning. The framework assigns the injected service
    /// before OnInitialized runs, so it must not be used earlier.
    /// </summary>
    [Inject] private Zustand Z { get; set; } = null!;

    /// <summary>
    /// Pairs with Dispose. Without the unsubscribe, the state would keep calling Neu on a component
    /// that has been removed.
    /// </summary>
    protected override void OnInitialized() => Z.Geaendert += Neu;
    /// <summary>
    /// The event may fire off the renderer's thread, so StateHasChanged is marshalled through
    /// InvokeAsync. The returned task is not awaited.
    /// </summary>
    private void Neu() => _ = InvokeAsync(StateHasChanged);
    public void Dispose() => Z.Geaendert -= Neu;

    /// <summary>
    /// Every builder call takes a fixed literal sequence number tied to its source position, and
    /// inside loops the same numbers repeat on each iteration. Render diffing relies on these
    /// staying stable, so they must not become computed counters.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (Z.Anruf is null)
        {
            __builder.OpenComponent<Leeranruf>(0);
            __builder.CloseComponent();
        }
        else
        {
            __builder.OpenComponent<Anrufkopf>(1);
            __builder.CloseComponent();
            var leiter = Z.Leiter;
            if (leiter is not null)
            {
                // n is at least 1, so X never divides by zero when there are no columns. With two
                // columns, X(0,2)=150+0.5*850/2=362.5 and X(1,2)=150+1.5*425=787.5. These are the
                // centres of two equal 425-wide slots.
                var n = Math.Max(1, leiter.Spalten.Count);
                // Height grows with the row count plus an 8-unit margin. For 10 rows it is
                // 44+280+8=332, giving the viewBox "0 0 1000.0 332.0".
                var hoehe = Kopf + leiter.Zeilen.Count * Sprossenhoehe + 8;
                __builder.OpenElement(2, "div");
                __builder.AddAttribute(3, "class", "leiter-rahmen");
                __builder.OpenElement(4, "svg");
                __builder.AddAttribute(5, "class", "leiter");
                __builder.AddAttribute(6, "viewBox", "0 0 " + Zahl(Breite) + " " + Zahl(hoehe));
                // Scales uniformly and pins to the top left, so the drawing keeps its proportions
                // at any width.
                __builder.AddAttribute(7, "preserveAspectRatio", "xMinYMin meet");
                // Arrowhead marker used by each row's marker-end. Rows refer to it by
                // url(#leiterspitze), so the id and that reference must change together.
                __builder.AddMarkupContent(8, "<defs><marker id=\"leiterspitze\" viewBox=\"0 0 10 10\" refX=\"9\" refY=\"5\" markerWidth=\"7\" markerHeight=\"7\" orient=\"auto\"><path d=\"M0 0L10 5L0 10z\" class=\"spitze\"></path></marker></defs>");
                // One group per participant: its name, its IP, and a vertical line from just above
                // the first row to the bottom. The server class is added when IstServer is set.
                for (var i = 0; i < leiter.Spalten.Count; i++)
                {
                    var spalte = leiter.Spalten[i];
                    __builder.OpenElement(9, "g");
                    __builder.OpenElement(10, "text");
                    __builder.AddAttribute(11, "x", Zahl(X(i, n)));
                    __builder.AddAttribute(12, "y", "16");
                    __builder.AddAttribute(13, "class", "spaltenname " + (spalte.IstServer ? "server" : ""));
                    __builder.AddContent(14, spalte.Name);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(15, "\n                        ");
                    __builder.OpenElement(16, "text");
                    __builder.AddAttribute(17, "x", Zahl(X(i, n)));
                    __builder.AddAttribute(18, "y", "32");
                    __builder.AddAttribute(19, "class", "spaltenip");
                    __builder.AddContent(20, spalte.Ip);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(21, "\n                        ");
                    __builder.OpenElement(22, "line");
                    __builder.AddAttribute(23, "x1", Zahl(X(i, n)));
                    __builder.AddAttribute(24, "y1", Zahl(Kopf - 4));
                    __builder.AddAttribute(25, "x2", Zahl(X(i, n)));
                    __builder.AddAttribute(26, "y2", Zahl(hoehe));
                    __builder.AddAttribute(27, "class", "senkrechte " + (spalte.IstServer ? "server" : ""));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                for (var zeile = 0; zeile < leiter.Zeilen.Count; zeile++)
                {
                    var sprosse = leiter.Zeilen[zeile];
                    // The arrow sits 7 units above the row's bottom edge. Row 0 gives y=44+0+21=65
                    // inside the band 44–72, and the time and label texts sit slightly above it.
                    var y = Kopf + zeile * Sprossenhoehe + Sprossenhoehe - 7;
                    // A negative Von or Nach means that end has no column, so the arrow starts at
                    // 160 (just right of the time strip) or ends at 990. Despite their names,
                    // links is the sender's x and rechts the receiver's x, so they can come in
                    // either order.
                    var links = sprosse.Von >= 0 ? X(sprosse.Von, n) : Zeitspalte + 10;
                    var rechts = sprosse.Nach >= 0 ? X(sprosse.Nach, n) : Breite - 10;
                    // Direction decides which way the 3-unit insets point, so the arrow stops
                    // short of both vertical lines. For example, 787.5 to 362.5 gives x1=784.5 and
                    // x2=365.5, with the marker at the receiving end.
                    var vorwaerts = rechts >= links;
                    __builder.OpenElement(28, "g");
                    // The row class combines the verdict colour, an optional sdp, and gewaehlt
                    // when this row equals the one selected in Z.
                    __builder.AddAttribute(29, "class", "sprosse " + Sprossenklasse(sprosse) + " " + (Z.Sprosse == sprosse ? "gewaehlt" : ""));
                    // The handler sits on the whole group, so the full-width background rect
                    // catches clicks anywhere in the row, not just on the arrow.
                    __builder.AddAttribute<MouseEventArgs>(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.SprosseWaehlen(sprosse)));
                    __builder.OpenElement(31, "title");
                    // Hover tooltip with both endpoints and the CSeq.
                    __builder.AddContent(32, $"{sprosse.Nachricht.Quelle}:{sprosse.Nachricht.Quellport} → {sprosse.Nachricht.Ziel}:{sprosse.Nachricht.Zielport} · CSeq {sprosse.Nachricht.CSeq}");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(33, "\n                        ");
                    __builder.OpenElement(34, "rect");
                    __builder.AddAttribute(35, "x", "0");
                    __builder.AddAttribute(36, "y", Zahl(Kopf + zeile * Sprossenhoehe));
                    __builder.AddAttribute(37, "width", Zahl(Breite));
                    __builder.AddAttribute(38, "height", Zahl(Sprossenhoehe));
                    __builder.AddAttribute(39, "class", "flaeche");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(40, "\n                        ");
                    __builder.OpenElement(41, "text");
                    __builder.AddAttribute(42, "x", "4");
                    __builder.AddAttribute(43, "y", Zahl(y - 2));
                    __builder.AddAttribute(44, "class", "zeit");
                    // English uses a 12-hour clock with AM/PM and other languages a 24-hour clock,
                    // both with milliseconds and formatted with Sprache.Kultur.
                    __builder.AddContent(45, sprosse.Zeit.ToString(Sprache.IstEnglisch ? "h:mm:ss.fff tt" : "HH:mm:ss.fff", Sprache.Kultur));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(46, "\n                        ");
                    __builder.OpenElement(47, "text");
                    __builder.AddAttribute(48, "x", Zahl(Zeitspalte - 8));
                    __builder.AddAttribute(49, "y", Zahl(y - 2));
                    __builder.AddAttribute(50, "class", "abstand");
                    // Offset since the call began. For example, 1.5 seconds shows as +1.500, with
                    // the decimal separator taken from Sprache.Kultur.
                    __builder.AddContent(51, "+");
                    __builder.AddContent(52, sprosse.SeitBeginnSekunden.ToString("0.000", Sprache.Kultur));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(53, "\n                        ");
                    __builder.OpenElement(54, "line");
                    __builder.AddAttribute(55, "x1", Zahl(links + (vorwaerts ? 3 : -3)));
                    __builder.AddAttribute(56, "y1", Zahl(y));
                    __builder.AddAttribute(57, "x2", Zahl(rechts + (vorwaerts ? -3 : 3)));
                    __builder.AddAttribute(58, "y2", Zahl(y));
                    __builder.AddAttribute(59, "marker-end", "url(#leiterspitze)");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(60, "\n                        ");
                    __builder.OpenElement(61, "text");
                    // The short label is centred between the two ends whatever the arrow's
                    // direction.
                    __builder.AddAttribute(62, "x", Zahl((links + rechts) / 2));
                    __builder.AddAttribute(63, "y", Zahl(y - 5));
                    __builder.AddAttribute(64, "class", "kurz");
                    __builder.AddContent(65, sprosse.Kurz);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                // The detail panel below the SVG is drawn only while a row is selected.
                var gewaehlt = Z.Sprosse;
                if (gewaehlt is not null)
                {
                    // Teile splits the stored message into kopfen and rest. kopfen is shown as one
                    // block, and rest as a separate koerper block only when non-empty.
                    var (kopfen, rest) = Sipleiter.Teile(gewaehlt.Nachricht);
                    // The SDP pair is looked up only for rows flagged HatSdp; otherwise both stay
                    // null and the table is skipped. antwort can still be null when angebot
                    // exists.
                    var (angebot, antwort) = gewaehlt.HatSdp ? leiter.SdpPaar(gewaehlt) : (null, null);
                    __builder.OpenElement(66, "div");
                    __builder.AddAttribute(67, "class", "nachricht");
                    __builder.OpenElement(68, "div");
                    __builder.AddAttribute(69, "class", "text");
                    __builder.OpenElement(70, "div");
                    __builder.AddAttribute(71, "class", "kopfzeile");
                    __builder.OpenElement(72, "b");
                    __builder.AddContent(73, gewaehlt.Kurz);
                    __builder.CloseElement();
                    __builder.OpenElement(74, "span");
                    __builder.AddAttribute(75, "class", "neben");
                    __builder.AddContent(76, gewaehlt.Nachricht.Quelle);
                    __builder.AddContent(77, ":");
                    __builder.AddContent(78, gewaehlt.Nachricht.Quellport);
                    __builder.AddMarkupContent(79, " → ");
                    __builder.AddContent(80, gewaehlt.Nachricht.Ziel);
                    __builder.AddContent(81, ":");
                    __builder.AddContent(82, gewaehlt.Nachricht.Zielport);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    // An empty kopfen is shown as a translated notice that the capture holds only
                    // the header lines from the search, not the full message text.
                    if (kopfen.Length == 0)
                    {
                        __builder.OpenElement(83, "pre");
                        __builder.AddAttribute(84, "class", "neben");
                        __builder.AddContent(85, Sprache.T("Nur die Kopfzeilen der Suche — der volle Text steht nicht im Mitschnitt."));
                        __builder.CloseElement();
                    }
                    else
                    {
                        __builder.OpenElement(86, "pre");
                        __builder.AddContent(87, kopfen);
                        __builder.CloseElement();
                        if (rest.Length > 0)
                        {
                            __builder.OpenElement(88, "pre");
                            __builder.AddAttribute(89, "class", "koerper");
                            __builder.AddContent(90, rest);
                            __builder.CloseElement();
                        }
                    }
                    __builder.CloseElement();
                    // The SDP table needs an offer. The answer column falls back to "–" when there
                    // is no answer.
                    if (angebot is not null)
                    {
                        __builder.OpenElement(91, "div");
                        __builder.AddAttribute(92, "class", "sdp");
                        __builder.OpenElement(93, "table");
                        __builder.AddAttribute(94, "class", "tabelle");
                        __builder.AddMarkupContent(95, "<colgroup><col style=\"width:120px\"><col><col></colgroup>\n                            ");
                        __builder.OpenElement(96, "thead");
                        __builder.OpenElement(97, "tr");
                        __builder.AddMarkupContent(98, "<th>SDP</th>\n                                    ");
                        __builder.OpenElement(99, "th");
                        // hier marks whichever of the pair is the selected row. Clicking a header
                        // moves the selection to that message.
                        __builder.AddAttribute(100, "class", angebot == gewaehlt ? "hier" : "");
                        __builder.AddAttribute<MouseEventArgs>(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.SprosseWaehlen(angebot)));
                        __builder.AddContent(102, Sprache.T("Angebot"));
                        __builder.AddMarkupContent(103, " · ");
                        __builder.AddContent(104, angebot.Kurz);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(105, "\n                                    ");
                        __builder.OpenElement(106, "th");
                        __builder.AddAttribute(107, "class", antwort == gewaehlt ? "hier" : "");
                        // The null check sits inside the lambda because antwort can be null, in
                        // which case the click does nothing.
                        __builder.AddAttribute<MouseEventArgs>(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { if (antwort is not null) Z.SprosseWaehlen(antwort); }));
                        __builder.AddContent(109, Sprache.T("Antwort"));
                        __builder.AddContent(110, antwort is null ? "" : " · " + antwort.Kurz);
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(111, "\n                            ");
                        __builder.OpenElement(112, "tbody");
                        // Vergleich yields one row per SDP field, holding the offer value, the
                        // answer value and a flag. Flagged rows get the class abweichend, and the
                        // answer message is passed as null when there is none.
                        foreach (var z in Sipleiter.Vergleich(angebot.Nachricht, antwort?.Nachricht))
                        {
                            __builder.OpenElement(113, "tr");
                            __builder.AddAttribute(114, "class", z.Abweichend ? "abweichend" : "");
                            __builder.OpenElement(115, "td");
                            __builder.AddAttribute(116, "class", "neben");
                            __builder.AddContent(117, z.Feld);
                            __builder.CloseElement();
                            __builder.AddMarkupContent(118, "\n                                        ");
                            __builder.OpenElement(119, "td");
                            __builder.AddAttribute(120, "class", "umbruch");
                            __builder.AddContent(121, z.Angebot);
                            __builder.CloseElement();
                            __builder.AddMarkupContent(122, "\n                                        ");
                            __builder.OpenElement(123, "td");
                            __builder.AddAttribute(124, "class", "umbruch");
                            __builder.AddContent(125, antwort is null ? "–" : z.Antwort);
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
            }
        }
    }

    /// <summary>Spalten gleichmäßig über die Leitungsbreite verteilt.</summary>
    private static double X(int spalte, int n) =>
        Zeitspalte + (spalte + 0.5) * (Breite - Zeitspalte) / n;

    /// <summary>
    /// SVG coordinates always use invariant culture with one decimal. Under German culture 362.5
    /// would otherwise become "362,5", which is not a valid attribute number.
    /// </summary>
    private static string Zahl(double x) => x.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Farbe der Sprosse nach dem Urteil — dieselben Farben wie unter Anrufen.</summary>
    private static string Sprossenklasse(Leiterzeile z) =>
        Anrufseite.Klasse(z.Schwere) + (z.HatSdp ? " sdp" : "");
}

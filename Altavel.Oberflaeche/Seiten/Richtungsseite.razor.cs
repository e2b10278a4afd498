/*
 * Renders a Blazor page that charts a Richtungsverlauf over time windows and lists either notable
 * windows or the calls in a chosen window, all read from the injected shared state Z. Each render
 * reads the report, the stream collection, the target list, the chosen target and the chosen
 * window from Z, and reuses a cached Richtungsverlauf while the stream collection instance stays
 * the same. Clicks on options, bars, rows and buttons only call methods on Z. The page re-renders
 * when Z raises Geaendert, a subscription made in OnInitialized and removed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Altavel.Kern;
using Altavel.Oberflaeche.Dienste;

namespace Altavel.Oberflaeche.Seiten;

public class Richtungsseite : ComponentBase, IDisposable
{
    /// <summary>
    /// Shared state holding all data and actions; the injector sets it before OnInitialized runs,
    /// which is why it starts as null!.
    /// </summary>
    [Inject] private Zustand Z { get; set; } = null!;

    /// <summary>
    /// The stream collection the cached _verlauf was built from; read and written only in Verlauf.
    /// </summary>
    private IReadOnlyCollection<RtpStream> _quelle = null!;
    /// <summary>
    /// Cached result of Richtungsverlauf.Bauen for _quelle; null until the first render that has a
    /// report.
    /// </summary>
    private Richtungsverlauf _verlauf = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var bericht = Z.Bericht;
        // Without a report only the Leeranruf component is rendered and nothing else, so no
        // toolbar, chart or table appears and no Verlauf is built.
        if (bericht == null)
        {
            builder.OpenComponent<Leeranruf>(0);
            builder.CloseComponent();
            return;
        }

        var richtungen = Z.Richtungen;
        var verlauf = Verlauf(richtungen);
        // Only windows with at least one Richtung count toward the scale maxima, the Mässig and
        // Schlecht tiles and the table of notable windows, so empty windows cannot lower the scale
        // or show up as rows.
        var belegt = verlauf.Fenster.Where(f => f.Richtungen > 0).ToList();
        // Top of the loss scale in percent, at least 10 so small losses do not fill a whole bar: a
        // maximum of 3.2 % gives 10, a maximum of 25 % gives 25. DefaultIfEmpty keeps Max from
        // throwing when no window is occupied.
        var verlustGrenze = Math.Max(10d,
            belegt.Select(f => f.VerlustProzent).DefaultIfEmpty(0d).Max());
        // Top of the load scale, at least 1, which also keeps the division when computing bar
        // heights from dividing by zero.
        var richtungsGrenze = Math.Max(1,
            belegt.Select(f => f.Richtungen).DefaultIfEmpty(0).Max());

        // Werkzeugleiste mit Zielauswahl
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "werkzeug");
        builder.OpenElement(3, "select");
        builder.AddAttribute(4, "class", "auswahl");
        builder.AddAttribute(5, "title", Sprache.T("Ziel der Übersicht"));
        // Changing the selection calls Gewaehlt, which maps the chosen value back to a target in
        // Z.Bild.
        builder.AddAttribute(6, "onchange",
            EventCallback.Factory.Create<ChangeEventArgs>(this, Gewaehlt));
        // The first option has an empty value and is selected whenever no target is chosen.
        builder.OpenElement(7, "option");
        builder.AddAttribute(8, "value");
        builder.AddAttribute(9, "selected", Z.Richtungsziel == null);
        builder.AddContent(10, Sprache.T("Alle Richtungen"));
        builder.CloseElement();
        var bild = Z.Bild;
        // Target options exist only while Z.Bild is present; otherwise the list offers only the
        // empty option.
        if (bild != null)
        {
            foreach (var zeile in bild.Ziele)
            {
                builder.OpenElement(11, "option");
                builder.AddAttribute(12, "value", zeile.Schluessel);
                // An option is marked selected by comparing keys, not instances, with the current
                // target.
                builder.AddAttribute(13, "selected", Z.Richtungsziel?.Schluessel == zeile.Schluessel);
                builder.AddContent(14, zeile.Name);
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        // The button appears only while a target is chosen, and its handler captures this local so
        // it acts on the target shown during this render.
        var ziel = Z.Richtungsziel;
        if (ziel != null)
        {
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "class", "knopf flach");
            builder.AddAttribute(17, "title", Sprache.T("Die Anrufe dieses Ziels in der Liste"));
            builder.AddAttribute(18, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.ZielZeigen(ziel)));
            builder.AddContent(19, Sprache.T("Anrufe zeigen"));
            builder.CloseElement();
        }
        builder.CloseElement();

        // Kacheln
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "kacheln");

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "kachel ruhig");
        builder.OpenElement(24, "span");
        builder.AddAttribute(25, "class", "name");
        builder.AddContent(26, Sprache.T("Richtungen"));
        builder.CloseElement();
        builder.OpenElement(27, "span");
        builder.AddAttribute(28, "class", "zahl");
        // This tile counts every entry of the stream collection, not just the occupied windows.
        builder.AddContent(29, richtungen.Count.ToString("N0", Sprache.Kultur));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(30, "\n        ");

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "kachel ruhig");
        builder.OpenElement(33, "span");
        builder.AddAttribute(34, "class", "name");
        builder.AddContent(35, Sprache.T("Je Balken"));
        builder.CloseElement();
        builder.OpenElement(36, "span");
        builder.AddAttribute(37, "class", "zahl");
        // Shows the width of one bar, formatted by Schritt.
        builder.AddContent(38, Schritt(verlauf.Schritt));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(39, "\n        ");

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "kachel ruhig");
        builder.OpenElement(42, "span");
        builder.AddAttribute(43, "class", "name");
        builder.AddContent(44, Sprache.T("Mässig"));
        builder.CloseElement();
        builder.OpenElement(45, "span");
        builder.AddAttribute(46, "class", "zahl maessig");
        // Counts only occupied windows with this verdict; the next tile does the same for
        // Schlecht.
        builder.AddContent(47, belegt.Count(f => f.Urteil == Urteil.Maessig).ToString("N0", Sprache.Kultur));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n        ");

        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "kachel ruhig");
        builder.OpenElement(51, "span");
        builder.AddAttribute(52, "class", "name");
        builder.AddContent(53, Sprache.T("Schlecht"));
        builder.CloseElement();
        builder.OpenElement(54, "span");
        builder.AddAttribute(55, "class", "zahl schlecht");
        builder.AddContent(56, belegt.Count(f => f.Urteil == Urteil.Schlecht).ToString("N0", Sprache.Kultur));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // Balkenverlauf
        if (verlauf.Fenster.Count > 0)
        {
            var anzahl = verlauf.Fenster.Count;
            builder.OpenElement(57, "svg");
            builder.AddAttribute(58, "class", "verlauf");
            // Each window takes one user unit of width and the height is 100 units;
            // preserveAspectRatio none stretches this grid to the element's size.
            builder.AddAttribute(59, "viewBox", "0 0 " + anzahl + " 100");
            builder.AddAttribute(60, "preserveAspectRatio", "none");
            builder.OpenElement(61, "title");
            builder.AddContent(62, Sprache.T(
                "Balkenhöhe: Verlust bis {0} % · grau: gleichzeitige Richtungen (bis {1})",
                verlustGrenze.ToString("0.#", Sprache.Kultur), richtungsGrenze));
            builder.CloseElement();
            for (var i = 0; i < anzahl; i++)
            {
                var fenster = verlauf.Fenster[i];
                // Grey load bar height in units out of 100: 3 Richtungen with a scale top of 6
                // gives 50.
                var last = fenster.Richtungen * 100d / richtungsGrenze;
                // Loss bar height spans at most 96 units with a minimum of 4 so any loss stays
                // visible: 2 % against a top of 10 gives 19.2, while 0.1 % gives 0.96 and is
                // raised to 4. Only a positive Verloren count draws it.
                var verlust = fenster.Verloren > 0
                    ? Math.Max(4d, fenster.VerlustProzent / verlustGrenze * 96d)
                    : 0d;
                builder.OpenElement(63, "g");
                // The verdict class colours the window, and "gewaehlt" is added when it compares
                // equal with Z.Zeitwahl.
                builder.AddAttribute(64, "class",
                    "fenster " + Klasse(fenster.Urteil) + " " + (Z.Zeitwahl == fenster ? "gewaehlt" : ""));
                // fenster is declared inside the loop body, so each handler selects its own
                // window.
                builder.AddAttribute(65, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.FensterWaehlen(fenster)));
                builder.OpenElement(66, "title");
                builder.AddContent(67, Fenstertext(fenster));
                builder.CloseElement();
                builder.AddMarkupContent(68, "\n                    ");
                // Full-height background rectangle, so the whole column can be clicked even where
                // no bar is drawn.
                builder.OpenElement(69, "rect");
                builder.AddAttribute(70, "x", i);
                builder.AddAttribute(71, "y", "0");
                builder.AddAttribute(72, "width", "1");
                builder.AddAttribute(73, "height", "100");
                builder.AddAttribute(74, "class", "flaeche");
                builder.CloseElement();
                builder.AddMarkupContent(75, "\n                    ");
                // Bars are inset by 0.08 on both sides with width 0.84, leaving a gap between
                // neighbouring windows.
                builder.OpenElement(76, "rect");
                builder.AddAttribute(77, "x", Zahl(i + 0.08));
                builder.AddAttribute(78, "y", Zahl(100d - last));
                builder.AddAttribute(79, "width", "0.84");
                builder.AddAttribute(80, "height", Zahl(last));
                builder.AddAttribute(81, "class", "last");
                builder.CloseElement();
                // The loss bar is drawn after the load bar and so lies on top of it; an occupied
                // window without lost packets gets a 2-unit base mark instead, and an empty window
                // shows only the background.
                if (verlust > 0d)
                {
                    builder.OpenElement(82, "rect");
                    builder.AddAttribute(83, "x", Zahl(i + 0.08));
                    builder.AddAttribute(84, "y", Zahl(100d - verlust));
                    builder.AddAttribute(85, "width", "0.84");
                    builder.AddAttribute(86, "height", Zahl(verlust));
                    builder.AddAttribute(87, "class", "verlust");
                    builder.CloseElement();
                }
                else if (fenster.Richtungen > 0)
                {
                    builder.OpenElement(88, "rect");
                    builder.AddAttribute(89, "x", Zahl(i + 0.08));
                    builder.AddAttribute(90, "y", "98");
                    builder.AddAttribute(91, "width", "0.84");
                    builder.AddAttribute(92, "height", "2");
                    builder.AddAttribute(93, "class", "grund");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(94, "\n        ");
            // The axis labels give the start of the first window and the end of the last one.
            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "zeitachse");
            builder.OpenElement(97, "span");
            builder.AddContent(98, Uhr(verlauf.Fenster[0].Von));
            builder.CloseElement();
            builder.AddMarkupContent(99, "\n            ");
            builder.OpenElement(100, "span");
            builder.AddContent(101, Uhr(verlauf.Fenster[^1].Bis));
            builder.CloseElement();
            builder.CloseElement();
        }

        // Tabelle: Anrufe im gewählten Fenster oder auffällige Fenster
        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "tabelle-rahmen");
        // A chosen window switches the table to that window's calls; without one it lists the
        // notable windows.
        var wahl = Z.Zeitwahl;
        if (wahl != null)
        {
            builder.OpenElement(104, "table");
            builder.AddAttribute(105, "class", "tabelle");
            builder.AddMarkupContent(106,
                "<colgroup><col style=\"width:92px\"><col><col><col style=\"width:70px\"><col style=\"width:136px\"></colgroup>\n                ");
            builder.OpenElement(107, "thead");
            builder.OpenElement(108, "tr");
            builder.OpenElement(109, "th");
            builder.AddContent(110, Sprache.T("Zeit"));
            builder.CloseElement();
            builder.OpenElement(111, "th");
            builder.AddContent(112, Sprache.T("Von"));
            builder.CloseElement();
            builder.OpenElement(113, "th");
            builder.AddContent(114, Sprache.T("An"));
            builder.CloseElement();
            builder.OpenElement(115, "th");
            builder.AddAttribute(116, "class", "rechts");
            builder.AddContent(117, Sprache.T("Dauer"));
            builder.CloseElement();
            builder.OpenElement(118, "th");
            builder.AddContent(119, Sprache.T("Urteil"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(120, "\n                ");
            builder.OpenElement(121, "tbody");
            // Each row opens the call in detail through Z.AnrufOeffnenAsync.
            foreach (var anruf in Richtungsverlauf.AnrufeIn(bericht, richtungen, wahl))
            {
                builder.OpenElement(122, "tr");
                builder.AddAttribute(123, "class", "klickbar");
                builder.AddAttribute(124, "title", Sprache.T("Anruf im Detail"));
                builder.AddAttribute(125, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.AnrufOeffnenAsync(anruf)));
                builder.OpenElement(126, "td");
                // Calls without a time get an empty cell.
                builder.AddContent(127, anruf.Zeit is { } zeit ? Uhr(zeit) : null);
                builder.CloseElement();
                builder.AddMarkupContent(128, "\n                            ");
                builder.OpenElement(129, "td");
                builder.AddContent(130, Z.Nummer(anruf, anruf.Von));
                builder.CloseElement();
                builder.AddMarkupContent(131, "\n                            ");
                builder.OpenElement(132, "td");
                builder.AddContent(133, Z.Nummer(anruf, anruf.An));
                builder.CloseElement();
                builder.AddMarkupContent(134, "\n                            ");
                builder.OpenElement(135, "td");
                builder.AddAttribute(136, "class", "rechts");
                // Duration in seconds, shown only for answered calls, as m:ss below one hour and
                // h:mm:ss from one hour: 75 gives 1:15 and 3725 gives 1:02:05; other calls show a
                // dash.
                builder.AddContent(137, anruf.Angenommen
                    ? TimeSpan.FromSeconds(anruf.Dauer).ToString(anruf.Dauer >= 3600 ? @"h\:mm\:ss" : @"m\:ss")
                    : "–");
                builder.CloseElement();
                builder.AddMarkupContent(138, "\n                            ");
                builder.OpenElement(139, "td");
                builder.AddAttribute(140, "class", Klasse(anruf.Urteil));
                builder.AddContent(141, Urteilstext(anruf));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(142, "table");
            builder.AddAttribute(143, "class", "tabelle");
            builder.AddMarkupContent(144,
                "<colgroup><col style=\"width:180px\"><col style=\"width:100px\"><col style=\"width:100px\"><col style=\"width:100px\"><col></colgroup>\n                ");
            builder.OpenElement(145, "thead");
            builder.OpenElement(146, "tr");
            builder.OpenElement(147, "th");
            builder.AddContent(148, Sprache.T("Zeitfenster"));
            builder.CloseElement();
            builder.OpenElement(149, "th");
            builder.AddAttribute(150, "class", "rechts");
            builder.AddContent(151, Sprache.T("Richtungen"));
            builder.CloseElement();
            builder.OpenElement(152, "th");
            builder.AddAttribute(153, "class", "rechts");
            builder.AddContent(154, Sprache.T("Verlust"));
            builder.CloseElement();
            builder.OpenElement(155, "th");
            builder.AddAttribute(156, "class", "rechts");
            builder.AddContent(157, Sprache.T("Jitter"));
            builder.CloseElement();
            builder.OpenElement(158, "th");
            builder.AddContent(159, Sprache.T("Urteil"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(160, "\n                ");
            builder.OpenElement(161, "tbody");
            // Notable windows are occupied ones with lost packets or a Mässig or Schlecht verdict,
            // ordered by loss percentage from highest down, at most 50 rows.
            var auffaellig = belegt
                .Where(f => f.Verloren > 0 || f.Urteil is Urteil.Maessig or Urteil.Schlecht)
                .OrderByDescending(f => f.VerlustProzent)
                .Take(50);
            foreach (var fenster in auffaellig)
            {
                builder.OpenElement(162, "tr");
                builder.AddAttribute(163, "class", "klickbar");
                builder.AddAttribute(164, "title", Sprache.T("Die Anrufe in diesem Zeitfenster"));
                // Clicking a row chooses the window, which switches this table to its calls on the
                // next render.
                builder.AddAttribute(165, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.FensterWaehlen(fenster)));
                builder.OpenElement(166, "td");
                builder.AddContent(167, Uhr(fenster.Von));
                builder.AddMarkupContent(168, " – ");
                builder.AddContent(169, Uhr(fenster.Bis));
                builder.CloseElement();
                builder.AddMarkupContent(170, "\n                            ");
                builder.OpenElement(171, "td");
                builder.AddAttribute(172, "class", "rechts");
                builder.AddContent(173, fenster.Richtungen);
                builder.CloseElement();
                builder.AddMarkupContent(174, "\n                            ");
                builder.OpenElement(175, "td");
                builder.AddAttribute(176, "class", "rechts");
                builder.AddContent(177, fenster.VerlustProzent.ToString("0.0", Sprache.Kultur));
                builder.AddContent(178, " %");
                builder.CloseElement();
                builder.AddMarkupContent(179, "\n                            ");
                builder.OpenElement(180, "td");
                builder.AddAttribute(181, "class", "rechts");
                builder.AddContent(182, fenster.JitterMs.ToString("0.0", Sprache.Kultur));
                builder.AddContent(183, " ms");
                builder.CloseElement();
                builder.AddMarkupContent(184, "\n                            ");
                builder.OpenElement(185, "td");
                builder.AddAttribute(186, "class", Klasse(fenster.Urteil));
                builder.AddContent(187, Urteilstext(fenster.Urteil));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Der Verlauf je Quelle einmal.
    /// </summary>
    private Richtungsverlauf Verlauf(IReadOnlyCollection<RtpStream> r)
    {
        // Rebuilds only when nothing is cached or Z.Richtungen returns a different instance; a
        // collection changed in place keeps the old Verlauf, so the state must hand out a new
        // collection when the streams change.
        if (_verlauf == null || !ReferenceEquals(_quelle, r))
        {
            _quelle = r;
            _verlauf = Richtungsverlauf.Bauen(r);
        }
        return _verlauf;
    }

    /// <summary>
    /// Ziel gewählt.
    /// </summary>
    private void Gewaehlt(ChangeEventArgs e)
    {
        // A null value becomes the empty string; when no target has that key, or Z.Bild is null,
        // FirstOrDefault yields null and RichtungZeigen receives null, as for the first option.
        var schluessel = e.Value?.ToString() ?? "";
        Z.RichtungZeigen(
            Z.Bild?.Ziele.FirstOrDefault(z => z.Schluessel == schluessel));
    }

    /// <summary>
    /// SVG coordinates need a dot as decimal sign whatever the UI culture, hence the invariant
    /// culture; one decimal rounds, so 2.08 becomes "2.1".
    /// </summary>
    private static string Zahl(double x)
    {
        return x.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Twelve-hour clock with AM/PM for English, twenty-four-hour clock otherwise.
    /// </summary>
    private static string Uhr(DateTime t)
    {
        return t.ToString(Sprache.IstEnglisch ? "h:mm:ss tt" : "HH:mm:ss",
            Sprache.Kultur);
    }

    /// <summary>
    /// Passes minutes from one minute up and seconds below: 90 s passes 1.5 to the minute text, 30
    /// s passes 30 to the seconds text.
    /// </summary>
    private static string Schritt(TimeSpan s)
    {
        return s.TotalMinutes >= 1
            ? Sprache.T("{0} min", s.TotalMinutes)
            : Sprache.T("{0} s", s.TotalSeconds);
    }

    /// <summary>
    /// CSS class per verdict; any other value, such as Unbewertet, gets "neben".
    /// </summary>
    private static string Klasse(Urteil u)
    {
        return u switch
        {
            Urteil.Gut => "gut",
            Urteil.Maessig => "maessig",
            Urteil.Schlecht => "schlecht",
            _ => "neben",
        };
    }

    /// <summary>
    /// Any verdict other than the three named ones is shown as a dash.
    /// </summary>
    private static string Urteilstext(Urteil u)
    {
        return u switch
        {
            Urteil.Gut => Sprache.T("Gut"),
            Urteil.Maessig => Sprache.T("Mässig"),
            Urteil.Schlecht => Sprache.T("Schlecht"),
            _ => "–",
        };
    }

    /// <summary>
    /// An unrated call that was not answered reads "Nicht angenommen" instead of a dash.
    /// </summary>
    private static string Urteilstext(Anrufzeile a)
    {
        return a.Urteil == Urteil.Unbewertet && !a.Angenommen
            ? Sprache.T("Nicht angenommen")
            : Urteilstext(a.Urteil);
    }

    /// <summary>
    /// Der Hinweis im Fenster.
    /// </summary>
    private static string Fenstertext(Zeitfenster f)
    {
        // Empty windows show only their time range; occupied ones add Richtungen, loss and jitter
        // on a second line, and MOS only when the window has a value for it.
        return f.Richtungen == 0
            ? Uhr(f.Von) + " – " + Uhr(f.Bis)
            : Uhr(f.Von) + " – " + Uhr(f.Bis) + "\n"
              + Sprache.T("{0} Richtungen · Verlust {1} % · Jitter {2} ms",
                  f.Richtungen,
                  f.VerlustProzent.ToString("0.0", Sprache.Kultur),
                  f.JitterMs.ToString("0.0", Sprache.Kultur))
              + (f.Mos is { } m ? " · MOS " + m.ToString("0.0", Sprache.Kultur) : "");
    }

    protected override void OnInitialized()
    {
        // Paired with the removal in Dispose; without it the page would not react to changes in Z.
        Z.Geaendert += Neu;
    }

    private void Neu()
    {
        // InvokeAsync puts StateHasChanged on the renderer's dispatcher, since Geaendert may be
        // raised from another thread.
        InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        // Removes the handler so Z no longer references this component or asks it to render after
        // it is gone.
        Z.Geaendert -= Neu;
    }
}

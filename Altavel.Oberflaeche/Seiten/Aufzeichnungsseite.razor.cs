/*
 * Renders the recording page as a hand-built Blazor render tree over one injected Zustand: the
 * page reads every value from it, writes form edits straight into the objects it exposes and hands
 * every click to its methods. OnInitialized subscribes to Zustand.Geaendert and Dispose
 * unsubscribes, so any change the Zustand announces redraws the page without the page tracking it.
 * BuildRenderTree walks fixed stages in order: a placeholder, a setup button, the toolbar, the
 * coupled-machine table, the coupling panel, the selected remote server with its workplaces, the
 * jobs of the displayed service and the editor for the chosen job. Static helpers at the end turn
 * sizes, rates, durations and states into the localized cell texts.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Altavel.Kern;
using Altavel.Kern.Aufzeichnung;
using Altavel.Oberflaeche.Dienste;

namespace Altavel.Oberflaeche.Seiten;

/// <summary>
/// Aufzeichnung (F046). Der Dienst nimmt von selbst auf, diese Seite
/// richtet ihn einmal ein, zeigt den Lauf, liest Aufnahmen aus. Mehrere
/// Aufträge je nach Netzwerkkarte — je ein Auftrag je Netz
/// (F231–F237).
/// </summary>
public class Aufzeichnungsseite : ComponentBase, IDisposable
{
    /// <summary>
    /// Option values for the "Nach Empfang" select, which edits the boolean NachEmpfangLoeschen
    /// through strings because option values are text. The handler maps exactly Loeschen to true
    /// and every other value, including a missing one, to false.
    /// </summary>
    private const string Loeschen = "loeschen";
    private const string Behalten = "behalten";

    /// <summary>
    /// Injected by the framework before OnInitialized runs; the null! initializer only quiets the
    /// nullable check. The page uses it only in KopierenAsync, for the browser clipboard call.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    /// <summary>
    /// The injected Zustand that every section reads and every button calls into. Besides it the
    /// page keeps no state of its own, only values derived while rendering.
    /// </summary>
    [Inject] private Zustand Z { get; set; } = null!;

    /// <summary>
    /// Monday-first order for the day checkboxes of the maintenance window and the weekly schedule.
    /// The DayOfWeek enum starts with Sunday as 0, so looping over the enum itself would put Sunday
    /// first.
    /// </summary>
    private static readonly DayOfWeek[] Wochentage =
    [
            DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
        DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday
    ];

    /// <summary>
    /// Subscribes once per component instance. Dispose removes the same handler, so the two must
    /// stay paired if the handler changes.
    /// </summary>
    protected override void OnInitialized()
    {
        Z.Geaendert += Neu;
    }

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher, so the handler works
    /// whichever thread raises Geaendert; a direct StateHasChanged call from a thread outside the
    /// dispatcher is rejected by Blazor. The returned task is not awaited.
    /// </summary>
    private void Neu() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Without this unsubscription the Zustand's event would keep a reference to the disposed page
    /// and go on calling Neu on it.
    /// </summary>
    public void Dispose()
    {
        Z.Geaendert -= Neu;
    }

    /// <summary>
    /// Tooltip for every license-gated control while Lizenz.Gueltig is false. As an
    /// expression-bodied property it calls Sprache.T on each access instead of holding a value
    /// computed once.
    /// </summary>
    private static string OhneLizenz =>
        Sprache.T("Ohne Lizenz zeigt Altavel alles am Beispiel-Mitschnitt. Eigene Mitschnitte öffnen und aufzeichnen braucht eine Lizenz.");

    /// <summary>Setzt einen Wert in eine PowerShell-Zeichenkette in einfachen Anführungszeichen.</summary>
    private static string PsText(string? s) =>
        (s ?? "").Replace("'", "''").Replace("‘", "‘‘").Replace("’", "’’");

    /// <summary>
    /// Each builder call carries a sequence number that the Blazor diff uses to match output
    /// between renders. The numbers must stay fixed for a given source position and rise through
    /// the method; inside loops the same numbers repeat each iteration, which the diff handles as
    /// repeated content. New markup needs new numbers, never renumbered ones. Every OpenElement
    /// needs its CloseElement on the same path, including before each early return.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // While DienstGefragt is false only a placeholder is rendered and nothing after it runs.
        if (!Z.DienstGefragt)
        {
            builder.AddMarkupContent(0, "<div class=\"leer\"><span class=\"neben\">…</span></div>");
            return;
        }

        Dienststand? dienst = Z.Dienst;
        // With DienstGefragt set but no Dienststand, the page shows only the logo and the setup
        // button and stops here.
        if (dienst == null)
        {
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "leer");
            builder.AddMarkupContent(3, "<img src=\"_content/Altavel.Oberflaeche/marke/altavel-logo.svg\" alt=\"Altavel\" class=\"leer-logo\">\n        ");
            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "class", "knopf haupt gross");
            // Disabled while DienstArbeitet is true, as are the update and remove buttons further
            // on, so a second service action cannot be started while one is running.
            builder.AddAttribute(6, "disabled", Z.DienstArbeitet);
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Z.DienstEinrichtenAsync));
            builder.AddAttribute(8, "title", Sprache.T("Einmal mit Administrator-Bestätigung: Der Dienst zeichnet nach Zeitplan auf, auch wenn niemand angemeldet ist"));
            builder.AddContent(9, Sprache.T("Aufzeichnungsdienst einrichten …"));
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // The machine picked in the table, or null for this PC. It decides below whether the
        // server panel, the "antwortet nicht" notice and the remote-only editor fields are
        // rendered, and it prefixes the tool line with the server name.
        Rechnerstand? fern = Z.GewaehlterRechner;

        // Werkzeugleiste
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "werkzeug");
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "class", "knopf");
        // Coupling needs a valid license, and the button stays disabled while a coupling panel is
        // already open (Kopplung not null), so only one coupling is edited at a time.
        builder.AddAttribute(14, "disabled", !Z.Lizenz.Gueltig || Z.Kopplung != null);
        builder.AddAttribute(15, "title", Z.Lizenz.Gueltig
            ? Sprache.T("Einen Server mit eigenem Aufzeichnungsdienst koppeln — dieser PC holt dessen Aufnahmen ab")
            : OhneLizenz);
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Z.KopplungOeffnen));
        builder.AddContent(17, Sprache.T("Server koppeln …"));
        builder.CloseElement();
        // The Chrome button has two forms. With ChromeZuletzt null it opens the extension info.
        // Once ChromeZuletzt has a value it opens the collected calls with their count in the
        // label; this form is license-gated and disabled while Liest is true.
        if (Z.ChromeZuletzt == null)
        {
            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "class", "knopf");
            builder.AddAttribute(20, "title", Z.ChromeTitel);
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Z.ChromeErweiterungZeigen));
            builder.AddContent(22, Sprache.T("Chrome-Erweiterung …"));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "class", "knopf");
            builder.AddAttribute(25, "disabled", !Z.Lizenz.Gueltig || Z.Liest);
            builder.AddAttribute(26, "title", Z.Lizenz.Gueltig ? Z.ChromeTitel : OhneLizenz);
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Z.ChromeAnrufeOeffnenAsync));
            builder.AddContent(28, Sprache.T("Anrufe aus Chrome ({0})", Z.ChromeAnrufe));
            builder.CloseElement();
        }
        builder.OpenElement(29, "span");
        builder.AddAttribute(30, "class", "rechtsbuendig");
        // Shown only when DienstVeraltet is true. It calls the same DienstEinrichtenAsync as the
        // first setup, and its tooltip shows the version the running service reports.
        if (Z.DienstVeraltet)
        {
            builder.OpenElement(31, "button");
            builder.AddAttribute(32, "class", "knopf update");
            builder.AddAttribute(33, "disabled", Z.DienstArbeitet);
            builder.AddAttribute(34, "title", Sprache.T("Der Dienst läuft noch mit Version {0}", dienst.Version));
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Z.DienstEinrichtenAsync));
            builder.AddContent(36, Sprache.T("Dienst aktualisieren …"));
            builder.CloseElement();
        }
        builder.OpenElement(37, "button");
        builder.AddAttribute(38, "class", "knopf flach");
        builder.AddAttribute(39, "disabled", Z.DienstArbeitet);
        // The tooltip states the recordings stay; the click itself only calls
        // DienstEntfernenAsync.
        builder.AddAttribute(40, "title", Sprache.T("Dienst anhalten und austragen — die Aufnahmen bleiben"));
        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Z.DienstEntfernenAsync));
        builder.AddContent(42, Sprache.T("Dienst entfernen …"));
        builder.CloseElement();
        // Closes the right-aligned span, then the toolbar div.
        builder.CloseElement();
        builder.CloseElement();

        // Gekoppelte Rechner
        if (Z.Rechnerliste.Count > 0)
        {
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "tabelle-rahmen rechner");
            builder.OpenElement(45, "table");
            builder.AddAttribute(46, "class", "tabelle");
            // Seven columns: six with fixed widths and a last one without width that takes the
            // rest, matching the seven header cells below.
            builder.AddMarkupContent(47, "<colgroup><col style=\"width:21%\"><col style=\"width:17%\"><col style=\"width:8%\"><col style=\"width:10%\"><col style=\"width:15%\"><col style=\"width:9%\"><col></colgroup>\n                ");
            builder.OpenElement(48, "thead");
            builder.OpenElement(49, "tr");
            builder.OpenElement(50, "th");
            builder.AddContent(51, Sprache.T("Rechner"));
            builder.CloseElement();
            builder.OpenElement(52, "th");
            builder.AddContent(53, Sprache.T("Zustand"));
            builder.CloseElement();
            builder.OpenElement(54, "th");
            builder.AddContent(55, Sprache.T("Fassung"));
            builder.CloseElement();
            builder.OpenElement(56, "th");
            builder.AddContent(57, Sprache.T("Aufträge"));
            builder.CloseElement();
            builder.OpenElement(58, "th");
            builder.AddContent(59, Sprache.T("Übertragung"));
            builder.CloseElement();
            builder.OpenElement(60, "th");
            builder.AddContent(61, Sprache.T("Eingang"));
            builder.CloseElement();
            builder.AddMarkupContent(62, "<th></th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(63, "\n                ");
            builder.OpenElement(64, "tbody");

            builder.OpenElement(65, "tr");
            // The local row counts as selected when RechnerGewaehlt is null, and clicking it
            // passes null to RechnerWaehlen. Remote rows compare RechnerGewaehlt with their own
            // Kennung instead.
            builder.AddAttribute(66, "class", "klickbar " + (Z.RechnerGewaehlt == null ? "gewaehlt" : ""));
            builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.RechnerWaehlen(null)));
            builder.OpenElement(68, "td");
            builder.AddContent(69, Sprache.T("Dieser PC"));
            builder.CloseElement();
            builder.AddMarkupContent(70, "\n                        ");
            builder.OpenElement(71, "td");
            builder.AddAttribute(72, "class", "ok");
            builder.AddMarkupContent(73, "● ");
            builder.AddContent(74, Sprache.T("läuft"));
            builder.CloseElement();
            builder.AddMarkupContent(75, "\n                        ");
            builder.OpenElement(76, "td");
            builder.AddContent(77, dienst.Version);
            builder.CloseElement();
            builder.AddMarkupContent(78, "\n                        ");
            builder.OpenElement(79, "td");
            // Running jobs against configured jobs of the local service, via Aktiv.
            builder.AddContent(80, Aktiv(dienst));
            builder.CloseElement();
            builder.AddMarkupContent(81, "\n                        ");
            // The transfer and inbox columns are not filled for this PC: both show a dash and the
            // action cell stays empty.
            builder.AddMarkupContent(82, "<td class=\"neben\">–</td>\n                        ");
            builder.AddMarkupContent(83, "<td class=\"neben\">–</td>\n                        <td></td>");
            builder.CloseElement();

            foreach (Rechnerstand r in Z.Rechnerliste)
            {
                builder.OpenElement(84, "tr");
                // Selection is matched by Kennung, so a row stays highlighted even when the list
                // holds a new Rechnerstand object for the same machine.
                builder.AddAttribute(85, "class", "klickbar " + (Z.RechnerGewaehlt == r.Rechner.Kennung ? "gewaehlt" : ""));
                // The tooltip joins address, port and the shortened certificate fingerprint from
                // Ausweis.Kurz, so two machines with equal names can be told apart by their
                // endpoint and certificate.
                builder.AddAttribute(86, "title", $"{r.Rechner.Adresse}:{r.Rechner.Port} · {Ausweis.Kurz(r.Rechner.Fingerabdruck)}");
                builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    // Clicks on a row that is still coupling (Koppelt) are ignored, so only a
                    // finished coupling can be selected. The foreach variable r is fresh per
                    // iteration, so each row's handler refers to its own entry.
                    if (!r.Koppelt) Z.RechnerWaehlen(r.Rechner.Kennung);
                }));
                builder.OpenElement(88, "td");
                // A machine without a name shows its address instead; the address then appears
                // twice, once as the name and once in the grey suffix.
                builder.AddContent(89, r.Rechner.Name.Length > 0 ? r.Rechner.Name : r.Rechner.Adresse);
                builder.OpenElement(90, "span");
                builder.AddAttribute(91, "class", "neben klein");
                builder.AddMarkupContent(92, " · ");
                builder.AddContent(93, r.Rechner.Adresse);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(94, "\n                            ");
                builder.OpenElement(95, "td");
                // Coupling takes priority over reachability: a machine that is coupling shows
                // "maessig" even when Erreichbar is false. Otherwise the class is "ok" when
                // reachable and "schlecht" when not. The tooltip carries the translated error only
                // when Fehler is non-empty.
                builder.AddAttribute(96, "class", r.Koppelt ? "maessig" : r.Erreichbar ? "ok" : "schlecht");
                builder.AddAttribute(97, "title", r.Fehler.Length > 0 ? Sprache.T(r.Fehler) : "");
                builder.AddContent(98, Rechnerzustand(r));
                builder.CloseElement();
                builder.AddMarkupContent(99, "\n                            ");
                builder.OpenElement(100, "td");
                // Highlights the version cell when Verfuegbar holds a release for that machine.
                // The tooltip names it and points to the server panel below, which holds the
                // update button.
                builder.AddAttribute(101, "class", r.Verfuegbar != null ? "maessig" : "");
                builder.AddAttribute(102, "title", r.Verfuegbar is { } bereit
                    ? Sprache.T("Fassung {0} liegt bereit — siehe Kasten unten", bereit)
                    : "");
                builder.AddContent(103, r.Version.Length > 0 ? r.Version : "–");
                builder.CloseElement();
                builder.AddMarkupContent(104, "\n                            ");
                builder.OpenElement(105, "td");
                // Without a Stand the job count shows a dash; with one, Aktiv counts its running
                // jobs against its configured jobs.
                builder.AddContent(106, r.Stand is { } stand ? Aktiv(stand) : "–");
                builder.CloseElement();
                builder.AddMarkupContent(107, "\n                            ");
                builder.OpenElement(108, "td");
                // Uebertragung picks one text by priority: coupling, update progress, running
                // fetch, waiting files, or "alles da".
                builder.AddContent(109, Uebertragung(r));
                builder.CloseElement();
                builder.AddMarkupContent(110, "\n                            ");
                builder.OpenElement(111, "td");
                builder.AddAttribute(112, "title", r.Eingang);
                // While coupling, a dash replaces the inbox size; the title still shows the
                // Eingang text.
                builder.AddContent(113, r.Koppelt ? "–" : Groesse(r.EingangBytes));
                builder.CloseElement();
                builder.AddMarkupContent(114, "\n                            ");
                builder.OpenElement(115, "td");
                builder.AddAttribute(116, "class", "rechts");
                // Stops clicks on the buttons in this cell from bubbling up to the row, whose
                // handler would otherwise also select the machine.
                builder.AddEventStopPropagationAttribute(117, "onclick", true);
                // Fetch and uncouple are offered only after coupling has finished. Both pass the
                // row's Rechnerstand to the Zustand; the row itself is not changed here.
                if (!r.Koppelt)
                {
                    builder.OpenElement(118, "button");
                    builder.AddAttribute(119, "class", "knopf flach klein");
                    builder.AddAttribute(120, "title", Sprache.T("Nicht auf den nächsten Takt warten — jetzt fragen und abholen"));
                    builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.JetztAbholenAsync(r)));
                    builder.AddContent(122, Sprache.T("holen"));
                    builder.CloseElement();
                    builder.AddMarkupContent(123, "\n                                    ");
                    builder.OpenElement(124, "button");
                    builder.AddAttribute(125, "class", "knopf flach klein");
                    builder.AddAttribute(126, "title", Sprache.T("Kopplung lösen — der Server bedient diesen PC nicht mehr; die abgeholten Aufnahmen bleiben"));
                    builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.EntkoppelnAsync(r)));
                    builder.AddContent(128, Sprache.T("entkoppeln"));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Kopplung eines Servers
        Zustand.Kopplungsangabe? kp = Z.Kopplung;
        if (kp != null)
        {
            // KopplungsStand looks up the Rechnerstand belonging to this coupling and may return
            // null, so every use below goes through ?. or a null check.
            Rechnerstand? kopplungsstand = Z.KopplungsStand(kp);
            builder.OpenElement(129, "div");
            builder.AddAttribute(130, "class", "auftrag kopplung");
            builder.OpenElement(131, "div");
            builder.AddAttribute(132, "class", "kopfzeile");
            builder.OpenElement(133, "strong");
            builder.AddContent(134, Sprache.T("Server koppeln"));
            builder.CloseElement();
            builder.AddMarkupContent(135, "\n                ");
            builder.OpenElement(136, "span");
            builder.AddAttribute(137, "class", "rechtsbuendig");
            builder.OpenElement(138, "button");
            builder.AddAttribute(139, "class", "knopf flach");
            builder.AddAttribute(140, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Z.KopplungSchliessen));
            builder.AddContent(141, Sprache.T("Abbrechen"));
            builder.CloseElement();
            // The plain Koppeln button disappears while the coupling runs (Laeuft), whereas
            // Abbrechen and the installer download stay. Both coupling buttons need a non-blank
            // address.
            if (!kp.Laeuft)
            {
                builder.OpenElement(142, "button");
                builder.AddAttribute(143, "class", "knopf");
                builder.AddAttribute(144, "disabled", string.IsNullOrWhiteSpace(kp.Adresse));
                builder.AddAttribute(145, "title", Sprache.T("Nur koppeln — den Befehl tippst du auf dem Server selbst"));
                builder.AddAttribute(146, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Z.KopplungStartenAsync));
                builder.AddContent(147, Sprache.T("Koppeln"));
                builder.CloseElement();
            }
            builder.OpenElement(148, "button");
            builder.AddAttribute(149, "class", "knopf haupt");
            builder.AddAttribute(150, "disabled", string.IsNullOrWhiteSpace(kp.Adresse));
            // The tooltip mentions the --still switch for a silent run; the button itself only
            // calls ServerInstallerSpeichernAsync.
            builder.AddAttribute(151, "title", Sprache.T("Eine Datei für den Server, Code schon drin: dort doppelklicken (oder still mit --still starten) — Altavel richtet ein und koppelt"));
            builder.AddAttribute(152, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Z.ServerInstallerSpeichernAsync));
            builder.AddContent(153, Sprache.T("Server-Installer herunterladen"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(154, "\n            ");
            builder.OpenElement(155, "div");
            builder.AddAttribute(156, "class", "formular");
            builder.OpenElement(157, "span");
            builder.AddAttribute(158, "class", "name");
            builder.AddContent(159, Sprache.T("Adresse"));
            builder.CloseElement();
            builder.AddMarkupContent(160, "\n                ");
            builder.OpenElement(161, "input");
            builder.AddAttribute(162, "value", kp.Adresse);
            builder.AddAttribute(163, "placeholder", "192.0.2.10");
            // All three inputs lock while the coupling runs, so address, name and port cannot
            // change under a coupling in progress.
            builder.AddAttribute(164, "disabled", kp.Laeuft);
            builder.AddAttribute(165, "title", Sprache.T("IP-Adresse oder Name des Servers, so wie dieser PC ihn erreicht"));
            // The address uses oninput, not onchange: each keystroke updates kp.Adresse and
            // re-renders, so both buttons above enable as soon as the text is non-blank, without
            // leaving the field first.
            builder.AddAttribute(166, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
            {
                // A missing value becomes an empty string, which keeps both coupling buttons
                // disabled.
                kp.Adresse = e.Value?.ToString() ?? string.Empty;
                Z.Bearbeiten();
            }));
            builder.CloseElement();
            builder.AddMarkupContent(167, "\n                ");
            builder.OpenElement(168, "span");
            builder.AddAttribute(169, "class", "name");
            builder.AddContent(170, Sprache.T("Name"));
            builder.CloseElement();
            builder.AddMarkupContent(171, "\n                ");
            builder.OpenElement(172, "input");
            builder.AddAttribute(173, "value", kp.Name);
            builder.AddAttribute(174, "placeholder", Sprache.T("wie der Server heisst"));
            builder.AddAttribute(175, "disabled", kp.Laeuft);
            // The name commits only on change, that is on blur or Enter, unlike the address.
            builder.AddAttribute(176, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
            {
                kp.Name = e.Value?.ToString() ?? string.Empty;
                Z.Bearbeiten();
            }));
            builder.CloseElement();
            builder.AddMarkupContent(177, "\n                ");
            builder.OpenElement(178, "span");
            builder.AddAttribute(179, "class", "name");
            builder.AddContent(180, Sprache.T("Port"));
            builder.CloseElement();
            builder.AddMarkupContent(181, "\n                ");
            builder.OpenElement(182, "input");
            builder.AddAttribute(183, "type", "number");
            builder.AddAttribute(184, "class", "zahl");
            builder.AddAttribute(185, "min", "1");
            builder.AddAttribute(186, "max", "65535");
            builder.AddAttribute(187, "value", kp.Port);
            builder.AddAttribute(188, "disabled", kp.Laeuft);
            builder.AddAttribute(189, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
            {
                // Non-numeric input leaves Port unchanged; numbers are clamped to the port range,
                // so 0 becomes 1 and 70000 becomes 65535. An EventCallback bound to this page
                // re-renders it after the handler, so the field then shows the stored value again.
                if (int.TryParse(e.Value?.ToString(), out int port)) kp.Port = Math.Clamp(port, 1, 65535);
                Z.Bearbeiten();
            }));
            builder.CloseElement();
            builder.AddMarkupContent(190, "\n                ");
            builder.OpenElement(191, "span");
            builder.AddAttribute(192, "class", "name");
            builder.AddContent(193, Sprache.T("Code"));
            builder.CloseElement();
            builder.AddMarkupContent(194, "\n                ");
            builder.OpenElement(195, "span");
            builder.AddAttribute(196, "class", "code");
            // The code is display only; the tooltip states it holds once and for 60 minutes.
            builder.AddAttribute(197, "title", Sprache.T("Gilt einmal und 60 Minuten"));
            builder.AddContent(198, kp.Code);
            builder.CloseElement();
            builder.AddMarkupContent(199, "\n                ");
            builder.OpenElement(200, "span");
            builder.AddAttribute(201, "class", "name");
            builder.AddContent(202, Sprache.T("Auf dem Server"));
            builder.CloseElement();
            builder.AddMarkupContent(203, "\n                ");
            builder.OpenElement(204, "span");
            builder.AddAttribute(205, "class", "zeile");
            builder.OpenElement(206, "code");
            builder.AddAttribute(207, "class", "befehl");
            builder.AddContent(208, kp.Befehl);
            builder.CloseElement();
            builder.AddMarkupContent(209, "\n                    ");
            builder.OpenElement(210, "button");
            builder.AddAttribute(211, "class", "knopf flach klein");
            // kp is captured, so the handler reads kp.Befehl at click time and copies the command
            // shown beside it.
            builder.AddAttribute(212, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => KopierenAsync(kp.Befehl)));
            builder.AddContent(213, Sprache.T("kopieren"));
            builder.CloseElement();
            builder.AddMarkupContent(214, "\n                    ");
            builder.OpenElement(215, "button");
            builder.AddAttribute(216, "class", "knopf flach klein");
            builder.AddAttribute(217, "title", Sprache.T("Die Datei zeigen, die auf den Server muss — eine einzelne Datei, ohne Installation"));
            // AgentZeigen is the Zustand call behind this button; the page passes it nothing.
            builder.AddAttribute(218, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Z.AgentZeigen));
            builder.AddContent(219, Sprache.T("Altavel.Agent.exe zeigen"));
            builder.CloseElement();
            builder.CloseElement();

            // The "Vom PC laden" block needs a non-empty link list and a checksum. If either is
            // missing the whole block, PowerShell line included, is left out, so that line is
            // never built without a hash to compare.
            List<string>? links = kopplungsstand?.InstallerLinks;
            // kopplungsstand! holds here because links came from it and is non-null.
            if (links != null && links.Count > 0 && kopplungsstand!.InstallerSha is { } sha)
            {
                // One PowerShell line: download links[0] into the temp folder under
                // InstallerDatei, compare the file's Get-FileHash (SHA-256 by default) with sha
                // using -eq, which ignores case, and start the file elevated only on a match, else
                // print a notice. Each inserted value goes through PsText, which doubles every
                // single-quote form so the value stays one quoted literal; it's becomes it''s. The
                // doubled braces are escaped braces of the C# interpolated string.
                string ps = $"$f=Join-Path $env:TEMP '{PsText(kopplungsstand.InstallerDatei)}'; Invoke-WebRequest '{PsText(links[0])}' -OutFile $f; if ((Get-FileHash $f).Hash -eq '{PsText(sha)}') {{ Start-Process $f -Verb RunAs }} else {{ 'Pruefsumme falsch' }}";
                builder.OpenElement(220, "span");
                builder.AddAttribute(221, "class", "name");
                builder.AddContent(222, Sprache.T("Vom PC laden"));
                builder.CloseElement();
                builder.AddMarkupContent(223, "\n                    ");
                builder.OpenElement(224, "span");
                builder.AddAttribute(225, "class", "zeile");
                builder.OpenElement(226, "code");
                builder.AddAttribute(227, "class", "befehl");
                // The code box shows only the first link; its title lists all links, one per line.
                builder.AddAttribute(228, "title", string.Join("\n", links));
                builder.AddContent(229, links[0]);
                builder.CloseElement();
                builder.AddMarkupContent(230, "\n                        ");
                builder.OpenElement(231, "button");
                builder.AddAttribute(232, "class", "knopf flach klein");
                // Copies links[0], the same URL the PowerShell line downloads.
                builder.AddAttribute(233, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => KopierenAsync(links[0])));
                builder.AddContent(234, Sprache.T("kopieren"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(235, "\n                    ");
                builder.AddMarkupContent(236, "<span class=\"name\">PowerShell</span>\n                    ");
                builder.OpenElement(237, "span");
                builder.AddAttribute(238, "class", "zeile");
                builder.OpenElement(239, "code");
                builder.AddAttribute(240, "class", "befehl lang");
                builder.AddAttribute(241, "title", Sprache.T("Lädt den Installer, vergleicht die Prüfsumme und startet ihn als Administrator — sicherer als der Link im Browser"));
                builder.AddContent(242, ps);
                builder.CloseElement();
                builder.AddMarkupContent(243, "\n                        ");
                builder.OpenElement(244, "button");
                builder.AddAttribute(245, "class", "knopf flach klein");
                builder.AddAttribute(246, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => KopierenAsync(ps)));
                builder.AddContent(247, Sprache.T("kopieren"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // Same link test as above but without the checksum, so this hint can show even when
            // the download block is hidden.
            if (kopplungsstand?.InstallerLinks is { Count: > 0 })
            {
                builder.OpenElement(248, "div");
                builder.AddAttribute(249, "class", "neben klein");
                builder.AddContent(250, Sprache.T("Auf dem Server den Link im Browser öffnen oder die PowerShell-Zeile einfügen. Der Link gilt, bis gekoppelt ist (höchstens 60 Minuten)."));
                builder.CloseElement();
            }
            // Installer holds the path of a saved server installer. Once set, its file name
            // replaces the generic instructions, and the full path goes into the title.
            if (kp.Installer is { } installer)
            {
                builder.OpenElement(251, "div");
                builder.AddAttribute(252, "class", "ok");
                builder.AddAttribute(253, "title", installer);
                builder.AddContent(254, Sprache.T("Installer liegt bereit: {0} — auf den Server kopieren und doppelklicken; still: mit --still starten", Path.GetFileName(installer)));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(255, "div");
                builder.AddAttribute(256, "class", "neben klein");
                builder.AddContent(257, Sprache.T("Am einfachsten: «Server-Installer herunterladen», auf den Server kopieren, doppelklicken. Oder Altavel.Agent.exe dorthin kopieren und den Befehl als Administrator ausführen."));
                builder.CloseElement();
            }
            // While the coupling runs a waiting notice is shown. A non-empty Fehler from the
            // matching Rechnerstand switches the class to "maessig" and appends the translated
            // error.
            if (kp.Laeuft)
            {
                string? fehler = kopplungsstand?.Fehler;
                bool mitFehler = fehler != null && fehler.Length > 0;
                builder.OpenElement(258, "div");
                builder.AddAttribute(259, "class", mitFehler ? "maessig" : "neben");
                builder.AddContent(260, Sprache.T("Wartet auf den Server …"));
                builder.AddContent(261, " ");
                // fehler! holds here because mitFehler is only true for a non-null, non-empty
                // text.
                builder.AddContent(262, mitFehler ? " · " + Sprache.T(fehler!) : "");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Gewählter ferner Server
        if (fern != null && Z.Kopplung == null)
        {
            // w is the machine's own Wartung object. The handlers below change it in place and
            // then send the whole machine with WartungSetzenAsync, so the shown value and the sent
            // value are the same object.
            Wartung w = fern.Rechner.Wartung;
            builder.OpenElement(263, "div");
            builder.AddAttribute(264, "class", "auftrag server");
            builder.OpenElement(265, "div");
            builder.AddAttribute(266, "class", "kopfzeile");
            builder.OpenElement(267, "strong");
            builder.AddContent(268, fern.Rechner.Name);
            builder.CloseElement();
            builder.AddMarkupContent(269, "\n                ");
            builder.OpenElement(270, "span");
            builder.AddAttribute(271, "class", "neben klein");
            builder.AddAttribute(272, "title", Sprache.T("Fingerabdruck seines Zertifikats — jede Verbindung muss genau diesen zeigen"));
            builder.AddContent(273, fern.Rechner.Adresse);
            builder.AddContent(274, ":");
            builder.AddContent(275, fern.Rechner.Port);
            builder.AddMarkupContent(276, " · ");
            builder.AddContent(277, Ausweis.Kurz(fern.Rechner.Fingerabdruck));
            builder.CloseElement();
            builder.AddMarkupContent(278, "\n                ");
            builder.OpenElement(279, "span");
            builder.AddAttribute(280, "class", "rechtsbuendig");
            builder.OpenElement(281, "button");
            builder.AddAttribute(282, "class", "knopf flach");
            builder.AddAttribute(283, "title", Sprache.T("Kopplung lösen — der Server bedient diesen PC nicht mehr; die abgeholten Aufnahmen bleiben"));
            builder.AddAttribute(284, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.EntkoppelnAsync(fern)));
            builder.AddContent(285, Sprache.T("Entkoppeln"));
            builder.CloseElement();
            // Remote update is offered only when Verfuegbar holds a release and the server's
            // version, read by Fassung.Lesen, is at least Abholer.AbFernupdate. Servers below that
            // get a text hint further down instead. The button is disabled while a transfer runs
            // (Uebertraegt).
            if (fern.Verfuegbar is { } neueFassung && Fassung.Lesen(fern.Version) >= Abholer.AbFernupdate)
            {
                builder.OpenElement(286, "button");
                builder.AddAttribute(287, "class", "knopf haupt");
                builder.AddAttribute(288, "disabled", fern.Uebertraegt);
                builder.AddAttribute(289, "title", Sprache.T("Fassung {0} jetzt übertragen; eingespielt wird, sobald dort kein Auftrag aufzeichnet", neueFassung));
                builder.AddAttribute(290, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.ServerAktualisierenAsync(fern)));
                builder.AddContent(291, Sprache.T("Auf {0} aktualisieren", neueFassung));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(292, "\n            ");
            builder.OpenElement(293, "div");
            builder.AddAttribute(294, "class", "formular");
            builder.OpenElement(295, "span");
            builder.AddAttribute(296, "class", "name");
            builder.AddContent(297, Sprache.T("Aktualisieren"));
            builder.CloseElement();
            builder.AddMarkupContent(298, "\n                ");
            builder.OpenElement(299, "span");
            builder.AddAttribute(300, "class", "zeile");
            builder.OpenElement(301, "select");
            builder.AddAttribute(302, "value", w.Art);
            builder.AddAttribute(303, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async (ChangeEventArgs e) =>
            {
                // Option values are the enum names, so Enum.Parse maps the chosen option back to
                // an Updateart, and the change is sent at once.
                w.Art = Enum.Parse<Updateart>(e.Value?.ToString() ?? "SobaldFrei");
                await Z.WartungSetzenAsync(fern);
            }));
            builder.OpenElement(304, "option");
            builder.AddAttribute(305, "value", Updateart.SobaldFrei);
            builder.AddContent(306, Sprache.T("sobald frei"));
            builder.CloseElement();
            builder.AddMarkupContent(307, "\n                        ");
            builder.OpenElement(308, "option");
            builder.AddAttribute(309, "value", Updateart.Fenster);
            builder.AddContent(310, Sprache.T("nur im Wartungsfenster"));
            builder.CloseElement();
            builder.AddMarkupContent(311, "\n                        ");
            builder.OpenElement(312, "option");
            builder.AddAttribute(313, "value", Updateart.Knopfdruck);
            builder.AddContent(314, Sprache.T("nur auf Knopfdruck"));
            builder.CloseElement();
            builder.CloseElement();
            // Days and times appear only in window mode. Switching to another mode hides them but
            // keeps Tage, Von and Bis in w.
            if (w.Art == Updateart.Fenster)
            {
                foreach (DayOfWeek tag in Wochentage)
                {
                    builder.OpenElement(315, "label");
                    // The "an" class mirrors the checked state so the label can be styled with its
                    // checkbox.
                    builder.AddAttribute(316, "class", "tag " + (w.Tage.Contains(tag) ? "an" : ""));
                    builder.OpenElement(317, "input");
                    builder.AddAttribute(318, "type", "checkbox");
                    builder.AddAttribute(319, "checked", w.Tage.Contains(tag));
                    builder.AddAttribute(320, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async (ChangeEventArgs e) =>
                    {
                        // Checking adds the day only if missing, so repeated events cannot put a
                        // day into Tage twice; unchecking removes it. Each change is sent right
                        // away.
                        if (e.Value is true)
                        {
                            if (!w.Tage.Contains(tag)) w.Tage.Add(tag);
                        }
                        else
                        {
                            w.Tage.Remove(tag);
                        }
                        await Z.WartungSetzenAsync(fern);
                    }));
                    builder.CloseElement();
                    builder.AddMarkupContent(321, "\n                                ");
                    // AbbreviatedDayNames is indexed by the DayOfWeek value with Sunday as 0, so
                    // the Monday-first loop still gets the right name. TrimEnd drops the trailing
                    // period some cultures use.
                    builder.AddContent(322, Sprache.Kultur.DateTimeFormat.AbbreviatedDayNames[(int)tag].TrimEnd('.'));
                    builder.CloseElement();
                }
                builder.OpenElement(323, "input");
                builder.AddAttribute(324, "type", "time");
                builder.AddAttribute(325, "class", "zeit");
                // Time inputs exchange HH:mm text, so the stored TimeOnly is written in that
                // format.
                builder.AddAttribute(326, "value", w.Von.ToString("HH:mm"));
                builder.AddAttribute(327, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async (ChangeEventArgs e) =>
                {
                    // Text that fails TryParse leaves Von as it was, yet the machine is still
                    // sent.
                    if (TimeOnly.TryParse(e.Value?.ToString(), out TimeOnly von)) w.Von = von;
                    await Z.WartungSetzenAsync(fern);
                }));
                builder.CloseElement();
                builder.AddMarkupContent(328, "\n                        ");
                builder.AddMarkupContent(329, "<span class=\"neben\">–</span>\n                        ");
                builder.OpenElement(330, "input");
                builder.AddAttribute(331, "type", "time");
                builder.AddAttribute(332, "class", "zeit");
                builder.AddAttribute(333, "value", w.Bis.ToString("HH:mm"));
                builder.AddAttribute(334, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async (ChangeEventArgs e) =>
                {
                    // Same rule for Bis: an unparsable value keeps the old end and the machine is
                    // sent anyway.
                    if (TimeOnly.TryParse(e.Value?.ToString(), out TimeOnly bis)) w.Bis = bis;
                    await Z.WartungSetzenAsync(fern);
                }));
                builder.CloseElement();
            }
            builder.OpenElement(335, "span");
            builder.AddAttribute(336, "class", "neben klein");
            builder.AddContent(337, Sprache.T("nie während einer Aufzeichnung"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            // The exact complement of the update-button test: an available release on a server
            // below AbFernupdate produces this hint instead.
            if (fern.Verfuegbar != null && Fassung.Lesen(fern.Version) < Abholer.AbFernupdate)
            {
                builder.OpenElement(338, "div");
                builder.AddAttribute(339, "class", "maessig");
                builder.AddContent(340, Sprache.T("Dieser Server ist älter als 0.8.0 — dort einmal das Altavel-Setup ausführen (Rolle «Nur Aufzeichnung»), danach geht es von hier aus"));
                builder.CloseElement();
            }
            string? updateZustand = fern.Stand?.UpdateZustand;
            // Only a state beginning with "fehlgeschlagen" is shown. Text longer than 16
            // characters is shown from its 17th character on, shorter text whole; both pass
            // through Sprache.T.
            if (updateZustand != null && updateZustand.StartsWith("fehlgeschlagen"))
            {
                builder.OpenElement(341, "div");
                builder.AddAttribute(342, "class", "maessig");
                builder.AddContent(343, Sprache.T(updateZustand.Length > 16 ? updateZustand.Substring(16) : updateZustand));
                builder.CloseElement();
            }

            // A missing Stand or list becomes an empty list, so the count and the table below need
            // no null checks.
            List<Arbeitsplatz> plaetze = fern.Stand?.Arbeitsplaetze ?? new List<Arbeitsplatz>();
            builder.OpenElement(344, "div");
            builder.AddAttribute(345, "class", "kopfzeile arbeitsplaetze");
            builder.OpenElement(346, "span");
            builder.AddContent(347, Sprache.T("Arbeitsplätze"));
            builder.CloseElement();
            builder.AddMarkupContent(348, "\n                ");
            builder.OpenElement(349, "span");
            builder.AddAttribute(350, "class", "neben klein");
            // Shows "keine" or the count, then, when SammelcodeBisUtc is set, the collective-code
            // expiry in local time with the culture's short date and time pattern.
            builder.AddContent(351, plaetze.Count == 0 ? Sprache.T("keine") : Sprache.T("{0} angebunden", plaetze.Count));
            builder.AddContent(352, fern.Stand?.SammelcodeBisUtc is { } sammelBis
                ? " · " + Sprache.T("Sammelcode bis {0:g}", sammelBis.ToLocalTime())
                : "");
            builder.CloseElement();
            builder.AddMarkupContent(353, "\n                ");
            builder.OpenElement(354, "span");
            builder.AddAttribute(355, "class", "rechtsbuendig");
            builder.OpenElement(356, "button");
            builder.AddAttribute(357, "class", "knopf");
            // Binding workplaces needs a license and stays disabled while a workplace form is open
            // (Arbeitsplaetze not null), whatever server it belongs to.
            builder.AddAttribute(358, "disabled", !Z.Lizenz.Gueltig || Z.Arbeitsplaetze != null);
            builder.AddAttribute(359, "title", Z.Lizenz.Gueltig
                ? Sprache.T("PCs mit Browser-Telefon schicken ihre Anrufe aus Chrome an diesen Server — von dort holt sie dieser PC")
                : OhneLizenz);
            // fern is captured, so the form opens for the server shown in this panel.
            builder.AddAttribute(360, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.ArbeitsplaetzeOeffnenAsync(fern)));
            builder.AddContent(361, Sprache.T("Arbeitsplätze anbinden …"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            if (plaetze.Count > 0)
            {
                builder.OpenElement(362, "table");
                builder.AddAttribute(363, "class", "tabelle klein");
                builder.OpenElement(364, "thead");
                builder.OpenElement(365, "tr");
                builder.OpenElement(366, "th");
                builder.AddContent(367, Sprache.T("Arbeitsplatz"));
                builder.CloseElement();
                builder.OpenElement(368, "th");
                builder.AddContent(369, Sprache.T("Seit"));
                builder.CloseElement();
                builder.OpenElement(370, "th");
                builder.AddContent(371, Sprache.T("Zuletzt"));
                builder.CloseElement();
                builder.OpenElement(372, "th");
                builder.AddAttribute(373, "class", "rechts");
                builder.AddContent(374, Sprache.T("Anrufe"));
                builder.CloseElement();
                builder.AddMarkupContent(375, "<th></th>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(376, "\n                    ");
                builder.OpenElement(377, "tbody");
                foreach (Arbeitsplatz ap in plaetze)
                {
                    builder.OpenElement(378, "tr");
                    builder.OpenElement(379, "td");
                    // The title shows the shortened fingerprint; the cell shows the name followed
                    // by the version in small print.
                    builder.AddAttribute(380, "title", Ausweis.Kurz(ap.Fingerabdruck));
                    builder.AddContent(381, ap.Name);
                    builder.AddContent(382, " ");
                    builder.OpenElement(383, "span");
                    builder.AddAttribute(384, "class", "neben klein");
                    builder.AddContent(385, ap.Version);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(386, "\n                                ");
                    builder.OpenElement(387, "td");
                    builder.AddAttribute(388, "class", "neben");
                    // Seit is converted to local time and shown as a short date in the app
                    // culture.
                    builder.AddContent(389, ap.Seit.ToLocalTime().ToString("d", Sprache.Kultur));
                    builder.CloseElement();
                    builder.AddMarkupContent(390, "\n                                ");
                    builder.OpenElement(391, "td");
                    // A last contact within two days keeps normal text; older or missing contacts
                    // are greyed. Seen 30 hours ago stays normal, 3 days ago turns grey.
                    builder.AddAttribute(392, "class", ap.Zuletzt is { } kuerzlich && DateTime.UtcNow - kuerzlich < TimeSpan.FromDays(2) ? "" : "neben");
                    // A workplace without Zuletzt shows a dash.
                    builder.AddContent(393, ap.Zuletzt is { } zuletzt ? zuletzt.ToLocalTime().ToString("g", Sprache.Kultur) : "–");
                    builder.CloseElement();
                    builder.AddMarkupContent(394, "\n                                ");
                    builder.OpenElement(395, "td");
                    builder.AddAttribute(396, "class", "rechts");
                    // N0 shows the call count with the culture's group separators and no decimals.
                    builder.AddContent(397, ap.Anrufe.ToString("N0", Sprache.Kultur));
                    builder.CloseElement();
                    builder.AddMarkupContent(398, "\n                                ");
                    builder.OpenElement(399, "td");
                    builder.AddAttribute(400, "class", "rechts");
                    builder.OpenElement(401, "button");
                    builder.AddAttribute(402, "class", "knopf flach klein");
                    builder.AddAttribute(403, "title", Sprache.T("Austragen — er liefert nichts mehr ein"));
                    // ap and fern are captured per row, so ✕ removes exactly that workplace from
                    // this server.
                    builder.AddAttribute(404, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.ArbeitsplatzEntfernenAsync(fern, ap)));
                    builder.AddMarkupContent(405, "✕");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            Zustand.Arbeitsplatzangabe? apa = Z.Arbeitsplaetze;
            // The workplace form belongs to one server: it shows only when the open
            // Arbeitsplatzangabe was opened for the selected machine's Kennung, so selecting
            // another machine hides it without closing it.
            if (apa != null && apa.Rechner == fern.Rechner.Kennung)
            {
                builder.OpenElement(406, "div");
                builder.AddAttribute(407, "class", "formular");
                builder.OpenElement(408, "span");
                builder.AddAttribute(409, "class", "name");
                builder.AddContent(410, Sprache.T("Adresse"));
                builder.CloseElement();
                builder.AddMarkupContent(411, "\n                    ");
                builder.OpenElement(412, "input");
                builder.AddAttribute(413, "value", apa.Adresse);
                builder.AddAttribute(414, "title", Sprache.T("Wie die Arbeitsplätze den Server erreichen — im Homeoffice oft ein anderer Name als im Firmennetz"));
                // oninput again, so the download button below, which needs a non-blank address,
                // updates while typing.
                builder.AddAttribute(415, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
                {
                    apa.Adresse = e.Value?.ToString() ?? string.Empty;
                    Z.Bearbeiten();
                }));
                builder.CloseElement();
                builder.AddMarkupContent(416, "\n                    ");
                builder.OpenElement(417, "span");
                builder.AddAttribute(418, "class", "name");
                builder.AddContent(419, Sprache.T("Port"));
                builder.CloseElement();
                builder.AddMarkupContent(420, "\n                    ");
                builder.OpenElement(421, "input");
                builder.AddAttribute(422, "type", "number");
                builder.AddAttribute(423, "class", "zahl");
                builder.AddAttribute(424, "min", "1");
                builder.AddAttribute(425, "max", "65535");
                builder.AddAttribute(426, "value", apa.Port);
                builder.AddAttribute(427, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
                {
                    // Same clamp as the coupling port: unparsable input is ignored, numbers are
                    // held to 1–65535.
                    if (int.TryParse(e.Value?.ToString(), out int port)) apa.Port = Math.Clamp(port, 1, 65535);
                    Z.Bearbeiten();
                }));
                builder.CloseElement();
                builder.AddMarkupContent(428, "\n                    ");
                builder.OpenElement(429, "span");
                builder.AddAttribute(430, "class", "name");
                builder.AddContent(431, Sprache.T("Sammelcode"));
                builder.CloseElement();
                builder.AddMarkupContent(432, "\n                    ");
                builder.OpenElement(433, "span");
                builder.AddAttribute(434, "class", "zeile");
                // Code and expiry show only once a code exists; the button beside them then reads
                // "Neuer Code" instead of "Code erzeugen".
                if (apa.Code is { } code)
                {
                    builder.OpenElement(435, "span");
                    builder.AddAttribute(436, "class", "code");
                    builder.AddAttribute(437, "title", Sprache.T("Gilt für mehrere Arbeitsplätze bis {0:g}", apa.BisUtc?.ToLocalTime()));
                    builder.AddContent(438, code);
                    builder.CloseElement();
                }
                builder.OpenElement(439, "button");
                builder.AddAttribute(440, "class", "knopf flach klein");
                // The tooltip includes FreieAgenten, the number of free license seats the Zustand
                // reports.
                builder.AddAttribute(441, "title", Sprache.T("Neuer Code für 7 Tage — der alte gilt dann nicht mehr; frei sind noch {0} Plätze der Lizenz", Z.FreieAgenten));
                builder.AddAttribute(442, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Z.SammelcodeErzeugenAsync));
                builder.AddContent(443, apa.Code == null ? Sprache.T("Code erzeugen") : Sprache.T("Neuer Code"));
                builder.CloseElement();
                builder.CloseElement();
                // The distribution command exists only with a code; Zustand.StillBefehl builds it
                // from the whole form, so it follows address and port edits.
                if (apa.Code != null)
                {
                    string still = Zustand.StillBefehl(apa);
                    builder.OpenElement(444, "span");
                    builder.AddAttribute(445, "class", "name");
                    builder.AddContent(446, Sprache.T("Verteilen"));
                    builder.CloseElement();
                    builder.AddMarkupContent(447, "\n                        ");
                    builder.OpenElement(448, "span");
                    builder.AddAttribute(449, "class", "zeile");
                    builder.OpenElement(450, "code");
                    builder.AddAttribute(451, "class", "befehl lang");
                    builder.AddAttribute(452, "title", Sprache.T("Setup still auf vielen Arbeitsplätzen (Gruppenrichtlinie, Intune …)"));
                    builder.AddContent(453, still);
                    builder.CloseElement();
                    builder.AddMarkupContent(454, "\n                            ");
                    builder.OpenElement(455, "button");
                    builder.AddAttribute(456, "class", "knopf flach klein");
                    builder.AddAttribute(457, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => KopierenAsync(still)));
                    builder.AddContent(458, Sprache.T("kopieren"));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(459, "\n                ");
                builder.OpenElement(460, "div");
                builder.AddAttribute(461, "class", "kopfzeile");
                // A saved workplace installer shows its file name, with the full path in the
                // title.
                if (apa.Installer is { } apInstaller)
                {
                    builder.OpenElement(462, "span");
                    builder.AddAttribute(463, "class", "ok");
                    builder.AddAttribute(464, "title", apInstaller);
                    builder.AddContent(465, Sprache.T("Installer liegt bereit: {0}", Path.GetFileName(apInstaller)));
                    builder.CloseElement();
                }
                builder.OpenElement(466, "span");
                builder.AddAttribute(467, "class", "rechtsbuendig");
                builder.OpenElement(468, "button");
                builder.AddAttribute(469, "class", "knopf flach");
                builder.AddAttribute(470, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Z.ArbeitsplaetzeSchliessen));
                builder.AddContent(471, Sprache.T("Schliessen"));
                builder.CloseElement();
                builder.AddMarkupContent(472, "\n                        ");
                builder.OpenElement(473, "button");
                builder.AddAttribute(474, "class", "knopf haupt");
                // Download needs both a code and a non-blank address.
                builder.AddAttribute(475, "disabled", apa.Code == null || string.IsNullOrWhiteSpace(apa.Adresse));
                builder.AddAttribute(476, "title", Sprache.T("Eine Datei für den Arbeitsplatz, Sammeldienst und Code schon drin: dort doppelklicken — Altavel richtet ein und schickt danach von selbst"));
                builder.AddAttribute(477, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Z.ArbeitsplatzInstallerSpeichernAsync));
                builder.AddContent(478, Sprache.T("Arbeitsplatz-Installer herunterladen"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // With a remote machine selected but no Fern data, the page ends here with a "does not
        // respond" notice and the translated error; the job list and editor are not rendered,
        // while the server panel above remains.
        if (fern != null && Z.Fern == null)
        {
            builder.OpenElement(479, "div");
            builder.AddAttribute(480, "class", "leer");
            builder.OpenElement(481, "span");
            builder.AddAttribute(482, "class", "neben");
            builder.AddContent(483, Sprache.T("«{0}» antwortet nicht", fern.Rechner.Name));
            builder.AddContent(484, " ");
            builder.AddContent(485, fern.Fehler.Length > 0 ? "· " + Sprache.T(fern.Fehler) : "");
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // Aufträge des angezeigten Dienstes
        Dienststand anzeige = Z.Anzeige ?? dienst;
        // Pairs each job with its state from StandVon, which may be null. The list is built once
        // so the tiles and the table share it.
        List<(Auftrag Auftrag, Auftragsstand? Stand)> auftraege =
            anzeige.Auftraege.Select(a => (a, Z.StandVon(a))).ToList();
        // Used space sums the bytes of all job states, a missing state counting as 0.
        long belegt = auftraege.Sum(x => x.Stand?.Bytes ?? 0L);
        // The limit adds each job's BehaltenGb in decimal gigabytes. The long literal makes the
        // product long, since 10 000 GB already exceeds the int range. Jobs with 50 and 20 GB give
        // 70 000 000 000 bytes, shown as 70.0 GB.
        long grenze = anzeige.Auftraege.Sum(a => a.BehaltenGb * 1_000_000_000L);

        builder.OpenElement(486, "div");
        builder.AddAttribute(487, "class", "werkzeug");
        builder.OpenElement(488, "button");
        builder.AddAttribute(489, "class", "knopf haupt");
        // Recording now needs a license. The label switches between stop and start by
        // SofortLaeuft, while the click always goes to JetztAufzeichnenAsync.
        builder.AddAttribute(490, "disabled", !Z.Lizenz.Gueltig);
        builder.AddAttribute(491, "title", Z.Lizenz.Gueltig
            ? Sprache.T("Eine Stunde aufzeichnen: SIP + RTP-Köpfe auf der Netzwerkkarte ins Netz")
            : OhneLizenz);
        builder.AddAttribute(492, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Z.JetztAufzeichnenAsync));
        builder.AddContent(493, Z.SofortLaeuft ? "■ " + Sprache.T("Aufzeichnung beenden") : "● " + Sprache.T("Jetzt aufzeichnen"));
        builder.CloseElement();
        builder.AddMarkupContent(494, "\n        ");
        builder.OpenElement(495, "button");
        builder.AddAttribute(496, "class", "knopf");
        builder.AddAttribute(497, "disabled", !Z.Lizenz.Gueltig);
        builder.AddAttribute(498, "title", Z.Lizenz.Gueltig ? "" : OhneLizenz);
        // New jobs are license-gated too; AuftragNeu is called without arguments.
        builder.AddAttribute(499, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Z.AuftragNeu));
        builder.AddContent(500, Sprache.T("+ Auftrag"));
        builder.CloseElement();
        builder.AddMarkupContent(501, "\n        ");
        builder.OpenElement(502, "span");
        builder.AddAttribute(503, "class", "dateiinfo");
        // The title holds the standard folder; the text gets the server name as prefix when a
        // remote machine is shown.
        builder.AddAttribute(504, "title", anzeige.StandardOrdner);
        builder.AddContent(505, fern != null ? fern.Rechner.Name + " · " : "");
        // Werkzeugtext shows the service version and which capture tools it reports.
        builder.AddContent(506, Werkzeugtext(anzeige));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(507, "div");
        builder.AddAttribute(508, "class", "kacheln");
        builder.OpenElement(509, "div");
        builder.AddAttribute(510, "class", "kachel ruhig");
        builder.AddMarkupContent(511, "<span class=\"name\">CPU</span>");
        builder.OpenElement(512, "span");
        builder.AddAttribute(513, "class", "zahl");
        // CPU is summed over all jobs, a missing state counting as 0: 1.2 and 0.5 give 1.7 %.
        builder.AddContent(514, auftraege.Sum(x => x.Stand?.Cpu ?? 0d).ToString("0.0", Sprache.Kultur));
        builder.AddContent(515, " %");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(516, "\n        ");
        builder.OpenElement(517, "div");
        builder.AddAttribute(518, "class", "kachel ruhig");
        builder.OpenElement(519, "span");
        builder.AddAttribute(520, "class", "name");
        builder.AddContent(521, Sprache.T("Datenrate"));
        builder.CloseElement();
        builder.OpenElement(522, "span");
        builder.AddAttribute(523, "class", "zahl");
        // Bytes per second are summed over all jobs and Rate turns them into megabits: 125 000
        // bytes/s give 1.0 Mbit/s.
        builder.AddContent(524, Rate(auftraege.Sum(x => x.Stand?.BytesJeSekunde ?? 0d)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(525, "\n        ");
        builder.OpenElement(526, "div");
        builder.AddAttribute(527, "class", "kachel ruhig");
        // The tile shows used space against the limit; free disk space appears only in the
        // tooltip.
        builder.AddAttribute(528, "title", Sprache.T("Frei auf dem Laufwerk: {0}", Groesse(anzeige.FreiBytes)));
        builder.OpenElement(529, "span");
        builder.AddAttribute(530, "class", "name");
        builder.AddContent(531, Sprache.T("Belegt"));
        builder.CloseElement();
        builder.OpenElement(532, "span");
        builder.AddAttribute(533, "class", "zahl");
        builder.AddContent(534, Groesse(belegt));
        builder.AddContent(535, " ");
        builder.OpenElement(536, "span");
        builder.AddAttribute(537, "class", "neben klein");
        builder.AddContent(538, "/ ");
        builder.AddContent(539, Groesse(grenze));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(540, "\n        ");
        builder.OpenElement(541, "div");
        builder.AddAttribute(542, "class", "kachel ruhig");
        builder.OpenElement(543, "span");
        builder.AddAttribute(544, "class", "name");
        builder.AddContent(545, Sprache.T("Dateien"));
        builder.CloseElement();
        builder.OpenElement(546, "span");
        builder.AddAttribute(547, "class", "zahl");
        // File count summed over all job states, formatted with group separators.
        builder.AddContent(548, auftraege.Sum(x => x.Stand?.Dateien ?? 0).ToString("N0", Sprache.Kultur));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(549, "div");
        // The wrapper gets the "fest" class while a job is being edited.
        builder.AddAttribute(550, "class", "tabelle-rahmen " + (Z.Bearbeitet == null ? "" : "fest"));
        builder.OpenElement(551, "table");
        builder.AddAttribute(552, "class", "tabelle");
        // Six columns: five with fixed widths and a last one for the open buttons.
        builder.AddMarkupContent(553, "<colgroup><col style=\"width:22%\"><col style=\"width:18%\"><col style=\"width:16%\"><col style=\"width:10%\"><col style=\"width:18%\"><col></colgroup>\n            ");
        builder.OpenElement(554, "thead");
        builder.OpenElement(555, "tr");
        builder.OpenElement(556, "th");
        builder.AddContent(557, Sprache.T("Aufträge"));
        builder.CloseElement();
        builder.OpenElement(558, "th");
        builder.AddContent(559, Sprache.T("Zeitplan"));
        builder.CloseElement();
        builder.OpenElement(560, "th");
        builder.AddContent(561, Sprache.T("Umfang"));
        builder.CloseElement();
        builder.OpenElement(562, "th");
        builder.AddContent(563, Sprache.T("Weg"));
        builder.CloseElement();
        builder.OpenElement(564, "th");
        builder.AddContent(565, Sprache.T("Zustand"));
        builder.CloseElement();
        builder.OpenElement(566, "th");
        builder.AddAttribute(567, "class", "rechts");
        builder.AddContent(568, Sprache.T("Öffnen"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(569, "\n            ");
        builder.OpenElement(570, "tbody");
        foreach ((Auftrag a, Auftragsstand? s) in auftraege)
        {
            builder.OpenElement(571, "tr");
            // Selection is compared by Kennung, so a different object with the same Kennung is
            // highlighted as well.
            builder.AddAttribute(572, "class", "klickbar " + (Z.Bearbeitet?.Kennung == a.Kennung ? "gewaehlt" : ""));
            builder.AddAttribute(573, "title", a.Ordner);
            // Clicking anywhere in the row hands the job to AuftragWaehlen.
            builder.AddAttribute(574, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.AuftragWaehlen(a)));
            builder.OpenElement(575, "td");
            builder.AddContent(576, a.Name);
            builder.CloseElement();
            builder.AddMarkupContent(577, "\n                        ");
            builder.OpenElement(578, "td");
            // For Sammelstelle jobs the schedule and way cells show a dash and the scope cell
            // reads "Anrufe aus Chrome"; all other jobs use their Zeitplan, Umfang and Weg.
            builder.AddContent(579, a.Sammelstelle ? "–" : a.Zeitplan.Kurz(Sprache.T, Sprache.Kultur));
            builder.CloseElement();
            builder.AddMarkupContent(580, "\n                        ");
            builder.OpenElement(581, "td");
            builder.AddContent(582, a.Sammelstelle ? Sprache.T("Anrufe aus Chrome") : Umfangtext(a.Umfang));
            builder.CloseElement();
            builder.AddMarkupContent(583, "\n                        ");
            builder.OpenElement(584, "td");
            // A non-empty Werkzeug text from the state takes precedence over the configured way,
            // which is shown through Wegtext only when the state has none.
            builder.AddContent(585, a.Sammelstelle ? "–" : s?.Werkzeug is { Length: > 0 } werkzeug ? werkzeug : Wegtext(a.Weg));
            builder.CloseElement();
            builder.AddMarkupContent(586, "\n                        ");
            builder.OpenElement(587, "td");
            // Running gives "ok"; a non-empty Hinweis other than "aus", "wartet" or "beendet"
            // gives "schlecht"; all else, including no state, gives "neben". Hinweis "wartet" thus
            // stays grey, "Zeitueberschreitung" turns red. The same split decides "Fehler" in
            // Zustandstext.
            string zustandsklasse = s?.Laeuft == true
                ? "ok"
                : s?.Hinweis is { Length: > 0 } hinweis && hinweis is not ("aus" or "wartet" or "beendet")
                    ? "schlecht"
                    : "neben";
            builder.AddAttribute(588, "class", zustandsklasse);
            builder.AddAttribute(589, "title", s?.Hinweis is { Length: > 0 } text ? Sprache.T(text) : "");
            builder.AddContent(590, Zustandstext(s));
            builder.CloseElement();
            builder.AddMarkupContent(591, "\n                        ");
            builder.OpenElement(592, "td");
            builder.AddAttribute(593, "class", "rechts");
            // Stops clicks on the open buttons from also selecting the row.
            builder.AddEventStopPropagationAttribute(594, "onclick", true);
            builder.OpenElement(595, "button");
            builder.AddAttribute(596, "class", "knopf flach klein");
            builder.AddAttribute(597, "title", Sprache.T("Die Aufnahmen der letzten Stunde auswerten"));
            // The open buttons pass a span back from now, one hour or 24 hours, or null for all
            // recordings of the job.
            builder.AddAttribute(598, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.AufnahmenOeffnenAsync(a, TimeSpan.FromHours(1))));
            builder.AddContent(599, "1 h");
            builder.CloseElement();
            builder.AddMarkupContent(600, "\n                            ");
            builder.OpenElement(601, "button");
            builder.AddAttribute(602, "class", "knopf flach klein");
            builder.AddAttribute(603, "title", Sprache.T("Die Aufnahmen der letzten 24 Stunden auswerten"));
            builder.AddAttribute(604, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.AufnahmenOeffnenAsync(a, TimeSpan.FromHours(24))));
            builder.AddContent(605, "24 h");
            builder.CloseElement();
            builder.AddMarkupContent(606, "\n                            ");
            builder.OpenElement(607, "button");
            builder.AddAttribute(608, "class", "knopf flach klein");
            builder.AddAttribute(609, "title", Sprache.T("Alle Aufnahmen dieses Auftrags auswerten"));
            builder.AddAttribute(610, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.AufnahmenOeffnenAsync(a, null)));
            builder.AddContent(611, Sprache.T("alle"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Bearbeiteter Auftrag
        Auftrag? bearbeitet = Z.Bearbeitet;
        // Without a job in edit, rendering ends after the table.
        if (bearbeitet == null) return;

        // Filterbau.Pruefen returns an error text or null. A text disables Speichern and takes the
        // place of the tool hint at the end of the form.
        string? filterfehler = Filterbau.Pruefen(bearbeitet);
        // Werkzeuge.Hindernis is asked only while no remote machine is selected; for a remote job
        // hindernis stays null.
        string? hindernis = fern == null ? Werkzeuge.Hindernis(bearbeitet) : null;
        builder.OpenElement(612, "div");
        builder.AddAttribute(613, "class", "auftrag");
        builder.OpenElement(614, "div");
        builder.AddAttribute(615, "class", "kopfzeile");
        builder.OpenElement(616, "input");
        builder.AddAttribute(617, "class", "name");
        builder.AddAttribute(618, "value", bearbeitet.Name);
        builder.AddAttribute(619, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
        {
            // The name commits on change; a missing value keeps the previous name instead of
            // clearing it.
            bearbeitet.Name = e.Value?.ToString() ?? bearbeitet.Name;
            Z.Bearbeiten();
        }));
        builder.CloseElement();
        builder.AddMarkupContent(620, "\n                ");
        builder.OpenElement(621, "label");
        builder.AddAttribute(622, "class", "schalter");
        builder.AddAttribute(623, "title", Sprache.T("Aus: Der Auftrag bleibt stehen, zeichnet aber nicht auf"));
        builder.OpenElement(624, "input");
        builder.AddAttribute(625, "type", "checkbox");
        builder.AddAttribute(626, "checked", bearbeitet.Ein);
        builder.AddAttribute(627, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
        {
            // Checkbox events deliver a bool, so only a true value switches the job on; anything
            // else switches it off.
            bearbeitet.Ein = e.Value is true;
            Z.Bearbeiten();
        }));
        builder.CloseElement();
        builder.AddContent(628, " ");
        builder.AddContent(629, Sprache.T("eingeschaltet"));
        builder.CloseElement();
        builder.AddMarkupContent(630, "\n                ");
        builder.OpenElement(631, "span");
        builder.AddAttribute(632, "class", "rechtsbuendig");
        // Entfernen is hidden while BearbeitetNeu is true; cancel and save are always shown.
        if (!Z.BearbeitetNeu)
        {
            builder.OpenElement(633, "button");
            builder.AddAttribute(634, "class", "knopf flach");
            builder.AddAttribute(635, "title", Sprache.T("Auftrag entfernen — die Aufnahmen bleiben im Ordner"));
            builder.AddAttribute(636, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.AuftragEntfernenAsync(bearbeitet)));
            builder.AddContent(637, Sprache.T("Entfernen"));
            builder.CloseElement();
        }
        builder.OpenElement(638, "button");
        builder.AddAttribute(639, "class", "knopf flach");
        builder.AddAttribute(640, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Z.BearbeitenAbbrechen));
        builder.AddContent(641, Sprache.T("Abbrechen"));
        builder.CloseElement();
        builder.AddMarkupContent(642, "\n                    ");
        builder.OpenElement(643, "button");
        builder.AddAttribute(644, "class", "knopf haupt");
        builder.AddAttribute(645, "disabled", filterfehler != null);
        builder.AddAttribute(646, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Z.AuftragSpeichernAsync));
        builder.AddContent(647, Sprache.T("Speichern"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(648, "\n            ");

        builder.OpenElement(649, "div");
        builder.AddAttribute(650, "class", "formular");
        builder.OpenElement(651, "span");
        builder.AddAttribute(652, "class", "name");
        builder.AddContent(653, Sprache.T("Netzwerkkarte"));
        builder.CloseElement();
        builder.AddMarkupContent(654, "\n                ");
        builder.OpenElement(655, "select");
        builder.AddAttribute(656, "value", bearbeitet.Netzkarte);
        builder.AddAttribute(657, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
        {
            bearbeitet.Netzkarte = e.Value?.ToString() ?? string.Empty;
            Z.Bearbeiten();
        }));
        // If the stored adapter id is not among the adapters the displayed service reports, an
        // extra option with that id comes first, so the select still has an option matching the
        // stored value. It is labeled with the saved name, or the raw id when no name was saved.
        if (bearbeitet.Netzkarte.Length > 0 && anzeige.Netzkarten.All(k => k.Kennung != bearbeitet.Netzkarte))
        {
            builder.OpenElement(658, "option");
            builder.AddAttribute(659, "value", bearbeitet.Netzkarte);
            builder.AddContent(660, bearbeitet.NetzkartenName.Length > 0 ? bearbeitet.NetzkartenName : bearbeitet.Netzkarte);
            builder.CloseElement();
        }
        foreach (Netzkarte karte in anzeige.Netzkarten)
        {
            // Each adapter option carries the Kennung as value and its addresses in text and
            // title.
            builder.OpenElement(661, "option");
            builder.AddAttribute(662, "value", karte.Kennung);
            builder.AddAttribute(663, "title", karte.Adressen);
            builder.AddContent(664, karte.Name);
            builder.AddMarkupContent(665, " · ");
            builder.AddContent(666, karte.Adressen);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(667, "\n\n                ");

        builder.OpenElement(668, "span");
        builder.AddAttribute(669, "class", "name");
        builder.AddContent(670, Sprache.T("Umfang"));
        builder.CloseElement();
        builder.AddMarkupContent(671, "\n                ");
        builder.OpenElement(672, "span");
        builder.AddAttribute(673, "class", "umschalter links");
        // Three fixed scopes shown as toggle buttons. u is a fresh variable each iteration, so
        // each button's handler sets its own scope; the tooltip comes from Umfangtipp.
        foreach (var u in new[] { Umfang.NurSip, Umfang.Koepfe, Umfang.Voll })
        {
            builder.OpenElement(674, "button");
            builder.AddAttribute(675, "class", bearbeitet.Umfang == u ? "an" : "");
            builder.AddAttribute(676, "title", Umfangtipp(u));
            builder.AddAttribute(677, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                bearbeitet.Umfang = u;
                Z.Bearbeiten();
            }));
            builder.AddContent(678, Umfangtext(u));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(679, "\n\n                ");

        builder.OpenElement(680, "span");
        builder.AddAttribute(681, "class", "name");
        builder.AddContent(682, Sprache.T("Weg"));
        builder.CloseElement();
        builder.AddMarkupContent(683, "\n                ");
        builder.OpenElement(684, "select");
        builder.AddAttribute(685, "value", bearbeitet.Weg);
        builder.AddAttribute(686, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
        {
            // Option values are the enum names, parsed back into an Aufzeichnungsweg.
            bearbeitet.Weg = Enum.Parse<Aufzeichnungsweg>(e.Value?.ToString() ?? "Automatisch");
            Z.Bearbeiten();
        }));
        builder.OpenElement(687, "option");
        builder.AddAttribute(688, "value", Aufzeichnungsweg.Auto);
        builder.AddContent(689, Sprache.T("Automatisch"));
        builder.AddContent(690, " (");
        // The "Automatisch" label names dumpcap when the displayed service reports a dumpcap
        // version, otherwise PktMon.
        builder.AddContent(691, anzeige.DumpcapVersion != null ? "dumpcap" : "PktMon");
        builder.AddContent(692, ")");
        builder.CloseElement();
        builder.AddMarkupContent(693, "\n                    ");
        builder.OpenElement(694, "option");
        builder.AddAttribute(695, "value", Aufzeichnungsweg.Dumpcap);
        // Each explicit tool option is disabled when the displayed service does not report that
        // tool.
        builder.AddAttribute(696, "disabled", anzeige.DumpcapVersion == null);
        builder.AddContent(697, "dumpcap (Wireshark ");
        builder.AddContent(698, anzeige.DumpcapVersion ?? Sprache.T("fehlt"));
        builder.AddContent(699, ")");
        builder.CloseElement();
        builder.AddMarkupContent(700, "\n                    ");
        builder.OpenElement(701, "option");
        builder.AddAttribute(702, "value", Aufzeichnungsweg.PktMon);
        builder.AddAttribute(703, "disabled", !anzeige.PktMon);
        builder.AddContent(704, "PktMon (Windows)");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(705, "\n\n                ");

        builder.OpenElement(706, "span");
        builder.AddAttribute(707, "class", "name");
        builder.AddContent(708, Sprache.T("SIP-Ports"));
        builder.CloseElement();
        builder.AddMarkupContent(709, "\n                ");
        builder.OpenElement(710, "input");
        // Feldfehler runs the port parser on the current text, and a FormatException marks the
        // field red. The same test applies to RTP ports and hosts; the whole job is checked
        // separately by Filterbau.Pruefen.
        builder.AddAttribute(711, "class", Feldfehler(() => Filterbau.Ports(bearbeitet.SipPorts)) ? "falsch" : "");
        builder.AddAttribute(712, "value", bearbeitet.SipPorts);
        builder.AddAttribute(713, "placeholder", "5060-5061");
        builder.AddAttribute(714, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
        {
            // Port and host texts are stored as typed; parsing happens only in the checks.
            bearbeitet.SipPorts = e.Value?.ToString() ?? string.Empty;
            Z.Bearbeiten();
        }));
        builder.CloseElement();
        builder.AddMarkupContent(715, "\n                ");
        builder.OpenElement(716, "span");
        builder.AddAttribute(717, "class", "name");
        builder.AddContent(718, Sprache.T("RTP-Ports"));
        builder.CloseElement();
        builder.AddMarkupContent(719, "\n                ");
        builder.OpenElement(720, "input");
        builder.AddAttribute(721, "class", Feldfehler(() => Filterbau.Ports(bearbeitet.RtpPorts)) ? "falsch" : "");
        builder.AddAttribute(722, "value", bearbeitet.RtpPorts);
        builder.AddAttribute(723, "placeholder", "10000-20000");
        builder.AddAttribute(724, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
        {
            bearbeitet.RtpPorts = e.Value?.ToString() ?? string.Empty;
            Z.Bearbeiten();
        }));
        builder.CloseElement();
        builder.AddMarkupContent(725, "\n                ");
        builder.OpenElement(726, "span");
        builder.AddAttribute(727, "class", "name");
        builder.AddContent(728, Sprache.T("Nur Adressen"));
        builder.CloseElement();
        builder.AddMarkupContent(729, "\n                ");
        builder.OpenElement(730, "input");
        builder.AddAttribute(731, "class", Feldfehler(() => Filterbau.Hosts(bearbeitet.Hosts)) ? "falsch" : "");
        builder.AddAttribute(732, "value", bearbeitet.Hosts);
        builder.AddAttribute(733, "placeholder", Sprache.T("alle"));
        builder.AddAttribute(734, "title", Sprache.T("Adressen oder Netze, mit Komma getrennt (198.51.100.20, 10.1.0.0/16)"));
        builder.AddAttribute(735, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
        {
            bearbeitet.Hosts = e.Value?.ToString() ?? string.Empty;
            Z.Bearbeiten();
        }));
        builder.CloseElement();
        builder.AddMarkupContent(736, "\n\n                ");

        builder.OpenElement(737, "span");
        builder.AddAttribute(738, "class", "name");
        builder.AddContent(739, Sprache.T("Zeitplan"));
        builder.CloseElement();
        builder.AddMarkupContent(740, "\n                ");
        builder.OpenElement(741, "span");
        builder.AddAttribute(742, "class", "zeile");
        builder.OpenElement(743, "select");
        builder.AddAttribute(744, "value", bearbeitet.Zeitplan.Art);
        builder.AddAttribute(745, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
        {
            bearbeitet.Zeitplan.Art = Enum.Parse<Zeitplanart>(e.Value?.ToString() ?? "Dauernd");
            // Switching to Einmal without an end sets one two hours from now in local time:
            // switching at 14:00 gives 16:00 the same day, so the date field has a value. An end
            // already set is kept.
            if (bearbeitet.Zeitplan.Art == Zeitplanart.Einmal && bearbeitet.Zeitplan.EinmalBis == null)
                bearbeitet.Zeitplan.EinmalBis = DateTime.Now.AddHours(2);
            Z.Bearbeiten();
        }));
        builder.OpenElement(746, "option");
        builder.AddAttribute(747, "value", Zeitplanart.Dauernd);
        builder.AddContent(748, Sprache.T("dauernd"));
        builder.CloseElement();
        builder.AddMarkupContent(749, "\n                        ");
        builder.OpenElement(750, "option");
        builder.AddAttribute(751, "value", Zeitplanart.Woechentlich);
        builder.AddContent(752, Sprache.T("nach Wochentagen"));
        builder.CloseElement();
        builder.AddMarkupContent(753, "\n                        ");
        builder.OpenElement(754, "option");
        builder.AddAttribute(755, "value", Zeitplanart.Einmal);
        builder.AddContent(756, Sprache.T("einmal bis"));
        builder.CloseElement();
        builder.CloseElement();
        if (bearbeitet.Zeitplan.Art == Zeitplanart.Woechentlich)
        {
            foreach (DayOfWeek tag in Wochentage)
            {
                builder.OpenElement(757, "label");
                builder.AddAttribute(758, "class", "tag " + (bearbeitet.Zeitplan.Tage.Contains(tag) ? "an" : ""));
                builder.OpenElement(759, "input");
                builder.AddAttribute(760, "type", "checkbox");
                // Same add-once and remove logic as the maintenance days, but on the job's
                // schedule, and committed through Bearbeiten instead of being sent at once.
                builder.AddAttribute(761, "checked", bearbeitet.Zeitplan.Tage.Contains(tag));
                builder.AddAttribute(762, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
                {
                    if (e.Value is true)
                    {
                        if (!bearbeitet.Zeitplan.Tage.Contains(tag)) bearbeitet.Zeitplan.Tage.Add(tag);
                    }
                    else
                    {
                        bearbeitet.Zeitplan.Tage.Remove(tag);
                    }
                    Z.Bearbeiten();
                }));
                builder.CloseElement();
                builder.AddMarkupContent(763, "\n                                ");
                builder.AddContent(764, Sprache.Kultur.DateTimeFormat.AbbreviatedDayNames[(int)tag].TrimEnd('.'));
                builder.CloseElement();
            }
            builder.OpenElement(765, "input");
            builder.AddAttribute(766, "type", "time");
            builder.AddAttribute(767, "class", "zeit");
            builder.AddAttribute(768, "value", bearbeitet.Zeitplan.Von.ToString("HH:mm"));
            builder.AddAttribute(769, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
            {
                // An unparsable time leaves Von unchanged.
                if (TimeOnly.TryParse(e.Value?.ToString(), out TimeOnly von)) bearbeitet.Zeitplan.Von = von;
                Z.Bearbeiten();
            }));
            builder.CloseElement();
            builder.AddMarkupContent(770, "\n                        ");
            builder.AddMarkupContent(771, "<span class=\"neben\">–</span>\n                        ");
            builder.OpenElement(772, "input");
            builder.AddAttribute(773, "type", "time");
            builder.AddAttribute(774, "class", "zeit");
            builder.AddAttribute(775, "value", bearbeitet.Zeitplan.Bis.ToString("HH:mm"));
            builder.AddAttribute(776, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
            {
                if (TimeOnly.TryParse(e.Value?.ToString(), out TimeOnly bis)) bearbeitet.Zeitplan.Bis = bis;
                Z.Bearbeiten();
            }));
            builder.CloseElement();
        }
        else if (bearbeitet.Zeitplan.Art == Zeitplanart.Einmal)
        {
            builder.OpenElement(777, "input");
            builder.AddAttribute(778, "type", "datetime-local");
            builder.AddAttribute(779, "class", "zeit breit");
            // datetime-local expects yyyy-MM-ddTHH:mm; a null end gives an empty field.
            builder.AddAttribute(780, "value", bearbeitet.Zeitplan.EinmalBis?.ToString("yyyy-MM-ddTHH:mm") ?? "");
            builder.AddAttribute(781, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
            {
                // Parsed with the invariant culture, matching the fixed format the browser sends;
                // unparsable text keeps the old end.
                if (DateTime.TryParse(e.Value?.ToString(), CultureInfo.InvariantCulture, out DateTime bis))
                    bearbeitet.Zeitplan.EinmalBis = bis;
                Z.Bearbeiten();
            }));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(782, "\n\n                ");

        builder.OpenElement(783, "span");
        builder.AddAttribute(784, "class", "name");
        builder.AddContent(785, Sprache.T("Teilen"));
        builder.CloseElement();
        builder.AddMarkupContent(786, "\n                ");
        builder.OpenElement(787, "span");
        builder.AddAttribute(788, "class", "zeile");
        builder.OpenElement(789, "span");
        builder.AddAttribute(790, "class", "neben");
        builder.AddContent(791, Sprache.T("je"));
        builder.CloseElement();
        builder.AddMarkupContent(792, "\n                    ");
        builder.OpenElement(793, "input");
        builder.AddAttribute(794, "type", "number");
        builder.AddAttribute(795, "class", "zahl");
        builder.AddAttribute(796, "min", "1");
        builder.AddAttribute(797, "max", "2000");
        builder.AddAttribute(798, "value", bearbeitet.TeilenMb);
        builder.AddAttribute(799, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
        {
            // Segment size clamped to 1–2000 MB, so 5000 becomes 2000; unparsable input is
            // ignored.
            if (int.TryParse(e.Value?.ToString(), out int mb)) bearbeitet.TeilenMb = Math.Clamp(mb, 1, 2000);
            Z.Bearbeiten();
        }));
        builder.CloseElement();
        builder.AddMarkupContent(800, "\n                    ");
        builder.OpenElement(801, "span");
        builder.AddAttribute(802, "class", "neben");
        builder.AddContent(803, "MB ");
        builder.AddContent(804, Sprache.T("oder"));
        builder.CloseElement();
        builder.AddMarkupContent(805, "\n                    ");
        builder.OpenElement(806, "input");
        builder.AddAttribute(807, "type", "number");
        builder.AddAttribute(808, "class", "zahl");
        builder.AddAttribute(809, "min", "1");
        builder.AddAttribute(810, "max", "1440");
        builder.AddAttribute(811, "value", bearbeitet.TeilenMinuten);
        builder.AddAttribute(812, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
        {
            // Segment length clamped to 1–1440 minutes, at most one day.
            if (int.TryParse(e.Value?.ToString(), out int minuten)) bearbeitet.TeilenMinuten = Math.Clamp(minuten, 1, 1440);
            Z.Bearbeiten();
        }));
        builder.CloseElement();
        builder.AddMarkupContent(813, "\n                    ");
        builder.AddMarkupContent(814, "<span class=\"neben\">min</span>");
        builder.CloseElement();
        builder.AddMarkupContent(815, "\n\n                ");

        builder.OpenElement(816, "span");
        builder.AddAttribute(817, "class", "name");
        builder.AddContent(818, Sprache.T("Behalten"));
        builder.CloseElement();
        builder.AddMarkupContent(819, "\n                ");
        builder.OpenElement(820, "span");
        builder.AddAttribute(821, "class", "zeile");
        builder.AddAttribute(822, "title", Sprache.T("Älteste Dateien zuerst weg"));
        builder.OpenElement(823, "span");
        builder.AddAttribute(824, "class", "neben");
        builder.AddContent(825, Sprache.T("höchstens"));
        builder.CloseElement();
        builder.AddMarkupContent(826, "\n                    ");
        builder.OpenElement(827, "input");
        builder.AddAttribute(828, "type", "number");
        builder.AddAttribute(829, "class", "zahl");
        builder.AddAttribute(830, "min", "1");
        builder.AddAttribute(831, "max", "10000");
        builder.AddAttribute(832, "value", bearbeitet.BehaltenGb);
        builder.AddAttribute(833, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
        {
            // Size clamped to 1–10 000 GB; this value also feeds the limit in the "Belegt" tile.
            if (int.TryParse(e.Value?.ToString(), out int gb)) bearbeitet.BehaltenGb = Math.Clamp(gb, 1, 10000);
            Z.Bearbeiten();
        }));
        builder.CloseElement();
        builder.AddMarkupContent(834, "\n                    ");
        builder.AddMarkupContent(835, "<span class=\"neben\">GB ·</span>\n                    ");
        builder.OpenElement(836, "input");
        builder.AddAttribute(837, "type", "number");
        builder.AddAttribute(838, "class", "zahl");
        builder.AddAttribute(839, "min", "1");
        builder.AddAttribute(840, "max", "3650");
        builder.AddAttribute(841, "value", bearbeitet.BehaltenTage);
        builder.AddAttribute(842, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
        {
            // Age clamped to 1–3650 days, so 0 becomes 1.
            if (int.TryParse(e.Value?.ToString(), out int tage)) bearbeitet.BehaltenTage = Math.Clamp(tage, 1, 3650);
            Z.Bearbeiten();
        }));
        builder.CloseElement();
        builder.AddMarkupContent(843, "\n                    ");
        builder.OpenElement(844, "span");
        builder.AddAttribute(845, "class", "neben");
        builder.AddContent(846, Sprache.T("Tage"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(847, "\n\n                ");

        builder.OpenElement(848, "span");
        builder.AddAttribute(849, "class", "name");
        builder.AddContent(850, Sprache.T("Ordner"));
        builder.CloseElement();
        builder.AddMarkupContent(851, "\n                ");
        builder.OpenElement(852, "input");
        builder.AddAttribute(853, "value", bearbeitet.Ordner);
        // The placeholder shows StandardOrdner combined with the job's Dateiname while the field
        // is empty.
        builder.AddAttribute(854, "placeholder", Path.Combine(anzeige.StandardOrdner, bearbeitet.Dateiname));
        builder.AddAttribute(855, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
        {
            // Input is trimmed, so text made only of spaces clears the folder.
            bearbeitet.Ordner = e.Value?.ToString()?.Trim() ?? string.Empty;
            Z.Bearbeiten();
        }));
        builder.CloseElement();

        // Fetch settings are rendered only while a remote machine is selected.
        if (fern != null)
        {
            builder.OpenElement(856, "span");
            builder.AddAttribute(857, "class", "name");
            builder.AddContent(858, Sprache.T("Abholen"));
            builder.CloseElement();
            builder.AddMarkupContent(859, "\n                    ");
            builder.OpenElement(860, "span");
            builder.AddAttribute(861, "class", "zeile");
            builder.OpenElement(862, "select");
            builder.AddAttribute(863, "value", bearbeitet.Abholen);
            builder.AddAttribute(864, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
            {
                // Option values are the enum names, parsed back into an Abholen value.
                bearbeitet.Abholen = Enum.Parse<Abholen>(e.Value?.ToString() ?? "Laufend");
                Z.Bearbeiten();
            }));
            builder.OpenElement(865, "option");
            builder.AddAttribute(866, "value", Abholen.Laufend);
            builder.AddContent(867, Sprache.T("sobald ein Abschnitt fertig ist"));
            builder.CloseElement();
            builder.AddMarkupContent(868, "\n                            ");
            builder.OpenElement(869, "option");
            builder.AddAttribute(870, "value", Abholen.Zeitfenster);
            builder.AddContent(871, Sprache.T("nur im Zeitfenster"));
            builder.CloseElement();
            builder.AddMarkupContent(872, "\n                            ");
            builder.OpenElement(873, "option");
            builder.AddAttribute(874, "value", Abholen.Nie);
            builder.AddContent(875, Sprache.T("nie (bleibt auf dem Server)"));
            builder.CloseElement();
            builder.CloseElement();
            // The daily time window appears only for Zeitfenster; other modes keep AbholenVon and
            // AbholenBis stored.
            if (bearbeitet.Abholen == Abholen.Zeitfenster)
            {
                builder.OpenElement(876, "span");
                builder.AddAttribute(877, "class", "neben");
                builder.AddContent(878, Sprache.T("täglich"));
                builder.CloseElement();
                builder.AddMarkupContent(879, "\n                            ");
                builder.OpenElement(880, "input");
                builder.AddAttribute(881, "type", "time");
                builder.AddAttribute(882, "class", "zeit");
                builder.AddAttribute(883, "value", bearbeitet.AbholenVon.ToString("HH:mm"));
                builder.AddAttribute(884, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
                {
                    if (TimeOnly.TryParse(e.Value?.ToString(), out TimeOnly von)) bearbeitet.AbholenVon = von;
                    Z.Bearbeiten();
                }));
                builder.CloseElement();
                builder.AddMarkupContent(885, "\n                            ");
                builder.AddMarkupContent(886, "<span class=\"neben\">–</span>\n                            ");
                builder.OpenElement(887, "input");
                builder.AddAttribute(888, "type", "time");
                builder.AddAttribute(889, "class", "zeit");
                builder.AddAttribute(890, "value", bearbeitet.AbholenBis.ToString("HH:mm"));
                builder.AddAttribute(891, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
                {
                    if (TimeOnly.TryParse(e.Value?.ToString(), out TimeOnly bis)) bearbeitet.AbholenBis = bis;
                    Z.Bearbeiten();
                }));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(892, "\n                    ");
            builder.OpenElement(893, "span");
            builder.AddAttribute(894, "class", "name");
            builder.AddContent(895, Sprache.T("Höchstens"));
            builder.CloseElement();
            builder.AddMarkupContent(896, "\n                    ");
            builder.OpenElement(897, "span");
            builder.AddAttribute(898, "class", "zeile");
            builder.AddAttribute(899, "title", Sprache.T("Bremse für die Leitung zum Server; 0 = ohne Bremse"));
            builder.OpenElement(900, "input");
            builder.AddAttribute(901, "type", "number");
            builder.AddAttribute(902, "class", "zahl");
            builder.AddAttribute(903, "min", "0");
            builder.AddAttribute(904, "max", "1000");
            builder.AddAttribute(905, "value", bearbeitet.AbholenMbJeSekunde);
            builder.AddAttribute(906, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
            {
                // Clamped to 0–1000 MB/s. Unlike the other number fields 0 is allowed, and the
                // tooltip gives it as no throttle.
                if (int.TryParse(e.Value?.ToString(), out int mbJeSekunde)) bearbeitet.AbholenMbJeSekunde = Math.Clamp(mbJeSekunde, 0, 1000);
                Z.Bearbeiten();
            }));
            builder.CloseElement();
            builder.AddMarkupContent(907, "\n                        ");
            builder.AddMarkupContent(908, "<span class=\"neben\">MB/s</span>");
            builder.CloseElement();
            builder.AddMarkupContent(909, "\n                    ");
            builder.OpenElement(910, "span");
            builder.AddAttribute(911, "class", "name");
            builder.AddContent(912, Sprache.T("Nach Empfang"));
            builder.CloseElement();
            builder.AddMarkupContent(913, "\n                    ");
            builder.OpenElement(914, "select");
            // The bool is shown through the two string constants; see Loeschen and Behalten.
            builder.AddAttribute(915, "value", bearbeitet.NachEmpfangLoeschen ? Loeschen : Behalten);
            builder.AddAttribute(916, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
            {
                bearbeitet.NachEmpfangLoeschen = e.Value?.ToString() == Loeschen;
                Z.Bearbeiten();
            }));
            builder.OpenElement(917, "option");
            builder.AddAttribute(918, "value", Loeschen);
            builder.AddContent(919, Sprache.T("auf dem Server löschen"));
            builder.CloseElement();
            builder.AddMarkupContent(920, "\n                        ");
            builder.OpenElement(921, "option");
            builder.AddAttribute(922, "value", Behalten);
            builder.AddContent(923, Sprache.T("auf dem Server behalten (Ringpuffer)"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // A filter error takes precedence; the tool hint shows only without a filter error and
        // with a folder entered.
        if (filterfehler != null)
        {
            builder.OpenElement(924, "div");
            builder.AddAttribute(925, "class", "schlecht");
            builder.AddContent(926, Sprache.T("Ungültige Angabe: {0}", filterfehler));
            builder.CloseElement();
        }
        else if (hindernis != null && bearbeitet.Ordner.Length > 0)
        {
            builder.OpenElement(927, "div");
            builder.AddAttribute(928, "class", "maessig");
            builder.AddContent(929, Sprache.T(hindernis));
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Counts states with Laeuft against all configured jobs, e.g. "2 aktiv / 3". The two numbers
    /// come from separate lists, Staende and Auftraege.
    /// </summary>
    private static string Aktiv(Dienststand d) =>
        Sprache.T("{0} aktiv", d.Staende.Count(s => s.Laeuft)) + " / " + d.Auftraege.Count;

    /// <summary>Was ein Rechner gerade tut — steht in der Zeile, kein Fenster im Weg
    /// (G037 steuert was wohin).</summary>
    private static string Rechnerzustand(Rechnerstand r)
    {
        // Checked in priority order: coupling, then unreachable, then connected. For an
        // unreachable machine the last contact uses the short time pattern when it was today and
        // short date plus time otherwise; without LetzterKontakt no "seit" part is added.
        if (r.Koppelt) return "● " + Sprache.T("koppelt …");
        if (!r.Erreichbar)
        {
            string seit = r.LetzterKontakt is { } z
                ? " · " + Sprache.T("seit {0}", z.ToString(z.Date == DateTime.Today ? "t" : "g", Sprache.Kultur))
                : "";
            return "● " + Sprache.T("nicht erreichbar") + seit;
        }
        return "● " + Sprache.T("verbunden");
    }

    /// <summary>Wie weit eine Fassung auf einem fernen Rechner ist — null sonst.</summary>
    private static string? Updatetext(Rechnerstand r)
    {
        // A running transfer wins. Otherwise UpdateVersion and UpdateZustand must both be set,
        // tested and bound by one property pattern. "wartet" and "spielt ein" have their own
        // texts; any other state is reported as failed.
        if (r.Uebertraegt) return Sprache.T("Fassung {0} wird übertragen …", r.Verfuegbar ?? "");
        if (r.Stand is not { UpdateVersion: { } v, UpdateZustand: { } zustand }) return null;
        return zustand switch
        {
            "wartet"      => Sprache.T("Fassung {0} wartet auf eine Lücke", v),
            "spielt ein"  => Sprache.T("Fassung {0} wird eingespielt", v),
            _             => Sprache.T("Fassung {0} gescheitert", v),
        };
    }

    private static string Uebertragung(Rechnerstand r)
    {
        // Priority: coupling gives a dash, then any update text, then a running fetch, then
        // waiting files, and otherwise "alles da".
        if (r.Koppelt) return "–";
        string? up = Updatetext(r);
        if (up != null) return up;
        if (r.Holt.Length > 0)
            return Sprache.T("holt") + " · " + (r.BytesJeSekunde / 1e6).ToString("0.0", Sprache.Kultur) + " MB/s";
        // Waiting file count plus their total size through Groesse.
        if (r.Wartend > 0) return Sprache.T("{0} warten", r.Wartend) + " · " + Groesse(r.WartendBytes);
        return Sprache.T("alles da");
    }

    /// <summary>Kopiert Text in die Zwischenablage (F133) — die Meldung folgt; ohne
    /// Sicherheitsrahmen (http://localhost) geht es nicht, das wird angesagt.</summary>
    private async Task KopierenAsync(string text)
    {
        // Only a JSException from the clipboard call is caught and turned into an error status,
        // the second argument being true. The success status is set only after the write has
        // completed; other exceptions are not caught here.
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
            Z.Stand(Sprache.T("Befehl kopiert"));
        }
        catch (JSException)
        {
            Z.Stand(Sprache.T("Kopieren nicht möglich — den Befehl abtippen"), true);
        }
    }

    /// <summary>
    /// Joins the service version, the dumpcap version or "ohne Wireshark", and " · PktMon" when the
    /// service reports PktMon.
    /// </summary>
    private static string Werkzeugtext(Dienststand d)
    {
        string dumpcap = d.DumpcapVersion is { } v ? "dumpcap " + v : Sprache.T("ohne Wireshark");
        return Sprache.T("Dienst {0}", d.Version) + " · " + dumpcap + (d.PktMon ? " · PktMon" : "");
    }

    /// <summary>
    /// Voll and any value other than the two named ones fall to the last arm.
    /// </summary>
    private static string Umfangtext(Umfang u) => u switch
    {
        Umfang.NurSip => Sprache.T("nur SIP"),
        Umfang.Koepfe  => Sprache.T("SIP + RTP-Köpfe"),
        _                        => Sprache.T("voll mit Ton"),
    };

    private static string Umfangtipp(Umfang u) => u switch
    {
        Umfang.NurSip => Sprache.T("Anrufliste, SIP-Fehler, SIP-Leiter — ohne Qualitätswerte"),
        Umfang.Koepfe  => Sprache.T("Alle Qualitätswerte, kein Ton; etwa 45 % einer vollen Aufnahme (G.711). Nur über dumpcap"),
        _                        => Sprache.T("Alles, auch zum Anhören"),
    };

    private static string Wegtext(Aufzeichnungsweg w) => w switch
    {
        Aufzeichnungsweg.Dumpcap => "dumpcap",
        Aufzeichnungsweg.PktMon  => "PktMon",
        _                        => Sprache.T("Automatisch"),
    };

    /// <summary>
    /// A running job shows its runtime since Seit through Dauer, or just "läuft" without Seit.
    /// Otherwise Hinweis picks the text: empty gives a dash, the three known states their own
    /// words, and any other text "Fehler".
    /// </summary>
    private string Zustandstext(Auftragsstand? s)
    {
        if (s == null) return "–";
        if (s.Laeuft) return "● " + Sprache.T("läuft") + (s.Seit is { } a ? " · " + Dauer(DateTime.Now - a) : "");
        return s.Hinweis switch
        {
            ""          => "–",
            "aus"       => Sprache.T("aus"),
            "wartet"    => Sprache.T("wartet"),
            "beendet"   => Sprache.T("beendet"),
            _           => Sprache.T("Fehler"),
        };
    }

    /// <summary>
    /// From one hour on, whole hours plus the minute part: 125 minutes give "2 h 5 min", 26 hours
    /// give "26 h 0 min". Below one hour only minutes, with a negative span shown as "0 min".
    /// </summary>
    private static string Dauer(TimeSpan d) =>
        d.TotalHours >= 1 ? $"{(int)d.TotalHours} h {d.Minutes} min" : $"{Math.Max(0, d.Minutes)} min";

    /// <summary>
    /// Decimal units: below 10^9 bytes whole megabytes, so 250 000 000 gives "250 MB"; from 10^9 on
    /// gigabytes with one decimal, so 1 500 000 000 gives "1.5 GB" with the culture's separator.
    /// 999 600 000 rounds to "1000 MB".
    /// </summary>
    private static string Groesse(long b) =>
        b < 1_000_000_000 ? (b / 1e6).ToString("0", Sprache.Kultur) + " MB"
                          : (b / 1e9).ToString("0.0", Sprache.Kultur) + " GB";

    /// <summary>Datenrate in Mbit/s, aus Bytes je Sekunde (G024).</summary>
    private static string Rate(double bytesJeSekunde) =>
        (bytesJeSekunde * 8 / 1e6).ToString("0.0", Sprache.Kultur) + " Mbit/s";

    /// <summary>Ob die Angabe ungültig ist — das Feld wird dann rot.</summary>
    private static bool Feldfehler(Func<string> pruefen)
    {
        // The parser's return value is discarded; only a FormatException marks the field invalid,
        // and other exception types propagate to the caller.
        try { pruefen(); return false; }
        catch (FormatException) { return true; }
    }
}

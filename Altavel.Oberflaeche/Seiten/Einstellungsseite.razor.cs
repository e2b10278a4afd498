/*
 * Renders the settings page as a hand-written render tree over the injected shared state Z. The
 * page covers the license, the own networks and phone numbers with their roles, the country used
 * to read national numbers, address lookup, the recording service and program details. The page
 * keeps no copy of the settings: every render reads them fresh from Z, and every input writes back
 * only by calling a Z method such as NetzAendern, RufnummerAendern or LandSetzen. OnInitialized
 * subscribes to Z.Geaendert so that any change signalled by Z re-renders the page, and Dispose
 * removes that subscription again.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Altavel.Kern;
using Altavel.Oberflaeche.Dienste;

namespace Altavel.Oberflaeche.Seiten;

/// <summary>
/// Die Einstellungen: Lizenz, die eigenen Netze und Nummern mit ihrer Rolle, Land, Nachschlagen, Aufzeichnungsdienst und Programm.
/// </summary>
public class Einstellungsseite : ComponentBase, IDisposable
{
    /// <summary>
    /// Blazor fills this before OnInitialized runs, which is why the null! initializer is enough.
    /// Every read and every change on this page goes through this one object.
    /// </summary>
    [Inject] private Zustand Z { get; set; } = null!;

    /// <summary>Das Nummernbeispiel zum gewählten Land.</summary>
    private string Nummernbeispiel => Z.Einstellungen.Land switch
    {
        "CH" or "LI" => "044 111 00 01",
        "US"         => "1 212 111 0001",
        _            => "030 1110003",
    };

    /// <summary>Das Land, aus dem die Nummern stammen, umstellen.</summary>
    private void LandGewaehlt(ChangeEventArgs e) => Z.LandSetzen(e.Value?.ToString() ?? "CH");

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed per source position, and Blazor's diff relies on them
        // staying the same on every render. Rows inside a loop therefore reuse the same numbers
        // for each item, and a newly added element needs its own unused, increasing number.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "einstellungen");
        builder.OpenElement(2, "h2");
        builder.AddContent(3, Sprache.T("Einstellungen"));
        builder.CloseElement();
        builder.AddMarkupContent(4, "\n\n    ");

        // Lizenz
        builder.OpenElement(5, "h3");
        builder.AddContent(6, Sprache.T("Lizenz"));
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n    ");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "feld");
        builder.OpenElement(10, "span");
        // A valid license yields the class "wert " with a trailing blank and an empty title.
        // Without a license the class becomes "wert neben" and the title carries the explanation.
        builder.AddAttribute(11, "class", "wert " + (Z.Lizenz.Gueltig ? "" : "neben"));
        builder.AddAttribute(12, "title", Z.Lizenz.Gueltig ? "" : Sprache.T("Ohne Lizenz zeigt Altavel alles am Beispiel-Mitschnitt. Eigene Mitschnitte öffnen und aufzeichnen braucht eine Lizenz."));
        builder.AddContent(13, Z.Lizenz.Standtext);
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n        ");
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "rechtsbuendig");
        // Exactly one of the two buttons is rendered. Their distinct sequence numbers, 17 and 22,
        // keep the diff from treating them as the same element when the license state flips.
        if (Z.Lizenz.Gueltig)
        {
            builder.OpenElement(17, "button");
            builder.AddAttribute(18, "class", "knopf flach");
            builder.AddAttribute(19, "title", Sprache.T("Lizenz von diesem Rechner entfernen (z. B. beim Weitergeben)"));
            // Creating the callback with this as receiver makes Blazor re-render this component
            // after the handler returns.
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Z.LizenzEntfernen));
            builder.AddContent(21, Sprache.T("Entfernen"));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "class", "knopf flach");
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Z.Kaufen));
            builder.AddContent(25, Sprache.T("Kaufen"));
            builder.CloseElement();
        }
        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "class", "knopf");
        builder.AddAttribute(28, "title", Sprache.T("Die Lizenzdatei kommt nach dem Kauf per E-Mail"));
        // This button is shown whether or not a license is present. The callback awaits the
        // returned task before the component re-renders.
        builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Z.LizenzEinlesenAsync));
        builder.AddContent(30, Sprache.T("Lizenzdatei einlesen …"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n\n    ");

        // Eigene Netze
        builder.OpenElement(32, "h3");
        builder.AddContent(33, Sprache.T("Eigene Netze"));
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n    ");
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "netze");
        // Each iteration gets its own netz variable, so each row's lambdas act on their own entry.
        // The rows carry no key, so after a removal the diff matches the remaining rows by
        // position.
        foreach (Netzeintrag netz in Z.Einstellungen.Netze)
        {
            // An empty pattern counts as valid, so a row freshly added with "" is not marked red.
            // Any other pattern must parse with IpBereich.TryLesen; the parsed range is discarded,
            // and a failure only adds the class "falsch".
            bool gueltig = netz.Muster.Length == 0 || IpBereich.TryLesen(netz.Muster, out _);
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "netz");
            builder.OpenElement(39, "input");
            builder.AddAttribute(40, "class", gueltig ? "" : "falsch");
            builder.AddAttribute(41, "value", netz.Muster);
            builder.AddAttribute(42, "placeholder", "10.1.0.0/16");
            builder.AddAttribute(43, "title", Sprache.T("Adresse, Netz (/16), Sterne (10.20.*) oder Bereich (10.0.0.5-20)"));
            // onchange fires when the field loses focus or the edit is committed, not on every
            // keystroke. Only the pattern slot of NetzAendern carries a value here; the name and
            // role slots get null.
            builder.AddAttribute(44, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                (ChangeEventArgs e) => Z.NetzAendern(netz, e.Value?.ToString(), null, null)));
            builder.CloseElement();
            builder.AddMarkupContent(45, "\n                ");
            builder.OpenElement(46, "input");
            builder.AddAttribute(47, "value", netz.Name);
            builder.AddAttribute(48, "placeholder", Sprache.T("Server-LAN"));
            builder.AddAttribute(49, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                (ChangeEventArgs e) => Z.NetzAendern(netz, null, e.Value?.ToString(), null)));
            builder.CloseElement();
            builder.AddMarkupContent(50, "\n                ");
            builder.OpenElement(51, "select");
            builder.AddAttribute(52, "value", netz.Rolle);
            // Enum.Parse reads the chosen option's value back by Netzrolle member name. A null
            // value falls back to EigenesNetz.
            builder.AddAttribute(53, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                (ChangeEventArgs e) => Z.NetzAendern(netz, null, null, Enum.Parse<Netzrolle>(e.Value?.ToString() ?? "EigenesNetz"))));
            builder.OpenElement(54, "option");
            builder.AddAttribute(55, "value", Netzrolle.EigenesSystem);
            builder.AddContent(56, Sprache.T("Eigenes System"));
            builder.CloseElement();
            builder.AddMarkupContent(57, "\n                    ");
            builder.OpenElement(58, "option");
            builder.AddAttribute(59, "value", Netzrolle.EigenesNetz);
            builder.AddContent(60, Sprache.T("Eigenes Netz"));
            builder.CloseElement();
            builder.AddMarkupContent(61, "\n                    ");
            builder.OpenElement(62, "option");
            builder.AddAttribute(63, "value", Netzrolle.Anbieter);
            builder.AddContent(64, Sprache.T("Anbieter"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(65, "\n                ");
            builder.OpenElement(66, "button");
            builder.AddAttribute(67, "class", "knopf flach");
            builder.AddAttribute(68, "title", Sprache.T("Entfernen"));
            builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.NetzEntfernen(netz)));
            builder.AddMarkupContent(70, "✕");
            builder.CloseElement();
            builder.CloseElement();
        }
        // Z.Bild is read once into a local so that the null check and the use below see the same
        // object. The suggestion button appears only when a capture is open and it offers a
        // non-empty Vorschlag.
        var bild = Z.Bild;
        if (bild != null && !string.IsNullOrEmpty(bild.Vorschlag))
        {
            builder.OpenElement(71, "button");
            builder.AddAttribute(72, "class", "knopf vorschlag breit");
            builder.AddAttribute(73, "title", Sprache.T("Die Adresse in den meisten Gesprächen des geöffneten Mitschnitts"));
            builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Z.VorschlagUebernehmen));
            // The suggested address is passed as the value for the {0} placeholder of the
            // translated text.
            builder.AddContent(75, Sprache.T("+ {0} als eigenes System", bild.Vorschlag));
            builder.CloseElement();
        }
        builder.OpenElement(76, "button");
        builder.AddAttribute(77, "class", "knopf flach links");
        builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.NetzHinzufuegen("", "", Netzrolle.EigenesNetz)));
        builder.AddContent(79, Sprache.T("+ Netz"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(80, "\n\n    ");

        // Rufnummern
        builder.OpenElement(81, "h3");
        builder.AddContent(82, Sprache.T("Rufnummern"));
        builder.CloseElement();
        builder.AddMarkupContent(83, "\n    ");
        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "feld");
        builder.OpenElement(86, "span");
        builder.AddAttribute(87, "class", "name");
        builder.AddContent(88, Sprache.T("Land"));
        builder.CloseElement();
        builder.AddMarkupContent(89, "\n        ");
        builder.OpenElement(90, "select");
        // Selects the option whose Kennung equals the stored country code. Each option reads as
        // the translated country name followed by its calling code, e.g. "Name (+41)" for a
        // Vorwahl of 41.
        builder.AddAttribute(91, "value", Z.Einstellungen.Land);
        builder.AddAttribute(92, "title", Sprache.T("So werden nationale Nummern (044 …) gelesen"));
        builder.AddAttribute(93, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, LandGewaehlt));
        // The country list comes from Rufnummer.Laender, not from the settings, so only the
        // countries listed there can be chosen.
        foreach (Land land in Rufnummer.Laender)
        {
            builder.OpenElement(94, "option");
            builder.AddAttribute(95, "value", land.Kennung);
            builder.AddContent(96, Sprache.T(land.Name));
            builder.AddContent(97, " (+");
            builder.AddContent(98, land.Vorwahl);
            builder.AddContent(99, ")");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(100, "\n        ");
        builder.OpenElement(101, "span");
        builder.AddAttribute(102, "class", "wert neben");
        // Renders the sample through Z.Nummer, so the shown text follows the selected country once
        // LandSetzen triggers a re-render.
        builder.AddContent(103, Z.Nummer(Nummernbeispiel));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(104, "\n\n    ");

        // Eigene Rufnummern
        builder.OpenElement(105, "h3");
        builder.AddContent(106, Sprache.T("Eigene Rufnummern"));
        builder.CloseElement();
        builder.AddMarkupContent(107, "\n    ");
        builder.OpenElement(108, "div");
        builder.AddAttribute(109, "class", "netze rufnummern");
        foreach (Rufnummerneintrag nummer in Z.Einstellungen.Rufnummern)
        {
            // An empty pattern counts as valid. Any other pattern is parsed with
            // Rufnummernverzeichnis.TryLesen under Z.Land, so whether a national pattern such as
            // "030 …" is accepted depends on the country chosen above.
            bool gueltig = nummer.Muster.Length == 0 || Rufnummernverzeichnis.TryLesen(nummer.Muster, Z.Land, out _);
            // The hit count is asked for only when the row is valid and has a name. Otherwise it
            // stays null and the count span renders empty; it is recomputed for every row on every
            // render.
            int? treffer = gueltig && nummer.Name.Length > 0 ? Z.Rufnummerntreffer(nummer) : null;
            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "class", "netz");
            builder.OpenElement(112, "input");
            builder.AddAttribute(113, "class", gueltig ? "" : "falsch");
            builder.AddAttribute(114, "value", nummer.Muster);
            builder.AddAttribute(115, "placeholder", "+49 30 1110 100 – 199");
            builder.AddAttribute(116, "title", Sprache.T("Einzelne Nummer, Bereich (030 1110 100 – 199) oder Vorwahl mit Stern (+49 800 555 0*); national gilt das Land oben"));
            builder.AddAttribute(117, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                (ChangeEventArgs e) => Z.RufnummerAendern(nummer, e.Value?.ToString(), null)));
            builder.CloseElement();
            builder.AddMarkupContent(118, "\n                ");
            builder.OpenElement(119, "input");
            builder.AddAttribute(120, "value", nummer.Name);
            builder.AddAttribute(121, "placeholder", Sprache.T("Hotline Support"));
            builder.AddAttribute(122, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                (ChangeEventArgs e) => Z.RufnummerAendern(nummer, null, e.Value?.ToString())));
            builder.CloseElement();
            builder.AddMarkupContent(123, "\n                ");
            builder.OpenElement(124, "span");
            builder.AddAttribute(125, "class", "treffer");
            builder.AddAttribute(126, "title", Sprache.T("Anrufe im geöffneten Mitschnitt"));
            // The count is formatted with "N0" in Sprache.Kultur, which adds group separators and
            // no decimals. For example, 1234 becomes "1,234" under an English (US) culture before
            // it fills the {0} slot.
            builder.AddContent(127, treffer is int anzahl
                ? Sprache.T("{0} Anrufe", anzahl.ToString("N0", Sprache.Kultur))
                : "");
            builder.CloseElement();
            builder.AddMarkupContent(128, "\n                ");
            builder.OpenElement(129, "button");
            builder.AddAttribute(130, "class", "knopf flach");
            builder.AddAttribute(131, "title", Sprache.T("Entfernen"));
            builder.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.RufnummerEntfernen(nummer)));
            builder.AddMarkupContent(133, "✕");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(134, "span");
        builder.AddAttribute(135, "class", "zeile");
        builder.OpenElement(136, "button");
        builder.AddAttribute(137, "class", "knopf flach links");
        builder.AddAttribute(138, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Z.RufnummerHinzufuegen));
        builder.AddContent(139, Sprache.T("+ Rufnummer"));
        builder.CloseElement();
        builder.AddMarkupContent(140, "\n            ");
        builder.OpenElement(141, "button");
        builder.AddAttribute(142, "class", "knopf flach links");
        builder.AddAttribute(143, "title", Sprache.T("Je Zeile Nummer und Name, getrennt durch ; oder Tab — etwa der Export der Telefonanlage"));
        // RufnummernAusCsvAsync returns a task, and the callback awaits it before the page
        // re-renders.
        builder.AddAttribute(144, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Z.RufnummernAusCsvAsync));
        builder.AddContent(145, Sprache.T("Aus CSV laden …"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(146, "\n\n    ");

        // Anbieter
        builder.OpenElement(147, "h3");
        builder.AddContent(148, Sprache.T("Anbieter"));
        builder.CloseElement();
        builder.AddMarkupContent(149, "\n    ");
        builder.OpenElement(150, "div");
        builder.AddAttribute(151, "class", "feld");
        builder.OpenElement(152, "label");
        builder.AddAttribute(153, "title", Sprache.T("Fremde Adressen über RDAP beim zuständigen Register nachschlagen (Anbietername)"));
        builder.OpenElement(154, "input");
        builder.AddAttribute(155, "type", "checkbox");
        // Blazor writes a boolean checked attribute when the value is true and omits it when it is
        // false.
        builder.AddAttribute(156, "checked", Z.Einstellungen.AnbieterNachschlagen);
        builder.AddAttribute(157, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            (ChangeEventArgs e) => Z.NachschlagenSetzen(e.Value is bool an && an)));
        builder.CloseElement();
        builder.AddMarkupContent(158, "\n            ");
        builder.AddContent(159, Sprache.T("Unbekannte Adressen nachschlagen"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(160, "\n\n    ");

        // Aufzeichnung
        builder.OpenElement(161, "h3");
        builder.AddContent(162, Sprache.T("Aufzeichnung"));
        builder.CloseElement();
        builder.AddMarkupContent(163, "\n    ");
        builder.OpenElement(164, "div");
        builder.AddAttribute(165, "class", "feld");
        builder.OpenElement(166, "label");
        builder.AddAttribute(167, "title", Sprache.T("Dann zeichnen Aufträge nur auf und Server werden nur abgeholt, solange Altavel läuft. Beim nächsten Start läuft der Dienst wieder an. Aus: Der Dienst läuft weiter (Vorgabe)."));
        builder.OpenElement(168, "input");
        builder.AddAttribute(169, "type", "checkbox");
        builder.AddAttribute(170, "checked", Z.Einstellungen.DienstMitAltavelAnhalten);
        builder.AddAttribute(171, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            (ChangeEventArgs e) => Z.DienstAnhaltenSetzenAsync(e.Value is bool an && an)));
        builder.CloseElement();
        builder.AddMarkupContent(172, "\n            ");
        builder.AddContent(173, Sprache.T("Aufzeichnungsdienst anhalten, wenn Altavel beendet wird"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(174, "\n\n    ");

        // Programm
        builder.OpenElement(175, "h3");
        builder.AddContent(176, Sprache.T("Programm"));
        builder.CloseElement();
        builder.AddMarkupContent(177, "\n    ");
        builder.OpenElement(178, "div");
        builder.AddAttribute(179, "class", "feld");
        builder.OpenElement(180, "span");
        builder.AddAttribute(181, "class", "name");
        builder.AddContent(182, Sprache.T("Datenordner"));
        builder.CloseElement();
        builder.AddMarkupContent(183, "\n        ");
        builder.OpenElement(184, "button");
        builder.AddAttribute(185, "class", "knopf flach");
        // The tooltip shows the folder path from the static Einstellungen.Ordner, which is a type
        // member, not the instance held in Z.Einstellungen.
        builder.AddAttribute(186, "title", Einstellungen.Ordner);
        builder.AddAttribute(187, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Z.OrdnerZeigen));
        builder.AddContent(188, Sprache.T("Öffnen"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(189, "\n    ");
        builder.OpenElement(190, "div");
        builder.AddAttribute(191, "class", "feld");
        // The label "Wireshark" is fixed markup and does not pass through Sprache.T.
        builder.AddMarkupContent(192, "<span class=\"name\">Wireshark</span>\n        ");
        builder.OpenElement(193, "span");
        builder.AddAttribute(194, "class", "wert");
        builder.AddAttribute(195, "title", Sprache.T("Codecs und Aufzeichnung (dumpcap) nutzt Altavel mit, wenn Wireshark installiert ist"));
        // When Wireshark.Ordner is null, the translated "nicht installiert" is shown instead of a
        // path.
        builder.AddContent(196, Wireshark.Ordner ?? Sprache.T("nicht installiert"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(197, "\n    ");
        builder.OpenElement(198, "div");
        builder.AddAttribute(199, "class", "feld");
        builder.OpenElement(200, "span");
        builder.AddAttribute(201, "class", "name");
        builder.AddContent(202, Sprache.T("Version"));
        builder.CloseElement();
        builder.AddMarkupContent(203, "\n        ");
        builder.OpenElement(204, "span");
        builder.AddAttribute(205, "class", "wert");
        builder.AddContent(206, Zustand.Version);
        builder.CloseElement();
        // Z.Neuerung is read once so that the check and the version text use the same object. The
        // update button appears only when Neuerung is set, and Blazor omits the disabled attribute
        // whenever Z.Liest is false.
        var neuerung = Z.Neuerung;
        if (neuerung != null)
        {
            builder.OpenElement(207, "span");
            builder.AddAttribute(208, "class", "rechtsbuendig");
            builder.OpenElement(209, "button");
            builder.AddAttribute(210, "class", "knopf update");
            builder.AddAttribute(211, "disabled", Z.Liest);
            builder.AddAttribute(212, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Z.AktualisierenAsync));
            builder.AddContent(213, Sprache.T("Update {0}", neuerung.Version));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <inheritdoc />
    protected override void OnInitialized() => Z.Geaendert += Neu;

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the renderer's dispatcher even when Geaendert is raised
    /// from elsewhere; Blazor rejects a direct call from outside that context. The returned task is
    /// not awaited.
    /// </summary>
    private void Neu() => InvokeAsync(StateHasChanged);

    /// <summary>Meldet die Seite vom Zustand ab, sobald sie schliesst.</summary>
    public void Dispose() => Z.Geaendert -= Neu;
}

/*
 * A Blazor component, built directly as a render tree, that shows the key store and lets the user
 * add, remove and watch keys. It draws a toolbar for adding a key log, a server private key or a
 * watched folder, and a password row while Z.KennwortFuer is set. Below that is a table with one
 * row per stored entry, a row for keys taken from the capture when there are any, and a fixed SDES
 * row. All data is read from the injected Zustand Z and every action is handed back to it; the
 * only local state is the typed password. The component subscribes to Z.Geaendert in
 * OnInitialized, re-renders through InvokeAsync and unsubscribes in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Altavel.Kern;
using Altavel.Kern.Verschluesselung;
using Altavel.Oberflaeche.Dienste;

namespace Altavel.Oberflaeche.Seiten;

/// <summary>
/// Die Schlüsselseite — die Schlüsselablage sichtbar gemacht: die gemerkten Schlüssel,
/// hinzufügen, entfernen und beobachten.
/// </summary>
public class Schluesselseite : ComponentBase, IDisposable
{
    /// <summary>Das eingegebene Kennwort für den Schlüssel, der eines verlangt.</summary>
    private string _kennwort = "";

    /// <summary>
    /// Shared state that every cell reads and every button calls into; injection sets it before
    /// OnInitialized, which is why the null! initializer is acceptable.
    /// </summary>
    [Inject] private Zustand Z { get; set; } = null!;

    /// <summary>
    /// Sequence numbers are fixed literals tied to each source position, so the renderer can diff
    /// frames. The loop body reuses 64–99 for every entry, and any new element needs its own unused
    /// number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "werkzeug");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "class", "knopf");
        builder.AddAttribute(4, "title", Sprache.T("Datei im NSS-Format (SSLKEYLOGFILE), die der SIP-Server schreibt — hilft bei jedem TLS-Verfahren"));
        // The lambda returns Z's Task, so the EventCallback awaits it and re-renders this
        // component when it finishes.
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.ProtokollHinzufuegenAsync()));
        builder.AddMarkupContent(6, "⊕ ");
        builder.AddContent(7, Sprache.T("Schlüsselprotokoll …"));
        builder.CloseElement();
        builder.AddMarkupContent(8, "\n    ");

        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "knopf");
        builder.AddAttribute(11, "title", Sprache.T("Privater RSA-Schlüssel des Servers (.pem, .key, .pfx) — hilft nur bei TLS_RSA-Verfahren"));
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.ServerschluesselHinzufuegenAsync()));
        builder.AddMarkupContent(13, "⚿ ");
        builder.AddContent(14, Sprache.T("Serverschlüssel …"));
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n    ");

        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "class", "knopf");
        builder.AddAttribute(18, "title", Sprache.T("Alle Schlüsselprotokolle in diesem Ordner (z. B. eine Freigabe, in die mehrere Server schreiben)"));
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.OrdnerHinzufuegenAsync()));
        builder.AddMarkupContent(20, "▣ ");
        builder.AddContent(21, Sprache.T("Ordner beobachten …"));
        builder.CloseElement();

        builder.CloseElement();

        // Read once into a local so the null check and the file name shown below use the same
        // value.
        var kennwortFuer = Z.KennwortFuer;
        if (kennwortFuer != null)
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "werkzeug kennwortzeile");

            builder.OpenElement(24, "span");
            builder.AddAttribute(25, "class", "neben");
            // Only the file name of the path is shown in the label.
            builder.AddContent(26, Sprache.T("Kennwort für {0}", Path.GetFileName(kennwortFuer)));
            builder.CloseElement();
            builder.AddMarkupContent(27, "\n        ");

            builder.OpenElement(28, "input");
            builder.AddAttribute(29, "type", "password");
            builder.AddAttribute(30, "class", "eingabe");
            // Keydown goes to Taste, so Enter and Escape work without pressing the buttons.
            builder.AddAttribute(31, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) => Taste(e)));
            builder.AddAttribute(32, "autofocus");
            // Hand-written two-way binding. The value comes from _kennwort and oninput writes each
            // keystroke back, so Taste sees the current text when Enter arrives.
            // SetUpdatesAttributeName tells the renderer that the browser changes value itself.
            builder.AddAttribute(33, "value", BindConverter.FormatValue(_kennwort));
            builder.AddAttribute(34, "oninput", EventCallback.Factory.CreateBinder(this, wert => _kennwort = wert, _kennwort));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(35, "\n        ");

            builder.OpenElement(36, "button");
            builder.AddAttribute(37, "class", "knopf haupt");
            builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Uebernehmen()));
            builder.AddContent(39, Sprache.T("Übernehmen"));
            builder.CloseElement();
            builder.AddMarkupContent(40, "\n        ");

            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "class", "knopf flach");
            builder.AddAttribute(43, "title", Sprache.T("Abbrechen"));
            builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.KennwortAbbrechen()));
            builder.AddMarkupContent(45, "✕");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "tabelle-rahmen");
        builder.OpenElement(48, "table");
        builder.AddAttribute(49, "class", "tabelle");
        // Five columns: kind (170px), source (remaining width), target (22%), effect (24%) and the
        // remove button (40px).
        builder.AddMarkupContent(50, "<colgroup><col style=\"width:170px\"><col><col style=\"width:22%\"><col style=\"width:24%\"><col style=\"width:40px\"></colgroup>\n        ");

        builder.OpenElement(51, "thead");
        builder.OpenElement(52, "tr");
        builder.OpenElement(53, "th");
        builder.AddContent(54, Sprache.T("Art"));
        builder.CloseElement();
        builder.OpenElement(55, "th");
        builder.AddContent(56, Sprache.T("Quelle"));
        builder.CloseElement();
        builder.OpenElement(57, "th");
        builder.AddContent(58, Sprache.T("Für"));
        builder.CloseElement();
        builder.OpenElement(59, "th");
        builder.AddContent(60, Sprache.T("Wirkung"));
        builder.CloseElement();
        builder.AddMarkupContent(61, "<th></th>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(62, "\n        ");

        builder.OpenElement(63, "tbody");
        foreach (var e in Z.Schluesselablage.Eintraege)
        {
            // Null when no status is recorded for this Kennung; the ?. uses below and Zeilen
            // handle that case.
            var stand = Z.Schluesselstaende.GetValueOrDefault(e.Kennung);
            var wirkung = Z.Wirkung(e);

            builder.OpenElement(64, "tr");

            builder.OpenElement(65, "td");
            builder.AddContent(66, Artname(e.Art));
            builder.CloseElement();
            builder.AddMarkupContent(67, "\n                    ");

            builder.OpenElement(68, "td");
            builder.AddAttribute(69, "title", e.Pfad);
            builder.AddContent(70, e.Name);
            if (e.KennwortHinterlegt)
            {
                builder.OpenElement(71, "span");
                builder.AddAttribute(72, "class", "hinterlegt");
                builder.AddAttribute(73, "title", Sprache.T("Kennwort verschlüsselt hinterlegt"));
                builder.AddMarkupContent(74, " ✓ ");
                builder.AddContent(75, Sprache.T("hinterlegt"));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(76, "\n                    ");

            var fuer = Fuer(e);
            builder.OpenElement(77, "td");
            // An empty target, which is what every non-server key gets, is muted and shown as
            // "alle".
            builder.AddAttribute(78, "class", fuer.Length == 0 ? "neben" : "");
            builder.AddAttribute(79, "title", fuer);
            builder.AddContent(80, !string.IsNullOrEmpty(fuer) ? fuer : Sprache.T("alle"));
            builder.CloseElement();

            // The effect cell is chosen in order. A recorded error wins even if wirkung is
            // positive, then a positive count gets a check mark, and otherwise Ohne explains the
            // zero. stand is non-null inside this branch because a null stand makes the check
            // fail. The error text is passed through Sprache.T as a key.
            if (!string.IsNullOrEmpty(stand?.Fehler))
            {
                builder.OpenElement(81, "td");
                builder.AddAttribute(82, "class", "schlecht");
                builder.AddAttribute(83, "title", e.Pfad);
                builder.AddContent(84, Sprache.T(stand.Fehler));
                builder.CloseElement();
            }
            else if (wirkung > 0)
            {
                builder.OpenElement(85, "td");
                builder.AddAttribute(86, "class", "ok");
                builder.AddAttribute(87, "title", Zeilen(stand));
                builder.AddMarkupContent(88, "✓ ");
                builder.AddContent(89, Verbindungen(wirkung));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(90, "td");
                builder.AddAttribute(91, "class", "neben");
                builder.AddAttribute(92, "title", Zeilen(stand));
                builder.AddContent(93, Ohne(e));
                builder.CloseElement();
            }

            builder.OpenElement(94, "td");
            builder.OpenElement(95, "button");
            builder.AddAttribute(96, "class", "knopf flach");
            builder.AddAttribute(97, "title", Sprache.T("Entfernen"));
            // A C# foreach variable is fresh in each iteration, so every row's button removes its
            // own entry.
            builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.SchluesselEntfernenAsync(e)));
            builder.AddMarkupContent(99, "✕");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        // The row for keys found in the capture itself appears only when the count is positive and
        // has no remove button.
        if (Z.AusDemMitschnitt > 0)
        {
            builder.OpenElement(100, "tr");

            builder.OpenElement(101, "td");
            builder.AddContent(102, Sprache.T("Schlüsselprotokoll"));
            builder.CloseElement();
            builder.AddMarkupContent(103, "\n                    ");

            builder.OpenElement(104, "td");
            builder.AddAttribute(105, "class", "neben");
            builder.AddContent(106, Sprache.T(""));
            builder.CloseElement();
            builder.AddMarkupContent(107, "\n                    ");

            builder.OpenElement(108, "td");
            builder.AddAttribute(109, "class", "neben");
            builder.AddContent(110, Sprache.T("alle"));
            builder.CloseElement();
            builder.AddMarkupContent(111, "\n                    ");

            builder.OpenElement(112, "td");
            builder.AddAttribute(113, "class", "ok");
            builder.AddMarkupContent(114, "✓ ");
            builder.AddContent(115, Verbindungen(Z.AusDemMitschnitt));
            builder.CloseElement();
            builder.AddMarkupContent(116, "\n                    <td></td>");

            builder.CloseElement();
        }

        // The SDES row is always shown. With SrtpAnrufe = 0 it reads "0 Anrufe" in muted style,
        // and any positive count gets the "ok" class and a check mark.
        builder.OpenElement(117, "tr");
        builder.AddMarkupContent(118, "<td>SRTP (SDES)</td>\n                ");

        builder.OpenElement(119, "td");
        builder.AddAttribute(120, "class", "neben");
        builder.AddContent(121, Sprache.T("aus dem SDP"));
        builder.CloseElement();
        builder.AddMarkupContent(122, "\n                ");

        builder.OpenElement(123, "td");
        builder.AddAttribute(124, "class", "neben");
        builder.AddContent(125, Sprache.T("automatisch"));
        builder.CloseElement();
        builder.AddMarkupContent(126, "\n                ");

        builder.OpenElement(127, "td");
        builder.AddAttribute(128, "class", Z.SrtpAnrufe > 0 ? "ok" : "neben");
        builder.AddContent(129, Z.SrtpAnrufe > 0 ? "✓ " : "");
        builder.AddContent(130, Sprache.T("{0} Anrufe", Z.SrtpAnrufe));
        builder.CloseElement();
        builder.AddMarkupContent(131, "\n                <td></td>");

        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Das eingegebene Kennwort übernehmen und das Eingabefeld leeren.</summary>
    private async Task Uebernehmen()
    {
        // The text is copied and the field cleared before the await, so the re-render after the
        // call shows an empty input while the typed password is still passed on.
        var kennwort = _kennwort;
        _kennwort = "";
        await Z.KennwortUebernehmenAsync(kennwort);
    }

    /// <summary>Return übernimmt, Escape bricht ab.</summary>
    private async Task Taste(KeyboardEventArgs e)
    {
        // Key names follow the DOM KeyboardEvent.key values; every other key is ignored.
        if (e.Key == "Enter") await Uebernehmen();
        else if (e.Key == "Escape") Z.KennwortAbbrechen();
    }

    /// <summary>
    /// Any value other than Protokoll or Ordner, Serverschluessel included, falls to the default
    /// and shows "Serverschlüssel".
    /// </summary>
    private static string Artname(Schluesselart a) => a switch
    {
        Schluesselart.Protokoll => Sprache.T("Schlüsselprotokoll"),
        Schluesselart.Ordner              => Sprache.T("Ordner"),
        _                                 => Sprache.T("Serverschlüssel"),
    };

    /// <summary>
    /// Für welche Verbindung der Schlüssel dient. Ein Schlüsselprotokoll dient immer allen;
    /// ein Serverschlüssel den Verbindungen, die er entschlüsselt hat, sonst seinem Inhaber.
    /// </summary>
    private string Fuer(Schluesseleintrag e)
    {
        // Non-server keys return an empty string, which the table shows as "alle".
        if (e.Art != Schluesselart.Serverschluessel) return "";
        // Collects host:port for each decrypted connection attributed to this entry. Distinct
        // lists two connections to the same host and port once. A missing report gives an empty
        // list, which leads to the owner fallback.
        var namen = Z.Bericht?.Verbindungen
            .Where(v => v.Zustand == Tlszustand.Entschluesselt && Schluesselablage.Gehoert(e, v.Schluesselquelle))
            .Select(v => $"{v.Server}:{v.Serverport}")
            .Distinct()
            .ToList() ?? new List<string>();
        if (namen.Count > 0) return string.Join(", ", namen);
        // Falls back to the owner from the key's status, or to an empty string when there is no
        // status or no owner.
        return Z.Schluesselstaende.GetValueOrDefault(e.Kennung)?.Inhaber ?? "";
    }

    /// <summary>
    /// Only exactly 1 uses the singular; 0 and every other count use the plural text.
    /// </summary>
    private static string Verbindungen(int n) => n == 1
        ? Sprache.T("1 Verbindung") : Sprache.T("{0} Verbindungen", n);

    /// <summary>
    /// Without a status the tooltip is empty; otherwise it shows how many keys were read.
    /// </summary>
    private static string Zeilen(Schluesselstand? s) => s == null
        ? "" : Sprache.T("{0} Schlüssel gelesen", s.Zeilen);

    /// <summary>Warum ein Schlüssel keine Verbindung erhellt hat, in einer Zeile.</summary>
    private string Ohne(Schluesseleintrag e)
    {
        // Only server keys with a report get an explanation; everything else shows a bare "0".
        if (e.Art != Schluesselart.Serverschluessel || Z.Bericht == null) return "0";
        // Keeps connections that lack a key and whose exchange is known and is not Rsa, which a
        // server private key cannot open.
        var rsa = Z.Bericht.Verbindungen
            .Where(v => v.Zustand == Tlszustand.SchluesselFehlt && v.Verfahren != null && v.Verfahren.Tausch != Schluesseltausch.Rsa)
            .ToList();
        if (rsa.Count == 0) return "0";
        // Picks the most frequent exchange. On a tie, the stable sort keeps the group whose first
        // connection appears earliest. For example, three Tls13 connections and one other give "0
        // — Verfahren TLS 1.3", and any other value shows as its enum name in upper case.
        var haeufig = rsa.GroupBy(v => v.Verfahren!.Tausch)
                         .OrderByDescending(g => g.Count())
                         .First().Key;
        return "0 — " + Sprache.T("Verfahren {0}", haeufig == Schluesseltausch.Tls13 ? "TLS 1.3" : haeufig.ToString().ToUpperInvariant());
    }

    protected override void OnInitialized()
    {
        // Subscribes so changes in the shared state re-render this page; Dispose removes the
        // handler again.
        Z.Geaendert += Neu;
    }

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the renderer's context, so Geaendert may be raised from
    /// any thread; the returned Task is not awaited.
    /// </summary>
    private void Neu() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        // Without this, the shared Z would keep a reference to the disposed component and keep
        // asking it to re-render.
        Z.Geaendert -= Neu;
    }
}

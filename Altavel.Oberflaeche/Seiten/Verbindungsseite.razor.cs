/*
 * Renders a Blazor page for the report's TLS connections, reading the report and the current
 * selection from the injected shared state Z and rebuilding whenever that state raises Geaendert.
 * BuildRenderTree draws a toolbar, four count tiles, a table with one clickable row per connection
 * and, only while a connection is selected, a detail panel with its certificate chain and
 * findings. Clicking a row or the close button only calls Z.VerbindungWaehlen; the page then
 * redraws through the change event. The static helpers below turn a connection or certificate into
 * display text and CSS classes and never change state.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Altavel.Oberflaeche.Dienste;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Altavel.Kern;
using Altavel.Kern.Mitschnitt;
using Altavel.Kern.Verschluesselung;

namespace Altavel.Oberflaeche.Seiten;

/// <summary>
/// Alle TLS-Verbindungen des Berichts mit Kennzahlen, Tabelle und der
/// Zertifikatskette samt Befunden der gewählten Verbindung.
/// </summary>
public class Verbindungsseite : ComponentBase, IDisposable
{
    /// <summary>
    /// Shared state that holds the report, the selected connection and the page navigation; this
    /// page only reads it and forwards user clicks to it.
    /// </summary>
    [Inject]
    private Zustand Z { get; set; }

    protected override void OnInitialized()
    {
        // Subscribing here and unsubscribing in Dispose keeps the pair balanced, so a removed page
        // is no longer rerendered by later state changes.
        Z.Geaendert += Neu;
    }

    private void Neu()
    {
        // The event may be raised outside the renderer's synchronization context, so
        // StateHasChanged is queued through InvokeAsync instead of being called directly.
        InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        Z.Geaendert -= Neu;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var bericht = Z.Bericht;
        // Without a loaded report, only the Leeranruf component is shown and nothing else is
        // rendered.
        if (bericht is null)
        {
            builder.OpenComponent<Leeranruf>(0);
            builder.CloseComponent();
            return;
        }
        var liste = bericht.Verbindungen;

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "werkzeug");
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "dateiinfo");
        // The tooltip lists every file of the report on its own line, while the visible text is
        // the short name that Zustand.Name builds from the same list.
        builder.AddAttribute(5, "title", string.Join("\n", bericht.Dateien));
        builder.AddContent(6, Zustand.Name(bericht.Dateien));
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n        ");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "rechtsbuendig");
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "class", "knopf flach");
        builder.AddAttribute(12, "title", Sprache.T("Schlüssel hinterlegen"));
        // The key button only switches the shown page to Seite.Schluessel through the shared
        // state.
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.Zeigen(Seite.Schluessel)));
        builder.AddMarkupContent(14, "⚿ ");
        builder.AddContent(15, Sprache.T("Schlüssel"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "kacheln");
        // Kachel uses eight sequence numbers starting at the one passed in, so these calls occupy
        // 18–25, 27–34, 36–43 and 45–52; new fixed numbers must stay outside those ranges.
        Kachel(builder, 18, Sprache.T("Verbindungen"), "zahl", liste.Count);
        builder.AddMarkupContent(26, "\n        ");
        Kachel(builder, 27, Sprache.T("Entschlüsselt"), "zahl", liste.Count(v => v.Zustand == Tlszustand.Entschluesselt));
        builder.AddMarkupContent(35, "\n        ");
        // The tile's number style gains "maessig" only when at least one connection has a key
        // problem; with zero it keeps the plain "zahl " class.
        Kachel(builder, 36, Sprache.T("Schlüssel fehlt"), "zahl " + (Fehlt(liste) > 0 ? "maessig" : ""), Fehlt(liste));
        builder.AddMarkupContent(44, "\n        ");
        Kachel(builder, 45, Sprache.T("Abgebrochen"), "zahl " + (Abbruch(liste) > 0 ? "schlecht" : ""), Abbruch(liste));
        builder.CloseElement();

        builder.OpenElement(53, "div");
        // The "fest" class is set on the table frame only while a connection is selected, which is
        // also the only case in which the detail panel below is rendered.
        builder.AddAttribute(54, "class", "tabelle-rahmen " + (Z.Verbindungswahl is null ? "" : "fest"));
        builder.OpenElement(55, "table");
        builder.AddAttribute(56, "class", "tabelle");
        builder.AddMarkupContent(57, "<colgroup><col style=\"width:92px\"><col><col style=\"width:64px\"><col style=\"width:24%\"><col style=\"width:20%\"><col style=\"width:18%\"></colgroup>\n            ");
        builder.OpenElement(58, "thead");
        builder.OpenElement(59, "tr");
        builder.OpenElement(60, "th");
        builder.AddContent(61, Sprache.T("Zeit"));
        builder.CloseElement();
        builder.OpenElement(62, "th");
        builder.AddContent(63, Sprache.T("Gegenstelle"));
        builder.CloseElement();
        builder.AddMarkupContent(64, "<th>TLS</th>");
        builder.OpenElement(65, "th");
        builder.AddContent(66, Sprache.T("Verfahren"));
        builder.CloseElement();
        builder.OpenElement(67, "th");
        builder.AddContent(68, Sprache.T("Zertifikat"));
        builder.CloseElement();
        builder.OpenElement(69, "th");
        builder.AddContent(70, Sprache.T("Zustand"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(71, "\n            ");
        builder.OpenElement(72, "tbody");
        // The sequence numbers inside the loop are constants, so every row reuses 73–98 and the
        // renderer matches rows by position.
        foreach (var v in liste)
        {
            var urteil = Zertifikatsurteil(v);
            builder.OpenElement(73, "tr");
            // Selection is checked by reference, so only the very object stored in
            // Z.Verbindungswahl is marked, not an equal copy.
            builder.AddAttribute(74, "class", "klickbar " + (ReferenceEquals(Z.Verbindungswahl, v) ? "gewaehlt" : ""));
            builder.AddAttribute(75, "title", $"{v.Client}:{v.Clientport} → {v.Server}:{v.Serverport} · {v.Datei}");
            // Each iteration captures its own v, so each row's click selects exactly that
            // connection.
            builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.VerbindungWaehlen(v)));
            builder.OpenElement(77, "td");
            builder.AddContent(78, Uhr(v.Beginn));
            builder.CloseElement();
            builder.AddMarkupContent(79, "\n                        ");
            builder.OpenElement(80, "td");
            builder.AddContent(81, v.Gegenstelle);
            builder.CloseElement();
            builder.AddMarkupContent(82, "\n                        ");
            builder.OpenElement(83, "td");
            builder.AddContent(84, v.VersionText);
            builder.CloseElement();
            builder.AddMarkupContent(85, "\n                        ");
            builder.OpenElement(86, "td");
            builder.AddAttribute(87, "class", v.Verfahren is null ? "neben" : "");
            // Without a known cipher suite the cell shows a dash and is styled as secondary.
            builder.AddContent(88, v.Verfahren?.Kurz ?? "—");
            builder.CloseElement();
            builder.AddMarkupContent(89, "\n                        ");
            builder.OpenElement(90, "td");
            builder.AddAttribute(91, "class", urteil.Klasse);
            builder.AddAttribute(92, "title", urteil.Quelle);
            builder.AddContent(93, urteil.Linie);
            builder.CloseElement();
            builder.AddMarkupContent(94, "\n                        ");
            builder.OpenElement(95, "td");
            builder.AddAttribute(96, "class", Klasse(v));
            builder.AddAttribute(97, "title", Grund(v));
            builder.AddContent(98, Zustandstext(v));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // When nothing is selected the page ends after the table.
        var wahl = Z.Verbindungswahl;
        if (wahl is null)
            return;

        builder.OpenElement(99, "div");
        builder.AddAttribute(100, "class", "verbindung");
        builder.OpenElement(101, "div");
        builder.AddAttribute(102, "class", "kopfzeile");
        builder.OpenElement(103, "span");
        builder.AddAttribute(104, "class", "schild");
        builder.AddContent(105, Sprache.T("Zertifikatskette"));
        builder.CloseElement();
        builder.AddMarkupContent(106, "\n                ");
        builder.OpenElement(107, "span");
        builder.AddAttribute(108, "class", "neben");
        builder.AddContent(109, wahl.Gegenstelle);
        builder.AddMarkupContent(110, " · ");
        // Passing true to Uhr shows the handshake time with milliseconds, unlike the seconds-only
        // times in the table.
        builder.AddContent(111, Sprache.T("Handshake {0}", Uhr(wahl.Beginn, true)));
        builder.CloseElement();
        builder.AddMarkupContent(112, "\n                ");
        builder.OpenElement(113, "span");
        builder.AddAttribute(114, "class", "rechtsbuendig");
        builder.OpenElement(115, "button");
        builder.AddAttribute(116, "class", "knopf flach");
        builder.AddAttribute(117, "title", Sprache.T("Schliessen"));
        // Closing clears the selection by passing null, which removes this panel on the next
        // render.
        builder.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.VerbindungWaehlen(null)));
        builder.AddMarkupContent(119, "✕");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (wahl.Zertifikate.Count > 0)
        {
            builder.OpenElement(120, "table");
            builder.AddAttribute(121, "class", "tabelle");
            builder.AddMarkupContent(122, "<colgroup><col><col><col style=\"width:28%\"></colgroup>\n                    ");
            builder.OpenElement(123, "thead");
            builder.OpenElement(124, "tr");
            builder.OpenElement(125, "th");
            builder.AddContent(126, Sprache.T("Ausgestellt für"));
            builder.CloseElement();
            builder.OpenElement(127, "th");
            builder.AddContent(128, Sprache.T("Von"));
            builder.CloseElement();
            builder.OpenElement(129, "th");
            builder.AddContent(130, Sprache.T("Gültig"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(131, "\n                    ");
            builder.OpenElement(132, "tbody");
            foreach (var z in wahl.Zertifikate)
            {
                builder.OpenElement(133, "tr");
                // The row tooltip prefers the certificate's name list and falls back to its
                // subject when the list is empty, followed by the SHA-1 fingerprint.
                builder.AddAttribute(134, "title", (z.Namen.Count > 0 ? string.Join(", ", z.Namen) : z.Fuer) + " · SHA-1 " + z.Fingerabdruck);
                builder.OpenElement(135, "td");
                builder.AddContent(136, z.Fuer);
                builder.CloseElement();
                builder.AddMarkupContent(137, "\n                                ");
                builder.OpenElement(138, "td");
                builder.AddContent(139, z.Von);
                builder.CloseElement();
                builder.AddMarkupContent(140, "\n                                ");
                builder.OpenElement(141, "td");
                // Certificates that expire within 30 days or have already expired are marked in
                // red.
                builder.AddAttribute(142, "class", Laeuft(z) ? "schlecht" : "");
                builder.AddContent(143, Gueltig(z));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(144, "div");
            builder.AddAttribute(145, "class", "neben");
            // Version 0x0304 is TLS 1.3, in which the certificate is sent encrypted, so an empty
            // chain there is explained differently from an older version.
            builder.AddContent(146, wahl.Version == 0x0304
                ? Sprache.T("Zertifikat verschlüsselt (TLS 1.3) — mit Schlüsselprotokoll lesbar")
                : Sprache.T("Kein Zertifikat im Mitschnitt"));
            builder.CloseElement();
        }

        // Befunde builds the finding lines for this one connection only, in a fixed order.
        foreach (var befund in Befunde(wahl))
        {
            builder.OpenElement(147, "div");
            builder.AddAttribute(148, "class", befund.Klasse);
            builder.AddContent(149, befund.Text);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>Eine Kennzahl-Kachel mit Beschriftung und Zahl.</summary>
    private static void Kachel(RenderTreeBuilder builder, int seq, string name, string zahlklasse, int zahl)
    {
        // Takes sequence numbers seq through seq+7, so callers must leave a gap of eight between
        // tiles.
        builder.OpenElement(seq, "div");
        builder.AddAttribute(seq + 1, "class", "kachel ruhig");
        builder.OpenElement(seq + 2, "span");
        builder.AddAttribute(seq + 3, "class", "name");
        builder.AddContent(seq + 4, name);
        builder.CloseElement();
        builder.OpenElement(seq + 5, "span");
        builder.AddAttribute(seq + 6, "class", zahlklasse);
        // "N0" formats the count with the thousands separator of Sprache.Kultur and no decimals.
        builder.AddContent(seq + 7, zahl.ToString("N0", Sprache.Kultur));
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Schlüssel fehlt, passt nicht oder der Handshake fehlt im Mitschnitt.</summary>
    private static int Fehlt(List<Tlsverbindung> l) => l.Count(v =>
        v.Zustand is Tlszustand.SchluesselFehlt or Tlszustand.Fehlgeschlagen or Tlszustand.Unvollstaendig);

    /// <summary>
    /// Counts only connections whose handshake was aborted; key problems are counted separately by
    /// Fehlt.
    /// </summary>
    private static int Abbruch(List<Tlsverbindung> l) => l.Count(v => v.Zustand == Tlszustand.Abgebrochen);

    /// <summary>
    /// Zeit.Aus turns the epoch value into a time; when it yields nothing, the result is an empty
    /// string. English uses a 12-hour clock with AM/PM, otherwise a 24-hour clock with a comma
    /// before the milliseconds.
    /// </summary>
    private static string Uhr(double epoche, bool genau = false) => Zeit.Aus(epoche) is { } z
        ? z.ToString(genau ? Sprache.IstEnglisch ? "h:mm:ss.fff tt" : "HH:mm:ss,fff" : Sprache.IstEnglisch ? "h:mm:ss tt" : "HH:mm:ss", Sprache.Kultur)
        : "";

    private static string Datum(DateTime t)
    {
        // The stored time is converted to the machine's local time before it is formatted, so the
        // shown day can differ from the UTC day near midnight.
        var z = t.ToLocalTime();
        return z.ToString(Sprache.IstEnglisch ? "MM/dd/yyyy" : "dd.MM.yyyy", Sprache.Kultur);
    }

    /// <summary>Ein Zertifikat läuft bald ab (oder ist schon abgelaufen)?</summary>
    private static bool Laeuft(Zertifikatsangabe z) => z.GueltigBis < DateTime.UtcNow.AddDays(30);

    /// <summary>„bis 01.01.2027" oder „abgelaufen 01.01.2024".</summary>
    private static string Gueltig(Zertifikatsangabe z) => z.GueltigBis < DateTime.UtcNow
        ? Sprache.T("abgelaufen {0}", Datum(z.GueltigBis))
        : Sprache.T("bis {0}", Datum(z.GueltigBis));

    /// <summary>Kurzurteil zum Serverzertifikat: Text, Klasse und Herkunft für den Tooltip.</summary>
    private static (string Linie, string Klasse, string Quelle) Zertifikatsurteil(Tlsverbindung v)
    {
        // The verdict checks in this order: no certificate, then name mismatch, then expiry, so a
        // name mismatch hides an expiry warning in the table cell.
        var z = v.Serverzertifikat;
        if (z is null)
            return (v.Version == 0x0304 && !v.Entschluesselt ? Sprache.T("verschlüsselt") : "—", "neben", "");
        var quelle = z.Fuer + " · " + z.Von;
        // The name is only checked when the client sent a server name; an empty name never counts
        // as a mismatch.
        if (v.Servername.Length > 0 && !z.Passt(v.Servername))
            return (Sprache.T("Name passt nicht"), "schlecht", quelle + "\n" + Sprache.T("Gefragt: {0}", v.Servername));
        // A certificate that is expiring soon or already expired gets " !" after its date and the
        // red class.
        return Laeuft(z)
            ? (Gueltig(z) + " !", "schlecht", quelle)
            : (Gueltig(z), "", quelle);
    }

    /// <summary>
    /// Maps the state to a CSS class: decrypted is "ok", failed or aborted is "schlecht", and every
    /// other state is styled as secondary.
    /// </summary>
    private static string Klasse(Tlsverbindung v) => v.Zustand switch
    {
        Tlszustand.Entschluesselt => "ok",
        Tlszustand.Fehlgeschlagen or Tlszustand.Abgebrochen => "schlecht",
        _ => "neben"
    };

    private static string Zustandstext(Tlsverbindung v) => v.Zustand switch
    {
        Tlszustand.Entschluesselt => Sprache.T("entschlüsselt"),
        Tlszustand.SchluesselFehlt => Sprache.T("Schlüssel fehlt"),
        Tlszustand.Fehlgeschlagen => Sprache.T("Schlüssel passt nicht"),
        Tlszustand.Unvollstaendig => Sprache.T("ohne Handshake"),
        _ => v.Alarm is { Code: > 0 } a ? Sprache.T("abgebrochen ({0})", a.Code) : Sprache.T("abgebrochen"),
    };

    /// <summary>Die Erklärung zum Zustand einer Verbindung.</summary>
    private static string Grund(Tlsverbindung v) => v.Zustand switch
    {
        Tlszustand.SchluesselFehlt => v.Verfahren?.Tausch == Schluesseltausch.Rsa
            ? Sprache.T("Schlüsselprotokoll oder Serverschlüssel fehlt") : Sprache.T("Nur ein Schlüsselprotokoll hilft (Schlüsseltausch ohne Serverschlüssel)"),
        Tlszustand.Fehlgeschlagen => Sprache.T("Ein Schlüssel war da, passt aber nicht zu dieser Verbindung"),
        Tlszustand.Unvollstaendig => Sprache.T("Der Mitschnitt beginnt mitten in der Verbindung — ohne Handshake keine Entschlüsselung"),
        Tlszustand.Abgebrochen => v.Alarm is null
            ? Sprache.T("Handshake nicht zu Ende — keine Antwort oder Verbindung getrennt")
            : Sprache.T("Handshake mit Alarm abgebrochen"),
        _ => ""
    };

    /// <summary>Die Befunde dieser einen Verbindung — nur sie, keine Sammelliste.</summary>
    private static List<(string Text, string Klasse)> Befunde(Tlsverbindung v)
    {
        var l = new List<(string, string)>();
        // An alert with code 0 counts as unreadable here and produces no alert line; fatal alerts
        // are red, others amber.
        if (v.Alarm is { Code: > 0 } a)
        {
            var richtung = a.VomServer ? Sprache.T("vom Server") : Sprache.T("vom Client");
            // The meaning is translated only when it is not empty, and then it is joined with a
            // separator.
            var was = a.Bedeutung.Length > 0 ? " · " + Sprache.T(a.Bedeutung) : "";
            l.Add(($"{Sprache.T("Alarm")} {a.Code} {a.Name} · {richtung}{was} · {Uhr(a.Zeit, true)}", a.Fatal ? "schlecht" : "maessig"));
        }
        // Repeats the table's name check but also lists the names the certificate does cover, so
        // the mismatch is visible in the panel.
        if (v.Serverzertifikat is { } z && v.Servername.Length > 0 && !z.Passt(v.Servername))
            l.Add((Sprache.T("Name «{0}» nicht im Zertifikat ({1})", v.Servername, z.Namen.Count > 0 ? string.Join(", ", z.Namen) : z.Fuer), "schlecht"));
        if (v.Serverzertifikat is { } z2 && Laeuft(z2))
            l.Add((Sprache.T("Zertifikat {0}", Gueltig(z2)), "schlecht"));
        var grund = Grund(v);
        // The reason is left out when an alert line stands above, because it already explains the
        // abort; an alert that could not be read leaves the reason.
        if (grund is { Length: > 0 } && v.Alarm is not { Code: > 0 })
            l.Add((grund, "neben"));
        // Only decrypted connections report where the key came from and how many SIP messages were
        // read from them.
        if (v.Zustand == Tlszustand.Entschluesselt)
            l.Add((Sprache.T("Entschlüsselt mit {0} · {1} SIP-Nachrichten", Quelle(v.Schluesselquelle), v.SipNachrichten), "neben"));
        if (v.Wiederaufnahme)
            l.Add((Sprache.T("Wiederaufgenommene Sitzung"), "neben"));
        return l;
    }

    private static string Quelle(string q) => q switch
    {
        "Mitschnitt" => Sprache.T("Schlüsseln im Mitschnitt"),
        _ => Path.GetFileName(q) is { Length: > 0 } n ? n : q
    };
}

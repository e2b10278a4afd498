/*
 * Renders the outer frame by building the render tree by hand: a navigation bar generated from the
 * Eintraege table, a corner with an optional update button and a DE/EN toggle, the component for
 * the selected page, and a status footer. All displayed state is read from the injected Zustand
 * and the static Sprache class. Clicking an entry calls Z.Zeigen, and the frame re-renders when
 * Z.Geaendert or Sprache.Gewechselt fires. OnInitialized subscribes to both events and Dispose
 * removes those subscriptions.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Altavel.Kern;
using Altavel.Oberflaeche.Dienste;
using Altavel.Oberflaeche.Seiten;

namespace Altavel.Oberflaeche;

/// <summary>
/// Rahmen mit Seitenleiste, Seite und Standzeile.
/// </summary>
public class Hauptrahmen : ComponentBase, IDisposable
{
    [Inject] private Zustand Z { get; set; } = null!;

    /// <summary>
    /// The order of this table is the order of the buttons in the bar. An entry with Bereit false
    /// still renders, but it gets the "gesperrt" class, a different tooltip and a click that does
    /// nothing.
    /// </summary>
    private static readonly (Seite Seite, string Name, string Zeichen, bool Bereit)[] Eintraege =
    {
        (Seite.Dateien, "Dateien", "▤", true),
        (Seite.Uebersicht, "Übersicht", "◫", true),
        (Seite.Richtung, "Richtung", "→", true),
        (Seite.Anruf, "Anruf", "☏", true),
        (Seite.Sip, "SIP", "≡", true),
        (Seite.Rtp, "RTP", "∿", true),
        (Seite.Aufzeichnung, "Aufzeichnung", "●", true),
        (Seite.Agenten, "Agenten", "▦", true),
        (Seite.Schluessel, "Schlüssel", "⚿", true),
        (Seite.Verbindungen, "Verbindungen", "⇄", true),
        (Seite.Einstellungen, "Einstellungen", "⚙", true),
    };

    /// <summary>
    /// Sequence numbers are fixed per source position so the diff can match frames between renders.
    /// The loop reuses 9 to 16 on every pass, so its buttons are matched by position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "rahmen");

        // Seitenleiste
        b.OpenElement(2, "nav");
        b.AddAttribute(3, "class", "leiste");
        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "marke");
        b.AddAttribute(6, "title", "Altavel " + Zustand.Version);
        b.AddContent(7, "Sni");
        b.AddMarkupContent(8, "<span class=\"ff\">ff</span>ony");
        b.CloseElement();

        foreach (var (seite, name, zeichen, bereit) in Eintraege)
        {
            // Empty parts leave extra spaces. For example, the active settings entry yields
            // "eintrag aktiv  unten", and browsers ignore the extra whitespace in a class list.
            var klasse = "eintrag "
                + (Z.Seite == seite ? "aktiv" : "") + " "
                + (bereit ? "" : "gesperrt") + " "
                + (seite == Seite.Einstellungen ? "unten" : "");
            b.OpenElement(9, "button");
            b.AddAttribute(10, "class", klasse);
            b.AddAttribute(11, "title", bereit ? Sprache.T(name) : Sprache.T("Noch nicht verfügbar"));
            // The lambda captures this pass's seite and bereit, so each button switches to its own
            // page.
            b.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                if (bereit)
                    Z.Zeigen(seite);
            }));
            b.OpenElement(13, "span");
            b.AddAttribute(14, "class", "zeichen");
            b.AddContent(15, zeichen);
            b.CloseElement();
            b.AddContent(16, Sprache.T(name));
            b.CloseElement();
        }

        // Without a valid license, an extra entry appears that leads to the settings page.
        if (!Z.Lizenz.Gueltig)
        {
            b.OpenElement(17, "button");
            b.AddAttribute(18, "class", "eintrag demo");
            b.AddAttribute(19, "title", Sprache.T("Ohne Lizenz zeigt Altavel alles am Beispiel-Mitschnitt. Eigene Mitschnitte öffnen und aufzeichnen braucht eine Lizenz."));
            b.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Z.Zeigen(Seite.Einstellungen)));
            b.AddMarkupContent(21, "<span class=\"zeichen\">◇</span>");
            b.AddContent(22, Sprache.T("Ohne Lizenz"));
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(23, "\n    ");

        // Inhalt mit Ecke (Update, Sprache) und der gewählten Seite
        b.OpenElement(24, "main");
        // Only the page whose enum value is zero renders without the "ruhig" class.
        b.AddAttribute(25, "class", "inhalt " + ((int)Z.Seite == 0 ? "" : "ruhig"));
        b.OpenElement(26, "div");
        b.AddAttribute(27, "class", "ecke");

        Neuerung? neu = Z.Neuerung;
        if (neu is not null)
        {
            b.OpenElement(28, "button");
            b.AddAttribute(29, "class", "knopf update");
            // Blazor omits a boolean attribute when its value is false, so the button is disabled
            // only while Z.Liest is true.
            b.AddAttribute(30, "disabled", Z.Liest);
            b.AddAttribute(31, "title", Sprache.T("Laden, prüfen und einspielen — Altavel startet danach neu"));
            // After the returned task completes, the event callback re-renders this component.
            b.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Z.AktualisierenAsync));
            b.AddContent(33, Sprache.T("Update {0}", neu.Version));
            b.CloseElement();
        }

        b.OpenElement(34, "button");
        b.AddAttribute(35, "class", "sprachknopf");
        b.AddAttribute(36, "title", Sprache.T("Sprache wechseln"));
        b.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Z.SpracheWechseln));
        b.OpenElement(38, "span");
        b.AddAttribute(39, "class", Sprache.IstEnglisch ? "" : "an");
        b.AddContent(40, "DE");
        b.CloseElement();
        b.AddMarkupContent(41, "<span class=\"trenn\">|</span>");
        b.OpenElement(42, "span");
        b.AddAttribute(43, "class", Sprache.IstEnglisch ? "an" : "");
        b.AddContent(44, "EN");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // When Z.Seite changes, a different type appears at the same sequence number. The old page
        // component is then disposed and a new instance is created, instead of the old one being
        // updated.
        b.OpenComponent(45, SeitenTyp(Z.Seite));
        b.CloseComponent();
        b.CloseElement();
        b.AddMarkupContent(56, "\n    ");

        // Standzeile
        b.OpenElement(57, "footer");
        b.AddAttribute(58, "class", "standzeile " + (Z.StandzeileWarnung ? "warnung" : ""));
        if (Z.Liest)
        {
            b.OpenElement(59, "span");
            b.AddAttribute(60, "class", "fortschritt");
            b.OpenElement(61, "span");
            // Fortschritt is written directly as the CSS percentage width of the inner bar.
            b.AddAttribute(62, "style", "width:" + Z.Fortschritt.ToString() + "%");
            b.CloseElement();
            b.CloseElement();
        }
        b.OpenElement(63, "span");
        b.AddContent(64, Z.StandzeileText);
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>
    /// Seite.Dateien and any value not listed here fall through to Dateiseite.
    /// </summary>
    private static Type SeitenTyp(Seite seite) => seite switch
    {
        Seite.Einstellungen => typeof(Einstellungsseite),
        Seite.Uebersicht => typeof(Uebersichtsseite),
        Seite.Richtung => typeof(Richtungsseite),
        Seite.Anruf => typeof(Anrufseite),
        Seite.Sip => typeof(Sipseite),
        Seite.Rtp => typeof(Rtpseite),
        Seite.Aufzeichnung => typeof(Aufzeichnungsseite),
        Seite.Agenten => typeof(Agentenseite),
        Seite.Schluessel => typeof(Schluesselseite),
        Seite.Verbindungen => typeof(Verbindungsseite),
        _ => typeof(Dateiseite),
    };

    protected override void OnInitialized()
    {
        Z.Geaendert += Neu;
        Sprache.Gewechselt += Neu;
        // The task is discarded rather than awaited, so the first render does not wait for the
        // update check.
        _ = Z.UpdatePruefenAsync();
    }

    /// <summary>
    /// Events may be raised outside the renderer's context, and InvokeAsync runs StateHasChanged on
    /// that context.
    /// </summary>
    private void Neu() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unsubscribing stops the static Sprache event and the injected service from keeping this
    /// frame alive or re-rendering it after disposal.
    /// </summary>
    public void Dispose()
    {
        Z.Geaendert -= Neu;
        Sprache.Gewechselt -= Neu;
    }
}

/*
 * Renders one capture report, or the empty start page, in a Blazor component. Basis narrows the
 * report's calls by the shared state's target filter and search, and Zeilen then adds the verdict
 * filter. The static helpers turn file size, capture span, duration, verdict and call properties
 * into display strings and CSS class names. The component subscribes to the state's change event
 * when initialised and unsubscribes on Dispose.
 */
using Microsoft.AspNetCore.Components;
using Altavel.Kern;
using Altavel.Oberflaeche.Dienste;

namespace Altavel.Oberflaeche.Seiten;

/// <summary>Ein Mitschnitt — oder die leere Startseite.</summary>
public partial class Dateiseite : ComponentBase, IDisposable {
    [Inject] private Zustand Z { get; set; } = null!;

    /// <summary>Die Marke eines Anrufs, der nicht aus SIP stammt.</summary>
    private static string Artname(Anrufzeile a) => a.Art == Anrufart.Chromestatistik ? "Chrome" : "WebRTC";

    /// <summary>Was die Marke sagt — erkennbar ist, aus welcher Spur der Anruf stammt.</summary>
    private static string Artitel(Anrufzeile a) => a.Art == Anrufart.Chromestatistik
        ? Sprache.T("Aus der Statistik von Chrome (chrome://webrtc-internals) — gemessen hat der Browser")
        : a.Streams.Any(s => s.Webrtc == "WebRTC über TURN")
          ? Sprache.T("WebRTC über ein TURN-Relais — ohne SIP im Mitschnitt, gemessen an den Medien")
          : Sprache.T("WebRTC — ohne SIP im Mitschnitt, gemessen an den Medien");

    /// <summary>Basis = alles außer dem Urteilsfilter — zu jeder Kachel die Zahl der Anrufe *in ihr*.</summary>
    private IEnumerable<Anrufzeile> Basis(Dateibericht b) {
        IEnumerable<Anrufzeile> rede = b.Anrufe;
        // A call passes only if one of its SIP dialogs (external, further legs or agent) has a
        // shortened Call-ID in the target's set; OfType drops legs that are null or not SIP
        // dialogs.
        if (Z.Zielfilter is { } ziel) rede = rede.Where(a =>
            new[] { a.Treffer.Extern }.Concat(a.Treffer.WeitereBeine).Append(a.Treffer.Agent)
                .OfType<SipDialog>().Any(d => ziel.CallIds.Contains(TraceEngine.CallIdShort(d.CallId))));
        // The search runs after the target filter, on whatever calls remain.
        return rede.Where(Z.PasstZurSuche);
    }
    /// <summary>
    /// The verdict is applied only here, so counts taken from Basis stay independent of the
    /// selected verdict.
    /// </summary>
    private IEnumerable<Anrufzeile> Zeilen(Dateibericht b) =>
        Z.Filter is { } f ? Basis(b).Where(a => a.Urteil == f) : Basis(b);

    /// <summary>«captured.pcapng · 96 KB · 22.05.2026 15:23–15:40» — die Datei, ihr Umfang, von wann bis wann mitgeschnitten wurde.</summary>
    private static string Dateiinfo(Dateibericht b) {
        var teil = new List<string> { Dienste.Zustand.Name(b.Dateien), Groesse(b.Bytes) };
        // On the same day only the end time follows, joined by an unspaced dash; across days both
        // ends carry a full date and the dash is spaced.
        if (b.Von is { } von && b.Bis is { } bis) teil.Add(von.Date == bis.Date
            ? Sprache.Zeit(von, "dd.MM.yyyy HH:mm", "MM/dd/yyyy h:mm tt")
              + "–" + Sprache.Zeit(bis, "HH:mm", "h:mm tt")
            : Sprache.Zeit(von, "dd.MM.yyyy HH:mm", "MM/dd/yyyy h:mm tt")
              + " – " + Sprache.Zeit(bis, "dd.MM.yyyy HH:mm", "MM/dd/yyyy h:mm tt"));
        return string.Join(" · ", teil);
    }
    /// <summary>
    /// Below one MiB, integer KB with a floor of 1, so 500 bytes gives "1 KB". Below one GiB, whole
    /// MB, so 1,536,000 bytes gives "1 MB". Above that, GB with one decimal.
    /// </summary>
    private static string Groesse(long bytes) =>
        bytes < 1 << 20 ? Math.Max(1, bytes / 1024) + " KB"
        : bytes < 1 << 30 ? (bytes / (double)(1 << 20)).ToString("0", Sprache.Kultur) + " MB"
        : (bytes / (double)(1L << 30)).ToString("0.0", Sprache.Kultur) + " GB";

    /// <summary>
    /// A duration of 75 s gives "1:15"; 3725 s reaches the hour branch and gives "1:02:05".
    /// </summary>
    private static string Dauer(double s) =>
        s >= 3600 ? TimeSpan.FromSeconds(s).ToString(@"h\:mm\:ss") : TimeSpan.FromSeconds(s).ToString(@"m\:ss");

    private static string Klasse(Urteil u) => u switch {
        Urteil.Gut => "gut",
        Urteil.Maessig => "maessig",
        Urteil.Schlecht => "schlecht",
        _ => "neben",
    };
    /// <summary>
    /// Calls without a verdict show a dash if answered, else "Nicht angenommen".
    /// </summary>
    private static string Text(Anrufzeile a) => a.Urteil switch {
        Urteil.Gut => Sprache.T("Gut"),
        Urteil.Maessig => Sprache.T("Mässig"),
        Urteil.Schlecht => Sprache.T("Schlecht"),
        _ => a.Angenommen ? "–" : Sprache.T("Nicht angenommen"),
    };

    /// <summary>Was unter einer Zeile steht — Eigenschaften erst, der Zusammenschnitt erst auf Nachfrage.</summary>
    private static string Hinweis(Anrufzeile a)
    {
        // Statistics calls show MOS, URL and encryption, skipping empty parts.
        if (a.Statistik is { } s) return string.Join(" · ",
            new[] { a.Mos is { } mos ? "MOS " + mos.ToString("0.00", Sprache.Kultur) : "", s.Url, s.Verschluesselung }
            .Where(x => x.Length > 0));
        var teil = new List<string>();
        if (a.Mos is { } m) teil.Add("MOS " + m.ToString("0.00", Sprache.Kultur));
        // The final SIP code appears only for unanswered calls that have one.
        if (!a.Angenommen && a.Schlusscode.Length > 0) teil.Add("SIP " + Anrufanalyse.SipText(a.Schlusscode));
        teil.Add(Sprache.T("{0} Streams", a.Streams.Count));
        teil.Add(a.Treffer.Extern.CallId);
        return string.Join(" · ", teil);
    }

    protected override void OnInitialized() => Z.Geaendert += Neu;
    /// <summary>
    /// InvokeAsync moves the re-render onto the renderer's context, because the event may be raised
    /// from another thread.
    /// </summary>
    private void Neu() => InvokeAsync(StateHasChanged);
    public void Dispose() => Z.Geaendert -= Neu;
}

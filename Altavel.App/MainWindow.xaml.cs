/*
 * Builds the main window. It clears the sound folder, creates the shared Zustand on top of the
 * WPF-backed file and window services, and registers both for the Blazor web view. Startup wishes
 * from the command line are applied: a page is shown at once, and the other wishes run on Loaded.
 * These are a new job, a machine or pairing request, or reading start files and then choosing a
 * connection, a call, the page again, a ladder rung and playback, in that order. Once the web view
 * is ready, Einrichten turns off browser features, maps the sound folder to a virtual host and
 * reads files dropped into the page.
 */
using System.IO;
using System.Windows;
using Microsoft.AspNetCore.Components.WebView.Wpf;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Altavel.Kern;
using Altavel.Oberflaeche.Dienste;

namespace Altavel.App;

/// <summary>Tonspeicher einrichten, Dateien wählen und die Sicht anlegen.</summary>
public partial class MainWindow : Window
{
    /// <summary>Legt die Sicht an und wählt die in den Argumenten verlangten Dateien.</summary>
    /// <param name="startdateien">Dateien aus der Befehlszeile, werden nach dem Start gelesen.</param>
    /// <param name="startseite">Die Seite des Hauptbereichs, mit der die Sitzung beginnt.</param>
    /// <param name="anruf">Rang oder Kurzzeichen des Anrufs, der nach dem Laden geöffnet wird.</param>
    /// <param name="sprosse">Nummer der zu öffnenden Sprosse der Ablaufleiter.</param>
    /// <param name="anhoeren">Hört die angezeigte Fassung ab.</param>
    public MainWindow(IReadOnlyList<string> startdateien, string? startseite = null, string? anruf = null, string? sprosse = null, bool anhoeren = false, string? verbindung = null, bool auftragNeu = false)
    {
        // The folder is cleared during construction, before Einrichten maps it into the web view.
        Zustand.TonOrdnerLeeren();

        // Dateidialoge und Fensterdienste laufen über die WPF-Seite; der Zustand bekommt sie als Dienste.
        Dateiwahl dienste = new(this);
        _zustand = new Zustand(dienste, dienste);

        ServiceCollection services = new();
        _ = services.AddWpfBlazorWebView();
        services.AddSingleton<IDateiwahl>(dienste);
        services.AddSingleton<IFenster>(dienste);
        services.AddSingleton(_zustand);
        // The provider is placed in the window resources under "Dienste" before
        // InitializeComponent, so it already exists when the XAML loads.
        this.Resources.Add("Dienste", services.BuildServiceProvider());
        InitializeComponent();

        SourceInitialized += (_, _) => DunkleTitelleiste();
        Ansicht.BlazorWebViewInitialized += (_, e) => Einrichten(e.WebView.CoreWebView2);
        // If the name does not parse as a Seite, the page stays unchanged.
        if (Enum.TryParse(startseite, ignoreCase: true, out Seite zielseite))
        {
            _zustand.Zeigen(zielseite);
        }
        if (auftragNeu)
        {
            Loaded += async (_, _) => await _zustand.AuftragNeuSobaldBereitAsync();
        }
        string[] argumente = Environment.GetCommandLineArgs();
        // Reads a prefixed argument: --rechner=srv1 gives "srv1". The first argument that starts
        // with the prefix wins, and the prefix is compared ignoring case.
        string? Argument(string name) => argumente.FirstOrDefault((a) => a.StartsWith(name, StringComparison.OrdinalIgnoreCase))?[name.Length..];
        // The wish is queued when a machine is named or a new pairing is requested. An empty
        // --rechner= on its own does not count.
        if (Argument("--rechner=")?.Length > 0 || argumente.Contains("--kopplung=neu"))
        {
            Loaded += async (_, _) => await _zustand.StartwunschAsync(Argument("--rechner="), argumente.Contains("--kopplung=neu"), Argument("--adresse="), argumente.Contains("--arbeitsplaetze"));
        }
        if (startdateien.Count > 0)
        {
            Loaded += async (_, _) =>
            {
                await _zustand.LesenAsync(startdateien);
                // Connection and call numbers are 1-based and clamped into range. With three
                // connections, 0 selects the first and 7 the last.
                if (int.TryParse(verbindung, out int nummer)
                    && _zustand.Bericht is { } bericht
                    && (bericht.Verbindungen?.Count ?? 0) > 0)
                {
                    _zustand.VerbindungWaehlen(bericht.Verbindungen![Math.Clamp(nummer - 1, 0, bericht.Verbindungen.Count - 1)]);
                }
                if (anruf is null || _zustand.Bericht is not { Anrufe.Count: > 0 } geladen)
                {
                    return;
                }
                // A number picks by position. "tls" picks the first call whose external dialog has
                // a message with TLS data. Anything else picks the first bad call, else the first
                // fair one, else the first call.
                Anrufzeile zielanruf = int.TryParse(anruf, out int nr) ? geladen.Anrufe[Math.Clamp(nr - 1, 0, geladen.Anrufe.Count - 1)]
                    : anruf == "tls" ? geladen.Anrufe.FirstOrDefault((a) => a.Treffer.Extern.Messages.Any((m) => m.Tls.Length > 0)) ?? geladen.Anrufe[0]
                    : geladen.Anrufe.FirstOrDefault((a) => a.Urteil == Urteil.Schlecht) ?? geladen.Anrufe.FirstOrDefault((a) => a.Urteil == Urteil.Maessig) ?? geladen.Anrufe[0];
                await _zustand.AnrufOeffnenAsync(zielanruf);
                // The requested page is applied again once the call is open.
                if (Enum.TryParse(startseite, ignoreCase: true, out Seite ziel))
                {
                    _zustand.Zeigen(ziel);
                }
                // Unlike the other numbers, the rung number is not clamped: a value out of range
                // is ignored.
                if (int.TryParse(sprosse, out int nr2) && _zustand.Leiter is { } leiter && nr2 >= 1 && nr2 <= leiter.Zeilen.Count)
                {
                    _zustand.SprosseWaehlen(leiter.Zeilen[nr2 - 1]);
                }
                if (anhoeren)
                {
                    await _zustand.AnhoerenAsync();
                }
            };
        }
    }

    readonly Zustand _zustand;

    void Einrichten(CoreWebView2 web)
    {
        web.Settings.AreDefaultContextMenusEnabled = false;
        web.Settings.AreDevToolsEnabled = false;
        web.Settings.IsZoomControlEnabled = false;
        web.Settings.AreBrowserAcceleratorKeysEnabled = false;

        Directory.CreateDirectory(Zustand.TonOrdner);
        // Files in the sound folder become reachable from the page under the host ton.altavel. The
        // folder is created first so the mapping has a folder to point at.
        web.SetVirtualHostNameToFolderMapping("ton.altavel", Zustand.TonOrdner, CoreWebView2HostResourceAccessKind.Allow);

        web.WebMessageReceived += async (_, a) =>
        {
            string? botschaft = null;
            // For a message that is not text, botschaft stays null and the message is ignored.
            try { botschaft = a.TryGetWebMessageAsString(); }
            catch (ArgumentException) { /* Botschaft ist kein Text */ }

            if (botschaft is "altavel-dateien" && a.AdditionalObjects is { } dateien)
            {
                // Only WebView2 file objects with a non-empty path are kept. If none are left,
                // nothing is read.
                List<string> pfade = [.. dateien.OfType<CoreWebView2File>().Select((f) => f.Path).Where((p) => p.Length > 0)];
                if (pfade.Count > 0)
                {
                    await _zustand.LesenAsync(pfade);
                }
            }
        };
    }

    /// <summary>Macht die Titelleiste dunkel.</summary>
    void DunkleTitelleiste()
    {
        // The window handle exists from SourceInitialized on, which is why this method runs from
        // that event.
        nint hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        int dunkel = 1;
        // DWMWA_USE_IMMERSIVE_DARK_MODE
        _ = DwmSetWindowAttribute(hwnd, 20, ref dunkel, sizeof(int));
        // DWMWA_CAPTION_COLOR
        int farbe = 0x1F1D1C;
        // The HRESULTs are discarded, so an attribute the system rejects just leaves the title bar
        // as it was.
        _ = DwmSetWindowAttribute(hwnd, 35, ref farbe, sizeof(int));
    }

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);
}

/*
 * Starts and ends the WPF application and gives the interface its file dialogs. On startup it
 * creates a named mutex and may start the recording service in the background. It then splits the
 * command line into start files and named options and opens the main window with them. On exit it
 * stops the service only when the setting asks for it and no other Altavel process is running,
 * then disposes the mutex. Dateiwahl runs each dialog synchronously on its owner window's
 * dispatcher and returns the result as an already completed task.
 */
using System.IO;
using System.Threading;
using System.Windows;
using Altavel.Kern;
using Altavel.Oberflaeche.Dienste;

namespace Altavel.App;

public partial class App : Application
{
    /// <summary>
    /// Named mutex that lives as long as the application; it is created with initiallyOwned false,
    /// so this process does not take ownership of it, and OnExit disposes it.
    /// </summary>
    Mutex? _laeuft;

    /// <inheritdoc />
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        _laeuft = new Mutex(false, "AltavelLaeuft");

        // Settings are read from file here and read again in OnExit, so the two checks can differ
        // if the file changes while the application runs.
        if (Einstellungen.Laden(Einstellungen.Pfad).DienstMitAltavelAnhalten)
        {
            // The window opens without waiting for the service to start; exceptions from this task
            // are not observed here.
            _ = Task.Run(Dienststeuerung.Starten);
        }

        // Every argument that does not start with '-' counts as a start file and is made absolute
        // against the current directory, e.g. "a.pcap" in C:\x becomes C:\x\a.pcap.
        List<string> startdateien = [.. e.Args.Where((a) => !a.StartsWith('-')).Select(Path.GetFullPath)];
        // The prefix is matched ignoring case, so "--Seite=ablauf" yields "ablauf"; if several
        // match, only the first is used.
        string? startseite = e.Args.FirstOrDefault((a) => a.StartsWith("--seite=", StringComparison.OrdinalIgnoreCase))?["--seite=".Length..];
        string? anruf = Argument("--anruf=");
        string? sprosse = Argument("--sprosse=");
        bool anhoeren = e.Args.Contains("--anhoeren");
        string? verbindung = Argument("--verbindung=");
        // auftragNeu is true only when the value after "--auftrag=" is exactly "neu"; this
        // comparison is case-sensitive, although the prefix match is not.
        new MainWindow(startdateien, startseite, anruf, sprosse, anhoeren, verbindung, auftragNeu: Argument("--auftrag=") == "neu").Show();

        // Returns the text after the first argument that starts with name (ignoring case), null
        // when there is none, and an empty string for a bare "--anruf=".
        string? Argument(string name) => e.Args.FirstOrDefault((e) => e.StartsWith(name, StringComparison.OrdinalIgnoreCase))?[name.Length..];
    }

    /// <inheritdoc />
    protected override void OnExit(ExitEventArgs e)
    {
        if (Einstellungen.Laden(Einstellungen.Pfad).DienstMitAltavelAnhalten)
        {
            // Ist das hier unsere einzige Sitzung, kappen wir den Aufnahmedienst —
            // eine zweite lässt ihren Dienst weiterlaufen
            int andere = System.Diagnostics.Process.GetProcessesByName("Altavel")
                .Count((p) => p.Id != Environment.ProcessId);
            // The count excludes the current process by its Id, so 0 means this is the only
            // Altavel instance left.
            if (andere == 0)
            {
                Dienststeuerung.Anhalten();
            }
        }

        _laeuft?.Dispose();
        base.OnExit(e);
    }
}

/// <summary>
/// Liest Ordner, lässt speichern und öffnet Webseiten und Dateien — so weit die
/// Oberfläche das braucht.
/// </summary>
public sealed class Dateiwahl : IDateiwahl, IFenster
{
    /// <summary>
    /// The owner window is both the dialog parent and the dispatcher used to run every dialog on
    /// the UI thread.
    /// </summary>
    public Dateiwahl(Window besitzer) => _besitzer = besitzer;

    readonly Window _besitzer;

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> MitschnitteWaehlenAsync()
    {
        IReadOnlyList<string> ergebnis = [];
        // Invoke blocks until the dialog closes, so this can be called from a background thread
        // and the returned task is already finished.
        _besitzer.Dispatcher.Invoke(() =>
        {
            Microsoft.Win32.OpenFileDialog dialog = new()
            {
                Title = Sprache.T("Mitschnitte öffnen"),
                Filter = Sprache.T("Mitschnitte und Chrome-Statistik") + " (*.pcapng;*.pcap;*.cap;*.gz;*.txt;*.json)|*.pcapng;*.pcap;*.cap;*.gz;*.txt;*.json|"
                    + Sprache.T("Mitschnitt") + " (*.pcapng;*.pcap;*.cap)|*.pcapng;*.pcap;*.cap|"
                    + Sprache.T("Statistik von Chrome") + " (webrtc_internals_dump, rtcstats_dump)|*.gz;*.txt;*.json|"
                    + Sprache.T("Alle Dateien") + " (*.*)|*.*",
                Multiselect = true,
            };
            if (dialog.ShowDialog(_besitzer) == true)
            {
                // With Multiselect, all chosen paths are returned; on cancel the empty list from
                // above stays.
                ergebnis = dialog.FileNames;
            }
        });
        return Task.FromResult(ergebnis);
    }

    /// <inheritdoc />
    public Task<string?> CsvWaehlenAsync()
    {
        string? ergebnis = null;
        _besitzer.Dispatcher.Invoke(() =>
        {
            Microsoft.Win32.OpenFileDialog dialog = new()
            {
                Title = Sprache.T("Eigene Rufnummern laden"),
                Filter = Sprache.T("CSV-Datei") + " (*.csv;*.txt)|*.csv;*.txt|" + Sprache.T("Alle Dateien") + " (*.*)|*.*",
            };
            if (dialog.ShowDialog(_besitzer) == true)
            {
                ergebnis = dialog.FileName;
            }
        });
        return Task.FromResult(ergebnis);
    }

    /// <inheritdoc />
    public Task<string?> LizenzWaehlenAsync()
    {
        string? ergebnis = null;
        _besitzer.Dispatcher.Invoke(() =>
        {
            Microsoft.Win32.OpenFileDialog dialog = new()
            {
                Title = Sprache.T("Lizenzdatei einlesen"),
                Filter = Sprache.T("Lizenzdatei") + " (*.lizenz)|*.lizenz|" + Sprache.T("Alle Dateien") + " (*.*)|*.*",
            };
            if (dialog.ShowDialog(_besitzer) == true)
            {
                ergebnis = dialog.FileName;
            }
        });
        return Task.FromResult(ergebnis);
    }

    /// <inheritdoc />
    public Task<string?> SpeichernAsync(string vorschlag, string art)
    {
        string? ergebnis = null;
        _besitzer.Dispatcher.Invoke(() =>
        {
            // art "wav" selects the sound dialog; any other value gives the PDF report dialog.
            Microsoft.Win32.SaveFileDialog dialog = new()
            {
                Title = art == "wav" ? Sprache.T("Ton speichern") : Sprache.T("Bericht speichern"),
                FileName = vorschlag,
                Filter = art == "wav" ? Sprache.T("Tondatei") + " (*.wav)|*.wav" : Sprache.T("PDF-Bericht") + " (*.pdf)|*.pdf",
                AddExtension = true,
                OverwritePrompt = true,
            };
            if (dialog.ShowDialog(_besitzer) == true)
            {
                ergebnis = dialog.FileName;
            }
        });
        return Task.FromResult(ergebnis);
    }

    /// <inheritdoc />
    public Task<string?> SchluesselWaehlenAsync(bool serverschluessel)
    {
        string? ergebnis = null;
        _besitzer.Dispatcher.Invoke(() =>
        {
            Microsoft.Win32.OpenFileDialog dialog = new()
            {
                Title = serverschluessel ? Sprache.T("Serverschlüssel wählen") : Sprache.T("Schlüsselprotokoll wählen"),
                Filter = serverschluessel
                    ? Sprache.T("Privater Schlüssel") + " (*.pem;*.key;*.pfx;*.p12)|*.pem;*.key;*.pfx;*.p12|" + Sprache.T("Alle Dateien") + " (*.*)|*.*"
                    : Sprache.T("Schlüsselprotokoll") + " (*.log;*.txt;*.keys;*.keylog)|*.log;*.txt;*.keys;*.keylog|" + Sprache.T("Alle Dateien") + " (*.*)|*.*",
            };
            if (dialog.ShowDialog(_besitzer) == true)
            {
                ergebnis = dialog.FileName;
            }
        });
        return Task.FromResult(ergebnis);
    }

    /// <inheritdoc />
    public Task<string?> OrdnerWaehlenAsync()
    {
        string? ergebnis = null;
        _besitzer.Dispatcher.Invoke(() =>
        {
            Microsoft.Win32.OpenFolderDialog dialog = new()
            {
                Title = Sprache.T("Ordner mit Schlüsselprotokollen wählen"),
            };
            if (dialog.ShowDialog(_besitzer) == true)
            {
                ergebnis = dialog.FolderName;
            }
        });
        return Task.FromResult(ergebnis);
    }

    /// <inheritdoc />
    public void Beenden()
    {
        // BeginInvoke queues the shutdown on the UI thread, so Beenden returns to its caller
        // before the application closes.
        _besitzer.Dispatcher.BeginInvoke(() => System.Windows.Application.Current.Shutdown());
    }

    /// <inheritdoc />
    public void SeiteOeffnen(string url)
    {
        // Only absolute https addresses are handed to the shell; http, relative or unparsable
        // addresses are ignored without notice.
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri? ziel) && ziel.Scheme == Uri.UriSchemeHttps)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
    }

    /// <inheritdoc />
    public void DateiOeffnen(string pfad)
    {
        try
        {
            // A path that does not exist is ignored without notice; the shell picks the
            // application associated with the file type.
            if (File.Exists(pfad))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pfad) { UseShellExecute = true });
            }
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // ohne Anwendung für den Dateityp
        }
    }
}

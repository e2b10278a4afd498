/*
 * Turns an HTML file into a PDF by running an installed Edge or Chrome headless with its
 * print-to-pdf switch. Browser finds an executable under the usual program folders. Drucken starts
 * it with a throwaway profile folder, waits for the process and then, through Gewachsen, for the
 * output file to stop growing. It then stops any leftover process tree and deletes the profile.
 * Success is judged by a non-empty PDF at the target path, not by the browser's exit code.
 */
using System.Diagnostics;
using System.IO;

namespace Altavel.Kern
{
    /// PDF-Ausdrucker über den installierten Web-Browser
    public static class Pdfdrucker
    {
        /// Sucht einen installierten Browser (Edge oder Chrome)
        public static string? Browser()
        {
            List<string> kandidaten = [];
            // Search order is x86 program folder, program folder, then local app data, with Edge
            // before Chrome in each; unset variables are skipped.
            foreach (var basis in new string?[] {
                Environment.GetEnvironmentVariable("ProgramFiles(x86)"), Environment.GetEnvironmentVariable("ProgramFiles"), Environment.GetEnvironmentVariable("LOCALAPPDATA"), })
            {
                if (!string.IsNullOrEmpty(basis))
                {
                    kandidaten.Add(Path.Combine(basis, @"Microsoft\Edge\Application\msedge.exe"));
                    kandidaten.Add(Path.Combine(basis, @"Google\Chrome\Application\chrome.exe"));
                }
            }

            // Returns the first candidate that exists on disk, or null when none does.
            return kandidaten.FirstOrDefault(File.Exists);
        }

        /// Druckgeduld
        public static readonly TimeSpan Geduld = TimeSpan.FromSeconds(90);

        /// Druckt eine HTML-Datei als PDF
        /// htmlPfad: Pfad des HTML-Eingangs
        /// pdfPfad: Pfad des gewünschtem PDF-Ausgang
        /// Erfolg
        public static bool Drucken(string htmlPfad, string pdfPfad, string? browser = null)
        {
            // An explicit browser path skips the search; a missing browser or HTML input fails
            // without starting anything.
            browser ??= Browser();
            if (browser is null || !File.Exists(htmlPfad))
            {
                return false;
            }

            // A fresh, uniquely named profile folder per call lets runs proceed in parallel
            // without touching the user's own browser profile.
            var profil = Path.Combine(Path.GetTempPath(), "pf_druck_" + Guid.NewGuid().ToString("N")[..8]);
            var psi = new ProcessStartInfo(browser)
            {
                UseShellExecute = false, CreateNoWindow = true,
            };
            psi.ArgumentList.Add("--headless=new");
            psi.ArgumentList.Add("--disable-gpu");
            psi.ArgumentList.Add("--no-pdf-header-footer");
            psi.ArgumentList.Add("--user-data-dir=" + profil);
            psi.ArgumentList.Add("--print-to-pdf=" + pdfPfad);
            // The input is passed as an absolute file URI, so relative paths and paths with spaces
            // resolve correctly.
            psi.ArgumentList.Add(new Uri(Path.GetFullPath(htmlPfad)).AbsoluteUri);
            try
            {
                using var p = Process.Start(psi);
                if (p is null)
                {
                    return false;
                }

                // The exit result is ignored; after up to 90000 ms the file check below gets its
                // own 90 s, so a call can take about three minutes in the worst case.
                p.WaitForExit((int) Geduld.TotalMilliseconds);
                if (!Gewachsen(pdfPfad, Geduld))
                {
                    try
                    {
                        if (!p.HasExited)
                        {
                            // Kill(true) ends the whole process tree; the exception is thrown when
                            // the process has already gone and is swallowed.
                            p.Kill(true);
                        }
                    } catch (InvalidOperationException)
                    {
                    }

                    return false;
                }
                // The PDF is there; a browser still running would keep its profile folder locked.
                try { if (!p.HasExited) p.Kill(true); } catch (InvalidOperationException) { }
            } catch (Exception)
            {
                // Any start or wait failure yields false, and the finally block still removes the
                // profile folder.
                return false;
            } finally
            {
                try
                {
                    // Failing to delete the profile folder only leaves it in the temp folder and
                    // does not change the result.
                    if (Directory.Exists(profil))
                    {
                        Directory.Delete(profil, true);
                    }
                } catch (IOException)
                {
                } catch (UnauthorizedAccessException)
                {
                }
            }

            return File.Exists(pdfPfad) && new FileInfo(pdfPfad).Length > 0;
        }

        /// Wartet, bis die Datei unter pfad vorhanden ist und ihre Größe stabil bleibt
        /// geduld: maximale Wartezeit
        /// true: fertig geschrieben, false: sonst
        private static bool Gewachsen(string pfad, TimeSpan geduld)
        {
            // Polls every 300 ms until the deadline.
            var ende = DateTime.UtcNow + geduld;
            var letzte = -1L;
            var stabil = 0;
            while (DateTime.UtcNow < ende)
            {
                Thread.Sleep(300);
                if (!File.Exists(pfad))
                {
                    // A vanished file resets both the last size and the stability count.
                    letzte = -1;
                    stabil = 0;
                    continue;
                }

                long groesse;
                try
                {
                    groesse = new FileInfo(pfad).Length;
                } catch (IOException)
                {
                    // An unreadable size skips this poll without updating the last size.
                    continue;
                }

                // A size counts as stable only when it is non-zero and equal to the previous
                // reading: readings 500, 500, 500 give stabil 1 then 2, so success needs three
                // equal reads, at least about 900 ms.
                if (groesse > 0 && groesse == letzte)
                {
                    if (++stabil >= 2)
                    {
                        return true;
                    }
                } else
                {
                    stabil = 0;
                }

                letzte = groesse;
            }

            // On timeout a file that exists and is non-empty still counts as finished, even if it
            // never settled.
            return File.Exists(pfad) && new FileInfo(pfad).Length > 0;
        }
    }
}

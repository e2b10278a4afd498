/*
 * Finds the Wireshark folder once, on first access. On Windows it checks the App Paths registry
 * entry first, then looks under both Program Files folders for dumpcap.exe or Wireshark.exe, and
 * returns null if none is found.
 */
using Microsoft.Win32;

namespace Altavel.Kern;

/// <summary>Der Wireshark-Ordner, falls installiert.</summary>
public static class Wireshark {
    public static string? Ordner => Gefunden.Value;

    private static string? Suchen() {
        if(OperatingSystem.IsWindows()) {
            // Registry errors fall through to the folder search.
            try {
                using RegistryKey? k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\Wireshark.exe");
                // A registry path counts only if the folder exists.
                if(k?.GetValue("Path") is string p && Directory.Exists(p)) return p;
            } catch(Exception) { }
        }
        foreach(string? wurzel in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }) {
            if(string.IsNullOrEmpty(wurzel)) continue;
            string p = Path.Combine(wurzel, "Wireshark");
            if(File.Exists(Path.Combine(p, "dumpcap.exe")) || File.Exists(Path.Combine(p, "Wireshark.exe"))) return p;
        }
        return null;
    }

    private static readonly Lazy<string?> Gefunden = new(Suchen);
}

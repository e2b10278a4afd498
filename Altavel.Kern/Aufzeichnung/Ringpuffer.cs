using System.IO;

namespace Altavel.Kern.Aufzeichnung;

/// <summary>
/// Was nacheinander geschrieben wird und irgendwann wieder weg soll.
/// </summary>
public static class Ringpuffer
{
    /// <summary>
    /// Die Aufzeichnungen im Ordner, älteste zuerst, bei gleichem Stempel nach Namen. Andere Dateien dort zählen nicht.
    /// </summary>
    public static List<FileInfo> Dateien(string ordner)
    {
        if (!Directory.Exists(ordner))
        {
            return [];
        }
        return new DirectoryInfo(ordner).EnumerateFiles()
            .Where(f => f.Extension is ".pcapng" or ".pcap" || (f.Extension == ".gz" && f.Name.StartsWith("chrome_", StringComparison.Ordinal)))
            .OrderBy(f => f.LastWriteTimeUtc)
            .ThenBy(f => f.Name, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Räumt ab, was zu alt ist oder über die Größengrenze geht — älteste zuerst. Die offene Aufnahme bleibt.
    /// Zurück kommen die gelöschten Dateien.
    /// </summary>
    public static List<string> Aufraeumen(string ordner, long maxBytes, TimeSpan maxAlter, DateTime jetztUtc, IReadOnlySet<string>? offen = null)
    {
        var geloescht = new List<string>();
        var dateien = Dateien(ordner);
        // Total over all recordings, including open ones, so an open file still counts toward the
        // size limit.
        var belegt = dateien.Sum(f => f.Length);
        foreach (var f in dateien)
        {
            if (offen is not null && offen.Contains(f.FullName))
            {
                continue; // Wer die geöffnete Aufnahme löscht, zerstört die laufende.
            }
            // Zero or negative limits switch that rule off; zero maxBytes means no size limit.
            var zuAlt = maxAlter > TimeSpan.Zero && jetztUtc - f.LastWriteTimeUtc > maxAlter;
            // Re-checked per file: once enough old files are gone, newer ones stay unless too old.
            var zuViel = maxBytes > 0 && belegt > maxBytes;
            if (!zuAlt && !zuViel)
            {
                continue;
            }
            var bytes = f.Length;
            try
            {
                f.Delete();
                // Only counted as freed when the delete succeeded; a locked file keeps its bytes
                // in the total.
                belegt -= bytes;
                geloescht.Add(f.FullName);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return geloescht;
    }
}

/*
 * Finds the folder where the browser extension leaves its files and reads from it. The folder
 * comes from ALTAVEL_CHROME_ABLAGE when that is non-empty; otherwise it is a Chrome sibling of the
 * data folder, so /x/Daten gives /x/Chrome. Zuletzt returns the newest zuletzt-*.txt file's write
 * time and its trimmed text. Anrufe lists the matching files, newest first.
 */
namespace Altavel.Kern.Aufzeichnung;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Wo die Chrome-Erweiterungsseite (Tab-Tonspiegel) ihre Ablagedateien
/// hinterlässt.
/// </summary>
public static class Chromeablage
{
    /// <summary>Nativer Messaging-Hostname.</summary>
    public const string Host = "me.briletia.altavel";

    /// <summary>Feste Erweiterungskennung der gepackten Erweiterung.</summary>
    public static readonly string[] Erweiterungen = { "<erweiterungs-kennung>" };

    public const string StoreKennung = "";

    /// <summary>Ablageordner: <c>$ALTAVEL_CHROME_ABLAGE</c> oder
    /// <c>&lt;Datenordner&gt;/Chrome</c>.</summary>
    public static string Ordner =>
        System.Environment.GetEnvironmentVariable("ALTAVEL_CHROME_ABLAGE")
        is { Length: > 0 } umg
            ? umg
            : Path.Combine(Path.GetDirectoryName(Aufzeichner.Datenordner)!, "Chrome");

    /// <summary>Die zeitlich letzte Datei <c>zuletzt-*.txt</c>: ihr Zeitstempel
    /// und ihr Inhalt.</summary>
    public static (System.DateTime Stand, string Geraet)? Zuletzt(string? ordner = null)
    {
        // Only I/O and access errors are turned into null here; any other exception reaches the
        // caller.
        try
        {
            var verz = new DirectoryInfo(ordner ?? Ordner);
            // A missing folder means no file yet, not an error.
            if (!verz.Exists) return null;
            var f = verz.GetFiles("zuletzt-*.txt")
                .OrderByDescending(x => x.LastWriteTime).FirstOrDefault();
            // Trim drops surrounding whitespace, such as a trailing newline the writer may add.
            return f is not null
                ? (f.LastWriteTime, File.ReadAllText(f.FullName).Trim())
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return null; }
    }

    /// <summary>Alle Tab-Anrufe, neueste zuerst.</summary>
    public static List<FileInfo> Anrufe(string? ordner = null)
    {
        try
        {
            var verz = new DirectoryInfo(ordner ?? Ordner);
            // The pattern chrome_* matches any extension, so this keeps only .txt and .teil. The
            // comparison is case-sensitive, so .TXT is left out.
            return !verz.Exists
                ? new List<FileInfo>()
                : verz.GetFiles("chrome_*")
                      .Where(f => f.Extension is ".txt" or ".teil")
                      .OrderByDescending(f => f.LastWriteTime).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return new List<FileInfo>(); }
    }
}

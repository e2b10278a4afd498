namespace Altavel.Kern;

/// <summary>
/// Dateien der App: Zielverzeichnisse anlegen, atomar sichern.
/// </summary>
public static class Ablage
{
    /// <summary>
    /// Schreibt <paramref name="inhalt"/> nach <paramref name="pfad"/>. Erst
    /// geht die Datei als Ganzes nach <paramref name="pfad"/>.tmp raus, dann
    /// wird sie auf den endgültigen Platz verschoben. Wird die App
    /// mittendrin beendet, bleibt entweder die alte Datei stehen oder die
    /// neue steht ganz da – nie halb.
    /// </summary>
    public static void Schreiben(string pfad, string inhalt)
    {
        // Resolving to a full path first means a bare file name still yields its folder, the
        // current directory.
        var ordner = Path.GetDirectoryName(Path.GetFullPath(pfad));
        // The folder is created before writing, so the first save into a new place does not fail.
        if (!string.IsNullOrEmpty(ordner)) Directory.CreateDirectory(ordner);

        // The temporary file sits next to the target, so the move stays within one folder.
        var tmp = pfad + ".tmp";
        File.WriteAllText(tmp, inhalt);
        // Overwrite replaces an existing file, so later saves do not fail.
        File.Move(tmp, pfad, overwrite: true);
    }
}

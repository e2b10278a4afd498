using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Altavel.Kern.Verschluesselung;

/// <summary>Ein Eintrag der Schlüsselablage.</summary>
public sealed class Schluesseleintrag {
    /// <summary>Stabile Kennung — überlebt Umsortieren und das Löschen anderer Zeilen.</summary>
    public string Kennung { get; set; } = Guid.NewGuid().ToString("N");
    public Schluesselart Art { get; set; }
    /// <summary>Datei oder Ordner, wie aufgenommen.</summary>
    public string Pfad { get; set; } = "";
    /// <summary>Der geschützte Inhalt eines Serverschlüssels.</summary>
    public string Inhalt { get; set; } = "";
    public string Kennwort { get; set; } = "";
    /// <summary>Der Dateiname, sonst der ganze Pfad.</summary>
    public string Name => Path.GetFileName(Pfad.TrimEnd('\\', '/')) is { Length: > 0 } n ? n : Pfad;
    public bool KennwortHinterlegt => Kennwort.Length > 0;
    public DateTime Hinzugefuegt { get; set; } = DateTime.Now;
}

/// <summary>Das Ergebnis der letzten Anwendung eines Eintrags: gelesene Zeilen, Inhaber und Fehler.</summary>
public sealed record Schluesselstand(int Zeilen, string Inhaber, string Fehler);

/// <summary>Gespeicherte Schlüssel.</summary>
public sealed class Schluesselablage {
    private static readonly JsonSerializerOptions Format = new() { WriteIndented = true };
    /// <summary>
    /// Additional entropy for DPAPI; stored values can only be opened with these same bytes.
    /// </summary>
    private static readonly byte[] Zusatz = Encoding.UTF8.GetBytes("Altavel-Schluessel");
    private static readonly string[] Protokollendungen = { ".log", ".txt", ".keys", ".keylog", ".nss" };

    public static string Pfad => Path.Combine(Einstellungen.Ordner, "schluessel.json");

    public List<Schluesseleintrag> Eintraege { get; set; } = new();

    /// <summary>Fehlt die Datei, ist das die erste, keine Panik.</summary>
    public static Schluesselablage Laden(string? pfad = null) {
        try {
            string p = pfad ?? Pfad;
            // A missing file yields an empty store; read, access and JSON errors do the same, so a
            // damaged file starts over empty.
            if(!File.Exists(p)) return new Schluesselablage();
            Schluesselablage a = JsonSerializer.Deserialize<Schluesselablage>(File.ReadAllText(p), Format) ?? new Schluesselablage();
            // Null entries from the JSON are dropped so later loops need no null checks.
            a.Eintraege = a.Eintraege.Where(e => e != null).ToList();
            return a;
        } catch(Exception e) when(e is IOException or UnauthorizedAccessException or JsonException) { return new Schluesselablage(); }
    }

    /// <summary>Speichert die Ablage; außerhalb von Windows nur für den eigenen Nutzer zugänglich.</summary>
    public void Speichern(string? pfad = null) {
        string p = pfad ?? Pfad;
        // File modes are set after writing, so the file exists with default permissions for a
        // short moment.
        Ablage.Schreiben(p, JsonSerializer.Serialize(this, Format));
        // Nur der eigene Nutzer darf sie lesen und schreiben
        if(!OperatingSystem.IsWindows()) File.SetUnixFileMode(p, UnixFileMode.UserWrite | UnixFileMode.UserRead);
    }

    /// <summary>Unter Windows mit DPAPI für den aktuellen Nutzer schützen, sonst nur Base64.</summary>
    public static string Schuetzen(byte[] klar) => OperatingSystem.IsWindows()
        ? Convert.ToBase64String(ProtectedData.Protect(klar, Zusatz, DataProtectionScope.CurrentUser))
        : Convert.ToBase64String(klar); // außerhalb von Windows schützt nur das Dateirecht

    public static byte[] Oeffnen(string geschuetzt) {
        byte[] b = Convert.FromBase64String(geschuetzt);
        // Unprotect throws CryptographicException under another user or with different entropy;
        // Bauen reports that per entry.
        return OperatingSystem.IsWindows() ? ProtectedData.Unprotect(b, Zusatz, DataProtectionScope.CurrentUser) : b;
    }

    /// <summary>Prüft einen Serverschlüssel und nimmt ihn geschützt in die Ablage auf. Ein falsches Kennwort geht als Ausnahme nach oben.</summary>
    public Schluesseleintrag ServerschluesselAufnehmen(string datei, byte[] inhalt, string kennwort) {
        using RSA test = Schluesselbund.SchluesselLesen(inhalt, kennwort, datei).Rsa; // Prüfen, bevor der Eintrag entsteht

        // An empty password is stored as an empty string, which is read back as "no password".
        Schluesseleintrag e = new() { Art = Schluesselart.Serverschluessel, Pfad = datei, Inhalt = Schuetzen(inhalt), Kennwort = string.IsNullOrEmpty(kennwort) ? "" : Schuetzen(Encoding.UTF8.GetBytes(kennwort)) };
        Eintraege.Add(e);
        return e;
    }

    /// <summary>Die Keylog-Dateien eines Ordners, jede kleiner als 64 MiB.</summary>
    public static IEnumerable<string> Protokolle(string ordner) {
        if(!Directory.Exists(ordner)) yield break;
        foreach(string f in Directory.EnumerateFiles(ordner))
            if(Protokollendungen.Contains(Path.GetExtension(f).ToLowerInvariant()) && new FileInfo(f).Length < 64L * 1024 * 1024) yield return f;
    }

    /// <summary>Baut aus allen Einträgen einen Schlüsselbund und hält je Eintrag das Ergebnis fest.</summary>
    public Schluesselbund Bauen(Dictionary<string, Schluesselstand> stand) {
        Schluesselbund bund = new();
        // The status map is rebuilt fully, so entries removed from the store lose their old
        // status.
        stand.Clear();
        foreach(Schluesseleintrag e in Eintraege)
            try {
                switch(e.Art) {
                    case Schluesselart.Protokoll:
                        if(!File.Exists(e.Pfad)) stand[e.Kennung] = new Schluesselstand(0, "", Sprache.T("Datei fehlt"));
                        else stand[e.Kennung] = new Schluesselstand(bund.KeylogLesen(Lesen(e.Pfad), e.Pfad), "", "");
                        break;
                    case Schluesselart.Ordner:
                        if(!Directory.Exists(e.Pfad)) stand[e.Kennung] = new Schluesselstand(0, "", Sprache.T("Ordner fehlt"));
                        else {
                            int z = 0;
                            // The sum over all matching files in the folder is recorded under the
                            // one folder entry.
                            foreach(string f in Protokolle(e.Pfad)) z += bund.KeylogLesen(Lesen(f), f);
                            stand[e.Kennung] = new Schluesselstand(z, "", "");
                        }
                        break;
                    case Schluesselart.Serverschluessel: {
                        // The stored password is only decoded here, just before the key is loaded.
                        string? k = e.Kennwort.Length > 0 ? Encoding.UTF8.GetString(Oeffnen(e.Kennwort)) : null;
                        Serverschluessel ss = Schluesselbund.SchluesselLesen(Oeffnen(e.Inhalt), k, e.Pfad);
                        bund.ServerschluesselHinzufuegen(ss);
                        stand[e.Kennung] = new Schluesselstand(1, ss.Inhaber, "");
                        break;
                    }
                }
            } catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or CryptographicException or FormatException or NotSupportedException or ArgumentException) {
                // A failing entry is recorded and skipped, so the remaining entries still load; a
                // CryptographicException gets a fixed message because a wrong password and an
                // unreadable key cannot be told apart.
                stand[e.Kennung] = new Schluesselstand(0, "", ex is CryptographicException ? Sprache.T("Kennwort falsch oder Schlüssel unlesbar") : ex.Message);
            }
        return bund;
    }

    /// <summary>Geteilt lesen — der schreibende Prozess darf das Protokoll weiter offen halten.</summary>
    private static string Lesen(string pfad) {
        using FileStream fs = new(pfad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using StreamReader sr = new(fs, Encoding.ASCII);
        // ASCII is enough for keylog lines, which hold labels and hex only.
        return sr.ReadToEnd();
    }

    /// <summary>Ob eine Keylog-Quelle zu diesem Eintrag gehört — bei einem Ordner jede Datei darin.</summary>
    public static bool Gehoert(Schluesseleintrag e, string quelle) => e.Art == Schluesselart.Ordner
        ? quelle.StartsWith(e.Pfad.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
        : string.Equals(quelle, e.Pfad, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Die Geheimnisse einer TLS- oder DTLS-Sitzung aus einem Keylog.</summary>
public sealed class Keylogeintrag {
    /// <summary>Aus welcher Datei der Eintrag stammt.</summary>
    public string Quelle { get; set; } = "";

    public byte[]? Master { get; set; }
    public byte[]? ClientHandshake { get; set; }
    public byte[]? ServerHandshake { get; set; }
    public byte[]? ClientVerkehr { get; set; }
    public byte[]? ServerVerkehr { get; set; }
    /// <summary>DTLS 1.3: das Exporter-Geheimnis.</summary>
    public byte[]? Exporter { get; set; }
}

/// <summary>Ein geladener RSA-Serverschlüssel.</summary>
public sealed class Serverschluessel {
    public required RSA Rsa { get; init; }
    public required byte[] Modul { get; init; }
    public required string Quelle { get; init; }
    public string Inhaber { get; init; } = "";
    /// <summary>Schützt den RSA-Schlüssel gegen gleichzeitige Nutzung aus mehreren Threads.</summary>
    internal readonly object Sperre = new();
}

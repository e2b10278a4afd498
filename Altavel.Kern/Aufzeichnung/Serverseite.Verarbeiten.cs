/*
 * Answers a PC's commands that need no data stream by dispatching on the command name and
 * returning a Netzantwort carrying Ok and either an error text or the requested data. Koppeln is
 * the only command accepted from a PC that _gegen does not know. Holen checks the file and start
 * offset and returns the path in Senden together with length and SHA-256. Quittieren compares that
 * checksum again before the file may be deleted.
 */
namespace Altavel.Kern.Aufzeichnung;

public sealed partial class Serverseite
{
    /// <summary>Die Befehle eines PCs, die ohne Datenstrom auskommen; nur gekoppelte PCs bekommen Antwort.</summary>
    private Netzantwort Verarbeiten(Netzanfrage a, string pc)
    {
        if (a.Befehl == "Koppeln") return Koppeln(a, pc);
        // Checked after Koppeln so an unpaired PC can still pair; every case below relies on pc
        // being known.
        if (!_gegen.Kennt(pc)) return new Netzantwort { Ok = false, Fehler = "Nicht gekoppelt" };
        switch (a.Befehl)
        {
            case "Stand":
                return new Netzantwort { Ok = true, Stand = Stand(), Dateien = Abholbar() };
            case "Entkoppeln":
                _gegen.Entfernen(pc);
                return new Netzantwort { Ok = true };
            case "Uebernehmen" when a.Auftrag is not null:
                _auf.Uebernehmen(a.Auftrag);
                return new Netzantwort { Ok = true, Stand = Stand() };
            case "Entfernen" when a.Kennung is not null:
                _auf.Entfernen(a.Kennung);
                return new Netzantwort { Ok = true, Stand = Stand() };
            case "Holen":
            {
                // A missing Kennung or Datei becomes an empty string, and a null from PfadVon
                // means the file is not offered for pickup.
                if (PfadVon(a.Kennung ?? "", a.Datei ?? "") is not { } pfad) return new Netzantwort { Ok = false, Fehler = "Datei nicht abholbar" };
                var laenge = new FileInfo(pfad).Length;
                // Ab may equal the length: for a 1000-byte file, 0 to 1000 are accepted, so a
                // transfer that already has every byte is left with nothing more to send.
                if (a.Ab < 0 || a.Ab > laenge) return new Netzantwort { Ok = false, Fehler = "Falsche Stelle" };
                return new Netzantwort { Ok = true, Senden = pfad, StartIntern = a.Ab, Laenge = laenge, Sha256 = Pruefsumme(pfad) };
            }
            case "Quittieren":
            {
                if (PfadVon(a.Kennung ?? "", a.Datei ?? "") is not { } pfad) return new Netzantwort { Ok = false, Fehler = "Datei nicht abholbar" };
                // Compared without regard to case so hex digits in either case match; on a
                // mismatch the file is kept.
                if (!string.Equals(Pruefsumme(pfad), a.Sha256, StringComparison.OrdinalIgnoreCase)) return new Netzantwort { Ok = false, Fehler = "Prüfsumme passt nicht" };
                // Delete once received, where the job asks for it.
                var auftrag = a.Kennung == "arbeitsplaetze" ? Sammel?.Auftrag : _auf.AuftragVon(a.Kennung!);
                // For Kennung "arbeitsplaetze" the job comes from Sammel; with no Sammel, or a job
                // not found, the pattern fails and the file stays.
                if (auftrag is { NachEmpfangLoeschen: true }) File.Delete(pfad);
                return new Netzantwort { Ok = true };
            }
            case "Sammelcode" when Sammel is not null:
            {
                var code = Sammel.CodeSetzen(a.Tage, a.Hoechstens, _uhr());
                // CodeSetzen may return null, in which case Code and BisUtc are sent as null while
                // Ok stays true.
                return new Netzantwort { Ok = true, Code = code?.Code, BisUtc = code?.BisUtc, Stand = Stand() };
            }
            case "ArbeitsplatzEntfernen" when Sammel is not null:
                Sammel.Entfernen(a.Kennung);
                return new Netzantwort { Ok = true, Stand = Stand() };
            // Reached only when the guarded cases above missed because Auftrag or Kennung was
            // null, so these cases must stay below them.
            case "Uebernehmen" or "Entfernen":
                return new Netzantwort { Ok = false, Fehler = "Unvollständige Angabe" };
            case "Sammelcode" or "ArbeitsplatzEntfernen":
                return new Netzantwort { Ok = false, Fehler = "Dieser Dienst sammelt nicht" };
            default:
                return new Netzantwort { Ok = false, Fehler = "Unbekannter Befehl" };
        }
    }
}

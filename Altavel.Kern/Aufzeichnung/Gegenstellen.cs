using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Altavel.Kern.Aufzeichnung;

/// <summary>Eine gekoppelte Gegenstelle: Fingerabdruck ihres Ausweises, Name und seit wann.</summary>
public sealed class Gegenstelle
{
    /// <summary>
    /// Key for every lookup; a peer appears at most once, because Hinzufuegen removes an existing
    /// entry first.
    /// </summary>
    public string Fingerabdruck { get; set; } = "";
    public string Name { get; set; } = "";
    public DateTime Seit { get; set; }
}

/// <summary>Eine offene Kopplung – mit Frist und gezählten Fehlversuchen.</summary>
public sealed class OffeneKopplung
{
    public string Code { get; set; } = "";
    /// <summary>
    /// Deadline in UTC; from this moment on Code treats the code as expired.
    /// </summary>
    public DateTime BisUtc { get; set; }
    public int Fehlversuche { get; set; }
}

/// <summary>
/// Stores paired peers and the open pairing code in one folder. _sperre serialises access within
/// this instance only, not across processes.
/// </summary>
public sealed class Gegenstellen
{
    private readonly string _ordner;
    private readonly object _sperre = new();
    private static readonly byte[] Zusatz = Encoding.UTF8.GetBytes("Altavel.Kopplung");
    private static readonly JsonSerializerOptions Format = new() { WriteIndented = true };

    /// <summary>Fehlversuche, nach denen eine offene Kopplung als verbraucht gilt.</summary>
    public const int HoechstensFehlversuche = 5;

    public Gegenstellen(string ordner) => _ordner = ordner;

    private string Liste => Path.Combine(_ordner, "gekoppelt.json");
    private string Offen => Path.Combine(_ordner, "kopplung.dat");

    /// <param name="zumSchreiben">Die Liste wird gelesen, um sie zurückzuschreiben.</param>
    public List<Gegenstelle> Alle(bool zumSchreiben = false)
    {
        lock (_sperre)
        {
            try
            {
                // A missing or unreadable list yields an empty list, which means "no peers known",
                // not an error; read to be written back, a file that cannot be read throws, so the
                // peers in it are not overwritten.
                return File.Exists(Liste)
                  ? JsonSerializer.Deserialize<List<Gegenstelle>>(File.ReadAllText(Liste)) ?? []
                  : [];
            }
            catch (Exception ex) when (ex is JsonException || (!zumSchreiben && ex is IOException or UnauthorizedAccessException))
            { return []; }
        }
    }

    /// <summary>
    /// Callers hold _sperre.
    /// </summary>
    private void Speichern(List<Gegenstelle> l) =>
        Ablage.Schreiben(Liste, JsonSerializer.Serialize(l, Format));

    public bool Kennt(string fingerabdruck) => Alle().Any(g => g.Fingerabdruck == fingerabdruck);

    public void Hinzufuegen(string fingerabdruck, string name, DateTime jetzt)
    {
        lock (_sperre)
        {
            var l = Alle(zumSchreiben: true);
            // Pairing again replaces the name and the timestamp.
            l.RemoveAll(g => g.Fingerabdruck == fingerabdruck);
            l.Add(new Gegenstelle { Fingerabdruck = fingerabdruck, Name = name, Seit = jetzt });
            Speichern(l);
        }
    }

    public void Entfernen(string fingerabdruck)
    {
        lock (_sperre)
        {
            var l = Alle(zumSchreiben: true);
            // Written only when something was actually removed.
            if (l.RemoveAll(g => g.Fingerabdruck == fingerabdruck) > 0) Speichern(l);
        }
    }

    /// <summary>Legt einen neuen offenen Code mit Ablaufzeit und ohne Fehlversuche ab.</summary>
    public void CodeSetzen(string code, DateTime jetztUtc)
    {
        var o = new OffeneKopplung
        {
            Code = Kopplungscode.Normal(code) ?? throw new ArgumentException("Kein Kopplungscode"),
            BisUtc = jetztUtc + Kopplungscode.Gueltig
        };
        // Overwrites any previous open code, which also resets its failed attempts.
        CodeSchreiben(o);
    }

    /// <summary>
    /// Schreibt den offenen Code – unter Windows für die Maschine verschlüsselt und nur für
    /// Dienst, Administratoren und das eigene Konto lesbar.
    /// </summary>
    private void CodeSchreiben(OffeneKopplung o)
    {
        Directory.CreateDirectory(_ordner);
        var klar = JsonSerializer.SerializeToUtf8Bytes(o);
        var verpackt = OperatingSystem.IsWindows()
          ? System.Security.Cryptography.ProtectedData.Protect(klar, Zusatz,
              System.Security.Cryptography.DataProtectionScope.LocalMachine)
          : klar;
        var tmp = Offen + ".tmp";
        // Permissions are set on the temporary file before the move, so the target file never
        // exists with inherited permissions.
        File.WriteAllBytes(tmp, verpackt);
        // DPAPI auf der Maschine ließe jedes Konto des Rechners den Code öffnen; die Rechte grenzen das ein.
        if (OperatingSystem.IsWindows()) NurDienstUndAdmins(tmp);
        File.Move(tmp, Offen, true);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal static void NurDienstUndAdmins(string datei)
    {
        var sec = new System.IO.FileInfo(datei);
        var acl = new System.Security.AccessControl.FileSecurity();
        // Only these explicit rules then apply; without protection the inherited ones, for example
        // for Users, would take effect.
        acl.SetAccessRuleProtection(true, false); // keine vom Elternordner geerbten Regeln
        foreach (var sid in new[] { System.Security.Principal.WellKnownSidType.LocalSystemSid,
                                    System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid })
            acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                new System.Security.Principal.SecurityIdentifier(sid, null),
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));
        // Auch das eigene Konto behält Zugriff.
        var ich = System.Security.Principal.WindowsIdentity.GetCurrent().User;
        // Without a SID for the current account, only SYSTEM and Administrators keep access.
        if (ich != null) acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(ich,
            System.Security.AccessControl.FileSystemRights.FullControl,
            System.Security.AccessControl.AccessControlType.Allow));
        sec.SetAccessControl(acl);
    }

    /// <summary>Der offene Code mit Ablaufzeit und Fehlversuchs-Zähler (null: liegt nicht vor).</summary>
    public OffeneKopplung? Code(DateTime jetztUtc)
    {
        lock (_sperre)
        {
            try
            {
                if (!File.Exists(Offen)) return null;
                var bytes = File.ReadAllBytes(Offen);
                var entpackt = OperatingSystem.IsWindows()
                  ? System.Security.Cryptography.ProtectedData.Unprotect(bytes, Zusatz,
                      System.Security.Cryptography.DataProtectionScope.LocalMachine)
                  : bytes;
                var o = JsonSerializer.Deserialize<OffeneKopplung>(entpackt);
                // An expired or exhausted code is deleted right away, so later calls also see
                // null.
                if (o == null || jetztUtc >= o.BisUtc
                    || o.Fehlversuche >= HoechstensFehlversuche)
                { CodeLoeschen(); return null; }
                return o;
            }
            catch (Exception ex) when (ex is IOException or JsonException
                or System.Security.Cryptography.CryptographicException
                or UnauthorizedAccessException)
            { return null; }
        }
    }

    /// <summary>
    /// Failure to delete is ignored; Code drops the entry again at its next check anyway.
    /// </summary>
    public void CodeLoeschen()
    {
        try { if (File.Exists(Offen)) File.Delete(Offen); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Zählt einen Fehlversuch gegen den offenen Code.</summary>
    public void Fehlversuch(DateTime jetztUtc)
    {
        lock (_sperre)
        {
            // Code does its own locking; the lock is reentrant for the same thread, so the read
            // and write here stay one unit.
            var o = Code(jetztUtc);
            if (o == null) return;
            o.Fehlversuche++;
            // The counter lives in the file; at HoechstensFehlversuche the next Code call deletes
            // the code.
            CodeSchreiben(o);
        }
    }

    /// <summary>Gibt es eine gekoppelte Gegenstelle oder einen offenen Code?</summary>
    public bool Netz(DateTime jetztUtc) => (Alle().Count > 0) || (Code(jetztUtc) != null);
}

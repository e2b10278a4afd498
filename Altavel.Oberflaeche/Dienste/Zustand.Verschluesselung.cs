/*
 * Manages the key store: key-log files, watched folders and server private keys, the last possibly
 * behind a password. It rebuilds the global Schluesselbund.Aktuell from the store and rereads the
 * open report after every change. A key that needs a password waits as raw bytes in
 * _wartenderSchluessel, with its path in KennwortFuer, until KennwortUebernehmenAsync succeeds,
 * the key proves unusable, or KennwortAbbrechen is called. The read-only counters report how many
 * connections each source decrypted.
 */
using System.Security.Cryptography;
using Altavel.Kern;
using Altavel.Kern.Aufzeichnung;
using Altavel.Kern.Verschluesselung;

namespace Altavel.Oberflaeche.Dienste;

public sealed partial class Zustand
{
    public Schluesselablage Schluesselablage { get; private set; } = new();
    /// <summary>
    /// Passed to Schluesselablage.Bauen on each keyring build.
    /// </summary>
    public Dictionary<string, Schluesselstand> Schluesselstaende { get; } = new();
    public Rufnummerneintrag? Rufnummernfilter { get; private set; }
    /// <summary>Der Serverschlüssel, für den gerade nach einem Kennwort gefragt wird.</summary>
    public string? KennwortFuer { get; private set; }
    /// <summary>Die Verbindung, deren TLS-Teil gerade offen ist.</summary>
    public Tlsverbindung? Verbindungswahl { get; private set; }

    private void SchluesselLaden()
    {
        // Loads the store from disk and builds the keyring from it at once.
        Schluesselablage = Schluesselablage.Laden();
        SchluesselbundBauen();
    }
    /// <summary>
    /// The file bytes of a key waiting for its password, kept so the file is not read again.
    /// Cleared whenever KennwortFuer is cleared.
    /// </summary>
    private byte[]? _wartenderSchluessel;

    private void SchluesselbundBauen()
    {
        try
        {
            // Replaces the global keyring. If building fails, the previous keyring stays and a
            // warning is shown.
            Schluesselbund.Aktuell = Schluesselablage.Bauen(Schluesselstaende);
        }
        catch (Exception ausnahme)
        {
            Stand(Sprache.T("Schlüssel nicht geladen: {0}", ausnahme.Message), true);
        }
    }

    public async Task ProtokollHinzufuegenAsync()
    {
        var pfad = await Dateiwahl.SchluesselWaehlenAsync(false);
        if (pfad is null)
        {
            return;
        }
        // A key-log file already listed, compared by path ignoring case, is not added twice.
        if (Schluesselablage.Eintraege.Any(e => e.Art == Schluesselart.Protokoll && string.Equals(e.Pfad, pfad, StringComparison.OrdinalIgnoreCase)))
        {
            Stand(Sprache.T("{0} ist schon eingetragen", Path.GetFileName(pfad)));
            return;
        }
        Schluesselablage.Eintraege.Add(new Schluesseleintrag { Art = Schluesselart.Protokoll, Pfad = pfad });
        await SchluesselGeaendertAsync(Sprache.T("Schlüsselprotokoll {0} eingetragen", Path.GetFileName(pfad)));
    }

    public async Task OrdnerHinzufuegenAsync()
    {
        var ordner = await Dateiwahl.OrdnerWaehlenAsync();
        if (ordner is null)
        {
            return;
        }
        // The same duplicate check for watched folders.
        if (Schluesselablage.Eintraege.Any(e => e.Art == Schluesselart.Ordner && string.Equals(e.Pfad, ordner, StringComparison.OrdinalIgnoreCase)))
        {
            Stand(Sprache.T("{0} ist schon eingetragen", ordner));
            return;
        }
        Schluesselablage.Eintraege.Add(new Schluesseleintrag { Art = Schluesselart.Ordner, Pfad = ordner });
        await SchluesselGeaendertAsync(Sprache.T("Ordner {0} wird beobachtet", ordner));
    }

    /// <summary>Einen Serverschlüssel aufnehmen — ist er verschlüsselt, wird nach dem Kennwort gefragt.</summary>
    public async Task ServerschluesselHinzufuegenAsync()
    {
        var pfad = await Dateiwahl.SchluesselWaehlenAsync(true);
        if (pfad is null)
        {
            return;
        }
        byte[] inhalt;
        try
        {
            inhalt = await File.ReadAllBytesAsync(pfad);
        }
        catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException)
        {
            Stand(Sprache.T("Nicht lesbar: {0}", ausnahme.Message), true);
            return;
        }
        try
        {
            // First tries without a password. Success clears any earlier pending request.
            Schluesselablage.ServerschluesselAufnehmen(pfad, inhalt, null);
            KennwortFuer = null;
            _wartenderSchluessel = null;
            await SchluesselGeaendertAsync(Sprache.T("Serverschlüssel {0} eingetragen", Path.GetFileName(pfad)));
        }
        catch (CryptographicException) when (Schluesselbund.BrauchtKennwort(inhalt))
        {
            // The key needs a password: path and bytes are kept and the status asks for it.
            KennwortFuer = pfad;
            _wartenderSchluessel = inhalt;
            Stand(Sprache.T("Kennwort für {0}", Path.GetFileName(pfad)));
        }
        catch (Exception ausnahme) when (ausnahme is CryptographicException or NotSupportedException or ArgumentException)
        {
            // Any other failure to read the key is reported with its translated message.
            Stand(Sprache.T("Kein brauchbarer Schlüssel: {0}", Sprache.T(ausnahme.Message)), true);
        }
    }

    public async Task KennwortUebernehmenAsync(string kennwort)
    {
        // Nothing is pending, so the password is ignored.
        if (KennwortFuer is not { } pfad || _wartenderSchluessel is not { } inhalt)
        {
            return;
        }
        try
        {
            Schluesselablage.ServerschluesselAufnehmen(pfad, inhalt, kennwort);
            KennwortFuer = null;
            _wartenderSchluessel = null;
            await SchluesselGeaendertAsync(Sprache.T("Serverschlüssel {0} eingetragen", Path.GetFileName(pfad)));
        }
        catch (CryptographicException)
        {
            // A wrong password keeps the pending key, so the user can try again.
            Stand(Sprache.T("Kennwort passt nicht zu {0}", Path.GetFileName(pfad)), true);
        }
        catch (Exception ausnahme) when (ausnahme is NotSupportedException or ArgumentException)
        {
            // A key that cannot be used at all ends the request.
            KennwortFuer = null;
            _wartenderSchluessel = null;
            Stand(Sprache.T("Kein brauchbarer Schlüssel: {0}", Sprache.T(ausnahme.Message)), true);
        }
    }

    public void KennwortAbbrechen()
    {
        KennwortFuer = null;
        _wartenderSchluessel = null;
        // An empty status shows the plain ready text through StandzeileText.
        Stand("");
    }

    public async Task SchluesselEntfernenAsync(Schluesseleintrag e)
    {
        Schluesselablage.Eintraege.Remove(e);
        await SchluesselGeaendertAsync(Sprache.T("{0} entfernt", e.Name));
    }

    /// <summary>Speichert die Ablage, baut den Schlüsselbund neu und liest die offenen Dateien erneut.</summary>
    private async Task SchluesselGeaendertAsync(string meldung)
    {
        try
        {
            // If saving fails, the keyring is not rebuilt and nothing is reread.
            Schluesselablage.Speichern();
        }
        catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException)
        {
            Stand(Sprache.T("Schlüssel nicht gespeichert: {0}", ausnahme.Message), true);
            return;
        }
        SchluesselbundBauen();
        // Rereads only an open report and only when no read is already running.
        if (Bericht is { } bericht && !Liest)
        {
            // The current page is captured before the reread and restored after it.
            var seite = Seite;
            await LesenAsync(bericht.Dateien.ToList());
            Seite = seite;
        }
        // Replaces the reread's ready status with the message about the key change.
        Stand(meldung);
    }

    /// <summary>Wie viele Verbindungen des Berichts dieser Eintrag entschlüsselt hat.</summary>
    public int Wirkung(Schluesseleintrag e)
        => Bericht is { } b ? b.Verbindungen.Count(v => v.Zustand == Tlszustand.Entschluesselt && Schluesselablage.Gehoert(e, v.Schluesselquelle)) : 0;

    /// <summary>Wie viele Verbindungen mit Schlüsseln aus dem Mitschnitt selbst entschlüsselt wurden.</summary>
    public int AusDemMitschnitt
        => Bericht is { } a ? a.Verbindungen.Count(v => v.Zustand == Tlszustand.Entschluesselt && v.Schluesselquelle == "Mitschnitt") : 0;

    /// <summary>Anrufe, deren Signalisierung SRTP mit AES aushandelt.</summary>
    public int SrtpAnrufe
        => Bericht is { } b ? b.Anrufe.Count(a => Dialoge(a).Any(d => d.Messages.Any(m => m.Srtp.StartsWith("AES", StringComparison.Ordinal)))) : 0;

    /// <summary>
    /// Lists the external dialog, the further legs and the agent dialog. OfType drops the ones that
    /// are null.
    /// </summary>
    internal static IEnumerable<SipDialog> Dialoge(Anrufzeile a)
        => new[] { a.Treffer.Extern }.Concat(a.Treffer.WeitereBeine).Append(a.Treffer.Agent).OfType<SipDialog>();

    /// <summary>Erneut anklicken hebt die Auswahl wieder auf.</summary>
    public void VerbindungWaehlen(Tlsverbindung v)
    {
        Verbindungswahl = Verbindungswahl == v ? null : v;
        Melden();
    }
}

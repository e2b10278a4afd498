using System.Collections.Concurrent;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Altavel.Kern.Verschluesselung;

/// <summary>
/// Die Schlüssel, mit denen TLS, DTLS und SRTP entschlüsselt werden: Keylog-Zeilen je
/// Client-Random und RSA-Serverschlüssel je Modul. Eine Überlagerung liest durch zu ihrem Bund
/// und behält, was sie selbst dazulernt, für sich. Mehrere Leser dürfen gleichzeitig fragen.
/// </summary>
public sealed class Schluesselbund
{
    /// <summary>Der Bund aus der Schlüsselablage, den jeder Lesedurchgang überlagert.</summary>
    public static Schluesselbund Aktuell { get; set; } = new();

    private readonly Schluesselbund? _unter;
    private readonly ConcurrentDictionary<string, Keylogeintrag> _keylog = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Serverschluessel> _server = new(StringComparer.Ordinal);

    public Schluesselbund()
    {
    }

    private Schluesselbund(Schluesselbund unter) => _unter = unter;

    /// <summary>Eine Überlagerung für einen Durchgang.</summary>
    public Schluesselbund Ueberlagern() => new(this);

    public bool IstUeberlagerung => _unter is not null;

    /// <summary>Liest NSS-Keylog-Zeilen; gibt die Zahl der verstandenen Zeilen.</summary>
    public int KeylogLesen(string text, string quelle)
    {
        var zeilen = 0;
        foreach (var roh in text.Split('\n'))
        {
            var t = roh.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (t.Length != 3 || t[1].Length != 64) continue;
            byte[] random, geheimnis;
            try
            {
                random = Convert.FromHexString(t[1]);
                geheimnis = Convert.FromHexString(t[2]);
            }
            catch (FormatException)
            {
                continue;
            }
            var e = _keylog.GetOrAdd(t[1].ToUpperInvariant(), _ => Kopie(_unter?.Keylog(random), quelle));
            lock (e)
            {
                switch (t[0])
                {
                    case "CLIENT_RANDOM": e.Master = geheimnis; break;
                    case "CLIENT_HANDSHAKE_TRAFFIC_SECRET": e.ClientHandshake = geheimnis; break;
                    case "SERVER_HANDSHAKE_TRAFFIC_SECRET": e.ServerHandshake = geheimnis; break;
                    case "CLIENT_TRAFFIC_SECRET_0": e.ClientVerkehr = geheimnis; break;
                    case "SERVER_TRAFFIC_SECRET_0": e.ServerVerkehr = geheimnis; break;
                    case "EXPORTER_SECRET": e.Exporter = geheimnis; break;
                    default: continue;
                }
                e.Quelle = quelle;
            }
            zeilen++;
        }
        return zeilen;
    }

    /// <summary>Die Geheimnisse zu einem Client-Random, sonst null.</summary>
    public Keylogeintrag? Keylog(byte[] clientRandom)
        => _keylog.TryGetValue(Convert.ToHexString(clientRandom), out var e) ? e : _unter?.Keylog(clientRandom);

    public void ServerschluesselHinzufuegen(Serverschluessel schluessel) => _server[Convert.ToHexString(schluessel.Modul)] = schluessel;

    /// <summary>Der Serverschlüssel zu einem RSA-Modul, sonst null.</summary>
    public Serverschluessel? Serverschluessel(byte[] modul)
        => _server.TryGetValue(Convert.ToHexString(modul), out var s) ? s : _unter?.Serverschluessel(modul);

    private static Keylogeintrag Kopie(Keylogeintrag? e, string quelle) => e is null ? new Keylogeintrag { Quelle = quelle } : new Keylogeintrag
    {
        Quelle = e.Quelle, Master = e.Master, ClientHandshake = e.ClientHandshake, ServerHandshake = e.ServerHandshake,
        ClientVerkehr = e.ClientVerkehr, ServerVerkehr = e.ServerVerkehr, Exporter = e.Exporter,
    };

    /// <summary>
    /// Liest einen privaten RSA-Schlüssel: PEM (PKCS#1, PKCS#8, verschlüsseltes PKCS#8), DER oder
    /// PFX/P12. Fehlt das Kennwort oder ist es falsch, fliegt eine CryptographicException; ein
    /// Schlüssel, der nicht RSA ist, eine NotSupportedException.
    /// </summary>
    public static Serverschluessel SchluesselLesen(byte[] inhalt, string? kennwort, string datei)
    {
        var inhaber = "";
        var rsa = RSA.Create();
        try
        {
            if (IstPfx(inhalt))
            {
                using var z = X509CertificateLoader.LoadPkcs12(inhalt, kennwort, X509KeyStorageFlags.Exportable);
                using var geladen = z.GetRSAPrivateKey() ?? throw new NotSupportedException(KeinRsa);
                rsa.ImportParameters(geladen.ExportParameters(true));
                inhaber = z.GetNameInfo(X509NameType.SimpleName, false);
            }
            else if (Encoding.ASCII.GetString(inhalt) is var text && text.Contains("-----BEGIN", StringComparison.Ordinal))
            {
                if (!text.Contains("PRIVATE KEY-----", StringComparison.Ordinal)) throw new ArgumentException("Kein privater Schlüssel in der Datei");
                if (text.Contains("-----BEGIN EC PRIVATE KEY", StringComparison.Ordinal) || text.Contains("-----BEGIN DSA PRIVATE KEY", StringComparison.Ordinal)) throw new NotSupportedException(KeinRsa);
                if (text.Contains("ENCRYPTED", StringComparison.Ordinal)) rsa.ImportFromEncryptedPem(text, kennwort ?? throw new CryptographicException("Kennwort fehlt"));
                else Einlesen(() => rsa.ImportFromPem(text));
                var zertifikat = text.IndexOf("-----BEGIN CERTIFICATE", StringComparison.Ordinal);
                if (zertifikat >= 0) inhaber = X509Certificate2.CreateFromPem(text.AsSpan(zertifikat)).GetNameInfo(X509NameType.SimpleName, false);
            }
            else
            {
                try { rsa.ImportPkcs8PrivateKey(inhalt, out _); }
                catch (CryptographicException)
                {
                    try { rsa.ImportRSAPrivateKey(inhalt, out _); }
                    catch (CryptographicException) when (kennwort is not null) { rsa.ImportEncryptedPkcs8PrivateKey(kennwort, inhalt, out _); }
                    catch (CryptographicException) when (AndereArt(() => ECDsa.Create().ImportPkcs8PrivateKey(inhalt, out _))) { throw new NotSupportedException(KeinRsa); }
                }
            }
            return new Serverschluessel
            {
                Rsa = rsa,
                Modul = rsa.ExportParameters(false).Modulus!,
                Quelle = datei,
                Inhaber = inhaber.Length > 0 ? inhaber : Path.GetFileName(datei),
            };
        }
        catch
        {
            rsa.Dispose();
            throw;
        }

        void Einlesen(Action einlesen)
        {
            try { einlesen(); }
            catch (Exception e) when (e is CryptographicException or ArgumentException)
            {
                if (AndereArt(() => ECDsa.Create().ImportFromPem(Encoding.ASCII.GetString(inhalt)))) throw new NotSupportedException(KeinRsa);
                throw;
            }
        }
    }

    private const string KeinRsa = "Kein RSA-Schlüssel — nur ein RSA-Serverschlüssel hilft beim Entschlüsseln";

    /// <summary>Braucht der Schlüssel ein Kennwort: verschlüsseltes PEM oder PKCS#8, PFX mit Kennwort.</summary>
    public static bool BrauchtKennwort(byte[] inhalt)
    {
        if (IstPfx(inhalt))
        {
            try { X509CertificateLoader.LoadPkcs12(inhalt, null).Dispose(); return false; }
            catch (CryptographicException) { return true; }
        }
        var text = Encoding.ASCII.GetString(inhalt);
        if (text.Contains("-----BEGIN", StringComparison.Ordinal)) return text.Contains("ENCRYPTED", StringComparison.Ordinal);
        using var rsa = RSA.Create();
        try { rsa.ImportEncryptedPkcs8PrivateKey("", inhalt, out _); return false; }
        catch (CryptographicException) { return IstVerschluesseltesPkcs8(inhalt); }
    }

    /// <summary>Hat der Inhalt die Form eines verschlüsselten PKCS#8-Schlüssels: Verfahren und verschlüsselte Daten.</summary>
    private static bool IstVerschluesseltesPkcs8(byte[] inhalt)
    {
        try
        {
            var schluessel = new AsnReader(inhalt, AsnEncodingRules.BER).ReadSequence();
            schluessel.ReadSequence();
            schluessel.ReadOctetString();
            return !schluessel.HasData;
        }
        catch (AsnContentException) { return false; }
    }

    private static bool IstPfx(byte[] inhalt)
    {
        try { return X509Certificate2.GetCertContentType(inhalt) == X509ContentType.Pkcs12; }
        catch (CryptographicException) { return false; }
    }

    /// <summary>Gelingt das Einlesen auf diese andere Art?</summary>
    private static bool AndereArt(Action versuch)
    {
        try { versuch(); return true; }
        catch (Exception e) when (e is CryptographicException or ArgumentException) { return false; }
    }
}

using System.Net;
using System.Net.Http;

namespace Altavel.Kern;

/// <summary>
/// Nachlesen, wem ein Teilnehmer in Wirklichkeit gehört (#18): erst die eigenen Regeln
/// (der engste passende Bereich gewinnt), dann die internen Netze, dann der
/// Zwischenspeicher, zuletzt ein RDAP-Nachschlagen einer unbekannten Adresse.
/// </summary>
public sealed class Anbieterbestimmung
{
    /// <summary>
    /// Rules whose name is blank or whose pattern does not parse are dropped silently; names are
    /// stored trimmed.
    /// </summary>
    public Anbieterbestimmung(
        IEnumerable<Anbieterregel> regeln, bool nachschlagen, Anbieterzwischenspeicher speicher, IRdapQuelle? quelle = null, Func<DateTime>? uhr = null)
    {
        foreach (var r in regeln)
        {
            if (!string.IsNullOrWhiteSpace(r.Name) && IpBereich.TryLesen(r.Muster, out var b))
            {
                _regeln.Add((b, r.Name.Trim()));
            }
        }
        // Looking up is only on when a source exists, so later code may dereference _quelle after
        // Sofort returned null.
        _nachschlagen = nachschlagen && quelle is not null;
        _speicher = speicher;
        _quelle = quelle;
        _uhr = uhr ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Fixed private, shared, loopback and link-local ranges; a pattern that fails to parse throws
    /// during type initialisation.
    /// </summary>
    public static readonly IReadOnlyList<IpBereich> InterneNetze = new[]
    {
        "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "100.64.0.0/10",
        "127.0.0.0/8", "169.254.0.0/16", "fc00::/7", "fe80::/10", "::1/128",
    }.Select(m => IpBereich.TryLesen(m, out var b) ? b : throw new InvalidOperationException(m)).ToArray();

    public bool Nachschlagen => _nachschlagen;

    public static bool IstIntern(IPAddress adresse) => InterneNetze.Any(n => n.Enthaelt(adresse));

    /// <summary>
    /// Sofort, was ohne Netzzugang geht: Regel, intern, Zwischenspeicher. Liefert das für
    /// eine öffentliche Adresse nichts und ist Nachschlagen erlaubt, kommt null, und der
    /// Aufrufer holt sich BestimmenAsync.
    /// </summary>
    public Anbieterauskunft? Sofort(string ip)
    {
        if (!IpBereich.TryAdresse(ip, out var adresse))
        {
            return Anbieterauskunft.Unbekannt; // ohne Adresse auch kein Nachschlagen
        }
        // Der engste Bereich gewinnt; bei gleichem Umfang die erste Regel.
        if (_regeln.Where(r => r.Bereich.Enthaelt(adresse)).OrderBy(r => r.Bereich.Umfang).Select(r => r.Name).FirstOrDefault() is { } name)
        {
            return new Anbieterauskunft(Anbieterart.Regel, name);
        }
        if (IstIntern(adresse))
        {
            return Anbieterauskunft.Intern;
        }
        // Checked after rules and internal ranges, so a cached owner never overrides an own rule
        // or marks an internal address external.
        if (_speicher.Suchen(adresse, _uhr()) is { } bekannt)
        {
            return bekannt;
        }
        // Null means "needs a network lookup"; with lookups off, an unknown public address ends as
        // Unbekannt.
        return _nachschlagen ? null : Anbieterauskunft.Unbekannt;
    }

    /// <summary>
    /// Mit Nachschlagen: Regel, Zwischenspeicher, dann der Besitzer aus RDAP (#18). Nicht
    /// erreichbar heißt unbekannt und landet mit einer Merkfrist im Zwischenspeicher. Wie
    /// viele Anfragen gleichzeitig laufen, begrenzt eine Semaphore; zwei Streams derselben
    /// Adresse teilen sich eine Anfrage.
    /// </summary>
    public Task<Anbieterauskunft> BestimmenAsync(string ip, CancellationToken abbruch = default)
    {
        if (Sofort(ip) is { } sofort)
        {
            return Task.FromResult(sofort);
        }
        // Sofort returned null, which only happens after the address parsed, so adresse is set
        // here.
        IpBereich.TryAdresse(ip, out var adresse);
        var schluessel = adresse.ToString();
        // The check and the insert share one lock, so two streams of the same address get the same
        // task.
        lock (_laufend)
        {
            if (_laufend.TryGetValue(schluessel, out var uebernehmen))
            {
                return uebernehmen;
            }
            var anfrage = NachschlagenAsync(adresse, schluessel, abbruch);
            // A task that finished synchronously has already run its finally block; storing it
            // would leave an entry nobody removes.
            if (!anfrage.IsCompleted)
            {
                _laufend[schluessel] = anfrage; // bereits Beantwortetes braucht keine Übernahme
            }
            return anfrage;
        }
    }

    private async Task<Anbieterauskunft> NachschlagenAsync(IPAddress adresse, string schluessel, CancellationToken abbruch)
    {
        var inTor = false;
        try
        {
            await _tor.WaitAsync(abbruch).ConfigureAwait(false);
            inTor = true;
            // Während des Wartens kann anderswo Geholtes eingetroffen sein.
            if (_speicher.Suchen(adresse, _uhr()) is { } gemerkt)
            {
                return gemerkt;
            }
            if (await BasisAsync(adresse, abbruch).ConfigureAwait(false) is not { } basis)
            {
                return Gescheitert(adresse);
            }
            // Linked source: the caller's cancel and the eight-second limit both end the request.
            using var zeit = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
            zeit.CancelAfter(Zeitlimit);
            // IPv4 und IPv6 haben dieselbe Pfadform: Basis, dann /ip/ und die Adresse.
            var url = new Uri(basis.AbsoluteUri.TrimEnd('/') + "/ip/" + adresse);
            var antwort = Rdap.AntwortLesen(await _quelle!.HolenAsync(url, zeit.Token).ConfigureAwait(false), adresse);
            if (antwort is null)
            {
                return Gescheitert(adresse);
            }
            _speicher.Merken(antwort.Bereich, antwort.Name, _uhr());
            return new Anbieterauskunft(Anbieterart.Nachgeschlagen, antwort.Name);
        }
        catch (OperationCanceledException) when (abbruch.IsCancellationRequested)
        {
            return Anbieterauskunft.Unbekannt; // weggeklickt: kein Fall für die Frist
        }
        catch (Exception)
        {
            return Gescheitert(adresse);
        }
        finally
        {
            // Release only when the wait succeeded; a wait cancelled before entry must not raise
            // the semaphore count.
            if (inTor)
            {
                _tor.Release();
            }
            // Removed in finally so a later call for the same address starts afresh instead of
            // reusing a finished task.
            lock (_laufend)
            {
                _laufend.Remove(schluessel);
            }
        }
    }

    private Anbieterauskunft Gescheitert(IPAddress adresse)
    {
        _speicher.FehlerMerken(adresse, _uhr());
        return Anbieterauskunft.Unbekannt;
    }

    /// <summary>Den RDAP-Dienst für diese Adresse, aus den IANA-Verzeichnissen (einmal je Adressfamilie geholt).</summary>
    private async Task<Uri?> BasisAsync(IPAddress adresse, CancellationToken abbruch)
    {
        IpBereich.AlsZahl(adresse, out var istV6, out _);
        Task<List<(IpBereich Bereich, Uri Url)>?>? verzeichnis;
        lock (_verzeichnis)
        {
            if (!_verzeichnis.TryGetValue(istV6, out verzeichnis))
            {
                // The task itself is cached per address family, so concurrent callers share one
                // download, and a failed download (null) stays cached for the object's lifetime.
                _verzeichnis[istV6] = verzeichnis = VerzeichnisHolenAsync(istV6 ? BootstrapV6 : BootstrapV4);
            }
        }
        // WaitAsync only stops this caller waiting; the shared download keeps running under its
        // own time limit.
        var liste = await verzeichnis.WaitAsync(abbruch).ConfigureAwait(false);
        return liste is null ? null : Rdap.BasisFuer(liste, adresse);
    }

    private async Task<List<(IpBereich Bereich, Uri Url)>?> VerzeichnisHolenAsync(Uri url)
    {
        try
        {
            using var zeit = new CancellationTokenSource(Zeitlimit);
            var liste = Rdap.VerzeichnisLesen(await _quelle!.HolenAsync(url, zeit.Token).ConfigureAwait(false));
            // An empty list is treated as a failure, the same as an unreadable one.
            return liste.Count > 0 ? liste : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private readonly bool _nachschlagen;
    private readonly Anbieterzwischenspeicher _speicher;
    private readonly IRdapQuelle? _quelle;
    private readonly Func<DateTime> _uhr;
    private readonly List<(IpBereich Bereich, string Name)> _regeln = new();

    /// <summary>Wie viele Nachfragen gleichzeitig laufen dürfen.</summary>
    public const int GleichzeitigHoechstens = 4;
    public static readonly TimeSpan Zeitlimit = TimeSpan.FromSeconds(8);
    public static readonly Uri BootstrapV4 = new("https://data.iana.org/rdap/ipv4.json");
    public static readonly Uri BootstrapV6 = new("https://data.iana.org/rdap/ipv6.json");
    private readonly SemaphoreSlim _tor = new(GleichzeitigHoechstens);
    private readonly Dictionary<string, Task<Anbieterauskunft>> _laufend = new(StringComparer.Ordinal);
    private readonly Dictionary<bool, Task<List<(IpBereich Bereich, Uri Url)>?>> _verzeichnis = new();
}

/*
 * Builds the overview picture for one file report. Streams and INVITE dialogs are assigned to the
 * counterpart address that is not the own system, then grouped into target rows by the key that
 * Einordnen returns. The rows are then linked to call rows through short Call-IDs to count calls
 * and verdicts. Rows are sorted, report totals are copied or summed, and Sitzordnung places the
 * rows on three elliptical rings. The local Eigen test, the row dictionary and the open-address
 * list are shared by every pass. Sitzordnung runs last because it reads the sorted rows and their
 * call counts.
 */
namespace Altavel.Kern;

/// <summary>
/// Baut das Übersichtsbild eines Dateiberichts: die Gegenstellen als Zielzeilen
/// mit Anrufen, Urteilen und SIP-Fehlern, sortiert und auf drei Reihen eines
/// Ellipsentischs gesetzt.
/// </summary>
public static class Uebersicht
{
    public static Uebersichtsbild Bauen(Dateibericht b, Netzverzeichnis netze, Anbieterbestimmung anbieter)
    {
        var bild = new Uebersichtsbild();
        // With a known own system, the suggestion stays empty and ownership comes from the network
        // directory. Otherwise only the report's server address counts as own.
        var vorschlag = netze.HatEigenesSystem ? "" : b.Server;
        bild.Vorschlag = vorschlag;

        bool Eigen(string ip) => netze.HatEigenesSystem ? netze.IstEigenesSystem(ip) : ip == vorschlag;

        // Collects the own addresses from all SIP packets, shown by their directory name where one
        // exists. The second Distinct merges addresses that map to the same name.
        bild.EigenesSystem = netze.HatEigenesSystem
            ? string.Join(", ", b.Sip.SelectMany(p => new[] { p.Source, p.Destination })
                .Where(Eigen)
                .Distinct()
                .Select(ip => netze.Suchen(ip)?.Name ?? ip)
                .Distinct())
            : vorschlag;

        var ziele = new Dictionary<string, Zielzeile>(StringComparer.Ordinal);

        // Rows are keyed by Einordnen's key, so several addresses in one /24 or of one provider
        // share a row. An address is recorded as open once at most, and only when the provider
        // lookup gave no answer at all.
        Zielzeile Zeile(string ip)
        {
            var (schluessel, name, art, unbekannt) = Einordnen(ip, netze, anbieter);
            if (!ziele.TryGetValue(schluessel, out var zeile))
                ziele[schluessel] = zeile = new Zielzeile { Schluessel = schluessel, Name = name, Art = art };
            zeile.Adressen.Add(ip);
            if (unbekannt && !bild.Offen.Contains(ip))
                bild.Offen.Add(ip);
            return zeile;
        }

        foreach (var stream in b.Streams)
        {
            // The counterpart is the destination when the source is own, and otherwise the source,
            // even if neither end is own.
            var zeile = Zeile(Eigen(stream.Source) ? stream.Destination : stream.Source);
            zeile.Richtungen.Add(stream);
            if (stream.CallId.Length > 0)
                zeile.CallIds.Add(stream.CallId);
        }

        // Only dialogs containing an INVITE count. The counterpart is the dialog's first address
        // that is not own, and dialogs with only own addresses are skipped.
        foreach (var dialog in TraceEngine.BuildDialogs(b.Sip))
        {
            if (!dialog.Messages.Any(m => m.Method == "INVITE"))
                continue;
            var gegenstelle = dialog.Ips.FirstOrDefault(ip => !Eigen(ip));
            if (gegenstelle is null)
                continue;
            var zeile = Zeile(gegenstelle);
            zeile.CallIds.Add(TraceEngine.CallIdShort(dialog.CallId));
            if (Infrastrukturfehler(dialog) is { } fehlercode)
            {
                zeile.SipFehler++;
                zeile.Fehlercodes[fehlercode] = zeile.Fehlercodes.GetValueOrDefault(fehlercode) + 1;
            }
        }

        // Maps each short Call-ID of a call's external leg, further legs and agent leg to that
        // call. A later call with the same short Call-ID overwrites an earlier one.
        var zeileJeCall = new Dictionary<string, Anrufzeile>(StringComparer.Ordinal);
        foreach (var anruf in b.Anrufe)
        {
            foreach (var dialog in new SipDialog?[] { anruf.Treffer.Extern }
                         .Concat(anruf.Treffer.WeitereBeine)
                         .Append(anruf.Treffer.Agent)
                         .OfType<SipDialog>())
                zeileJeCall[TraceEngine.CallIdShort(dialog.CallId)] = anruf;
        }

        foreach (var zeile in ziele.Values)
        {
            var anrufe = zeile.CallIds.Where(zeileJeCall.ContainsKey)
                .Select(c => zeileJeCall[c])
                .Distinct()
                .ToList();
            // Anrufe ohne Anrufzeile zählen einzeln mit.
            zeile.Anrufe = anrufe.Count + zeile.CallIds.Count(c => !zeileJeCall.ContainsKey(c));
            // Verdicts count once per distinct call row. Call-IDs without a call row add to Anrufe
            // but to no verdict counter.
            foreach (var urteil in anrufe.Select(a => a.Urteil))
            {
                if (urteil == Urteil.Gut)
                    zeile.GutA++;
                else if (urteil == Urteil.Maessig)
                    zeile.MaessigA++;
                else if (urteil == Urteil.Schlecht)
                    zeile.SchlechtA++;
            }
        }

        bild.Ziele.AddRange(Sortieren(ziele.Values));
        bild.Anrufe = b.Anrufe.Count;
        bild.Richtungen = b.Streams.Count;
        // The mäßig and schlecht call totals come from the report itself, while the direction
        // figures and SIP errors are sums over the rows.
        bild.MaessigA = b.Maessig;
        bild.SchlechtA = b.Schlecht;
        bild.MaessigR = bild.Ziele.Sum(z => z.MaessigR);
        bild.SchlechtR = bild.Ziele.Sum(z => z.SchlechtR);
        bild.SipFehler = bild.Ziele.Sum(z => z.SipFehler);
        Sitzordnung(bild);
        return bild;
    }

    /// <summary>
    /// Schlechtestes Urteil zuerst, dann nach Anteil schlechter und mäßiger Anrufe
    /// und Richtungen, nach SIP-Fehlern und Anrufen; Name zuletzt.
    /// </summary>
    public static IEnumerable<Zielzeile> Sortieren(IEnumerable<Zielzeile> ziele) =>
        ziele.OrderByDescending(z => (int)z.Schlechtestes)
            .ThenByDescending(z => Anteil(z.SchlechtR + z.SchlechtA, z.Richtungen.Count + z.Anrufe))
            .ThenByDescending(z => Anteil(z.MaessigR + z.MaessigA, z.Richtungen.Count + z.Anrufe))
            .ThenByDescending(z => z.SipFehler)
            .ThenByDescending(z => z.Anrufe)
            .ThenBy(z => z.Name, StringComparer.CurrentCulture);

    /// <summary>
    /// Returns 0 when the whole is 0, so a row without directions or calls ranks as having no bad
    /// share.
    /// </summary>
    private static double Anteil(int teil, int ganz) => ganz > 0 ? (double)teil / ganz : 0;

    /// <summary>
    /// Schlüssel, Name und Art der Zielzeile zu einer Adresse. "Unbekannt" ist gesetzt,
    /// wenn die Anbieterbestimmung noch keine Auskunft hat.
    /// </summary>
    public static (string Schluessel, string Name, Zielart Art, bool Unbekannt) Einordnen(
        string ip, Netzverzeichnis netze, Anbieterbestimmung anbieter)
    {
        if (netze.Suchen(ip) is { } eintrag)
            return eintrag.Rolle == Netzrolle.Anbieter
                ? ($"a:{eintrag.Name}", eintrag.Name, Zielart.Anbieter, false)
                : ($"n:{eintrag.Name}", eintrag.Name, Zielart.EigenesNetz, false);

        var auskunft = anbieter.Sofort(ip);
        // Only a rule or lookup answer with a non-empty name yields a provider row, and its key is
        // lowercased. Other answer kinds fall through to the network key.
        var regel = auskunft is { Art: Anbieterart.Regel or Anbieterart.Nachgeschlagen } ? auskunft : null;
        if (regel is not null && regel.Name.Length > 0)
            return ($"a:{regel.Name.ToLowerInvariant()}", regel.Name, Zielart.Anbieter, false);

        var netz = Netzname(ip);
        return auskunft?.Art == Anbieterart.Intern
            ? ($"i:{netz}", $"Intern {netz}", Zielart.Intern, false)
            : ($"u:{netz}", netz, Zielart.Unbekannt, auskunft is null);
    }

    /// <summary>
    /// /24 bzw. /48 der Adresse; was keine Adresse ist, bleibt unverändert.
    /// </summary>
    public static string Netzname(string ip)
    {
        if (!System.Net.IPAddress.TryParse(ip, out var adresse))
            return ip;
        var b = adresse.GetAddressBytes();
        if (b.Length == 4)
            return $"{b[0]}.{b[1]}.{b[2]}.0/24";
        // For IPv6, the first six bytes are kept and the rest zeroed, so 2001:db8:1:2::5 gives
        // 2001:db8:1::/48.
        var netz = new byte[16];
        Array.Copy(b, netz, 6);
        return $"{new System.Net.IPAddress(netz)}/48";
    }

    /// <summary>
    /// Der letzte Fehlercode (ab 300) auf ein INVITE, wenn er der Infrastruktur
    /// zuzurechnen ist; 401/407 zählen nicht.
    /// </summary>
    public static string? Infrastrukturfehler(SipDialog d)
    {
        // Takes the latest response by timestamp that has a numeric status of at least 300 and
        // whose CSeq names INVITE.
        var letzteAntwort = d.Messages
            .Where(m => m.StatusCode.Length > 0 && m.CSeq.Contains("INVITE", StringComparison.OrdinalIgnoreCase)
                        && int.TryParse(m.StatusCode, out var c) && c >= 300)
            .OrderBy(m => m.Timestamp)
            .LastOrDefault();
        if (letzteAntwort is null || !int.TryParse(letzteAntwort.StatusCode, out var code)
            || code is 401 or 407)
            return null;
        // Codes missing from SipCodes.All fall back by range: every code from 400 up counts as
        // infrastructure, and 3xx counts as normal.
        var codeklasse = SipCodes.All.FirstOrDefault(c => c.Number == code)?.Class
            ?? (code >= 500 ? SipReasonClass.Infrastructure
                : code >= 400 && code < 500 ? SipReasonClass.Infrastructure
                : SipReasonClass.Normal);
        return codeklasse == SipReasonClass.Infrastructure ? letzteAntwort.StatusCode : null;
    }

    /// <summary>
    /// Die drei Reihen: eigene und interne Netze, Provider, unbekannte — je mit
    /// Radius und der Zahl der Plätze, ab der der Rest gebündelt wird.
    /// </summary>
    private static readonly (Zielart[] Arten, double Radius, int Druecker)[] Ringe =
    [
        ([Zielart.EigenesNetz, Zielart.Intern], Uebersichtsbild.Ringe[0], 7),
        ([Zielart.Anbieter], Uebersichtsbild.Ringe[1], 11),
        ([Zielart.Unbekannt], Uebersichtsbild.Ringe[2], 15),
    ];

    private static void Sitzordnung(Uebersichtsbild bild)
    {
        // Circle size grows with the square root of the share of the busiest row's calls. The
        // busiest row gets 9 + 21 = 30, and a row with 1 call next to a maximum of 100 gets 9 + 21
        // · 0.1 = 11.1. Rows with zero calls are sized as if they had one.
        var groesste = Math.Max(1, bild.Ziele.Count == 0 ? 1 : bild.Ziele.Max(z => Math.Max(z.Anrufe, 1)));
        double Groesse(int anrufe) => 9 + 21 * Math.Sqrt((double)Math.Max(anrufe, 1) / groesste);

        foreach (var (arten, radius, druecker) in Ringe)
        {
            var ring = bild.Ziele.Where(z => arten.Contains(z.Art)).OrderByDescending(z => z.Anrufe).ToList();
            if (ring.Count == 0)
                continue;
            var gruppen = new List<(Zielzeile? Ziel, string Beschriftung, int Anrufe, Urteil Urteil, int Zahl)>();
            // Above the threshold, only threshold − 1 rows get their own seat and the rest share
            // one bundle seat. For example, 20 unknown rows with threshold 15 give 14 seats plus
            // "+ 6 weitere". The bundle seat takes the worst verdict and the summed calls.
            foreach (var z in (ring.Count > druecker ? ring.Take(druecker - 1) : ring))
                gruppen.Add((z, z.Name, z.Anrufe, z.Schlechtestes, 0));
            if (ring.Count > druecker)
            {
                var rest = ring.Skip(druecker - 1).ToList();
                gruppen.Add((null, $"+ {rest.Count} weitere", rest.Sum(z => z.Anrufe),
                    rest.Max(z => z.Schlechtestes), rest.Count));
            }

            var n = gruppen.Count;
            var winkel = new double[n];
            const double fensterGrad = 150;
            // The fan widens by 12° per seat, up to 150°, and is centred on 90°. Seats alternate
            // to either side of the centre, so with rows sorted by calls the busiest sits in the
            // middle. For n = 3, the window is 56°, the step 28°, and the angles 90°, 118° and
            // 62°. For n = 2, the angles are 68° and 112°.
            var fenster = Math.Min(fensterGrad, 20 + n * 12);
            var schritt = n > 1 ? fenster / (n - 1) : 0;
            for (var i = 0; i < n; i++)
            {
                double versatz = n % 2 == 1
                    ? (i == 0 ? 0 : (i % 2 == 1 ? 1 : -1) * ((i + 1) / 2))
                    : (i % 2 == 0 ? -1 : 1) * (i / 2 + 0.5);
                winkel[i] = 90 + versatz * schritt;
            }

            for (var i = 0; i < n; i++)
            {
                var a = winkel[i] * Math.PI / 180;
                // Points lie on an ellipse around (500, 318), stretched by 1.68 horizontally.
                // Because the sine is subtracted, 90° gives the smallest y.
                var x = 500 + radius * 1.68 * Math.Cos(a);
                var y = 318 - radius * Math.Sin(a);
                var g = gruppen[i];
                // The bundle seat has no row, so it takes the ring's first kind.
                var art = g.Ziel?.Art ?? arten[0];
                bild.Sitzordnung.Add(new Sitzplatz(g.Ziel, g.Beschriftung, x, y,
                    Groesse(g.Anrufe), g.Urteil, art, g.Zahl));
            }
        }
    }
}

/*
 * Turns one WebRTC connection's per-track counters and per-second history into a list of findings
 * (Befund), each with severity, stream, direction, measurement text and a likely cause. Bauen goes
 * through the tracks and then the connection-wide state changes and transport, and returns the
 * list sorted by descending Schwere value. Urteil builds one sentence from that list and the
 * connection's MOS. The headline finding is the first entry at or above Warnung, which is the most
 * severe one when the list comes from Bauen.
 */
namespace Altavel.Kern;

/// <summary>
/// Die WebRTC-Auswertung als Kern
/// (Verlust ab 1 % Warnung, ab 3 % Fehler; Laufzeit ab 300 ms; Verdeckt ab 1 %; Jitterpuffer ab 150 ms).
/// </summary>
public static class Webrtcbefunde
{
    public static List<Befund> Bauen(Webrtcverbindung v)
    {
        var b = new List<Befund>();

        // Tracks with zero received packets are skipped entirely, so a track that only counted
        // losses yields no finding at all.
        foreach (var s in v.Spuren.Where(s => s.Pakete > 0))
        {
            // Empfang marks the direction toward the browser, so received tracks are labelled with
            // the remote side as origin.
            var richtung = s.Empfang ? Sprache.T("Gegenstelle → Browser") : Sprache.T("Browser → Gegenstelle");
            var strom = s.IstTon ? (s.Empfang ? Sprache.T("Ton empfangen") : Sprache.T("Ton gesendet"))
                      : (s.Empfang ? Sprache.T("Bild empfangen") : Sprache.T("Bild gesendet"));

            // VerlustProzent divides by received plus lost packets. For example, 30 lost against
            // 1,000 received is 30/1030 ≈ 2.9 %, which gives a warning; 3 % and above gives an
            // error.
            if (s.VerlustProzent >= 1)
            {
                // These are the seconds that lost at least one packet; their count appears in the
                // message, and the title turns to bursts when two or more of them lost three or
                // more packets each.
                var stellen = s.Verlauf.Where(x => x.Verloren > 0).ToList();
                var befund = new Befund
                {
                    Schwere = s.VerlustProzent >= 3 ? Schwere.Fehler : Schwere.Warnung,
                    Stream = strom, Ort = richtung,
                    Titel = stellen.Count(x => x.Verloren >= 3) >= 2 ? Sprache.T("Verlust in Schüben") : Sprache.T("Paketverlust"),
                    Messung = Sprache.T("{0:0.0} % verloren ({1:N0} von {2:N0} Paketen), in {3} Sekunden des Gesprächs.", s.VerlustProzent, s.Verloren, s.Pakete + s.Verloren, stellen.Count),
                    Ursache = s.Empfang
                        ? Sprache.T("Auf dem Weg zum Browser: WLAN oder Heimnetz des Arbeitsplatzes, Internetanschluss, seltener das Netz des Anbieters.")
                        : Sprache.T("Auf dem Weg vom Browser: Upload des Arbeitsplatzes — WLAN, volle Leitung (Upload, Cloud-Sicherung), VPN.")
                };
                // Keeps the ten seconds with the most loss, then puts them back in time order for
                // display.
                befund.Zeitpunkte.AddRange(stellen.OrderByDescending(x => x.Verloren).Take(10).Select(x => x.Zeit).Order());
                b.Add(befund);
            }

            if (s.IstTon)
            {
                // The pattern needs a mean jitter, so a high maximum alone never triggers this
                // finding. Severity depends only on the mean: a mean of 20 ms with a 120 ms peak
                // is a warning.
                if (s.JitterMittelMs is { } jm && (jm >= 30 || s.JitterMaxMs >= 100))
                {
                    var j = new Befund
                    {
                        Schwere = jm >= 50 ? Schwere.Fehler : Schwere.Warnung,
                        Stream = strom, Ort = richtung, Titel = Sprache.T("Ungleichmässige Ankunft (Jitter)"),
                        Messung = Sprache.T("Jitter im Mittel {0:0} ms, höchstens {1:0} ms.", jm, s.JitterMaxMs ?? jm),
                        Ursache = Sprache.T("Die Pakete kommen unregelmässig — meist WLAN oder eine ausgelastete Leitung. Der Browser gleicht es aus, das kostet Verzögerung oder Aussetzer.")
                    };
                    // Takes the first ten seconds at or above 50 ms in history order, not the ten
                    // worst.
                    j.Zeitpunkte.AddRange(s.Verlauf.Where(x => x.JitterMs >= 50).Take(10).Select(x => x.Zeit));
                    b.Add(j);
                }
                // A missing mean RTT makes the comparison false, so no runtime finding is created;
                // the cause text depends on whether the selected candidate is a relay.
                if (s.RttMittelMs >= 300)
                {
                    var l = new Befund
                    {
                        Schwere = s.RttMittelMs >= 500 ? Schwere.Fehler : Schwere.Warnung,
                        Stream = strom, Ort = richtung, Titel = Sprache.T("Lange Laufzeit"),
                        Messung = Sprache.T("Hin und zurück im Mittel {0:0} ms.", s.RttMittelMs ?? 0),
                        Ursache = v.Kandidatenart == "relay"
                            ? Sprache.T("Der Ton geht über ein TURN-Relais — ein Umweg. Ab 300 ms hin und zurück fallen sich die Sprecher ins Wort.")
                            : Sprache.T("Weite Strecke, VPN oder überlastete Leitung. Ab 300 ms hin und zurück fallen sich die Sprecher ins Wort.")
                    };
                    l.Zeitpunkte.AddRange(s.Verlauf.Where(x => x.RttMs >= 500).Take(10).Select(x => x.Zeit));
                    b.Add(l);
                }
                // Concealment, jitter buffer and silence are judged only for received audio, where
                // the browser does the playout.
                if (s.Empfang)
                {
                    // A missing value counts as 0 and so never triggers.
                    if ((s.VerdecktProzent ?? 0) >= 1)
                    {
                        var d = new Befund
                        {
                            Schwere = s.VerdecktProzent >= 3 ? Schwere.Fehler : Schwere.Warnung,
                            Stream = strom, Ort = richtung, Titel = Sprache.T("Hörbare Aussetzer"),
                            Messung = Sprache.T("{0:0.0} % des Tons hat der Browser überbrückt, weil Pakete fehlten oder zu spät kamen.", s.VerdecktProzent ?? 0),
                            Ursache = Sprache.T("Hörbar als Knacken, Abgehackt oder Roboterstimme. Ursache ist Verlust oder Jitter auf dem Weg zum Browser.")
                        };
                        // Per-second marks use a 5 % threshold, separate from the 1 % and 3 %
                        // limits applied to the whole track.
                        d.Zeitpunkte.AddRange(s.Verlauf.Where(x => x.VerdecktProzent >= 5).Take(10).Select(x => x.Zeit));
                        b.Add(d);
                    }
                    // Buffer delay from 150 to 249 ms is a hint, 250 ms and above a warning; this
                    // finding is never an error.
                    if ((s.JitterpufferMs ?? 0) >= 150)
                    {
                        b.Add(new Befund
                        {
                            Schwere = (s.JitterpufferMs ?? 0) >= 250 ? Schwere.Warnung : Schwere.Hinweis,
                            Stream = strom, Ort = richtung, Titel = Sprache.T("Grosser Jitterpuffer"),
                            Messung = Sprache.T("Der Browser hält den Ton im Mittel {0:0} ms zurück, um Jitter auszugleichen.", s.JitterpufferMs ?? 0),
                            Ursache = Sprache.T("Das verlängert die Verzögerung im Gespräch. Ursache ist ungleichmässige Ankunft auf dem Weg zum Browser.")
                        });
                    }
                    // Stille: ein Gegenüber, das schweigt
                    var lebendig = s.Verlauf.Where(x => x.Pegel != null && x.Pakete > 0).ToList();
                    // Needs at least ten seconds that carried packets and a level reading; with
                    // fewer, no silence finding is made even if all of them are quiet.
                    if (lebendig.Count >= 10 && lebendig.All(x => (x.Pegel ?? 0) < 0.001))
                        b.Add(new Befund
                        {
                            Schwere = Schwere.Hinweis, Stream = strom, Ort = richtung, Titel = Sprache.T("Nur Stille empfangen"),
                            Messung = Sprache.T("{0} Sekunden lang kamen Pakete, aber ohne hörbaren Ton.", lebendig.Count),
                            Ursache = Sprache.T("Die Gegenstelle schickt Stille: stummgeschaltetes Mikrofon, Warteschleife ohne Musik, oder der Ton läuft über einen anderen Weg.")
                        });
                }
            }
        }

        // Verbindung: Abbrüche
        var abbruch = v.Zustaende.Where(z => z.Item2 is "disconnected" or "failed").ToList();
        // Every disconnected or failed state entry counts as one drop.
        if (abbruch.Count > 0)
        {
            // A single failed entry makes the whole finding an error, and the count still includes
            // the disconnected entries.
            var hart = v.Zustaende.Any(z => z.Item2 == "failed");
            var befund = new Befund
            {
                Schwere = hart ? Schwere.Fehler : Schwere.Warnung,
                Ort = Sprache.T("Verbindung"), Titel = Sprache.T("Verbindung unterbrochen"),
                Messung = hart
                    ? Sprache.T("Die Verbindung brach {0}× ab und kam nicht wieder.", abbruch.Count)
                    : Sprache.T("Die Verbindung brach {0}× kurz ab und fing sich wieder.", abbruch.Count),
                Ursache = Sprache.T("Wechsel des Netzes (WLAN ↔ LAN, Funkloch), Router oder VPN, der kurz trennt.")
            };
            befund.Zeitpunkte.AddRange(abbruch.Select(z => z.Item1));
            b.Add(befund);
        }

        // TCP or TLS is checked first, so a relay path over TCP reports only the TCP finding and
        // not the relay hint.
        if (v.Protokoll is "tcp" or "tls")
            b.Add(new Befund
            {
                Schwere = Schwere.Warnung, Ort = Sprache.T("Verbindung"), Titel = Sprache.T("Ton über TCP"),
                Messung = Sprache.T("Die Medien laufen über {0} statt UDP.", v.Protokoll.ToUpperInvariant()),
                Ursache = Sprache.T("UDP ist gesperrt (Firewall, Proxy). Bei Verlust wartet TCP auf die Wiederholung — aus Verlust wird Stocken.")
            });
        else if (v.Kandidatenart == "relay")
            b.Add(new Befund
            {
                Schwere = Schwere.Hinweis, Ort = Sprache.T("Verbindung"), Titel = Sprache.T("Über ein TURN-Relais"),
                Messung = Sprache.T("Ein direkter Weg kam nicht zustande, der Ton geht über ein Relais."),
                Ursache = Sprache.T("Firewall oder NAT lassen keinen direkten Weg zu. Das kostet Laufzeit; freigegebene UDP-Ports würden es vermeiden.")
            });

        // The sort is stable, so findings with equal severity keep the order in which they were
        // added.
        return b.OrderByDescending(befund => befund.Schwere).ToList();
    }

    /// <summary>Das Urteil in einem Satz: ziemlich gut, oder was davon tatsächlich nicht.</summary>
    public static string Urteil(Webrtcverbindung v, List<Befund> befunde)
    {
        var f = befunde.FirstOrDefault(b => b.Schwere >= Schwere.Warnung);
        // A missing MOS is passed as 0.
        var stufe = TraceEngine.RateMos(v.Mos ?? 0);
        // Any error forces Poor whatever the MOS. Otherwise a finding at warning level or above
        // lowers Good or Unknown to Fair, while Poor and Bad stay as they are.
        if (befunde.Any(b => b.Schwere == Schwere.Fehler)) stufe = QualityRating.Poor;
        else if (f != null && stufe is QualityRating.Good or QualityRating.Unknown) stufe = QualityRating.Fair;

        // Poor and Bad share one label.
        var zahl = stufe switch
        {
            QualityRating.Good => Sprache.T("Gut"),
            QualityRating.Fair => Sprache.T("Mässig"),
            QualityRating.Poor or QualityRating.Bad => Sprache.T("Schlecht"),
            _ => Sprache.T("Ohne Bewertung"),
        };

        // With no noteworthy finding the sentence says there are no abnormalities. Otherwise it
        // joins the rating label and the finding's title, and adds the stream in brackets only
        // when it is set, which connection-level findings leave out.
        return f == null ? Sprache.T("{0} — keine Auffälligkeiten", zahl)
                         : zahl + " — " + f.Titel + (f.Stream.Length > 0 ? " (" + f.Stream + ")" : "");
    }
}

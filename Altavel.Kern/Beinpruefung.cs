namespace Altavel.Kern;

/// <summary>
/// Prüft, ob zwei mitgeschnittene Gegenstellen am selben Gespräch beteiligt sind.
/// Bei einem normalen Gespräch hört man einander: Der Lautstärkeverlauf des einen
/// findet sich im Versatz der Laufzeit beim anderen als gleichlaufende Kurve.
/// Hat keiner das Gespräch entgegengenommen, ist der eigene Eingang still und die
/// Kurve fehlt beim anderen.
///
/// Bemessen wird der Hüllkurvenverlauf, also wie laut geredet wird — nicht die
/// Wellenform selbst, die bei gut komprimiertem Ton unverständlich wirkt.
/// </summary>
public static class Beinpruefung
{
    /// <summary>
    /// A best match must reach this correlation, with a lag between VersatzVonMs and VersatzBisMs,
    /// to count as connected.
    /// </summary>
    public const double Mindestkorrelation = 0.6;
    public const int VersatzVonMs = 40;
    public const int VersatzBisMs = 400;
    /// <summary>
    /// Active means a speaker window above -45 dB. Confirming needs 50 active windows (1 s), while
    /// ruling out needs 200 (4 s) and a correlation below 0.3.
    /// </summary>
    public const int AktivFuerJa = 50;
    public const int AktivFuerNein = 200;
    public const double HoechstensFuerNein = 0.3;

    /// <summary>Hüllkurve in dB, in 20-ms-Fenstern.</summary>
    public static Dictionary<long, double> Huellkurve(Streamauswertung s)
    {
        var fenster = new Dictionary<long, (double ss, int n)>();
        Tondecoder? ton = null;
        uint? ssrc = null;

        try
        {
            foreach (var p in s.PaketListe)
            {
                if (p.Pt != s.SprachPt || p.Nutzlast is null) continue;
                // A new SSRC starts a fresh decoder, because decoder state from one stream would
                // garble the next. If no decoder exists for the codec, the whole curve comes back
                // empty.
                if (ssrc != p.Ssrc)
                {
                    ton?.Dispose();
                    try { ton = Tondecoder.Fuer(s.Codec, s.Takt, s.Fmtp); }
                    catch { ton = null; }
                    if (ton is null) return new Dictionary<long, double>();
                    ssrc = p.Ssrc;
                }

                short[] wav;
                // Packets that will not decode are skipped, so they leave gaps in the curve rather
                // than ending it.
                try { wav = ton.Dekodieren(p.Nutzlast); }
                catch { continue; }
                if (wav.Length == 0) continue;

                // 50 Fenster je Sekunde: Paket nach seiner Zeit auf eines abbilden
                long fensterNr = (long)Math.Floor(p.Zeit * 50);
                double summe = 0;
                foreach (short a in wav) summe += (double)a * a;
                // Several packets can fall into one 20 ms window, so squared sums and sample
                // counts are added up before averaging.
                var v = fenster.GetValueOrDefault(fensterNr);
                fenster[fensterNr] = (v.ss + summe, v.n + wav.Length);
            }
        }
        finally
        {
            ton?.Dispose();
        }

        // Mean power relative to full scale, in dB, floored at -60. The 1e-12 keeps Log10 away
        // from zero, and pure silence gives -120 before the floor applies.
        return fenster.ToDictionary(kv => kv.Key,
            kv => Math.Max(-60.0, 10 * Math.Log10(
                      kv.Value.ss / Math.Max(1, kv.Value.n) / 32768.0 / 32768.0 + 1e-12)));
    }

    // Beschreibung, wie die beiden Kurven zueinander stehen, nämlich am besten.
    public sealed record Vergleich(double R, int VersatzMs, int Fenster, int Aktiv)
    {
        public bool Verbunden =>
            R >= Mindestkorrelation
            && VersatzMs is >= VersatzVonMs and <= VersatzBisMs
            && Aktiv >= AktivFuerJa;

        public bool Getrennt => Aktiv >= AktivFuerNein && R < HoechstensFuerNein;
    }

    public static Vergleich Vergleichen(IReadOnlyDictionary<long, double> sprecher, IReadOnlyDictionary<long, double> hoerer)
    {
        var per = new Vergleich(0, 0, 0, 0);
        if (sprecher.Count == 0 || hoerer.Count == 0) return per;

        // The listener is checked 0 to 20 windows later than the speaker, which is 0 to 400 ms in
        // 20 ms steps. Only the shift with the highest Pearson r is kept.
        for (int versatz = 0; versatz <= 20; versatz++)
        {
            double summeS = 0, summeH = 0, quadrateS = 0, quadrateH = 0, produkte = 0;
            int n = 0, aktiv = 0;
            foreach (var (fenster, pegel) in sprecher)
            {
                long anderes = fenster + versatz;
                if (!hoerer.TryGetValue(anderes, out double p)) continue;
                n++; summeS += pegel; summeH += p;
                quadrateS += pegel * pegel; quadrateH += p * p; produkte += pegel * p;
                if (pegel > -45) aktiv++;
            }
            // Fewer than 250 shared windows (5 s) gives no usable result at this shift.
            if (n < 250) continue;                      // unter 5 s taugt es nicht

            double zaehler = produkte - summeS * summeH / n;
            double streuungS = quadrateS - summeS * summeS / n, streuungH = quadrateH - summeH * summeH / n;
            // A curve with zero variance, such as one pinned at -60, gives r = 0 instead of
            // dividing by zero.
            double r = streuungS > 0 && streuungH > 0 ? zaehler / Math.Sqrt(streuungS * streuungH) : 0;
            if (r > per.R) per = new Vergleich(r, versatz * 20, n, aktiv);
            else if (per.Fenster == 0) per = per with { Fenster = n, Aktiv = aktiv };
        }
        return per;
    }
}

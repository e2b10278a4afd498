using Altavel.Kern;

namespace Altavel.Kern;

/// <summary>
/// Die Kästen und Pfeile des Wegplans als flache Geometrie. Was hier steht, ist
/// genau das, was gemalt wird.
///
/// Der Schnitt zwischen den beiden: welche Wörter die Pfeile tragen, sagt der Kern;
/// wie die Maße aussehen, sagt das Fenster.
/// </summary>
public static class Anrufwegplan
{
    /// <summary>Abstand zwischen zwei Zeilen.</summary>
    public const double Zeile = 66;

    /// <summary>Höhe eines Kastens; kleiner als die Zeile, sonst klebten sie aneinander.</summary>
    public const double KastenHoehe = 48;

    /// <summary>Rand zwischen den Kästen und dem oberen und unteren Pfeil.</summary>
    public const double Rand = 14;

    /// <summary>Die Beschriftung der Mitte in einfachem Deutsch statt SIP und TURN.</summary>
    public static string Mitte(Anruftreffer t) => t.Art == Anrufart.Webrtc
        ? t.Extern.MediaEndpoints.Any(e => e.Port is 3478 or 5349)
            ? Sprache.T("TURN-Relais")
            : Sprache.T("Medienserver")
        : Sprache.T("Telefonieserver");

    /// <summary>Die Höhe eines Wegplans mit so vielen Beinen.</summary>
    public static double Hoehe(int beine) =>
        Rand + Math.Max(1, beine - 1) * Zeile - (Zeile - KastenHoehe) + Rand;

    /// <summary>
    /// Die Kästen und die Pfeile für einen Anruf. Die Breite ist vorgegeben, weil
    /// die Kästen links, Mitte und rechts stehen.
    /// </summary>
    public static Plan Bauen(Anrufanalyse a, double breite)
    {
        double zeilenY(int q) => Rand + q * Zeile;
        // An empty Gegenstelle falls back to "–" for an agent and to the trunk otherwise.
        string Unter(Anrufbein b) => b.Gegenstelle.Length > 0
            ? b.Gegenstelle
            : b.IstAgent ? "–" : a.Treffer.Trunk;

        List<Kasten> K = new();
        List<Pfeil> P = new();
        List<Anrufbein> beine = a.Beine;

        // Each leg after the first gets its own row on the right. At least one row is kept, so a
        // call with zero or one leg still gets a middle box of normal size.
        int zeilen = Math.Max(1, beine.Count - 1);
        // The box width is capped at 170 and is otherwise 22% of the width, for example 132 at a
        // width of 600.
        double kastenBreite = Math.Min(170, breite * 0.22);
        double hoehe = Hoehe(beine.Count);
        double mitte = (breite - kastenBreite) / 2;

        // The left box starts halfway between the first and last right-hand rows, so it sits level
        // with the middle of the column. With two right legs that is (14 + 80) / 2 = 47.
        double mitteY = (zeilenY(0) + zeilenY(zeilen - 1)) / 2;
        // The middle box runs from the top margin down to the bottom of the last row. For two rows
        // that is 14 to 128, which is the total height 142 minus the margin.
        K.Add(new Kasten(
            mitte, Rand, kastenBreite, zeilenY(zeilen - 1) + KastenHoehe - Rand,
            Mitte(a.Treffer), a.Treffer.Server));

        if (beine.Count > 0)
        {
            Anrufbein b0 = beine[0];
            string titel0 = Streamauswertung.Anzeigename(b0.Titel);
            K.Add(new Kasten(0, mitteY, kastenBreite, KastenHoehe,
                b0.IstAgent ? titel0 : Sprache.T("{0} / Anbieter", titel0),
                Unter(b0)));
            // Arrows stop 4 short of each box. The incoming arrow runs along the upper part of the
            // box and the outgoing one along the lower part, with its label below, so the two
            // labels never meet.
            P.Add(new Pfeil(kastenBreite + 4, mitte - 4, mitteY + Rand, b0.Hinein, false));
            P.Add(new Pfeil(mitte - 4, kastenBreite + 4, mitteY + KastenHoehe - Rand, b0.Hinaus, true));
        }

        for (int i = 1; i < beine.Count; i++)
        {
            Anrufbein b = beine[i];
            // Leg i sits in row i − 1, because leg 0 is on the left.
            double y = zeilenY(i - 1);
            K.Add(new Kasten(
                breite - kastenBreite, y, kastenBreite, KastenHoehe,
                Streamauswertung.Anzeigename(b.Titel), Unter(b)));
            P.Add(new Pfeil(mitte + kastenBreite + 4, breite - kastenBreite - 4, y + Rand, b.Hinaus, false));
            P.Add(new Pfeil(breite - kastenBreite - 4, mitte + kastenBreite + 4, y + KastenHoehe - Rand, b.Hinein, true));
        }

        return new(K, P, hoehe);
    }

    /// <summary>Ein Kasten; <see cref="Unter"/> ist die wörtliche Gegenstelle, darunter klein.</summary>
    public sealed record Kasten(double X, double Y, double B, double H, string Titel, string Unter);

    /// <summary>
    /// Ein Pfeil über <paramref name="Stream"/>, von <paramref name="X1"/> nach
    /// <paramref name="X2"/> auf der Höhe von <paramref name="Y"/>.
    /// <paramref name="TextUnten"/> legt die Beschriftung unter den Pfeil; darüber
    /// wären sonst die Wörter „eingehend" und „ausgehend" zweier Pfeile zusammen
    /// ein unlesbarer Streifen geworden.
    /// </summary>
    public sealed record Pfeil(double X1, double X2, double Y, Streamauswertung? Stream, bool TextUnten);

    /// <summary>Die Kästen und Pfeile; <see cref="Hoehe"/> ist die Zeichenfläche.</summary>
    public sealed record Plan(List<Kasten> Kaesten, List<Pfeil> Pfeile, double Hoehe);
}

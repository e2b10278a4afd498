using System;
using System.Globalization;
using System.IO.Compression;

namespace Altavel.Kern.Mitschnitt;

/// <summary>Ein Rahmen der Mitschnittdatei, samt seinem Zeitstempel nach Epoche.</summary>
public sealed record Rohrahmen(int Nummer, long Ticks, int Linktyp, byte[] Daten)
{
    /// <summary>
    /// Ticks from 0001-01-01 to the Unix epoch, at 100 ns per tick.
    /// </summary>
    private const long UnixTicks = 621355968000000000;

    /// <summary>Ticks-Abstand → Epochenzeit: die Sekundenzahl als ihr Dezimaltext, der Bruch als
    /// sieben Stellen, das Ganze als Zahl zurückgelesen.</summary>
    public static double Epochenzeit(long ticks)
    {
        // Before the epoch the sign comes first and both parts are written as magnitudes; e.g. -1
        // tick gives -0.0000001.
        var (sek, rest) = Math.DivRem(Math.Abs(ticks - UnixTicks), 10_000_000);
        // Text round-trip yields the double closest to the decimal value, e.g. 1.0000001 s, rather
        // than the result of floating division.
        Span<char> puffer = stackalloc char[32];
        var a = 0;
        if (ticks < UnixTicks) puffer[a++] = '-';
        sek.TryFormat(puffer[a..], out var ziffern, provider: CultureInfo.InvariantCulture);
        a += ziffern;
        puffer[a++] = '.';
        rest.TryFormat(puffer[a..], out var b, "D7", CultureInfo.InvariantCulture);
        return double.Parse(puffer[..(a + b)], NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    public double Epoche => Epochenzeit(Ticks);
}

/*
 * Holds an IPv4 or IPv6 address range as two UInt128 bounds plus a family flag, and reads several
 * text forms into it. TryLesen handles network, wildcard, dash and single-address patterns;
 * wildcards are rewritten as a network and read again by recursion. AlsZahl and AlsAdresse convert
 * between addresses and numbers in big-endian order. Containment checks the family first, so an
 * IPv4 range never contains an IPv6 address.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;

namespace Altavel.Kern;

/// <summary>
/// Ein zusammenhängender Bereich von IPv4- oder IPv6-Adressen, als Zahlen von bis. Zwei Bereiche
/// sind gleich, wenn Familie und Grenzen gleich sind.
/// </summary>
public sealed record IpBereich(bool IstV6, UInt128 Von, UInt128 Bis)
{
    /// <summary>Wie viele Adressen der Bereich über eine hinaus fasst; der engere sortiert zuerst.</summary>
    public UInt128 Umfang => Bis - Von;

    public bool Enthaelt(IPAddress adresse)
    {
        AlsZahl(adresse, out var v6, out var zahl);
        return v6 == IstV6 && zahl >= Von && zahl <= Bis;
    }

    public bool Enthaelt(IpBereich anderer) => anderer.IstV6 == IstV6 && anderer.Von >= Von && anderer.Bis <= Bis;

    /// <summary>Die eine Adresse als Bereich.</summary>
    public static IpBereich Einzeln(IPAddress adresse)
    {
        AlsZahl(adresse, out var v6, out var zahl);
        return new IpBereich(v6, zahl, zahl);
    }

    /// <summary>
    /// Liest ein Netz (10.1.0.0/16, fc00::/7), eine Adresse, Sterne (10.20.*) oder einen Bereich
    /// (10.0.0.5-20 oder 10.0.0.5-10.0.0.20).
    /// </summary>
    public static bool TryLesen(string? muster, [NotNullWhen(true)] out IpBereich? bereich)
    {
        bereich = null;
        var m = muster?.Trim() ?? "";
        if (m.Length == 0) return false;

        var strich = m.IndexOf('/');
        if (strich >= 0)
        {
            if (!TryAdresse(m[..strich], out var netz) || !int.TryParse(m[(strich + 1)..], out var laenge)) return false;
            AlsZahl(netz, out var v6, out var zahl);
            var bits = v6 ? 128 : 32;
            if (laenge < 0 || laenge > bits) return false;
            // Mask of the host bits: for IPv4 /24, bits is 32 and the mask is (1 << 8) - 1 = 0xFF.
            var host = laenge == bits ? UInt128.Zero : (UInt128.One << (bits - laenge)) - 1;
            bereich = new IpBereich(v6, zahl & ~host, (zahl & ~host) | host);
            return true;
        }

        if (m.Contains('*'))
        {
            var teile = m.Split('.');
            var sterne = teile.Reverse().TakeWhile(t => t == "*").Count();
            if (teile.Length > 4 || sterne == 0 || sterne == teile.Length) return false;
            var fest = teile[..^sterne];
            if (fest.Any(t => !byte.TryParse(t, out _))) return false;
            var laenge = fest.Length * 8;
            return TryLesen(string.Join('.', fest.Concat(Enumerable.Repeat("0", 4 - fest.Length))) + "/" + laenge, out bereich);
        }

        var bindestrich = m.IndexOf('-');
        // Greater than zero, so a leading dash is not read as a range.
        if (bindestrich > 0)
        {
            if (!TryAdresse(m[..bindestrich], out var anfang)) return false;
            var rest = m[(bindestrich + 1)..].Trim();
            AlsZahl(anfang, out var v6, out var von);
            UInt128 bis;
            if (!v6 && byte.TryParse(rest, out var letztes))
            {
                bis = (von & ~(UInt128)0xFF) | letztes;
            }
            else if (TryAdresse(rest, out var ende))
            {
                AlsZahl(ende, out var v6Ende, out bis);
                // Both ends must belong to the same family.
                if (v6Ende != v6) return false;
            }
            else
            {
                return false;
            }
            if (bis < von) return false;
            bereich = new IpBereich(v6, von, bis);
            return true;
        }

        if (!TryAdresse(m, out var einzeln)) return false;
        bereich = Einzeln(einzeln);
        return true;
    }

    /// <summary>Liest eine IPv4- oder IPv6-Adresse; IPv4 nur mit vier Teilen.</summary>
    public static bool TryAdresse(string? text, [NotNullWhen(true)] out IPAddress? adresse)
    {
        adresse = null;
        // Brackets are trimmed so "[fe80::1]" reads as an address.
        var t = text?.Trim().Trim('[', ']') ?? "";
        if (t.Length == 0 || !IPAddress.TryParse(t, out var a)) return false;
        // IPAddress.TryParse also accepts short IPv4 forms such as "10.1"; requiring four dotted
        // parts rejects them.
        if (a.AddressFamily == AddressFamily.InterNetwork && t.Split('.').Length != 4) return false;
        adresse = a;
        return true;
    }

    /// <summary>Die Adresse als Zahl; eine auf IPv6 abgebildete IPv4-Adresse zählt als IPv4.</summary>
    public static void AlsZahl(IPAddress adresse, out bool istV6, out UInt128 zahl)
    {
        if (adresse.IsIPv4MappedToIPv6) adresse = adresse.MapToIPv4();
        var b = adresse.GetAddressBytes();
        istV6 = b.Length == 16;
        // An IPv4 address fills only the lowest 32 bits of the number.
        zahl = istV6 ? BinaryPrimitives.ReadUInt128BigEndian(b) : BinaryPrimitives.ReadUInt32BigEndian(b);
    }

    public static IPAddress AlsAdresse(bool istV6, UInt128 zahl)
    {
        var b = new byte[istV6 ? 16 : 4];
        if (istV6) BinaryPrimitives.WriteUInt128BigEndian(b, zahl);
        else BinaryPrimitives.WriteUInt32BigEndian(b, (uint)zahl);
        return new IPAddress(b);
    }
}

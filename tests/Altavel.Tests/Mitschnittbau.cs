using System.Buffers.Binary;
using System.Text;

namespace Altavel.Tests;

/// <summary>Baut kleine Mitschnitte für die Tests: Ethernet, IPv4, UDP oder TCP, als pcap oder pcapng.</summary>
internal sealed class Mitschnittbau
{
    private readonly List<(double Zeit, byte[] Rahmen)> _rahmen = [];
    private readonly List<(int Vor, uint Art, byte[] Inhalt)> _geheimnisse = [];

    public Mitschnittbau Udp(double zeit, string von, int vonPort, string nach, int nachPort, byte[] nutzlast)
    {
        var udp = new byte[8 + nutzlast.Length];
        BinaryPrimitives.WriteUInt16BigEndian(udp, (ushort)vonPort);
        BinaryPrimitives.WriteUInt16BigEndian(udp.AsSpan(2), (ushort)nachPort);
        BinaryPrimitives.WriteUInt16BigEndian(udp.AsSpan(4), (ushort)udp.Length);
        nutzlast.CopyTo(udp, 8);
        _rahmen.Add((zeit, Ethernet(Ip(17, von, nach, udp))));
        return this;
    }

    public Mitschnittbau Udp(double zeit, string von, int vonPort, string nach, int nachPort, string text)
        => Udp(zeit, von, vonPort, nach, nachPort, Encoding.UTF8.GetBytes(text.Replace("\n", "\r\n")));

    public Mitschnittbau Tcp(double zeit, string von, int vonPort, string nach, int nachPort, uint folge, byte[] nutzlast, byte flaggen = 0x18)
    {
        var tcp = new byte[20 + nutzlast.Length];
        BinaryPrimitives.WriteUInt16BigEndian(tcp, (ushort)vonPort);
        BinaryPrimitives.WriteUInt16BigEndian(tcp.AsSpan(2), (ushort)nachPort);
        BinaryPrimitives.WriteUInt32BigEndian(tcp.AsSpan(4), folge);
        tcp[12] = 5 << 4;
        tcp[13] = flaggen;
        nutzlast.CopyTo(tcp, 20);
        _rahmen.Add((zeit, Ethernet(Ip(6, von, nach, tcp))));
        return this;
    }

    /// <summary>Ein Geheimnisblock (pcapng), vor den nächsten Rahmen gestellt.</summary>
    public Mitschnittbau Geheimnis(uint art, string inhalt)
    {
        _geheimnisse.Add((_rahmen.Count, art, Encoding.ASCII.GetBytes(inhalt)));
        return this;
    }

    public byte[] Pcap()
    {
        using var m = new MemoryStream();
        m.Write([.. Zahl(0xA1B2C3D4), 2, 0, 4, 0, .. Zahl(0), .. Zahl(0), .. Zahl(65535), .. Zahl(1)]);
        foreach (var (zeit, r) in _rahmen)
        {
            var us = (long)Math.Round(zeit * 1e6);
            Schreiben(m, (uint)(us / 1_000_000), (uint)(us % 1_000_000), (uint)r.Length, (uint)r.Length);
            m.Write(r);
        }
        return m.ToArray();
    }

    public byte[] Pcapng()
    {
        using var m = new MemoryStream();
        Block(m, 0x0A0D0D0A, [.. Zahl(0x1A2B3C4D), 1, 0, 0, 0, .. BitConverter.GetBytes(-1L)]);
        Block(m, 1, [1, 0, 0, 0, .. Zahl(0)]);
        for (var i = 0; i <= _rahmen.Count; i++)
        {
            foreach (var g in _geheimnisse.Where(g => g.Vor == i))
                Block(m, 0x0000000A, [.. Zahl(g.Art), .. Zahl((uint)g.Inhalt.Length), .. g.Inhalt]);
            if (i == _rahmen.Count) break;
            var (zeit, r) = _rahmen[i];
            var us = (ulong)Math.Round(zeit * 1e6);
            Block(m, 6, [.. Zahl(0), .. Zahl((uint)(us >> 32)), .. Zahl((uint)us), .. Zahl((uint)r.Length), .. Zahl((uint)r.Length), .. r]);
        }
        return m.ToArray();
    }

    private static void Block(Stream m, uint art, byte[] inhalt)
    {
        var fuell = (4 - inhalt.Length % 4) % 4;
        var laenge = (uint)(12 + inhalt.Length + fuell);
        m.Write(Zahl(art));
        m.Write(Zahl(laenge));
        m.Write(inhalt);
        m.Write(new byte[fuell]);
        m.Write(Zahl(laenge));
    }

    private static byte[] Zahl(uint wert) => BitConverter.GetBytes(wert);

    private static void Schreiben(Stream m, params uint[] werte)
    {
        foreach (var w in werte) m.Write(Zahl(w));
    }

    private static byte[] Ip(byte protokoll, string von, string nach, byte[] inhalt)
    {
        var ip = new byte[20 + inhalt.Length];
        ip[0] = 0x45;
        BinaryPrimitives.WriteUInt16BigEndian(ip.AsSpan(2), (ushort)ip.Length);
        ip[8] = 64;
        ip[9] = protokoll;
        System.Net.IPAddress.Parse(von).GetAddressBytes().CopyTo(ip, 12);
        System.Net.IPAddress.Parse(nach).GetAddressBytes().CopyTo(ip, 16);
        inhalt.CopyTo(ip, 20);
        return ip;
    }

    private static byte[] Ethernet(byte[] ip) => [2, 0, 0, 0, 0, 1, 2, 0, 0, 0, 0, 2, 8, 0, .. ip];
}

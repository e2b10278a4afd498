namespace Altavel.Kern.Mitschnitt;
using System.IO;
using System.IO.Compression;
using System.Text;

/// <summary>
/// WebSocket-Aufnahme ueber eine mitgeschnittene ungesicherte Verbindung: nach einer HTTP-Hochstufung
/// die Rahmen mitlesen, die Maskierung entfernen und mit permessage-deflate gepackte Nachrichten entpacken.
/// </summary>
public sealed class Websocket
{
    /// <summary>Hoechstgroesse je Nachricht - gegen Speicheranschwellen aus verschachtelten Fragmenten.</summary>
    private const int Hoechstens = 1 << 20;

    /// <summary>
    /// Bytes received but not yet consumed; the HTTP header and then whole frames are removed from
    /// the front, and a partial frame stays here until its tail arrives.
    /// </summary>
    private readonly List<byte> _puffer = new();
    /// <summary>
    /// Payload gathered across a first frame and its continuation frames, until the frame with the
    /// FIN bit arrives.
    /// </summary>
    private readonly List<byte> _nachricht = new();
    /// <summary>
    /// Entpacker und gepackte Bytes bleiben ueber die Nachrichten hinweg: mit Kontextuebernahme
    /// verweist eine Nachricht auf den Text frueherer.
    /// </summary>
    private readonly MemoryStream _gepackt = new();
    private DeflateStream? _entpacker;
    private bool _kopfFertig;
    private bool _aus;
    private bool _komprimiert;
    private bool _inNachricht;

    /// <summary>Beginnt der Strom wie HTTP? Unverschluesselt ist das der einzige Weg in eine Hochstufung.</summary>
    public static bool IstHttp(ReadOnlySpan<byte> d) =>
        d.StartsWith("GET "u8) || d.StartsWith("HTTP/1."u8);

    /// <summary>Einmal verworfen (kein WebSocket, zu fremd) - diese Richtung nicht erneut versuchen.</summary>
    public bool Aus => _aus;

    /// <summary>
    /// Nimmt neue Bytes eines Stromes auf und gibt vollstaendige Nachrichten zurueck, entpackt.
    /// </summary>
    public List<byte[]> Aufnehmen(IEnumerable<byte> neu)
    {
        var aus = new List<byte[]>();
        if (_aus) return aus;
        _puffer.AddRange(neu);

        // The header is searched once; once an upgrade is seen, all later bytes are treated as
        // frames only.
        if (!_kopfFertig)
        {
            byte[] a = _puffer.ToArray();
            int ende = a.AsSpan().IndexOf("\r\n\r\n"u8);
            if (ende < 0)
            {
                // Without a blank line after 16 KiB the stream counts as not HTTP, so the buffer
                // cannot grow without limit.
                if (_puffer.Count > 16 << 10) _aus = true; // Kopf zu gross - kein WebSocket ueber HTTP
                return aus;
            }
            string kopf = Encoding.ASCII.GetString(a, 0, ende);
            // An upgrade is taken either from a 101 status line or from any header line naming
            // websocket under Upgrade, so both the request and the response direction qualify.
            bool upgrade = kopf.StartsWith("HTTP/1.1 101", StringComparison.Ordinal)
                        || kopf.StartsWith("HTTP/1.0 101", StringComparison.Ordinal)
                        || kopf.Split('\n').Any(z => z.TrimEnd('\r').Equals("Upgrade: websocket", StringComparison.OrdinalIgnoreCase)
                                                     || (z.StartsWith("Upgrade:", StringComparison.OrdinalIgnoreCase)
                                                         && z.Contains("websocket", StringComparison.OrdinalIgnoreCase)));
            if (!upgrade)
            {
                _aus = true;
                _puffer.Clear();
                return aus;
            }
            _kopfFertig = true;
            // Four more bytes drop the blank line itself, so the first frame starts at index 0.
            _puffer.RemoveRange(0, ende + 4);
        }

        while (_puffer.Count >= 2)
        {
            byte b0 = _puffer[0], b1 = _puffer[1];
            int art = b0 & 0x0F;
            bool fin = (b0 & 0x80) != 0;
            // RSV1 on the first frame of a message marks permessage-deflate; it is read from the
            // first frame only and kept for the whole message.
            bool rsv1 = (b0 & 0x40) != 0;
            bool maske = (b1 & 0x80) != 0;
            long laenge = b1 & 0x7F;
            int kopf = 2;
            if (laenge == 126)
            {
                if (_puffer.Count < 4) break;
                // 126 means a 16-bit big-endian length follows, e.g. bytes 0x01 0x00 give 256.
                laenge = (_puffer[2] << 8) | _puffer[3];
                kopf = 4;
            }
            else if (laenge == 127)
            {
                if (_puffer.Count < 10) break;
                laenge = 0;
                // A set top bit of the 64-bit length makes the value negative, and the check below
                // rejects it.
                for (int i = 2; i < 10; i++) laenge = (laenge << 8) | _puffer[i];
                kopf = 10;
            }
            // zu gross oder nicht zu uns passend? Kein WebSocket mehr.
            if (laenge < 0 || laenge > Hoechstens || art is 3 or 4 or 5 or 6 or 7 or >10)
            {
                _aus = true;
                _puffer.Clear();
                break;
            }
            int maskeAnfang = kopf;
            if (maske) kopf += 4;
            // Nothing is removed until the whole frame is present, so the next call parses the
            // same header again.
            if (_puffer.Count < kopf + laenge) break; // unvollstaendig - warten
            byte[] daten = new byte[laenge];
            for (int i = 0; i < laenge; i++)
                daten[i] = maske ? (byte)(_puffer[kopf + i] ^ _puffer[maskeAnfang + (i & 3)]) : _puffer[kopf + i];
            _puffer.RemoveRange(0, kopf + (int)laenge);
            // Control frames are removed from the buffer but never touch a message in progress,
            // since they may arrive between fragments.
            if (art >= 8) continue; // Steuerrahmen (Schliessen, Ping, Pong) - kein Gespraechsstoff
            if (art is 1 or 2)
            {
                _nachricht.Clear();
                _komprimiert = rsv1;
                _inNachricht = true;
            }
            else if (!_inNachricht) continue; // Fortsetzung ohne Anfang
            _nachricht.AddRange(daten);
            if (_nachricht.Count > Hoechstens)
            {
                _nachricht.Clear();
                _inNachricht = false;
                continue; // zu gross - abwarten bis zum naechsten Anfang
            }
            if (!fin) continue;
            _inNachricht = false;
            byte[] n = _nachricht.ToArray();
            // A failed or oversized unpacking gives an empty array, which is then not reported.
            if (_komprimiert) n = Entpacken(n) ?? Array.Empty<byte>();
            if (n.Length > 0) aus.Add(n);
        }
        return aus;
    }

    /// <summary>permessage-deflate: der Rumpf wird hinten um den unkomprimierten Leerblock ergaenzt.</summary>
    private byte[]? Entpacken(byte[] d)
    {
        try
        {
            byte[] mit = new byte[d.Length + 4];
            int o = 0;
            d.CopyTo(mit, 0); o += d.Length;
            // The sender strips the trailing 00 00 FF FF; putting it back ends the final deflate
            // block so DeflateStream can read it to the end.
            mit[o++] = 0x00; mit[o++] = 0x00; mit[o++] = 0xff; mit[o++] = 0xff;
            // The inflater has taken every earlier byte, so the packed buffer starts afresh.
            _gepackt.SetLength(0);
            _gepackt.Write(mit);
            using var aus = new MemoryStream();
            var stueck = new byte[8192];
            _entpacker ??= new DeflateStream(_gepackt, CompressionMode.Decompress, true);
            for (var versuch = 0; versuch < 2 && aus.Length == 0; versuch++)
            {
                // A sender may end a message with a final block, after which the inflater reads
                // nothing more; a fresh one then reads the message again from its start.
                if (versuch > 0) _entpacker = new DeflateStream(_gepackt, CompressionMode.Decompress, true);
                _gepackt.Position = 0;
                int n;
                while ((n = _entpacker.Read(stueck, 0, stueck.Length)) > 0)
                {
                    aus.Write(stueck, 0, n);
                    // The limit is checked while unpacking, so a small packed message cannot expand
                    // without bound.
                    if (aus.Length > Hoechstens) { _entpacker = null; return null; } // zu gross
                }
            }
            return aus.ToArray();
        }
        catch (InvalidDataException) { _entpacker = null; return null; }
    }
}

/*
 * Turns RTP payload into 16-bit mono PCM through one decoder class per codec. `Normalisieren` maps
 * codec spellings to one name, and `Fuer` picks the decoder class from that name. `Fuer` returns
 * null for unknown names, and for codecs whose `Wiresharkcodecs` availability check fails. Several
 * decoders hold native or codec state, so one instance must serve all packets of a stream in order
 * and be disposed afterwards to free its handle. `Umrechnen` resamples decoded output when rates
 * differ.
 */
using System.Runtime.InteropServices;
using NAudio.Codecs;
using NAudio.Wave;

namespace Altavel.Kern;

/// <summary>
///  Tondecoder – dekodiert RTP-Nutzlast je CODEC nach PCM (16 Bit, Mono).
///  Der Decoder lebt über alle Pakete eines Streams, damit codec-interne Zustände (Prediktoren,
///  Synthesefilter) stimmen.
/// </summary>
public abstract class Tondecoder : IDisposable
{
    /// <summary>
    /// Sample rate of the PCM that `Dekodieren` returns, in Hz.
    /// </summary>
    public abstract int Rate { get; }
    public abstract string Name { get; }
    public abstract short[] Dekodieren(byte[] nutzlast);

    /// <summary>
    /// Decoders that hold native handles override this, free the handle, and then call the base.
    /// </summary>
    public virtual void Dispose() => GC.SuppressFinalize(this);

    /// <summary>CODEC-Namen auf die Schreibweise der Decoder bringen.</summary>
    public static string Normalisieren(string codec)
    {
        // Trimming and upper-casing let spellings such as " g.711a" match.
        var c = codec.Trim().ToUpperInvariant();
        return c switch
        {
            "PCMA" or "G711A" or "G.711A" => "PCMA",
            "PCMU" or "G711U" or "G.711U" => "PCMU",
            "OPUS" => "OPUS",
            "G729" or "G729A" or "G.729" or "G729AB" => "G729",
            "G722" or "G.722" => "G722",
            "GSM" => "GSM",
            "ILBC" => "ILBC",
            "AMR" => "AMR",
            "L16" => "L16",
            _ when (c.StartsWith("G726") || c.StartsWith("AAL2-G726"))
                => c.Replace("AAL2-", ""),
            _ => c
        };
    }

    /// <summary>Ob ein CODEC mit den beigelegten Bibliotheken zu öffnen ist.</summary>
    public static bool Kann(string codec)
    {
        // A decoder is built once as a probe and disposed at once. Any exception during
        // construction, such as the one `IlbcDecoder` throws when creation fails, counts as not
        // available.
        try
        {
            using var d = Fuer(codec);
            return d is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// `takt` is used only by L16, and `fmtp` only by iLBC and AMR. The G.726 branch reads the AAL2
    /// prefix from the raw name, because normalising removed it.
    /// </summary>
    public static Tondecoder? Fuer(string codec, int takt = 8000, string fmtp = "") =>
        Normalisieren(codec) switch
        {
            "PCMA" => new G711Decoder(8),
            "PCMU" => new G711Decoder(0),
            "L16" => new L16Decoder(takt > 0 ? takt : 8000),
            "OPUS" => new OpusDecoder(),
            "G729" => Wiresharkcodecs.Bcg729() ? new G729Decoder() : null,
            "G722" => new G722Decoder(),
            "GSM" => Wiresharkcodecs.Spandsp() ? new GsmDecoder() : null,
            // AAL2 packs the codewords from the other end of each byte than RTP does.
            var g when g.StartsWith("G726") => Wiresharkcodecs.Spandsp() ? new G726Decoder(G726Rate(g), codec.Trim().StartsWith("AAL2-", StringComparison.OrdinalIgnoreCase)) : null,
            "ILBC" => Wiresharkcodecs.Ilbc() ? new IlbcDecoder(fmtp) : null,
            "AMR" => Wiresharkcodecs.Amr() ? new AmrDecoder(fmtp) : null,
            _ => null
        };

    private static int G726Rate(string c)
    {
        int n;
        // The digits right after the first '-' are parsed: "G726-24" gives 24. A name without '-'
        // yields an empty string, and the parse fails.
        var stimmt = int.TryParse(new string(c.SkipWhile(ch => ch != '-').Skip(1).TakeWhile(char.IsDigit).ToArray()), out n);
        stimmt = stimmt && (n == 16 || n == 24 || n == 32 || n == 40);
        // Result is in bit/s. Unknown or missing rates fall back to 32 kbit/s, so "G726" gives
        // 32000.
        return (stimmt ? n : 32) * 1000;
    }

    /// <summary>Linear interpolieren, bis die Takte passen.</summary>
    public static short[] Umrechnen(short[] ein, int von, int nach)
    {
        // When the rates match or the input is empty, the same array is returned, not a copy.
        if (von == nach || ein.Length == 0) return ein;
        // The long product avoids int overflow, and the count is truncated. For example, 160
        // samples from 8000 to 48000 Hz give 960 outputs with a step of 1/6.
        var anzahl = (int)((long)ein.Length * nach / von);
        var aus = new short[anzahl];
        var schritt = (double)von / nach;
        for (var i = 0; i < anzahl; i++)
        {
            var pos = i * schritt;
            var a = (int)pos;
            // At the end, the next sample is clamped to the last one, so the tail repeats the
            // final input value.
            var b = Math.Min(a + 1, ein.Length - 1);
            var frac = pos - a;
            // Weighting by the fractional position blends neighbours: position 2.5 gives the mean
            // of samples 2 and 3.
            aus[i] = (short)Math.Round(ein[a] * (1 - frac) + ein[b] * frac);
        }
        return aus;
    }

    internal static List<byte[]> AmrSpeicherformat(byte[] rtp, bool oktett) =>
        AmrDecoder.Speicherformat(rtp, oktett);

    // ------------------------------------------------------------------

    private sealed class G711Decoder(int pt) : Tondecoder
    {
        public override int Rate => 8000;
        /// <summary>
        /// `Fuer` passes 0 for PCMU and 8 for PCMA, and any value other than 0 is treated as A-law.
        /// </summary>
        public override string Name => pt == 0 ? "G.711 µ-law" : "G.711 A-law";
        public override short[] Dekodieren(byte[] n) => G711.Dekodieren(n, pt);
    }

    private sealed class L16Decoder(int rate) : Tondecoder
    {
        public override int Rate => rate;
        public override string Name => $"L16/{rate}";
        public override short[] Dekodieren(byte[] n)
        {
            // Samples are read big-endian, so bytes 0x01 0x02 give 258. An odd trailing byte is
            // ignored.
            var a = new short[n.Length / 2];
            for (var i = 0; i < a.Length; i++)
                a[i] = (short)((n[2 * i] << 8) | n[2 * i + 1]);
            return a;
        }
    }

    private sealed class OpusDecoder : Tondecoder
    {
        public override int Rate => 48000;
        public override string Name => "Opus";
        private Concentus.Structs.OpusDecoder? _z = new(48000, 1);

        public override short[] Dekodieren(byte[] n)
        {
            // After `Dispose` the decoder is gone, and every call returns an empty array.
            if (_z is null || n.Length == 0) return [];
            // 5760 samples hold 120 ms at 48 kHz, the longest Opus packet.
            var a = new short[5760];
            try
            {
                // Decode errors are swallowed and yield an empty result instead of stopping the
                // stream.
                var m = _z.Decode(n, a, a.Length);
                return m > 0 ? a[..m] : [];
            }
            catch
            {
                return [];
            }
        }

        public override void Dispose()
        {
            _z?.Dispose();
            _z = null;
            base.Dispose();
        }
    }

    private sealed class G729Decoder : Tondecoder
    {
        public override int Rate => 8000;
        public override string Name => "G.729";
        private IntPtr _z = Wiresharkcodecs.initBcg729DecoderChannel();

        public override short[] Dekodieren(byte[] n)
        {
            // Each 10-byte frame gives 80 samples. The buffer `b` is reused, and `AddRange` copies
            // it out before the next frame.
            var aus = new List<short>(n.Length * 8);
            var b = new short[80];
            var i = 0;
            for (; i + 10 <= n.Length; i += 10)
            {
                Wiresharkcodecs.bcg729Decoder(_z, n[i..(i + 10)], 10, 0, 0, 0, b);
                aus.AddRange(b);
            }
            // A 2-byte tail is decoded as its own frame with a different flag argument. Other
            // leftover lengths are dropped, so 22 bytes give 240 samples, and 25 bytes give 160.
            if (n.Length - i == 2)
            {
                Wiresharkcodecs.bcg729Decoder(_z, n[i..], 2, 0, 1, 0, b);
                aus.AddRange(b);
            }
            return aus.ToArray();
        }

        public override void Dispose()
        {
            if (_z != IntPtr.Zero) Wiresharkcodecs.closeBcg729DecoderChannel(_z);
            _z = IntPtr.Zero;
            base.Dispose();
        }
    }

    private sealed class G722Decoder : Tondecoder
    {
        public override int Rate => 16000;
        public override string Name => "G.722";
        // 64 kbit/s.
        private readonly G722Codec _codec = new();
        /// <summary>
        /// At 64 kbit/s and 16 kHz, each payload byte yields two samples, which sizes the output
        /// buffer below.
        /// </summary>
        private readonly G722CodecState _zustand = new(64000, G722Flags.None);

        public override short[] Dekodieren(byte[] n)
        {
            var aus = new short[n.Length * 2];
            var m = _codec.Decode(_zustand, aus, n, n.Length);
            return m > 0 ? aus[..m] : [];
        }
    }

    private sealed class G726Decoder : Tondecoder
    {
        private readonly int _bitrate;
        private IntPtr _z;
        public G726Decoder(int bitrate, bool aal2)
        {
            _bitrate = bitrate;
            // Packing 1 fills each byte from its high bits (AAL2), 2 from its low bits (RTP).
            _z = Wiresharkcodecs.g726_init(IntPtr.Zero, bitrate, 0, aal2 ? 1 : 2);
        }
        public override int Rate => 8000;
        public override string Name => $"G.726-{_bitrate / 1000}";

        public override short[] Dekodieren(byte[] n)
        {
            // At 16 kbit/s each byte holds four 2-bit codewords, so eight samples per byte is
            // enough for every rate.
            var aus = new short[n.Length * 8];
            var m = Wiresharkcodecs.g726_decode(_z, aus, n, n.Length);
            return m > 0 ? aus[..m] : [];
        }

        public override void Dispose()
        {
            if (_z != IntPtr.Zero) Wiresharkcodecs.g726_free(_z);
            _z = IntPtr.Zero;
            base.Dispose();
        }
    }

    private sealed class GsmDecoder : Tondecoder
    {
        public override int Rate => 8000;
        public override string Name => "GSM 06.10";
        private IntPtr _z = Wiresharkcodecs.gsm0610_init(IntPtr.Zero, 2);

        public override short[] Dekodieren(byte[] n)
        {
            // Room for one 160-sample block per 33-byte frame plus one spare block: 66 bytes give
            // space for 480 samples.
            var aus = new short[(n.Length / 33 + 1) * 160];
            var m = Wiresharkcodecs.gsm0610_decode(_z, aus, n, n.Length);
            return m > 0 ? aus[..m] : [];
        }

        public override void Dispose()
        {
            if (_z != IntPtr.Zero) Wiresharkcodecs.gsm0610_free(_z);
            _z = IntPtr.Zero;
            base.Dispose();
        }
    }

    private sealed class IlbcDecoder : Tondecoder
    {
        private IntPtr _z;
        private int _modus;
        public IlbcDecoder(string fmtp)
        {
            // Frame mode comes from fmtp and defaults to 30 ms.
            _modus = fmtp.Contains("mode=20") ? 20 : 30;
            if (Wiresharkcodecs.WebRtcIlbcfix_DecoderCreate(out _z) != 0 || _z == IntPtr.Zero)
                throw new InvalidOperationException("iLBC");
            Wiresharkcodecs.WebRtcIlbcfix_DecoderInit(_z, (short)_modus);
        }
        public override int Rate => 8000;
        public override string Name => "iLBC";

        public override short[] Dekodieren(byte[] n)
        {
            // Payload length overrides the mode. A multiple of 38 bytes means 20 ms, a multiple of
            // 50 means 30 ms, and 38 is checked first. Any other length keeps the current mode.
            var groesse = n.Length % 38 == 0 ? 20 : n.Length % 50 == 0 ? 30 : _modus;
            if (groesse != _modus)
            {
                _modus = groesse;
                // The decoder is re-initialised only when the mode actually changes.
                Wiresharkcodecs.WebRtcIlbcfix_DecoderInit(_z, (short)groesse);
            }
            // Each 38-byte frame gives 160 samples and each 50-byte frame gives 240, plus one
            // spare frame of room.
            var aus = new short[(n.Length / (groesse == 20 ? 38 : 50) + 1) * (groesse == 20 ? 160 : 240)];
            var m = Wiresharkcodecs.WebRtcIlbcfix_Decode(_z, n, n.Length, aus, out var art);
            return m > 0 ? aus[..Math.Min(m, aus.Length)] : [];
        }

        public override void Dispose()
        {
            if (_z != IntPtr.Zero) Wiresharkcodecs.WebRtcIlbcfix_DecoderFree(_z);
            _z = IntPtr.Zero;
            base.Dispose();
        }
    }

    private sealed class AmrDecoder : Tondecoder
    {
        private IntPtr _z = Wiresharkcodecs.Decoder_Interface_init();
        private readonly bool _oktett;
        /// <summary>
        /// Spaces are removed so that "octet-align = 1" also selects the octet-aligned layout.
        /// </summary>
        public AmrDecoder(string fmtp) => _oktett = fmtp.Replace(" ", "").Contains("octet-align=1");
        public override int Rate => 8000;
        public override string Name => "AMR-NB";

        public override short[] Dekodieren(byte[] n)
        {
            var aus = new List<short>();
            var puffer = new short[160];
            foreach (var rahmen in Speicherformat(n, _oktett))
            {
                // Each stored frame fills the reused 160-sample buffer, which is copied out after
                // every frame.
                Wiresharkcodecs.Decoder_Interface_Decode(_z, rahmen, puffer, 0);
                aus.AddRange(puffer);
            }
            return aus.ToArray();
        }

        /// <summary>RTP-Nutzlast (RFC 4867) in das Speicherformat — Kopfbyte mit der FT-Nummer und dem
        /// Qualitätsbit, die Rahmenbits vom höchsten zum niedrigsten — und aufgesplittet auf einzelne
        /// Rahmen; leere Rahmen (FT 15) entfallen.</summary>
        public static List<byte[]> Speicherformat(byte[] n, bool oktett)
        {
            var b = new Bitleser(n);
            var rahmen = new List<(int ft, bool gut)>();
            // The leading 4 bits are skipped, plus 4 more in octet-aligned mode, before the frame
            // table starts.
            b.Lesen(4);
            if (oktett) b.Lesen(4);
            var mehr = true;
            // Table entries are read until one has its first bit clear, or fewer than 6 bits
            // remain. In octet mode, each entry carries 2 extra padding bits.
            while (mehr && b.Rest >= 6)
            {
                mehr = b.Lesen(1) == 1;
                var ft = b.Lesen(4);
                var gut = b.Lesen(1) == 1;
                if (oktett) b.Lesen(2);
                rahmen.Add((ft, gut));
            }
            var aus = new List<byte[]>();
            foreach (var (ft, gut) in rahmen)
            {
                // Frame types past the end of `Bits` read no payload bits. FT 7 good gives a
                // 32-byte frame with header 0x3C.
                var bits = ft < Bits.Length ? Bits[ft] : 0;
                var el = new byte[1 + (bits + 7) / 8];
                el[0] = (byte)((ft << 3) | (gut ? 0x04 : 0));
                // Reading stops when the data runs out, and the missing bits stay zero.
                for (var i = 0; i < bits && b.Rest > 0; i++)
                    if (b.Lesen(1) == 1) el[1 + i / 8] |= (byte)(0x80 >> (i % 8));
                // In octet-aligned mode, every frame's bits start on a byte boundary.
                if (oktett) b.Ausrichten();
                // FT 15 consumes no bits and is left out of the result.
                if (ft != 15) aus.Add(el);
            }
            return aus;
        }

        private static readonly int[] Bits = [95, 103, 118, 134, 148, 159, 204, 244, 39];

        private sealed class Bitleser(byte[] d)
        {
            private int _pos;
            public int Rest => d.Length * 8 - _pos;
            public int Lesen(int n)
            {
                var w = 0;
                for (var i = 0; i < n; i++, _pos++)
                    w = (w << 1) | ((_pos < d.Length * 8 ? (d[_pos >> 3] >> (7 - (_pos & 7))) & 1 : 0));
                return w;
            }
            /// <summary>
            /// Rounds the position up to the next multiple of 8: 13 becomes 16, and 16 stays 16.
            /// </summary>
            public void Ausrichten() => _pos = (_pos + 7) & ~7;
        }

        public override void Dispose()
        {
            if (_z != IntPtr.Zero) Wiresharkcodecs.Decoder_Interface_exit(_z);
            _z = IntPtr.Zero;
            base.Dispose();
        }
    }
}

/*
 * Implements TLS key derivation: the 1.2 and 1.0/1.1 PRFs built on a shared P_hash loop, the TLS
 * 1.3 HKDF-Expand-Label, and HMAC and hash selection by algorithm name.
 */
using System.Security.Cryptography;
using System.Text;

namespace Altavel.Kern.Verschluesselung;

public static class Tlsableitung
{
    /// <summary>PRF nach TLS 1.2 – P_SHA256/P_SHA384 über Geheimnis und Saat.</summary>
    public static byte[] Prf12(HashAlgorithmName hash, byte[] geheimnis, string label,
        byte[] saat, int laenge)
    {
        byte[] labelBytes = Encoding.ASCII.GetBytes(label);
        // The PRF seed is the ASCII label followed directly by the seed.
        byte[] labelSaat = new byte[labelBytes.Length + saat.Length];
        labelBytes.CopyTo(labelSaat, 0);
        saat.CopyTo(labelSaat, labelBytes.Length);
        return PHash(hash, geheimnis, labelSaat, laenge);
    }

    /// <summary>PRF nach TLS 1.0/1.1 (RFC 2246 §5) – Uralt-Pfad: die eine Hälfte des
    /// Geheimnisses geht in P_MD5, die andere (überlappend) in P_SHA1; die
    /// Teilstränge werden XOR-verknüpft.</summary>
    public static byte[] Prf10(byte[] geheimnis, string label, byte[] saat, int laenge)
    {
        // Rounding up makes odd lengths share the middle byte: a 47-byte secret gives two 24-byte
        // halves that overlap at index 23.
        int haelfte = (geheimnis.Length + 1) / 2;
        var geheimnisMd5 = geheimnis[..haelfte];
        var geheimnisSha = geheimnis[^haelfte..];
        byte[] labelBytes = Encoding.ASCII.GetBytes(label);
        byte[] labelSaat = new byte[labelBytes.Length + saat.Length];
        labelBytes.CopyTo(labelSaat, 0);
        saat.CopyTo(labelSaat, labelBytes.Length);
        byte[] md5 = PHash(HashAlgorithmName.MD5, geheimnisMd5, labelSaat, laenge);
        byte[] sha1 = PHash(HashAlgorithmName.SHA1, geheimnisSha, labelSaat, laenge);
        // Both P_hash outputs are exactly laenge bytes long, so the XOR stays in bounds.
        for (int i = 0; i < laenge; i++)
            md5[i] ^= sha1[i];
        return md5;
    }

    private static byte[] PHash(HashAlgorithmName hash, byte[] geheimnis, byte[] saat, int laenge)
    {
        var ergebnis = new byte[laenge];
        byte[] a = saat;
        int erzeugt = 0;
        // A starts as the seed and is HMACed again each round, and each output block is the HMAC
        // of A plus the seed, cut to fit; 48 bytes with SHA-256 take a full 32-byte block and then
        // 16 bytes.
        while (erzeugt < laenge)
        {
            a = Hmac(hash, geheimnis, a);
            byte[] block = Hmac(hash, geheimnis, [.. a, .. saat]);
            int naechstes = Math.Min(block.Length, laenge - erzeugt);
            Array.Copy(block, 0, ergebnis, erzeugt, naechstes);
            erzeugt += naechstes;
        }
        return ergebnis;
    }

    /// <summary>
    /// Any name other than MD5, SHA1 or SHA384 falls back to HMAC-SHA256.
    /// </summary>
    public static byte[] Hmac(HashAlgorithmName hash, byte[] schluessel, byte[] daten) =>
        hash.Name switch
        {
            "MD5" => HMACMD5.HashData(schluessel, daten),
            "SHA1" => HMACSHA1.HashData(schluessel, daten),
            "SHA384" => HMACSHA384.HashData(schluessel, daten),
            _ => HMACSHA256.HashData(schluessel, daten),
        };

    /// <summary>
    /// There is no MD5 case, so MD5 and unknown names hash with SHA-256.
    /// </summary>
    public static byte[] Hash(HashAlgorithmName hash, byte[] daten) => hash.Name switch
    {
        "SHA384" => SHA384.HashData(daten),
        "SHA1" => SHA1.HashData(daten),
        _ => SHA256.HashData(daten)
    };

    public static byte[] ExpandLabel(HashAlgorithmName hash, byte[] geheimnis, string label,
        int laenge) => ExpandLabel(hash, geheimnis, label, [], laenge);

    public static byte[] ExpandLabel(HashAlgorithmName hash, byte[] geheimnis, string label,
        byte[] kontext, int laenge, string vorsatz = "tls13 ")
    {
        byte[] l = Encoding.ASCII.GetBytes(vorsatz + label);
        // Builds the HkdfLabel from a 2-byte output length, a 1-byte label length, the prefixed
        // label, a 1-byte context length and the context.
        var info = new List<byte> { (byte)(laenge >> 8), (byte)laenge, (byte)l.Length };
        info.AddRange(l);
        info.Add((byte)kontext.Length);
        info.AddRange(kontext);
        return HKDF.Expand(hash, geheimnis, laenge, info.ToArray());
    }
}

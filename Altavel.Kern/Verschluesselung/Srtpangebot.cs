namespace Altavel.Kern.Verschluesselung;

/// <summary>Ein SRTP-Schlüssel: Suite, Hauptschlüssel und Hauptsalz (RFC 4568, RFC 5764).</summary>
public sealed record Srtpangebot(string Suite, byte[] Schluessel, byte[] Salz)
{
    /// <summary>
    /// Längen einer Suite in Bytes: Schlüssel, Salz, Prüfsumme bei RTP und bei RTCP, Schlüssel der
    /// Prüfsumme (0 bei AEAD). Null für eine unbekannte Suite.
    /// </summary>
    public static (int Schluessel, int Salz, int Tag, int RtcpTag, int Authschluessel)? Masse(string suite) => suite switch
    {
        "AES_CM_128_HMAC_SHA1_80" => (16, 14, 10, 10, 20),
        "AES_CM_128_HMAC_SHA1_32" => (16, 14, 4, 10, 20),
        "AES_256_CM_HMAC_SHA1_80" => (32, 14, 10, 10, 20),
        "AES_256_CM_HMAC_SHA1_32" => (32, 14, 4, 10, 20),
        "AEAD_AES_128_GCM" => (16, 12, 16, 16, 0),
        "AEAD_AES_256_GCM" => (32, 12, 16, 16, 0),
        _ => null,
    };

    /// <summary>Die Suite für die Anzeige; jede, die sich entschlüsseln lässt, beginnt mit AES.</summary>
    public string Kurz => Suite.StartsWith("AEAD_", StringComparison.Ordinal) ? Suite[5..] : Suite;

    /// <summary>Liest ein SDP-Attribut crypto:&lt;tag&gt; &lt;suite&gt; inline:&lt;Schlüssel und Salz&gt;|…; null, wenn es keines ist.</summary>
    public static Srtpangebot? Lesen(string attribut)
    {
        if (!attribut.StartsWith("crypto:", StringComparison.OrdinalIgnoreCase)) return null;
        var t = attribut.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (t.Length < 3 || Masse(t[1]) is not var (schluessel, salz, _, _, _)) return null;
        var inline = t[2];
        if (!inline.StartsWith("inline:", StringComparison.OrdinalIgnoreCase)) return null;
        var b64 = inline[7..].Split('|')[0];
        byte[] beides;
        try { beides = Convert.FromBase64String(b64.PadRight((b64.Length + 3) / 4 * 4, '=')); }
        catch (FormatException) { return null; }
        if (beides.Length < schluessel + salz) return null;
        return new Srtpangebot(t[1], beides[..schluessel], beides[schluessel..(schluessel + salz)]);
    }
}

using System.Security.Cryptography;

namespace Altavel.Kern.Verschluesselung;

/// <summary>
/// Eine TLS-Cipher-Suite: Schlüsseltausch, Chiffre, Schlüssel- und MAC-Länge.
/// </summary>
public sealed record Tlsverfahren(
    ushort Kennung,
    string Name,
    Schluesseltausch Tausch,
    Chiffre Chiffre,
    int Schluessellaenge,
    int Maclaenge,
    HashAlgorithmName Hash)
{
    /// <summary>
    /// <para>Die Länge der IV, bei GCM nur ihr fester Teil (RFC 5288 §3).</para>
    /// <para>Die Blöcke sind der Grund für Padding – CBC muss den letzten auffüllen, die
    /// AEAD-Chiffren nicht.</para>
    /// </summary>
    public int IvLaenge => Chiffre switch
    {
        Chiffre.AesGcm => 4,
        Chiffre.ChaCha20 => 12,
        Chiffre.AesCbc => 16,
        Chiffre.TripleDesCbc => 8,
        _ => 0,
    };

    /// <summary>
    /// Triple DES reports 8-byte blocks; every other kind, including the AEAD ciphers and
    /// Unbekannt, reports 16, the AES block size.
    /// </summary>
    public int Blockgroesse => Chiffre == Chiffre.TripleDesCbc ? 8 : 16;

    /// <summary>
    /// Only GCM and ChaCha20 count as AEAD; the table gives these suites a Maclaenge of 0 because
    /// their integrity check is built into the cipher.
    /// </summary>
    public bool Aead => Chiffre is Chiffre.AesGcm or Chiffre.ChaCha20;

    /// <summary>
    /// Builds the label from the key length in bytes times 8 and, for CBC, the MAC name guessed
    /// from Maclaenge; for example 0xC028 with 32 and 48 gives "AES-256-CBC-SHA384". An unknown
    /// cipher falls back to the suite name, so a placeholder from Von shows as its hex code.
    /// </summary>
    public string Verschluesselung => Chiffre switch
    {
        Chiffre.AesGcm => $"AES-{Schluessellaenge * 8}-GCM",
        Chiffre.ChaCha20 => "ChaCha20-Poly1305",
        Chiffre.AesCbc => $"AES-{Schluessellaenge * 8}-CBC-{MacName}",
        Chiffre.TripleDesCbc => "3DES-CBC-" + MacName,
        _ => Name,
    };

    // Das Prüffeld sagt nicht, welcher Algorithmus es ist – aber die Länge, und das reicht für die
    // gebräuchlichen Fälle.
    private string MacName => Maclaenge switch
    {
        20 => "SHA1",
        32 => "SHA256",
        48 => "SHA384",
        _ => "",
    };

    /// <summary>
    /// Die kurze Fassung für die Benutzeroberfläche: ohne den Schlüsselaustausch davor, wenn er
    /// unbekannt ist oder TLS 1.3 gilt.
    /// </summary>
    public string Kurz => Tausch == Schluesseltausch.Unbekannt || Tausch == Schluesseltausch.Tls13
        ? Verschluesselung
        : Tausch.ToString().ToUpperInvariant() + " · " + Verschluesselung;

    /// <summary>
    /// An unlisted code yields a fresh record named by its hex code, with Chiffre.Unbekannt, zero
    /// key and MAC lengths and SHA-256. Shifting right by 8 keeps the high byte, so for 0x1304 it
    /// gives 0x13 = 19 and the suite is classed as TLS 1.3; 0xC0FF gives 192 and stays Unbekannt.
    /// </summary>
    public static Tlsverfahren Von(ushort kennung) => JeKennung.TryGetValue(kennung, out var v)
        ? v
        : new Tlsverfahren(kennung, $"0x{kennung:X4}",
            kennung >> 8 == 19 ? Schluesseltausch.Tls13 : Schluesseltausch.Unbekannt,
            Altavel.Kern.Verschluesselung.Chiffre.Unbekannt, 0, 0, HashAlgorithmName.SHA256);

    /// <summary>
    /// Static fields initialise in textual order, so these must stay above Alle; moved below it,
    /// the table entries would receive the default HashAlgorithmName instead of SHA-256 or SHA-384.
    /// </summary>
    private static readonly HashAlgorithmName S256 = HashAlgorithmName.SHA256, S384 = HashAlgorithmName.SHA384;

    /// <summary>
    /// Each entry lists code, name, key exchange, cipher, key length in bytes and MAC length in
    /// bytes. Hash is SHA-384 for suites ending in _SHA384 and SHA-256 for all others, including
    /// the SHA-1 CBC suites whose 20-byte MAC is carried only in Maclaenge.
    /// </summary>
    private static readonly Tlsverfahren[] Alle =
    {
        // RSA.
        new(0x000A, "TLS_RSA_WITH_3DES_EDE_CBC_SHA", Schluesseltausch.Rsa, Altavel.Kern.Verschluesselung.Chiffre.TripleDesCbc, 24, 20, S256),
        new(0x002F, "TLS_RSA_WITH_AES_128_CBC_SHA", Schluesseltausch.Rsa, Altavel.Kern.Verschluesselung.Chiffre.AesCbc, 16, 20, S256),
        new(0x0035, "TLS_RSA_WITH_AES_256_CBC_SHA", Schluesseltausch.Rsa, Altavel.Kern.Verschluesselung.Chiffre.AesCbc, 32, 20, S256),
        new(0x003C, "TLS_RSA_WITH_AES_128_CBC_SHA256", Schluesseltausch.Rsa, Altavel.Kern.Verschluesselung.Chiffre.AesCbc, 16, 32, S256),
        new(0x003D, "TLS_RSA_WITH_AES_256_CBC_SHA256", Schluesseltausch.Rsa, Altavel.Kern.Verschluesselung.Chiffre.AesCbc, 32, 32, S256),
        new(0x009C, "TLS_RSA_WITH_AES_128_GCM_SHA256", Schluesseltausch.Rsa, Altavel.Kern.Verschluesselung.Chiffre.AesGcm, 16, 0, S256),
        new(0x009D, "TLS_RSA_WITH_AES_256_GCM_SHA384", Schluesseltausch.Rsa, Altavel.Kern.Verschluesselung.Chiffre.AesGcm, 32, 0, S384),

        // Ephemerales DH (RSA-signiert).
        new(0x0033, "TLS_DHE_RSA_WITH_AES_128_CBC_SHA", Schluesseltausch.Dhe, Altavel.Kern.Verschluesselung.Chiffre.AesCbc, 16, 20, S256),
        new(0x0039, "TLS_DHE_RSA_WITH_AES_256_CBC_SHA", Schluesseltausch.Dhe, Altavel.Kern.Verschluesselung.Chiffre.AesCbc, 32, 20, S256),
        new(0x0067, "TLS_DHE_RSA_WITH_AES_128_CBC_SHA256", Schluesseltausch.Dhe, Altavel.Kern.Verschluesselung.Chiffre.AesCbc, 16, 32, S256),
        new(0x006B, "TLS_DHE_RSA_WITH_AES_256_CBC_SHA256", Schluesseltausch.Dhe, Altavel.Kern.Verschluesselung.Chiffre.AesCbc, 32, 32, S256),
        new(0x009E, "TLS_DHE_RSA_WITH_AES_128_GCM_SHA256", Schluesseltausch.Dhe, Altavel.Kern.Verschluesselung.Chiffre.AesGcm, 16, 0, S256),
        new(0x009F, "TLS_DHE_RSA_WITH_AES_256_GCM_SHA384", Schluesseltausch.Dhe, Altavel.Kern.Verschluesselung.Chiffre.AesGcm, 32, 0, S384),
        new(0xCCAA, "TLS_DHE_RSA_WITH_CHACHA20_POLY1305_SHA256", Schluesseltausch.Dhe, Altavel.Kern.Verschluesselung.Chiffre.ChaCha20, 32, 0, S256),

        // ECDH (RSA- oder ECDSA-signiert).
        new(0xC009, "TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA", Schluesseltausch.Ecdhe, Altavel.Kern.Verschluesselung.Chiffre.AesCbc, 16, 20, S256),
        new(0xC00A, "TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA", Schluesseltausch.Ecdhe, Altavel.Kern.Verschluesselung.Chiffre.AesCbc, 32, 20, S256),
        new(0xC013, "TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA", Schluesseltausch.Ecdhe, Altavel.Kern.Verschluesselung.Chiffre.AesCbc, 16, 20, S256),
        new(0xC014, "TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA", Schluesseltausch.Ecdhe, Altavel.Kern.Verschluesselung.Chiffre.AesCbc, 32, 20, S256),
        new(0xC023, "TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA256", Schluesseltausch.Ecdhe, Altavel.Kern.Verschluesselung.Chiffre.AesCbc, 16, 32, S256),
        new(0xC024, "TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA384", Schluesseltausch.Ecdhe, Altavel.Kern.Verschluesselung.Chiffre.AesCbc, 32, 48, S384),
        new(0xC027, "TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA256", Schluesseltausch.Ecdhe, Altavel.Kern.Verschluesselung.Chiffre.AesCbc, 16, 32, S256),
        new(0xC028, "TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA384", Schluesseltausch.Ecdhe, Altavel.Kern.Verschluesselung.Chiffre.AesCbc, 32, 48, S384),
        new(0xC02B, "TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256", Schluesseltausch.Ecdhe, Altavel.Kern.Verschluesselung.Chiffre.AesGcm, 16, 0, S256),
        new(0xC02C, "TLS_ECDHE_ECDSA_WITH_AES_256_GCM_SHA384", Schluesseltausch.Ecdhe, Altavel.Kern.Verschluesselung.Chiffre.AesGcm, 32, 0, S384),
        new(0xC02F, "TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256", Schluesseltausch.Ecdhe, Altavel.Kern.Verschluesselung.Chiffre.AesGcm, 16, 0, S256),
        new(0xC030, "TLS_ECDHE_RSA_WITH_AES_256_GCM_SHA384", Schluesseltausch.Ecdhe, Altavel.Kern.Verschluesselung.Chiffre.AesGcm, 32, 0, S384),
        new(0xCCA8, "TLS_ECDHE_RSA_WITH_CHACHA20_POLY1305_SHA256", Schluesseltausch.Ecdhe, Altavel.Kern.Verschluesselung.Chiffre.ChaCha20, 32, 0, S256),
        new(0xCCA9, "TLS_ECDHE_ECDSA_WITH_CHACHA20_POLY1305_SHA256", Schluesseltausch.Ecdhe, Altavel.Kern.Verschluesselung.Chiffre.ChaCha20, 32, 0, S256),

        // TLS 1.3.
        new(0x1301, "TLS_AES_128_GCM_SHA256", Schluesseltausch.Tls13, Altavel.Kern.Verschluesselung.Chiffre.AesGcm, 16, 0, S256),
        new(0x1302, "TLS_AES_256_GCM_SHA384", Schluesseltausch.Tls13, Altavel.Kern.Verschluesselung.Chiffre.AesGcm, 32, 0, S384),
        new(0x1303, "TLS_CHACHA20_POLY1305_SHA256", Schluesseltausch.Tls13, Altavel.Kern.Verschluesselung.Chiffre.ChaCha20, 32, 0, S256),
    };

    /// <summary>
    /// Must be declared after Alle, which it reads during static initialisation; placed earlier it
    /// would see a null array. ToDictionary throws on a repeated code, so each Kennung in Alle has
    /// to be unique or the type fails to load.
    /// </summary>
    private static readonly Dictionary<ushort, Tlsverfahren> JeKennung =
        Alle.ToDictionary(v => v.Kennung);

    /// <summary>Ob sich diese Chiffre auf diesem System entschlüsseln lässt.</summary>
    public bool Entschluesselbar => Chiffre != Chiffre.Unbekannt
        && (Chiffre != Chiffre.ChaCha20 || ChaCha20Poly1305.IsSupported);
}

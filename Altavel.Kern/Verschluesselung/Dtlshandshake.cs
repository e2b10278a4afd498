namespace Altavel.Kern.Verschluesselung;

/// <summary>Ein DTLS-Handshake (RFC 9147) — bei SIP der Weg, auf dem der SRTP-Schlüssel ausgehandelt wird.</summary>
public sealed class Dtlshandshake {
    public string Client { get; set; } = "";
    public int Clientport { get; set; }
    public string Server { get; set; } = "";
    public int Serverport { get; set; }
    public double Zeit { get; set; }
    public byte[]? ClientRandom { get; set; }
    public byte[]? ServerRandom { get; set; }
    public List<ushort> Angeboten { get; } = new();
    /// <summary>
    /// Set only from the server's use_srtp answer; when null, the offered profiles are tried
    /// instead.
    /// </summary>
    public ushort? Gewaehlt { get; set; }
    /// <summary>
    /// Cipher suite from ServerHello; picks the hash for key derivation.
    /// </summary>
    public ushort Verfahren { get; set; }
    /// <summary>Die tatsächlich gewählte Version — nicht die alte legacy_version,
    /// die steht in DTLS 1.3 nur noch auf 1.2.</summary>
    public string Version { get; set; } = "";
    /// <summary>
    /// True once at least one SRTP key pair was derived for this handshake.
    /// </summary>
    public bool Schluessel { get; set; }
}

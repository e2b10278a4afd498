namespace Altavel.Kern.Verschluesselung;

/// <summary>
/// Eine Warnung oder ein Fehler, den eine der beiden Seiten meldet.
/// </summary>
/// <param name="Code">Die Nummer des Alarms nach der TLS-Liste.</param>
/// <param name="Fatal">True, wenn die Meldung vor einem Abbruch steht. Das Gegenstück heißt
/// „warning".</param>
/// <param name="VomServer">Von wem er kommt.</param>
/// <param name="Zeit">Wann, in Sekunden seit Mitternacht.</param>
public sealed record Tlsalarm(int Code, bool Fatal, bool VomServer, double Zeit)
{
    /// <summary>
    /// Der Name nach der TLS-Liste, etwa „handshake_failure" oder „close_notify". Zu einer
    /// Nummer, die die Liste nicht kennt, gibt es nur die Zahl selbst.
    /// </summary>
    public string Name => Code switch
    {
        0 => "close_notify",
        10 => "unexpected_message",
        20 => "bad_record_mac",
        22 => "record_overflow",
        40 => "handshake_failure",
        42 => "bad_certificate",
        43 => "unsupported_certificate",
        44 => "certificate_revoked",
        45 => "certificate_expired",
        46 => "certificate_unknown",
        47 => "illegal_parameter",
        48 => "unknown_ca",
        49 => "access_denied",
        50 => "decode_error",
        51 => "decrypt_error",
        70 => "protocol_version",
        71 => "insufficient_security",
        80 => "internal_error",
        86 => "inappropriate_fallback",
        90 => "user_canceled",
        109 => "missing_extension",
        110 => "unsupported_extension",
        112 => "unrecognized_name",
        113 => "bad_certificate_status_response",
        115 => "unknown_psk_identity",
        116 => "certificate_required",
        120 => "no_application_protocol",
        -1 => "encrypted_alert",
        _ => $"alert {Code}",
    };

    /// <summary>
    /// Eine kurze Deutung dazu – was der Sender meint. Leer, wenn die Liste dazu nichts sagt.
    /// </summary>
    public string Bedeutung => Code switch
    {
        0 => "Verbindung ordentlich geschlossen",
        20 => "Entschlüsselung fehlgeschlagen",
        40 => "Keine gemeinsamen Verfahren",
        42 => "Zertifikat abgelehnt",
        43 => "Zertifikatsart nicht unterstützt",
        44 => "Zertifikat widerrufen",
        45 => "Zertifikat abgelaufen",
        46 => "Zertifikat abgelehnt",
        48 => "Aussteller unbekannt",
        49 => "Zugriff verweigert",
        51 => "Entschlüsselung fehlgeschlagen",
        70 => "TLS-Version abgelehnt",
        71 => "Verfahren zu schwach",
        112 => "Servername unbekannt",
        116 => "Client-Zertifikat verlangt",
        -1 => "Alarm verschlüsselt",
        _ => "",
    };
}

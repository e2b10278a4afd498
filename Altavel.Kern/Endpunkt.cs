namespace Altavel.Kern;

/// <summary>Adressen &amp; Endpunkte in Textform.</summary>
public static class Endpunkt
{
    /// <summary>
    /// Die IP-Adresse eines Endpunkts wie "192.168.1.10:5060" – der Port fällt
    /// weg. In Klammern steht eine IPv6-Adresse, deren Klammern gehen mit.
    /// Steht kein Doppelpunkt nach dem ersten Zeichen, kommt der Text unverändert zurück.
    /// </summary>
    public static string IpVon(string endpunkt)
    {
        // The last colon is taken, so the colons inside a bracketed IPv6 address are kept.
        var pos = endpunkt.LastIndexOf(':');
        // "[::1]:5060" gives "::1", because the brackets are trimmed away.
        return pos > 0 ? endpunkt[..pos].Trim('[', ']') : endpunkt;
    }
}

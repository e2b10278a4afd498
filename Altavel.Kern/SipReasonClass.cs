namespace Altavel.Kern;

/// <summary>Wovon eine SIP-Schlussantwort spricht: ein normales Ende, der Teilnehmer oder das Netz.</summary>
public enum SipReasonClass
{
    Normal,
    Subscriber,
    Infrastructure,
}

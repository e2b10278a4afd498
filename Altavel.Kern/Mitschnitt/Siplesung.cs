/*
 * Bundles parsed SIP, DNS and TLS results, and deconstruction yields only the SIP and DNS lists.
 */
using Altavel.Kern.Verschluesselung;

namespace Altavel.Kern.Mitschnitt;

public sealed record Siplesung(List<SipPacket> Sip, List<DnsPaket> Dns, List<Tlsverbindung> Tls)
{
    public void Deconstruct(out List<SipPacket> sip, out List<DnsPaket> dns)
    {
        sip = Sip;
        dns = Dns;
    }
}

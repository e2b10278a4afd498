namespace Altavel.Kern
{
    using System;

    /// SIP Dialogobjekt
    public sealed class SipDialog
    {
        /// Call-ID
        public string CallId { get; init; } = "";

        /// Nachrichten der Vermittlung
        public List<SipPacket> Messages { get; } = [];

        /// An der Vermittlung beteiligte IP-Adressen
        public HashSet<string> Ips { get; } = [];

        /// Media Endpunkte
        public List<(string Ip, int Port)> MediaEndpoints { get; } = [];

        /// Übertragungstyp
        public AudioLegKind Leg { get; set; }

        /// erste Paket-Zeit
        public DateTime? Start => Messages.Count > 0 ? Messages.Min(m => m.Timestamp ?? DateTime.MaxValue) : null;

        /// letzte Paket-Zeit
        public DateTime? End => Messages.Count > 0 ? Messages.Max(m => m.Timestamp ?? DateTime.MinValue) : null;

        /// Überlappt der Dialog den Zeitraum von lo bis hi?
        public bool Overlaps(DateTime? lo, DateTime? hi) =>
            lo is { } l && hi is { } h &&
            Start is { } s && End is { } e &&
            e >= l && s <= h;
    }
}

namespace Altavel.Kern
{
    using System;

    /// Model Trace Paket
    public sealed class TracePacket
    {
        /// Zeit
        public DateTime? Timestamp { get; init; }

        /// Frame-Nummer (`frame.number`)
        public int Frame { get; init; }

        /// Protokoll
        public string Protocol { get; init; } = "";

        /// Quelladresse
        public string Source { get; init; } = "";

        /// Zieladresse
        public string Destination { get; init; } = "";

        /// Beschreibung/Info-Spalte
        public string Info { get; init; } = "";

        /// Dateiname
        public string File { get; init; } = "";

        /// Dateiname mit Pfad
        public string FilePath { get; init; } = "";

        /// SIP-Paket ja/nein
        public bool IsSip => Protocol.Contains("SIP", StringComparison.OrdinalIgnoreCase);
    }
}

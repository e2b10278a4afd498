namespace Altavel.Kern
{
    /// Medienabtastung
    public sealed class MediaScan
    {
        /// Anzahl Datei-Aufzeichnungen
        public int CaptureCount { get; init; }

        /// Gefundene RTP-Ströme
        public List<RtpStream> Streams { get; init; } = [];
    }
}

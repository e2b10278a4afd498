/*
 * Holds one job's live status, keyed by Kennung and refreshed by Aufzeichner on each tick: run
 * state, files, bytes, throughput, CPU share, note and tool.
 */
namespace Altavel.Kern.Aufzeichnung;

public sealed class Auftragsstand
{
    public string Kennung { get; set; } = "";
    public bool Laeuft { get; set; }
    public DateTime? Seit { get; set; }
    public int Dateien { get; set; }
    public long Bytes { get; set; }
    public double BytesJeSekunde { get; set; }
    public double Cpu { get; set; }
    public DateTime? Neueste { get; set; }
    public string Hinweis { get; set; } = "";
    public string Werkzeug { get; set; } = "";
}

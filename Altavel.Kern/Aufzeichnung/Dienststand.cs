/*
 * Serves as one snapshot of the service: jobs with statuses in matching order, adapters, capture
 * tools, default folder and free space. Stand leaves the update, collection-code and workstation
 * fields unset.
 */
using System.Text.Json.Serialization;

namespace Altavel.Kern.Aufzeichnung;

public sealed class Dienststand
{
    public string Version { get; set; } = "";
    public List<Auftrag> Auftraege { get; set; } = [];
    public List<Auftragsstand> Staende { get; set; } = [];
    public List<Netzkarte> Netzkarten { get; set; } = [];
    public string DumpcapVersion { get; set; }
    public bool PktMon { get; set; }
    public string StandardOrdner { get; set; } = "";
    public long FreiBytes { get; set; }
    public string UpdateVersion { get; set; }
    public string UpdateZustand { get; set; }
    public DateTime? SammelcodeBisUtc { get; set; }
    public int SammelcodeRest { get; set; }
    public List<Arbeitsplatz> Arbeitsplaetze { get; set; } = [];
}

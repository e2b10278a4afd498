using Microsoft.AspNetCore.Components;
using Altavel.Kern;
using Altavel.Kern.Aufzeichnung;
using Altavel.Oberflaeche.Dienste;

namespace Altavel.Oberflaeche.Seiten;

/// <summary>
/// Die Seite der Agenten: Hier wird der Aufzeichnungsdienst auf diesem Rechner eingerichtet (nach einmaliger
/// <c>Administrator</c>-Bestätigung). Sie zeigt diesen PC, die Server und ihre Arbeitsplätze mit Fassung,
/// Zustand und Anrufen von heute, zählt Lizenz, veraltete und nicht erreichbare Agenten und bietet
/// Aktualisieren, Öffnen und Austragen an.
/// </summary>
public partial class Agentenseite : ComponentBase, IDisposable
{
    [Inject] private Zustand Z { get; set; } = null!;

    /// <summary>
    /// Subscribes to state changes so the page re-renders whenever Zustand changes; Dispose must
    /// remove the same handler, or the service keeps the disposed component alive.
    /// </summary>
    protected override void OnInitialized() => Z.Geaendert += Neu;

    /// <summary>
    /// Geaendert may fire off the render thread, so StateHasChanged is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void Neu() => InvokeAsync(StateHasChanged);

    public void Dispose() => Z.Geaendert -= Neu;

    /// <summary>
    /// A server counts as a collector when its state lists at least one workstation.
    /// </summary>
    private static string Rollentext(Agentenzeile a) => a.Rolle switch
    {
        Agentenrolle.DieserPc => Sprache.T("Dieser PC"),
        Agentenrolle.Server => a.Server?.Stand?.Arbeitsplaetze.Count > 0
            ? Sprache.T("Server · Sammeldienst") : Sprache.T("Server"),
        _ => Sprache.T("Arbeitsplatz · über {0}", a.Ueber),
    };

    /// <summary>
    /// Tooltip for outdated rows; workstations get new versions only through the setup.
    /// </summary>
    private static string Veraltettitel(Agentenzeile a) => a.Rolle switch
    {
        Agentenrolle.DieserPc => Sprache.T("Der Dienst läuft noch mit Version {0}", a.Fassung),
        Agentenrolle.Server => Sprache.T("Neuere Fassung verfügbar"),
        _ => Sprache.T("Arbeitsplätze bekommen neue Fassungen über das Setup (still verteilbar)"),
    };
}

using Microsoft.AspNetCore.Components;
using Altavel.Oberflaeche.Dienste;

namespace Altavel.Oberflaeche.Seiten;

/// <summary>
/// Der leere Anruf: die Mitte, solange kein Anruf gewählt ist. Ohne geladenen
/// Bericht trägt sie die große Aufforderung "Öffnen …", ohne gültige Lizenz
/// stattdessen den Beispiel-Mitschnitt; ist ein Bericht geladen, führt sie zur
/// Anrufliste. Sie hört auf die Meldung des Zustands und zeichnet sich dann neu.
/// </summary>
public partial class Leeranruf : ComponentBase, IDisposable
{
    [Inject] private Zustand Z { get; set; } = default!;

    protected override void OnInitialized()
    {
        Z.Geaendert += Neu;
    }

    /// <summary>
    /// The state event may fire off the render thread, so the redraw is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void Neu() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        // Unsubscribing keeps the long-lived state from holding and redrawing a disposed
        // component.
        Z.Geaendert -= Neu;
    }
}

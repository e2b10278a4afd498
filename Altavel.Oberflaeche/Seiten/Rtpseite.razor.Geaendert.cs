/*
 * Re-renders the page whenever the shared state raises `Geaendert`, subscribing on init and
 * unsubscribing on dispose; `InvokeAsync` runs the render on the component's dispatcher.
 */
using System;
using Microsoft.AspNetCore.Components;
using Altavel.Oberflaeche.Dienste;

namespace Altavel.Oberflaeche.Seiten;

public partial class Rtpseite : ComponentBase, IDisposable
{
    protected override void OnInitialized() => Z.Geaendert += Neu;

    private void Neu() => InvokeAsync(StateHasChanged);

    public void Dispose() => Z.Geaendert -= Neu;
}

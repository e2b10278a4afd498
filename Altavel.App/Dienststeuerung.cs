using System.ServiceProcess;

namespace Altavel.App;

/// <summary>
/// Startet und hält den installierten Aufzeichnungsdienst an, wie es
/// <see cref="Altavel.Kern.Einstellungen.DienstMitAltavelAnhalten"/> verlangt. Fehler schluckt sie:
/// ohne Dienst oder ohne Recht bleibt alles, wie es ist.
/// </summary>
public static class Dienststeuerung
{
    public static void Starten()
    {
        try
        {
            using var dienst = new ServiceController(Altavel.Agent.Programm.Dienstname);
            if (dienst.Status is ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending) dienst.Start();
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or PlatformNotSupportedException) { }
    }

    public static void Anhalten()
    {
        try
        {
            using var dienst = new ServiceController(Altavel.Agent.Programm.Dienstname);
            if (dienst.CanStop) dienst.Stop();
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or PlatformNotSupportedException) { }
    }
}

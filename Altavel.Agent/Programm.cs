using System.Net.Sockets;
using Altavel.Kern.Aufzeichnung;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Altavel.Agent;

/// <summary>
/// Der Aufzeichnungsdienst: unter Windows ein Dienst, sonst ein Programm in der Konsole.
/// Befehle: --einrichten, --koppeln CODE, --port N, --entfernen, --still; unter dem Namen eines
/// Server- oder Arbeitsplatz-Installers richtet er sich mit Code und Port aus dem Namen ein.
/// </summary>
public static class Programm
{
    public const string Dienstname = "AltavelAgent";

    public static async Task<int> Main(string[] args)
    {
        var ordner = Aufzeichner.Datenordner;
        if (Einrichtung.Lesen(args, Environment.ProcessPath) is { } einrichtung)
        {
            return Einrichtung.Ausfuehren(einrichtung, ordner);
        }
        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(o => o.ServiceName = Dienstname);
        builder.Services.AddHostedService(d => new Dienst(ordner, d.GetRequiredService<IHostApplicationLifetime>()));
        await builder.Build().RunAsync();
        return Environment.ExitCode;
    }

    /// <summary>Der laufende Dienst.</summary>
    private sealed class Dienst(string ordner, IHostApplicationLifetime leben) : BackgroundService
    {
        protected override async Task ExecuteAsync(CancellationToken abbruch)
        {
            try
            {
                await Lauf.AusfuehrenAsync(ordner, true, Console.Error.WriteLine, abbruch);
            }
            catch (SocketException e)
            {
                // A busy network port is said at start, and the agent ends with code 1.
                Console.Error.WriteLine($"Port {Agenteinstellungen.Laden(ordner).Port}: {e.Message}");
                Environment.ExitCode = 1;
                leben.StopApplication();
            }
        }
    }
}

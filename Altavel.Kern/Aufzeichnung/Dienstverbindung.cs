using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace Altavel.Kern.Aufzeichnung;

/// <summary>
/// Der Kanal zwischen Oberfläche und Aufzeichnungsdienst auf demselben Rechner: eine benannte
/// Pipe, je Richtung eine JSON-Zeile.
/// </summary>
public static class Dienstverbindung
{
    private const string Name = "Altavel.Aufzeichnung";

    /// <summary>
    /// Fragt den Dienst; null, wenn er sich nicht rechtzeitig meldet. Ist er verbunden, wird auf
    /// seine Antwort gewartet, so lange die Arbeit dauert.
    /// </summary>
    public static async Task<Dienstantwort?> SendenAsync(Dienstanfrage anfrage, int millisekunden, CancellationToken abbruch = default)
    {
        using var zeit = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
        zeit.CancelAfter(millisekunden);
        try
        {
            await using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(zeit.Token);
            await Zeilen.SchreibenAsync(pipe, JsonSerializer.Serialize(anfrage), abbruch);
            var zeile = await Zeilen.LesenAsync(pipe, abbruch);
            return zeile is null ? null : JsonSerializer.Deserialize<Dienstantwort>(zeile);
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or TimeoutException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Wer die Pipe nutzen darf: angemeldete Benutzer lesen und schreiben, denn die Oberfläche läuft
    /// ohne Adminrechte und der Dienst als LocalSystem; der Dienst selbst darf alles.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static PipeSecurity Zugriff()
    {
        var zugriff = new PipeSecurity();
        zugriff.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        zugriff.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!, PipeAccessRights.FullControl, AccessControlType.Allow));
        return zugriff;
    }

    /// <summary>Bedient den Kanal, bis abgebrochen wird: jede Verbindung eine Anfrage, eine Antwort.</summary>
    public static async Task LauschenAsync(Func<Dienstanfrage, Task<Dienstantwort>> verarbeiten, Action<string> protokoll, CancellationToken abbruch)
    {
        while (!abbruch.IsCancellationRequested)
        {
            var pipe = OperatingSystem.IsWindows()
                ? NamedPipeServerStreamAcl.Create(Name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, Zugriff())
                : new NamedPipeServerStream(Name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await pipe.WaitForConnectionAsync(abbruch);
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync();
                return;
            }
            _ = Task.Run(async () =>
            {
                await using var verbunden = pipe;
                try
                {
                    var zeile = await Zeilen.LesenAsync(verbunden, abbruch);
                    if (zeile is null) return;
                    Dienstantwort antwort;
                    try { antwort = await verarbeiten(JsonSerializer.Deserialize<Dienstanfrage>(zeile) ?? new Dienstanfrage()); }
                    catch (Exception e) when (e is JsonException or IOException or ArgumentException or InvalidOperationException or UnauthorizedAccessException)
                    {
                        antwort = new Dienstantwort { Ok = false, Fehler = e.Message };
                    }
                    await Zeilen.SchreibenAsync(verbunden, JsonSerializer.Serialize(antwort), abbruch);
                }
                catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException)
                {
                    protokoll("Dienstverbindung: " + e.Message);
                }
            }, CancellationToken.None);
        }
    }
}

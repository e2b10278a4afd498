/*
 * Serves one file over a bare-bones HTTP/1.1 listener until the deadline passes or the object is
 * disposed. The constructor works out the request path and the file's SHA-256, starts the listener
 * and launches the accept loop. When the cancellation source's timer fires, it stops the listener,
 * which ends that loop. Each connection gets its own task that reads one request and answers
 * either 404 or the file.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Altavel.Kern.Aufzeichnung;

/// <summary>
/// Bietet dem neuen Server die eigene Fassung per HTTP an: genau diese eine Datei unter ihrem
/// Namen, bis die Frist abläuft oder das Angebot geschlossen wird.
/// </summary>
public sealed class Installerangebot : IDisposable
{
    private readonly TcpListener _lauscher;
    private readonly CancellationTokenSource _ende;
    private readonly string _datei;

    /// <summary>Öffnet den Anschluss; ist er belegt, fliegt eine SocketException.</summary>
    public Installerangebot(string datei, string name, string code, int port, TimeSpan gueltig)
    {
        _datei = datei;
        // The name carries the code: under it the server fetches the installer.
        Pfad = "/" + Uri.EscapeDataString(name.Contains(code, StringComparison.OrdinalIgnoreCase) ? name : code + "-" + name);
        Sha256 = Fernupdate.Pruefsumme(datei);
        _lauscher = new TcpListener(IPAddress.Any, port);
        _lauscher.Start();
        // With port 0 the system picks a free port, so callers must read the bound port from here.
        LauschPort = ((IPEndPoint)_lauscher.LocalEndpoint).Port;
        _ende = new CancellationTokenSource(gueltig);
        // A pending accept fails once the listener stops, so the timeout alone ends BedienenAsync.
        _ende.Token.Register(() => _lauscher.Stop());
        _ = Task.Run(BedienenAsync);
    }

    public int LauschPort { get; }

    /// <summary>Der Pfad der Adresse, etwa /Altavel-Server-Box-ABCD-EFGH-JKMN.exe.</summary>
    public string Pfad { get; }

    public string Sha256 { get; }

    /// <summary>Die IPv4-Adressen der Netzwerkkarten dieses Rechners.</summary>
    public static IEnumerable<string> Adressen() => Aufzeichner.Netzkarten()
        .SelectMany(k => k.Adressen.Split(", "))
        .Where(a => IPAddress.TryParse(a, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork)
        .Distinct();

    private async Task BedienenAsync()
    {
        while (!_ende.IsCancellationRequested)
        {
            TcpClient kunde;
            try { kunde = await _lauscher.AcceptTcpClientAsync(_ende.Token); }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { return; }
            _ = Task.Run(async () =>
            {
                using var k = kunde;
                try
                {
                    var s = k.GetStream();
                    using var leser = new StreamReader(s, Encoding.ASCII, false, 1024, leaveOpen: true);
                    var zeile = (await leser.ReadLineAsync(_ende.Token) ?? "").Split(' ');
                    // Headers are read and discarded up to the blank line, or until the stream
                    // ends.
                    while (await leser.ReadLineAsync(_ende.Token) is { Length: > 0 }) { }
                    // The target is compared byte for byte, so any query string or differently
                    // escaped path gets 404.
                    if (zeile.Length < 2 || zeile[0] != "GET" || zeile[1] != Pfad)
                    {
                        await s.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"), _ende.Token);
                        return;
                    }
                    await using FileStream f = new(_datei, FileMode.Open, FileAccess.Read, FileShare.Read);
                    await s.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nContent-Length: {f.Length}\r\nConnection: close\r\n\r\n"), _ende.Token);
                    await f.CopyToAsync(s, _ende.Token);
                }
                catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException or SocketException) { }
            });
        }
    }

    public void Dispose()
    {
        // Cancelling first makes running transfers and the accept loop stop before the source is
        // disposed.
        _ende.Cancel();
        _lauscher.Stop();
        _ende.Dispose();
    }
}

using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Altavel.Kern.Aufzeichnung;

/// <summary>
/// Der Aufnehmerdienst im Netz. Jede Seite hat ein Zertifikat, aufgeschrieben beim Koppeln. Aufgebaut wird eine
/// TLS-Verbindung, in der sich jede Seite mit ihrem Zertifikat ausweist.
/// </summary>
public static class Netz
{
    /// <summary>
    /// Der Anschluss, auf dem er lauscht.
    /// </summary>
    public const int Port = 47823;

    /// <summary>
    /// Antwort is null whenever Fehler is set; ServerFingerabdruck is filled as soon as the server
    /// showed a certificate, even if the handshake then failed.
    /// </summary>
    public sealed record Ergebnis(Netzantwort? Antwort, string? ServerFingerabdruck, string? Fehler);

    /// <summary>
    /// Default options, shared by both sides, so property names must match exactly between PC and
    /// service.
    /// </summary>
    private static readonly JsonSerializerOptions Format = new();

    /// <summary>
    /// Eine Verbindung bedienen. TLS zuerst: wer sich nicht ausweist, bekommt keine Antwort.
    /// </summary>
    public static Task BedienenAsync(Stream roh, X509Certificate2 ausweis,
        Func<Netzanfrage, string, Netzantwort> verarbeiten, CancellationToken abbruch) =>
        BedienenAsync(roh, ausweis,
            (a, pc, _, _) => Task.FromResult(verarbeiten(a, pc)), abbruch);

    public static async Task BedienenAsync(Stream roh, X509Certificate2 ausweis,
        Func<Netzanfrage, string, Stream, CancellationToken, Task<Netzantwort>> verarbeiten, CancellationToken abbruch)
    {
        // The TLS stream owns the raw stream; disposing it in finally also closes the connection.
        var tls = new SslStream(roh, leaveInnerStreamOpen: false);
        try
        {
            await tls.AuthenticateAsServerAsync(ServerOptionen(ausweis), abbruch);

            // Checked again although ServerOptionen demands a certificate; without one there is no
            // fingerprint to pass on.
            var wer = tls.RemoteCertificate;
            if (wer is null)
            {
                return;
            }
            // The fingerprint is the only identity handed to the handler; whether it belongs to a
            // paired PC is decided there, not here.
            var pc = Ausweis.Fingerabdruck(wer);

            // Exactly one request line per connection; a peer that closes before sending gets no
            // reply at all.
            var zeile = await Zeilen.LesenAsync(tls, abbruch);
            if (zeile is null)
            {
                return;
            }

            Netzantwort antwort;
            try
            {
                // A literal "null" line becomes an empty request rather than a null reference for
                // the handler.
                var anfrage = JsonSerializer.Deserialize<Netzanfrage>(zeile, Format) ?? new Netzanfrage();
                antwort = await verarbeiten(anfrage, pc, tls, abbruch);
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or ArgumentException)
            {
                antwort = new Netzantwort { Ok = false, Fehler = ex.Message };
            }

            // The header line goes out before any file bytes, so the client can read it with
            // Zeilen.LesenAsync and then take the rest of the stream raw.
            await Zeilen.SchreibenAsync(tls, JsonSerializer.Serialize(antwort, Format), abbruch);

            if (antwort is { Ok: true, Senden: { } pfad })
            {
                // FileShare.ReadWrite and Delete let a running capture keep writing or pruning
                // remove the file while it is being sent.
                await using var datei = new FileStream(pfad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536);
                // Resumes from the offset in the reply, so an interrupted download need not start
                // from zero.
                datei.Position = antwort.StartIntern;
                await datei.CopyToAsync(tls, 65536, abbruch);
                await tls.FlushAsync(abbruch);
            }

            // A graceful close_notify is best effort; a peer that already left must not turn the
            // finished reply into an error.
            try { await tls.ShutdownAsync(); } catch (Exception ex) when (ex is IOException or InvalidOperationException) { }
        }
        finally
        {
            await tls.DisposeAsync();
        }
    }

    private static SslServerAuthenticationOptions ServerOptionen(X509Certificate2 ausweis) => new()
    {
        ServerCertificate = ausweis,
        // Die Pflicht: ohne Ausweis redet hier niemand mit.
        ClientCertificateRequired = true,
        // Hier zählt nur, dass ein Ausweis da ist — ob die Gegenstelle gekoppelt ist, entscheidet ihr Fingerabdruck.
        RemoteCertificateValidationCallback = (_, cert, _, _) => cert is not null,
        EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
        // Ein Ausweis, den der PC selbst angelegt hat — es gibt keine Stelle, die man fragen könnte, ob er zurückgezogen ist.
        CertificateRevocationCheckMode = X509RevocationMode.NoCheck
    };

    /// <summary>
    /// Lauscht und bedient jede Verbindung einzeln, nebenläufig.
    /// </summary>
    public static Task LauschenAsync(int port, X509Certificate2 ausweis,
        Func<Netzanfrage, string, Netzantwort> verarbeiten,
        Action<string> protokoll, CancellationToken abbruch) =>
        LauschenAsync(port, ausweis,
            (a, pc, _, _) => Task.FromResult(verarbeiten(a, pc)), protokoll, abbruch);

    public static async Task LauschenAsync(int port, X509Certificate2 ausweis,
        Func<Netzanfrage, string, Stream, CancellationToken, Task<Netzantwort>> verarbeiten,
        Action<string> protokoll, CancellationToken abbruch)
    {
        // IPv6Any with DualMode accepts IPv4 clients as well, as mapped addresses, on one socket.
        var lauscher = new TcpListener(IPAddress.IPv6Any, port);
        lauscher.Server.DualMode = true;
        lauscher.Start();
        try
        {
            // Each accepted client runs detached, so one slow peer never blocks the next accept.
            while (!abbruch.IsCancellationRequested)
            {
                TcpClient kunde;
                try { kunde = await lauscher.AcceptTcpClientAsync(abbruch); }
                catch (OperationCanceledException) { return; }

                // CancellationToken.None lets a connection already accepted still start when
                // shutdown begins; the linked token inside stops it.
                _ = Task.Run(async () =>
                {
                    using var bedient = kunde;
                    using var zeit = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
                    // Eine Verbindung darf nicht ewig hängen bleiben, sonst bleibt ein Anschluss still offen.
                    zeit.CancelAfter(TimeSpan.FromHours(2));
                    try
                    {
                        await BedienenAsync(bedient.GetStream(), ausweis, verarbeiten, zeit.Token);
                    }
                    catch (Exception ex) when (ex is IOException or AuthenticationException or OperationCanceledException
                                                or SocketException or ObjectDisposedException)
                    {
                        // Ein verschwundener Partner oder ein gefallener Handschlag ist keine Störung des Dienstes.
                        protokoll($"Netz {kunde.Client.RemoteEndPoint}: {ex.Message}");
                    }
                }, CancellationToken.None);
            }
        }
        finally
        {
            // Stopping the listener does not close connections already handed to their tasks.
            lauscher.Stop();
        }
    }

    /// <summary>
    /// Einen Dienst im Netz fragen. Ist der Fingerabdruck vom Koppeln angegeben, muss der Server genau dieses
    /// Zertifikat zeigen.
    /// </summary>
    public static async Task<Ergebnis> SendenAsync(
        string adresse, int port, X509Certificate2 ausweis, string? erwartet, Netzanfrage anfrage,
        Func<Stream, Netzantwort, Task>? daten = null, TimeSpan? verbindenZeit = null, CancellationToken abbruch = default,
        Func<Stream, Task>? hochladen = null)
    {
        // Set inside the validation callback, so it is known even when the handshake fails and the
        // catch blocks can report it.
        string? server = null;
        try
        {
            using var tcp = new TcpClient(AddressFamily.InterNetworkV6);
            tcp.Client.DualMode = true;
            using var zeit = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
            // The timeout covers the whole exchange, not only the connect: every later await uses
            // zeit.Token or abbruch, so a transfer longer than this is cut off only if it uses
            // zeit.Token.
            zeit.CancelAfter(verbindenZeit ?? TimeSpan.FromSeconds(4));
            await tcp.ConnectAsync(adresse, port, zeit.Token);

            var tls = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
            try
            {
                // Uses abbruch, not zeit.Token, so the handshake is bounded only by the caller's
                // token.
                await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = "altavel",
                    ClientCertificates = [ausweis],
                    LocalCertificateSelectionCallback = (_, _, _, _, _) => ausweis,
                    // Hier fällt die Entscheidung: wer sich ausweist, ist der Server mit dem gekoppelten Zertifikat —
                    // ein anderer bekommt keine Antwort, und der Handschlag bricht.
                    RemoteCertificateValidationCallback = (_, cert, _, _) =>
                    {
                        if (cert is null)
                        {
                            return false;
                        }
                        server = Ausweis.Fingerabdruck(cert);
                        // With erwartet null, any certificate is accepted; this is the first
                        // contact, when there is no fingerprint to compare yet.
                        return erwartet is null || string.Equals(server, erwartet, StringComparison.OrdinalIgnoreCase);
                    },
                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck
                }, abbruch);

                await Zeilen.SchreibenAsync(tls, JsonSerializer.Serialize(anfrage, Format), abbruch);

                if (hochladen is not null)
                {
                    // The upload follows the request line directly on the same stream, before the
                    // reply is read.
                    await hochladen(tls);
                    await tls.FlushAsync(abbruch);
                }

                var zeile = await Zeilen.LesenAsync(tls, abbruch);
                if (zeile is null)
                {
                    return new Ergebnis(null, server, "Keine Antwort");
                }

                var antwort = JsonSerializer.Deserialize<Netzantwort>(zeile, Format);
                if (antwort is { Ok: true } && daten is not null)
                {
                    await daten(tls, antwort);
                }
                return new Ergebnis(antwort, server, antwort is null ? "Keine Antwort" : null);
            }
            finally
            {
                await tls.DisposeAsync();
            }
        }
        catch (AuthenticationException ex) when (erwartet is not null && server is not null
                                                  && !string.Equals(server, erwartet, StringComparison.OrdinalIgnoreCase))
        {
            // Der Handschlag ist an einem fremden Zertifikat gescheitert.
            return new Ergebnis(null, server, "Der Server hat ein anderes Zertifikat als beim Koppeln — neu koppeln");
        }
        catch (Exception ex) when (ex is IOException or SocketException or AuthenticationException
                                    or OperationCanceledException or JsonException or ObjectDisposedException)
        {
            // A cancellation not requested by the caller can only come from the internal timeout,
            // e.g. after 4 s without a connection.
            return new Ergebnis(null, server,
                ex is OperationCanceledException && !abbruch.IsCancellationRequested ? "Nicht erreichbar" : ex.Message);
        }
    }
}

static class Zeilen
{
    public static async Task SchreibenAsync(Stream s, string text, CancellationToken abbruch)
    {
        // The JSON is written without indentation, so it contains no raw newline and one "\n" ends
        // the message.
        await s.WriteAsync(Encoding.UTF8.GetBytes(text + "\n"), abbruch);
        await s.FlushAsync(abbruch);
    }

    /// <summary>
    /// Eine Zeile lesen — Byte für Byte bis ans Zeilenende, damit nichts von dem verloren geht, was danach im Strom
    /// folgt. Grenze weit über jeder Antwort, die hierher gehört.
    /// </summary>
    public static async Task<string?> LesenAsync(Stream s, CancellationToken abbruch)
    {
        // 16 MiB; longer input is returned cut off at that length, and the next read continues
        // mid-line.
        const int Grenze = 16 * 1024 * 1024;
        var puffer = new MemoryStream();
        // One byte per read is slow but never pulls bytes of a following file transfer into this
        // buffer.
        var b = new byte[1];
        while (puffer.Length < Grenze)
        {
            if (await s.ReadAsync(b, abbruch) <= 0)
            {
                break;
            }
            if (b[0] == '\n')
            {
                return Encoding.UTF8.GetString(puffer.ToArray());
            }
            puffer.WriteByte(b[0]);
        }
        // A line cut off by end of stream is still returned; only an empty remainder counts as no
        // line.
        return puffer.Length > 0 ? Encoding.UTF8.GetString(puffer.ToArray()) : null;
    }
}

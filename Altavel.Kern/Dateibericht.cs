/*
 * Holds the results of one run: init-only totals and time bounds set at construction, and lists
 * that callers fill afterwards, with three counts derived from the calls' verdicts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Altavel.Kern.Verschluesselung;

namespace Altavel.Kern;

public sealed class Dateibericht
{
    /// <summary>
    /// Get-only lists can't be replaced, only filled in place.
    /// </summary>
    public List<string> Dateien { get; } = new();
    public long Bytes { get; init; }
    public DateTime? Von { get; init; }
    public DateTime? Bis { get; init; }
    public TimeSpan Lesezeit { get; init; }

    public List<Anrufzeile> Anrufe { get; } = new();
    public List<RtpStream> Streams { get; } = new();
    /// <summary>
    /// Recomputed on every read by scanning Anrufe, so these counts always match the current list.
    /// </summary>
    public int Gut => Anrufe.Count(a => a.Urteil == Urteil.Gut);
    public int Maessig => Anrufe.Count(a => a.Urteil == Urteil.Maessig);
    public int Schlecht => Anrufe.Count(a => a.Urteil == Urteil.Schlecht);
    public List<string> Mitschnitte { get; } = new();

    public List<SipPacket> Sip { get; } = new();
    public List<Tlsverbindung> Verbindungen { get; } = new();
    public string Server { get; init; } = "";
}

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Altavel.Kern;
using Altavel.Kern.Verschluesselung;
using Altavel.Oberflaeche.Dienste;

namespace Altavel.Oberflaeche.Seiten;

/// <summary>Der Kopf eines Anrufs: die Eckdaten, die Schilder ⚿ — und der Start des Anhörens.</summary>
public partial class Anrufkopf : ComponentBase, IDisposable
{
    [Inject] private Zustand Z { get; set; } = null!;
    /// <summary>Ob die Analyse mindestens einen abspielbaren Stream enthält.</summary>
    private bool Spielbar => Z.Analyse?.Streams.Any(s => s.Spielbar) == true;
    /// <summary>
    /// Die Schilder zur Verschlüsselung: <b>SIP über TLS</b>, <b>SIP über WebSocket</b> und
    /// <b>SRTP</b> bzw. DTLS-SRTP — offen, sobald entschlüsselt wurde, sonst geschlossen.
    /// </summary>
    private IEnumerable<(string Titel, bool Offen, string Hin)> Schilder(Anrufzeile z)
    {
        var sip = Zustand.Dialoge(z).SelectMany(d => d.Messages).ToList();
        var tls = sip.Select(m => m.Tls).FirstOrDefault(t => t.Length > 0);
        if (tls != null)
        {
            // Counts legs with at least one TLS message; if every leg has one the hint says fully
            // decrypted, otherwise e.g. "on 2 of 3 legs".
            int vier = Zustand.Dialoge(z).Count(d => d.Messages.Any(m => m.Tls.Length > 0)),
                alle = Zustand.Dialoge(z).Count();
            yield return ("SIP " + tls, true,
                vier == alle ? Sprache.T("SIP über TLS — entschlüsselt")
                             : Sprache.T("SIP über TLS auf {0} von {1} Beinen", vier, alle));
        }
        if (sip.Any(m => m.Websocket))
            yield return ("SIP WebSocket", true,
                Sprache.T("SIP über WebSocket — so melden sich Browser-Telefone (WebRTC) an"));
        var dtls = Z.Analyse?.Daten?.Dtls ?? new List<Dtlshandshake>();
        // A crypto suite from SDP wins; without one, any DTLS handshake still yields a DTLS-SRTP
        // badge.
        var srtp = sip.Select(m => m.Srtp).FirstOrDefault(s => s.Length > 0)
            ?? (dtls.Count > 0 ? "DTLS-SRTP" : null);
        // No SRTP and no DTLS means no media badge at all.
        if (srtp == null) yield break;
        var stand = Z.Analyse?.Daten?.Srtp.Values.ToList() ?? new List<Srtpstand>();
        bool dtlsArt = srtp.StartsWith("DTLS", StringComparison.Ordinal);
        // AES-named suites bring their key in the SDP and count as decrypted unless a stream stayed
        // shut with it; DTLS needs every recorded SRTP state decrypted, and an empty state list
        // keeps the badge closed.
        var offen = (srtp.StartsWith("AES", StringComparison.Ordinal) && stand.All(s => s.Entschluesselt))
            || (dtlsArt && stand.Count > 0 && stand.All(s => s.Entschluesselt));
        string version = dtls.Select(h => h.Version).FirstOrDefault(v => v.Length > 0) ?? "";
        string hin = offen
            ? dtlsArt ? Sprache.T("DTLS-SRTP ({0}) — Schlüssel aus dem Schlüsselprotokoll, Ton entschlüsselt", version)
                      : Sprache.T("SRTP — Schlüssel aus dem SDP, Ton entschlüsselt")
            : dtlsArt ? Sprache.T("DTLS-SRTP: Schlüssel nur über ein Schlüsselprotokoll des Endgeräts")
                      : Sprache.T("SRTP ohne passenden Schlüssel — Takt und Verlust messbar, Ton nicht");
        // Avoids titles like "SRTP SRTP"; DTLS names already carry their own prefix.
        string titel = srtp == "SRTP" || dtlsArt ? srtp : "SRTP " + srtp;
        // Ist der DTLS-SRTP-Kasten offen, nennt er die Suite, mit der entschlüsselt wurde.
        if (offen && dtlsArt)
        {
            string suite = stand.Select(s => s.Suite).FirstOrDefault();
            if (suite != null && suite.Length > 0)
                titel = "DTLS-SRTP " + suite;
        }
        yield return (titel, offen, hin);
    }

    private string Eckdaten(Anrufzeile z)
    {
        var teile = new List<string>();
        if (z.Zeit is { } t) teile.Add(t.ToString(Sprache.IstEnglisch ? "MM/dd/yyyy h:mm:ss tt" : "dd.MM.yyyy HH:mm:ss", Sprache.Kultur));
        // Duration only for answered calls; the hour field appears from 3600 s on, so 3725 s shows
        // 1:02:05 and 125 s shows 2:05.
        if (z.Angenommen) teile.Add(TimeSpan.FromSeconds(z.Dauer).ToString(z.Dauer >= 3600 ? @"h\:mm\:ss" : @"m\:ss"));
        // The analysis end reason takes precedence; the SIP code is shown only for unanswered
        // calls without one.
        if (Z.Analyse is { Schluss.Length: > 0 } a) teile.Add(a.Schluss);
        else if (!z.Angenommen && z.Schlusscode.Length > 0) teile.Add("SIP " + Anrufanalyse.SipText(z.Schlusscode));
        return string.Join(" · ", teile);
    }

    /// <summary>
    /// Re-renders on every state change; Dispose unsubscribes so the shared state holds no
    /// reference to a discarded component.
    /// </summary>
    protected override void OnInitialized() => Z.Geaendert += Neu;
    /// <summary>
    /// Change events may arrive off the render thread, hence InvokeAsync.
    /// </summary>
    private void Neu() => InvokeAsync(StateHasChanged);
    public void Dispose() => Z.Geaendert -= Neu;
}

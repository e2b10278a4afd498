using System.Diagnostics.CodeAnalysis;

using Altavel.Kern.Mitschnitt;

namespace Altavel.Kern;

/// <summary>
/// Eine Zeile im Leiter: eine Nachricht, eingeordnet in Zeit, Vermittlungsstelle,
/// Bein und Schwere.
/// </summary>
[ExcludeFromCodeCoverage]
public sealed record Leiterzeile(
    int Nummer,
    DateTime Zeit,
    int Von,
    int Nach,
    string Kurz,
    Sipnachricht Nachricht,
    int Bein,
    Schwere Schwere,
    double SeitBeginnSekunden)
{
    /// <summary>Trägt die Nachricht einen SDP-Anhang?</summary>
    public bool HatSdp => Nachricht.Sdp is { } sdp &&
        (sdp.Verbindung.Length > 0 || sdp.Medien.Count > 0);

    /// <summary>Ist die Nachricht eine Anfrage (sie trägt eine Methode)?</summary>
    public bool IstAnfrage => Nachricht.Methode.Length > 0;
}

/// <summary>Eine Vermittlungsstelle (Kopfzeile).</summary>
[ExcludeFromCodeCoverage]
public sealed record Leiterspalte(string Ip, string Name, bool IstServer);

/// <summary>Eine Zeile im SDP-Abgleich.</summary>
[ExcludeFromCodeCoverage]
public sealed record Sdpzeile(string Feld, string Angebot, string Antwort, bool Abweichend);

namespace Altavel.Kern;

/// <summary>Woraus ein Anruf stammt.</summary>
public enum Anrufart
{
    Signalisierung,
    Chromestatistik,
    Webrtc,
    Nebenanschluss,
}

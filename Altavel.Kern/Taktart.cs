namespace Altavel.Kern;

/// <summary>Art eines Feldes im RTP-Streifen; der Name wird zur CSS-Klasse feld-….</summary>
public enum Taktart
{
    Gut,
    Verlust,
    ZuSpaet,
    Sendepause,
    LueckeImMitschnitt,
}

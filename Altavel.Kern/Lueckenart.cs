namespace Altavel.Kern;

/// <summary>Art einer Lücke im Stream.</summary>
public enum Lueckenart
{
    Verlust,
    Sendepause,
    Gestaut,
}

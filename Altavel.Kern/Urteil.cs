namespace Altavel.Kern;

/// <summary>Das Urteil über einen Anruf, vom besten zum schlechtesten geordnet.</summary>
public enum Urteil
{
    Unbewertet,
    Gut,
    Maessig,
    Schlecht,
}

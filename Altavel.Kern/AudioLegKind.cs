namespace Altavel.Kern;

/// <summary>Welches Bein eines Anrufs ein Dialog oder Stream trägt.</summary>
public enum AudioLegKind
{
    None,
}

namespace Altavel.Kern;

/// <summary>Which leg of a call a dialog or stream carries.</summary>
public enum AudioLegKind
{
    None,
}

namespace Altavel.Kern;

/// <summary>Quality class of a stream or call; unrated streams keep Unknown.</summary>
public enum QualityRating
{
    Unknown,
    Good,
    Fair,
    Poor,
    Bad,
}

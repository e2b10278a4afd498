namespace Altavel.Kern;

/// <summary>Die Güteklasse eines Streams oder Anrufs; ein unbewerteter Stream behält Unknown.</summary>
public enum QualityRating
{
    Unknown,
    Good,
    Fair,
    Poor,
    Bad,
}

/*
 * Converts epoch seconds to local time at millisecond precision, or returns null when the value is
 * out of range.
 */
namespace Altavel.Kern.Mitschnitt;

public static class Zeit
{
    public static DateTime? Aus(double epoche)
    {
        try
        {
            return DateTimeOffset.FromUnixTimeMilliseconds((long)(epoche * 1000)).LocalDateTime;
        }
        catch (ArgumentOutOfRangeException) { return null; }
    }
}

/*
 * Converts times that the GTP database stores as UTC clock values without a DateTimeKind into
 * German local time, daylight saving included, using a Berlin zone resolved once.
 */
namespace VALRELIO.Helpers;

/// <summary>Uhrzeiten der GTP-Datenbank (UTC-Wandzeit, unspezifiziert) → Deutschland.</summary>
public static class GermanTime
{
    private static readonly TimeZoneInfo Berlin = ResolveBerlin();

    public static DateTime FromUtc(DateTime utcWallClock)
    {
        // The default DateTime is returned as it is, without conversion.
        if (utcWallClock == default)
            return utcWallClock;

        // SpecifyKind reinterprets the stored ticks as UTC whatever Kind they arrive with. For
        // example, 12:00 becomes 13:00 in winter and 14:00 in summer.
        return TimeZoneInfo.ConvertTimeFromUtc(
            DateTime.SpecifyKind(utcWallClock, DateTimeKind.Utc),
            Berlin);
    }

    public static DateTime? FromUtc(DateTime? utcWallClock)
    {
        if (!utcWallClock.HasValue)
            return null;
        return FromUtc(utcWallClock.Value);
    }

    private static TimeZoneInfo ResolveBerlin()
    {
        try
        {
            // Tries the Windows zone id first, then the IANA id. If both fail, the exception
            // escapes the static initializer and the first use of the class throws
            // TypeInitializationException.
            return TimeZoneInfo.FindSystemTimeZoneById("W. Europe Standard Time");
        }
        catch (TimeZoneNotFoundException)
        {
            return TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");
        }
        catch (InvalidTimeZoneException)
        {
            return TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");
        }
    }
}

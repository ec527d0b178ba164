using System.Globalization;

namespace DateTimeSupport;

public static class DateTimeOffsetExtensions
{
    // UNIX, and I presume other db systems do not store date/time in anything more precise than milliseconds,
    // so we operate on that basis to reduce subsequent conversion pain:
    public static DateTimeOffset TruncateToMillis(this DateTimeOffset date)
    {
        // FromUnixTimeMilliseconds returns offset zero, so the result is UTC whatever the input
        // offset was.
        return DateTimeOffset.FromUnixTimeMilliseconds(date.ToUnixTimeMilliseconds());
    }

    // In .NET, the granularity of date-time values is 100 nanoseconds (1 tick):
    public static DateTimeOffset TruncateToMicros(this DateTimeOffset value)
    {
        // There are 10 ticks per microsecond, so ticks ending in ...1234567 become ...1234560. The
        // offset is kept.
        return new DateTimeOffset(value.Ticks - (value.Ticks % 10), value.Offset);
    }

    // Useful for converting a date/time into a string for sortable dates used with MariaDb, Kafka, custom loggerProvider, etc.
    public static string ToIsoString(this DateTimeOffset date)
    {
        // Six fractional digits match the microsecond precision from TruncateToMicros.
        return date.ToUniversalTime()
            .ToString(format: "yyyy-MM-ddTHH:mm:ss.ffffffZ", formatProvider: CultureInfo.InvariantCulture);
    }

    public static string ToLogFormat(this DateTimeOffset date)
    {
        // Good log format, works well for sorting in MC and compared strings
        return date.ToUniversalTime().ToString("yyyy.MM.dd-HH.mm.ss.fff", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Must use the same pattern as ToLogFormat. AssumeUniversal reads the text as UTC, which is
    /// what ToLogFormat writes.
    /// </summary>
    public static bool TryParseLogFormat(this string input, out DateTimeOffset result)
    {
        return DateTimeOffset.TryParseExact(
            input,
            "yyyy.MM.dd-HH.mm.ss.fff",
            DateTimeFormatInfo.InvariantInfo,
            DateTimeStyles.AssumeUniversal,
            out result
        );
    }

    // Convert to long or ulong as appropriate for needs (e.g., Kafka)
    public static ulong ToFileTimeUlong(this DateTimeOffset date)
    {
        // ToFileTime throws ArgumentOutOfRangeException for times before the Windows file-time
        // epoch, so the cast never sees a negative value.
        return (ulong)date.ToFileTime();
    }
}

public interface ITimeSource
{
    TimeProvider TimeProvider { get; }
    DateTimeOffset UtcNow();
    DateTimeOffset Now();
}

public class SystemTimeSource : ITimeSource
{
    public static readonly SystemTimeSource Instance = new SystemTimeSource();

    // Prevent other classes from creating their own instance
    private SystemTimeSource()
    {
    }

    public TimeProvider TimeProvider => TimeProvider.System;

    public DateTimeOffset UtcNow()
    {
        // Restrict precision to microseconds (.NET internally provides 100 nanosecond precision (10x finer)
        return DateTimeOffset.UtcNow.TruncateToMicros();
    }

    public DateTimeOffset Now()
    {
        // Keeps the local offset, unlike UtcNow.
        return DateTimeOffset.Now.TruncateToMicros();
    }
}

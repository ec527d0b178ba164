/*
 * Converts between byte counts and decimal units, which are powers of 1000 rather than 1024. The
 * From methods multiply and cast to long, and the To methods divide as double.
 */
namespace Prelude;

public static class ByteSize
{
    public static readonly int OneKiloByte = 1000;
    public static readonly int OneMegaByte = 1000 * OneKiloByte;
    public static readonly int OneGigaByte = 1000 * OneMegaByte;
    /// <summary>
    /// 1000L forces long arithmetic, because OneGigaByte times 1000 would overflow int.
    /// </summary>
    public static readonly long OneTeraByte = 1000L * OneGigaByte;
    public static readonly long OnePetaByte = 1000L * OneTeraByte;

    public static long FromKiloBytes(double size)
    {
        // The cast truncates toward zero, so fractions of a byte are dropped: 1.2345 kB gives
        // 1234.
        return (long)(OneKiloByte * size);
    }

    public static long FromMegaBytes(double size)
    {
        return (long)(OneMegaByte * size);
    }

    public static long FromGigaBytes(double size)
    {
        return (long)(OneGigaByte * size);
    }

    public static long FromTeraBytes(double size)
    {
        return (long)(OneTeraByte * size);
    }

    public static double ToKiloBytes(long bytes)
    {
        return ((double)bytes) / OneKiloByte;
    }

    /// <summary>
    /// Only this overload is an extension method, so a long can be written as bytes.ToMegaBytes().
    /// </summary>
    public static double ToMegaBytes(this long bytes)
    {
        return ((double)bytes) / OneMegaByte;
    }

    public static double ToMegaBytes(ulong bytes)
    {
        return ((double)bytes) / OneMegaByte;
    }

    public static double ToGigaBytes(long bytes)
    {
        return ((double)bytes) / OneGigaByte;
    }

    public static double ToTeraBytes(long bytes)
    {
        return ((double)bytes) / OneTeraByte;
    }
}

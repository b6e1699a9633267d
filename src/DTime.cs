using System;
using System.Globalization;

/// <summary>
/// A date and time value held by reference, so a missing date is null. Text forms use the
/// invariant culture, and a null DTime formats as "".
/// </summary>
public class DTime
{
    private DateTime value_;

    public DTime(DateTime value)
    {
        value_ = value;
    }

    public DateTime Value { get { return value_; } }

    public DateTime Date { get { return value_.Date; } }

    public static DTime Now { get { return new DTime(DateTime.Now); } }

    public static DTime Today { get { return new DTime(DateTime.Today); } }

    public static implicit operator DTime(DateTime value)
    {
        return new DTime(value);
    }

    public static string ToMMddyyyy(DTime d, string sep)
    {
        return d == null ? "" : string.Format(CultureInfo.InvariantCulture, "{0:MM}{1}{0:dd}{1}{0:yyyy}", d.Value, sep);
    }

    public static string Toyyyy_MM_ddHHmmSS(DTime d, string sep)
    {
        return d == null ? "" : string.Format(CultureInfo.InvariantCulture, "{0:yyyy}{1}{0:MM}{1}{0:dd} {0:HH}:{0:mm}:{0:ss}", d.Value, sep);
    }

    public static string ToTimeUID(DTime d)
    {
        return d == null ? "" : d.Value.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 12-hour time of day, e.g. "01:15 PM"; a span past 24 hours wraps to the next day.
    /// </summary>
    public static string ToPM_AM_Time(TimeSpan time)
    {
        return new DateTime(time.Ticks % TimeSpan.TicksPerDay).ToString("hh:mm tt", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// True when the two day ranges share a calendar day. Ends are inclusive and a null end is
    /// open.
    /// </summary>
    public static bool HasIntersection(DTime from1, DTime to1, DTime from2, DTime to2)
    {
        return (from1 == null || to2 == null || from1.Date <= to2.Date) &&
               (from2 == null || to1 == null || from2.Date <= to1.Date);
    }

    public static bool IsBetween(DateTime d, DateTime from, DateTime to)
    {
        return from.Date <= d.Date && d.Date <= to.Date;
    }

    public static string IntervalText(DTime from, DTime to)
    {
        return ToMMddyyyy(from, "/") + " - " + ToMMddyyyy(to, "/");
    }
}

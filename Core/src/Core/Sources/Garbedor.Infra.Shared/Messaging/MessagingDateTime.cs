/*
 * Wraps a DateTime that is always held in UTC and gives it one fixed text form: seven fractional
 * digits and a Z suffix, using the invariant culture. It also provides parsing, equality, ordering
 * and comparison operators. The constructor normalizes every value, so all other members can
 * compare the stored UTC values directly.
 */
using System;
using System.Globalization;

namespace Garbedor.Shared.Messaging
{
  public class MessagingDateTime : IComparable<MessagingDateTime>, IComparable
  {
    private const string Format = "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'";
    private readonly DateTime dateTimeUtc;

    public MessagingDateTime(DateTime dateTime)
    {
      // Local times are converted to UTC. Utc and Unspecified values are only relabelled as UTC
      // without any shift, so an Unspecified 10:00 stays 10:00.
      dateTimeUtc = dateTime.Kind == DateTimeKind.Local ? dateTime.ToUniversalTime() : DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
    }

    public static MessagingDateTime Now
    {
      get { return new MessagingDateTime(DateTime.UtcNow); }
    }

    public DateTime ToDateTime()
    {
      return dateTimeUtc;
    }

    public static string FormatDateTime(DateTime dateTime)
    {
      return new MessagingDateTime(dateTime).ToString();
    }

    public override string ToString()
    {
      return dateTimeUtc.ToString(Format, CultureInfo.InvariantCulture);
    }

    public static MessagingDateTime Parse(string serialized)
    {
      if (string.IsNullOrEmpty(serialized))
        return null;

      // Surrounding double quotes are trimmed first, so a JSON-quoted value parses. Text without
      // zone information is read as UTC.
      return new MessagingDateTime(DateTime.Parse(serialized.Trim('"'), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal));
    }

    public int CompareTo(MessagingDateTime other)
    {
      // Any instance sorts after null.
      return other is null ? 1 : dateTimeUtc.CompareTo(other.dateTimeUtc);
    }

    public int CompareTo(object obj)
    {
      return CompareTo(obj as MessagingDateTime);
    }

    public override bool Equals(object obj)
    {
      return obj is MessagingDateTime other && dateTimeUtc == other.dateTimeUtc;
    }

    public override int GetHashCode()
    {
      return dateTimeUtc.GetHashCode();
    }

    public static bool operator <(MessagingDateTime a, MessagingDateTime b)
    {
      // Comparer.Default accepts null operands: null < value is true, and two nulls compare equal,
      // so none of the four operators is false.
      return Comparer<MessagingDateTime>.Default.Compare(a, b) < 0;
    }

    public static bool operator >(MessagingDateTime a, MessagingDateTime b)
    {
      return Comparer<MessagingDateTime>.Default.Compare(a, b) > 0;
    }

    public static bool operator <=(MessagingDateTime a, MessagingDateTime b)
    {
      return Comparer<MessagingDateTime>.Default.Compare(a, b) <= 0;
    }

    public static bool operator >=(MessagingDateTime a, MessagingDateTime b)
    {
      return Comparer<MessagingDateTime>.Default.Compare(a, b) >= 0;
    }
  }
}

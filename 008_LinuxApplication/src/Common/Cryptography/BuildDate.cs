/*
 * Wraps a DateTimeOffset as a build date that travels as a string of Unix seconds. Parse reads
 * such a string and ToString writes one, so the pair round-trips at whole-second precision.
 * Equality and hashing follow the stored instant, and PrettyPrint shows it in local time.
 */
using System;

namespace Obrinex.Common.Cryptography
{
  public class BuildDate
  {
    public BuildDate()
    {
      // UtcNow.Date keeps the UTC kind, so the default is today's midnight UTC with a zero offset.
      this.Date = new DateTimeOffset(DateTime.UtcNow.Date);
    }

    public BuildDate(DateTimeOffset date)
    {
      this.Date = date;
    }

    /// <summary>
    /// long.Parse throws on text that is not an integer; e.g. "86400" gives 1970-01-02T00:00Z.
    /// </summary>
    public static BuildDate Parse(string unix_timestamp_seconds)
    {
      var unix_timestamp = long.Parse(unix_timestamp_seconds);
      var date = DateTimeOffset.FromUnixTimeSeconds(unix_timestamp);
      return new BuildDate(date);
    }

    public override string ToString()
    {
      return this.Date.ToUnixTimeSeconds().ToString();
    }

    public string PrettyPrint(string format = "yyyy-MM-ddzzz")
    {
      return this.Date.ToLocalTime().ToString(format);
    }

    public static bool operator ==(BuildDate lhs, BuildDate rhs)
    {
      return ReferenceEquals(lhs, rhs) || ((object)lhs != null && (object)rhs != null && lhs.Date == rhs.Date);
    }

    public static bool operator !=(BuildDate lhs, BuildDate rhs)
    {
      return !(lhs == rhs);
    }

    /// <summary>
    /// Unlike ==, the ordering operators read Date directly, so both operands must be non-null.
    /// </summary>
    public static bool operator <(BuildDate lhs, BuildDate rhs)
    {
      return lhs.Date < rhs.Date;
    }

    public static bool operator >(BuildDate lhs, BuildDate rhs)
    {
      return lhs.Date > rhs.Date;
    }

    public DateTimeOffset Date { get; }

    public override bool Equals(object obj)
    {
      if ((object)this == obj)
        return true;

      if (obj == null)
        return false;

      var other = obj as BuildDate;
      if ((object)other == null)
        return false;

      return Date.Equals(other.Date);
    }

    public override int GetHashCode()
    {
      return Date.GetHashCode();
    }
  }
}

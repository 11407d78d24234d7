/*
 * Four-part version number (major.minor.build.revision) with value equality, text round-tripping
 * and ordering. ToString writes the parts joined by dots, and Parse reads that same form back, so
 * Parse(v.ToString()) == v. The ordering operators compare part by part, so the first part that
 * differs decides.
 */
using System;

namespace Garbedor.Shared.Messaging
{
  public struct ComposedVersion
  {
    private int major;
    private int minor;
    private int build;
    private int revision;

    public ComposedVersion(int major, int minor, int build, int revision)
    {
      this.major = major;
      this.minor = minor;
      this.build = build;
      this.revision = revision;
    }

    public override string ToString()
    {
      return string.Format("{0}.{1}.{2}.{3}", major, minor, build, revision);
    }

    public override bool Equals(object obj)
    {
      if (obj is ComposedVersion)
      {
        var other = (ComposedVersion)obj;
        return (major == other.major) && (minor == other.minor) && (build == other.build) && (revision == other.revision);
      }

      return false;
    }

    public override int GetHashCode()
    {
      return major + minor + build + revision;
    }


    public static ComposedVersion Parse(string serialized)
    {
      var firstIndexofDot = serialized.IndexOf('.');
      var secondIndexofDot = serialized.IndexOf('.', firstIndexofDot + 1);
      var thirdIndexofDot = serialized.IndexOf('.', secondIndexofDot + 1);
      var major = int.Parse(serialized.Substring(0, firstIndexofDot));
      var minor = int.Parse(serialized.Substring(firstIndexofDot + 1, secondIndexofDot - firstIndexofDot - 1));
      var build = int.Parse(serialized.Substring(secondIndexofDot + 1, thirdIndexofDot - secondIndexofDot - 1));
      var revision = int.Parse(serialized.Substring(thirdIndexofDot + 1));

      return new ComposedVersion(major, minor, build, revision);
    }


    public static bool operator ==(ComposedVersion a, ComposedVersion b)
    {
      return (a.major == b.major) && (a.minor == b.minor) && (a.build == b.build) && (a.revision == b.revision);
    }

    public static bool operator !=(ComposedVersion a, ComposedVersion b)
    {
      return !((a.major == b.major) && (a.minor == b.minor) && (a.build == b.build) && (a.revision == b.revision));
    }

    public static bool operator <(ComposedVersion a, ComposedVersion b)
    {
      if (a.major == b.major)
        if (a.minor == b.minor)
            if (a.build == b.build)
              return a.revision < b.revision;
            else
              return a.build < b.build;
        else
          return a.minor < b.minor;
      else
        return a.major < b.major;
    }

    public static bool operator >(ComposedVersion a, ComposedVersion b)
    {
      if (a.major == b.major)
        if (a.minor == b.minor)
            if (a.build == b.build)
              return a.revision > b.revision;
            else
              return a.build > b.build;
        else
          return a.minor > b.minor;
      else
        return a.major > b.major;
    }

    public static bool operator <=(ComposedVersion a, ComposedVersion b)
    {
      if (a.major == b.major)
        if (a.minor == b.minor)
          if (a.build == b.build)
            return a.revision <= b.revision;
          else
            return a.build <= b.build;
        else
          return a.minor <= b.minor;
      else
        return a.major <= b.major;
    }

    public static bool operator >=(ComposedVersion a, ComposedVersion b)
    {
      if (a.major == b.major)
        if (a.minor == b.minor)
          if (a.build == b.build)
            return a.revision >= b.revision;
          else
            return a.build >= b.build;
        else
          return a.minor >= b.minor;
      else
        return a.major >= b.major;
    }
  }
}

/*
 * Holds a version of up to four numeric parts, and VersionDataSize (1 to 4) decides how many of
 * them count. Parsing, formatting, byte serialization and every comparison look only at the first
 * VersionDataSize parts. The overloads that take another IQVersion throw unless both sizes match.
 * A version whose counted parts are all zero prints as "NA" or as a warning text set beforehand.
 */
namespace galnoria.com.iqCommLib;

public class IQVersion
{
  public uint Major { get; set; }
  public uint Minor { get; set; }
  public uint Revision { get; set; }
  public uint Build { get; set; }

  private const uint DefaultVersionDataSize = 4;

  /// <summary>
  /// Gets local member which set from outside and control which part of version are valid
  /// </summary>
  public uint VersionDataSize => _versionDataSize;

  /// <summary>
  /// Defaults to all four parts; the two-part constructor sets 2 and Parse sets the size it was
  /// given.
  /// </summary>
  private uint _versionDataSize = DefaultVersionDataSize;

  /// <summary>
  /// Empty means ToString prints "NA" for an all-zero version.
  /// </summary>
  private string _warningMessage = string.Empty;

  public IQVersion()
  {
    Major = 0; Minor = 0; Revision = 0; Build = 0; 
  }

  public IQVersion(uint major, uint minor)
  {
    Major = major; Minor = minor;
    _versionDataSize = 2;
  }

  public IQVersion(uint major, uint minor, uint revision, uint build)
  {
    Major = major; Minor = minor;
    Revision = revision; Build = build;
  }

  public IQVersion(IList<byte> list, uint versionDataSize = DefaultVersionDataSize)
  {
    Parse(list, versionDataSize);
  }

  /// <summary>
  /// Throws on an empty list, a size of 0, or a size above 4, and throws on index if the list is
  /// shorter than the size. Parts beyond the size keep their earlier values. For example, [3, 7]
  /// with size 2 gives Major 3 and Minor 7, printed "3.7". The size is stored only after every read
  /// succeeds.
  /// </summary>
  public void Parse<T>(IList<T> versionBytesList, uint versionDataSize = DefaultVersionDataSize)
  {
    if (versionBytesList.Count == 0 || versionDataSize == 0)
    {
      throw new ArgumentException($"Number of digits cannot be ZERO");
    }
    if (versionDataSize > DefaultVersionDataSize)
    { // More as 4 not supported
      throw new ArgumentException($"Number of digits cannot be greater as {DefaultVersionDataSize}, but {versionDataSize}");
    }
    Major = Convert.ToUInt32(versionBytesList[0]);
    if (versionDataSize > 1)
    {
      Minor = Convert.ToUInt32(versionBytesList[1]);
    }
    if (versionDataSize > 2)
    {
      Revision = Convert.ToUInt32(versionBytesList[2]);
    }
    if (versionDataSize > 3)
    {
      Build = Convert.ToUInt32(versionBytesList[3]);
    }
    _versionDataSize = versionDataSize;
  }
  /// <summary>
  /// Converts the array to a list, so the same checks and rules apply.
  /// </summary>
  public void Parse<T>(T[] versionBytesArray, uint versionDataSize = DefaultVersionDataSize)
  {
    this.Parse(versionBytesArray.ToList(), versionDataSize);
  }

  public override string ToString()
  {
    string version;
    // IsEqual honours the size, so with size 2, "0.0" prints "NA" even if Revision or Build is
    // nonzero.
    if (IsEqual(0, 0, 0, 0))
    { // NA
      if (string.IsNullOrEmpty(_warningMessage))
      {
        version = "NA";
      }
      else
      {
        version = _warningMessage;
      }
    }
    else
    {
      version = Major.ToString();

      if (_versionDataSize > 1)
      {
        version += $".{Minor.ToString()}";
      }
      if (_versionDataSize > 2)
      {
        version += $".{Revision.ToString()}";
      }
      if (_versionDataSize > 3)
      {
        version += $".{Build.ToString()}";
      }
    }
    return version;
  }

  /// <summary>
  /// Each (byte) cast keeps only the low 8 bits in an unchecked context, so a part of 300 is
  /// written as 44.
  /// </summary>
  public List<byte> ToList()
  {
    List<byte> list = new();

    list.Add((byte)Major);

    if (_versionDataSize > 1)
    {
      list.Add((byte)Minor);
    }
    if (_versionDataSize > 2)
    {
      list.Add((byte)Revision);
    }
    if (_versionDataSize > 3)
    {
      list.Add((byte)Build);
    }

    return list;
  }

  /// <summary>
  /// Checks equality first, so a version equal to the arguments counts before the ordering test is
  /// run.
  /// </summary>
  public bool IsEqualOrGreater(uint major, uint minor = 0, uint revision = 0, uint build = 0)
  {
    if (IsEqual(major, minor, revision, build))
    {
      return true;
    }
    if (isGreater(major, minor, revision, build))
    {
      return true;
    }

    return false;
  }

  /// <summary>
  /// Throws when the sizes differ, because parts counted on only one side could not be compared
  /// consistently.
  /// </summary>
  public bool IsEqualOrGreater(IQVersion version2Compare)
  {
    if (_versionDataSize != version2Compare.VersionDataSize)
    {
      throw new ArgumentException($"Version data size should be the same for comparation, but {_versionDataSize} != {version2Compare.VersionDataSize}");
    }
    return IsEqualOrGreater(version2Compare.Major, version2Compare.Minor, version2Compare.Revision, version2Compare.Build);
  }

  /// <summary>
  /// Any result other than "greater" is treated as less or equal.
  /// </summary>
  public bool IsLessOrEqual(uint major, uint minor = 0, uint revision = 0, uint build = 0)
  {
    if (IsEqual(major, minor, revision, build))
    {
      return true;
    }

    if (!isGreater(major, minor, revision, build))
    {
      return true;
    }
    return false;
  }

  public bool IsLessOrEqual(IQVersion version2Compare)
  {
    if (_versionDataSize != version2Compare.VersionDataSize)
    {
      throw new ArgumentException($"Version data size should be the same for comparation, but {_versionDataSize} != {version2Compare.VersionDataSize}");
    }
    return IsLessOrEqual(version2Compare.Major, version2Compare.Minor, version2Compare.Revision, version2Compare.Build);
  }

  public bool IsEqual(IQVersion version2Compare)
  {
    if (_versionDataSize != version2Compare.VersionDataSize)
    {
      throw new ArgumentException($"Version data size should be the same for comparation, but {_versionDataSize} != {version2Compare.VersionDataSize}");
    }
    return IsEqual(version2Compare.Major, version2Compare.Minor, version2Compare.Revision, version2Compare.Build);
  }

  /// <summary>
  /// Major is always compared, and later parts only up to the size; with size 2, version 1.2 equals
  /// (1, 2, 9, 9).
  /// </summary>
  public bool IsEqual(uint major, uint minor = 0, uint revision = 0, uint build = 0)
  {
    if (Major != major)
    {
      return false;
    }
    if (_versionDataSize > 1)
    {
      if (Minor != minor)
      {
        return false;
      }
    }
    if (_versionDataSize > 2)
    {
      if (Revision != revision)
      {
        return false;
      }
    }
    if (_versionDataSize > 3)
    {
      if (Build != build)
      {
        return false;
      }
    }
    return true;
  }

  /// <summary>
  /// The text shows only while every counted part is zero; any nonzero part restores the numeric
  /// form.
  /// </summary>
  public void SetWarningString(string warningMessage)
  {
    _warningMessage = warningMessage;
  }

  /// <summary>
  /// Compares part by part, and the first part that differs decides. For example, 1.5 against (1,
  /// 3): the majors are equal, then Minor 5 &gt; 3 returns true.
  /// </summary>
  private bool isGreater(uint major, uint minor = 0, uint revision = 0, uint build = 0)
  {
    // Compare major version
    if (Major > major)
    {
      return true;
    }
    else if (Major < major)
    {
      return false;
    }

    // Compare minor version
    if (_versionDataSize > 1)
    {
      if (Minor > minor)
      {
        return true;
      }
      else if (Minor < minor)
      {
        return false;
      }
    }
    else { return true; }

    // Compare revision version
    if (_versionDataSize > 2)
    {
      if (Revision > revision)
      {
        return true;
      }
      else if (Revision < revision)
      {
        return false;
      }
    }
    else { return true; }

    // Compare build version
    if (_versionDataSize > 3)
    {
      if (Build > build)
      {
        return true;
      }
      else if (Build < build)
      {
        return false;
      }
    }
    else { return true; }

    return false; // If all segments are equal greater is not applicable

  }
}

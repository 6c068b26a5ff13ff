namespace galnoria.com.iqCommLib
{
  /// <summary>
  /// A miniature version of System.Version
  /// </summary>
  public class IQVersion
  {
    private const uint DefaultVersionDataSize = 4;

    public uint Major { get; set; }
    public uint Minor { get; set; }
    public uint Revision { get; set; }
    public uint Build { get; set; }

    public uint VersionDataSize { get { return _versionDataSize; } }
    /// <summary>
    /// Counts how many of Major, Minor, Revision and Build are significant; the compare, ToString
    /// and ToList methods ignore the rest.
    /// </summary>
    private uint _versionDataSize = DefaultVersionDataSize;
    private string _warningMessage = string.Empty;

    public IQVersion()
    {
      Major = 0;
      Minor = 0;
      Revision = 0;
      Build = 0;
    }

    public IQVersion(uint major, uint minor)
    {
      Major = major;
      Minor = minor;
      // Only Major and Minor count for this instance, so it compares as equal only with versions
      // whose data size is also 2.
      _versionDataSize = 2;
    }

    public IQVersion(uint major, uint minor, uint revision, uint build)
    {
      Major = major;
      Minor = minor;
      Revision = revision;
      Build = build;
    }

    public IQVersion(IList<byte> list, uint versionDataSize = DefaultVersionDataSize)
    {
      Parse(list, versionDataSize);
    }

    public void Parse<T>(IList<T> versionBytesList, uint versionDataSize = DefaultVersionDataSize)
    {
      // An empty list or a zero size is rejected before indexing; a list shorter than
      // versionDataSize still throws on indexing.
      if(versionBytesList.Count == 0 || versionDataSize == 0)
      {
        throw new ArgumentException($"Number of digits cannot be ZERO");
      }
      if (versionDataSize > 4) 
      {
        throw new ArgumentException($"Number of digits cannot be greater as {DefaultVersionDataSize}, but {versionDataSize}");
      }

      // Each element is converted on its own, so one element maps to one part, for example bytes
      // 2, 5 give 2.5.
      Major = Convert.ToUInt32(versionBytesList[0]);

      if(versionDataSize > 1)
      {
        Minor = Convert.ToUInt32(versionBytesList[1]);
      }
      if(versionDataSize > 2)
      {
        Revision = Convert.ToUInt32(versionBytesList[2]);
      }
      if (versionDataSize > 3)
      {
        Build = Convert.ToUInt32(versionBytesList[3]);
      }

      // Set last, so a throw during conversion leaves the earlier data size in place.
      _versionDataSize = versionDataSize;
    }

    public void Parse<T>(T[] versionBytesArray, uint versionDataSize = DefaultVersionDataSize)
    {
      Parse(versionBytesArray.ToList(), versionDataSize);
    }

    public override string ToString()
    {
      string rc;

      // All-zero counts as unknown and prints "NA" or the warning text instead of "0.0".
      if (IsEqual(0, 0, 0,0 ))
      {
        if (string.IsNullOrEmpty(_warningMessage))
        {
          rc = "NA";
        }
        else
        {
          rc = _warningMessage;
        }
      }
      else
      {
        rc = Major.ToString();

        if (_versionDataSize > 1)
        {
          rc += $".{Minor.ToString()}";
        }

        if (_versionDataSize > 2)
        {
          rc += $".{Revision.ToString()}";
        }

        if (_versionDataSize > 3)
        {
          rc += $".{Build.ToString()}";
        }
      }

      return rc;
    }

    public List<byte> ToList()
    {
      var  list = new List<byte>();
      // Each part is cast to byte, so values above 255 keep only their low eight bits.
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
    /// This version is equal or greater as provided version
    /// </summary>
    /// <param name="major">Major</param>
    /// <param name="minor">Minor</param>
    /// <param name="revision">Revision</param>
    /// <param name="build">Build</param>
    /// <returns>This version is equal or greater as provided version</returns>
    public bool IsEqualOrGreater(uint major, uint minor = 0, uint revision = 0, uint build = 0)
    {
      // Only the parts within _versionDataSize are compared; extra arguments are ignored.
      if(IsEqual(major, minor, revision, build))
      {
        return true;
      }
      if(isGreater(major, minor, revision, build))
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// This version is equal or greater as provided version
    /// </summary>
    /// <param name="version2Compare">Compare with this version</param>
    /// <returns>This version is equal or greater as provided version</returns>
    /// <exception cref="ArgumentException"></exception>
    public bool IsEqualOrGreater(IQVersion version2Compare)
    {
      // Mixed data sizes are rejected because parts beyond the shorter size would be compared
      // against defaults.
      if (_versionDataSize != version2Compare.VersionDataSize)
      {
        throw new ArgumentException($"Version data size should be the same for comparation, but {_versionDataSize} != {version2Compare.VersionDataSize}");
      }
      return IsEqualOrGreater(version2Compare.Major, version2Compare.Minor, version2Compare.Revision, version2Compare.Build);
    }


    /// <summary>
    /// This version is equal or less as provided version
    /// 
    /// </summary>
    /// <param name="major">Major</param>
    /// <param name="minor">Minor</param>
    /// <param name="revision">Revision</param>
    /// <param name="build">Build</param>
    /// <returns></returns>
    public bool IsLessOrEqual(uint major, uint minor = 0, uint revision = 0, uint build = 0)
    {
      if (IsEqual(major, minor, revision, build))
      {
        return true;
      }
      // Not greater already covers equal, so the earlier equality check only returns sooner.
      if (!isGreater(major, minor, revision, build))
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// This version is equal or less as provided version
    /// 
    /// </summary>
    /// <param name="version2Compare">Compare with this version</param>
    /// <returns>This version is equal or less as provided version</returns>
    /// <exception cref="ArgumentException"></exception>
    public bool IsLessOrEqual(IQVersion version2Compare)
    {
      if (_versionDataSize != version2Compare.VersionDataSize)
      {
        throw new ArgumentException($"Version data size should be the same for comparation, but {_versionDataSize} != {version2Compare.VersionDataSize}");
      }
      return IsLessOrEqual(version2Compare.Major, version2Compare.Minor, version2Compare.Revision, version2Compare.Build);
    }


    /// <summary>
    /// This version is equal to provided version
    /// </summary>
    /// <param name="version2Compare">Compare with this version</param>
    /// <returns>This version is equal to provided version</returns>
    /// <exception cref="ArgumentException"></exception>
    public bool IsEqual(IQVersion version2Compare)
    {
      if (_versionDataSize != version2Compare.VersionDataSize)
      {
        throw new ArgumentException($"Version data size should be the same for comparation, but {_versionDataSize} != {version2Compare.VersionDataSize}");
      }
      return IsEqual(version2Compare.Major, version2Compare.Minor, version2Compare.Revision, version2Compare.Build);
    }

    /// <summary>
    /// This version is equal to provided version
    /// </summary>
    /// <param name="major">Major</param>
    /// <param name="minor">Minor</param>
    /// <param name="revision">Revision</param>
    /// <param name="build">Build</param>
    /// <returns>This version is equal to provided version</returns>
    public bool IsEqual(uint major, uint minor = 0, uint revision = 0, uint build = 0)
    {
      if(Major != major)
      {
        return false;
      }
      // Parts beyond _versionDataSize are skipped, so 1.2 with size 2 equals 1.2.9.9.
      if(_versionDataSize > 1)
      {
        if(Minor != minor) 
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
    /// Greater version check
    /// </summary>
    /// <param name="major">Major</param>
    /// <param name="minor">Minor</param>
    /// <param name="revision">Revision</param>
    /// <param name="build">Build</param>
    /// <returns>True if this version is greater as provided version</returns>
    private bool isGreater(uint major, uint minor = 0, uint revision = 0, uint build = 0)
    {
      // Compares part by part from Major down; the first difference decides.
      if (Major > major)
      {
        return true;
      }
      if (Major < major)
      {
        return false;
      }
      if(_versionDataSize > 1)
      {
        if (Minor > minor)
        {
          return true;
        }
        if (Minor < minor)
        {
          return false;
        }
      }
      else
      {
        // Reached when the remaining parts are outside the data size and all earlier parts were
        // equal, so an equal version also returns true here.
        return true;
      }

      if (_versionDataSize > 2)
      {
        if (Revision > revision)
        {
          return true;
        }
        if (Revision < revision)
        {
          return false;
        }
      }
      else
      {
        return true;
      }

      if (_versionDataSize > 3)
      {
        if (Build > build)
        {
          return true;
        }
        if (Build < build)
        {
          return false;
        }
        // Equal in all four parts is not greater.
        return false;
      }
      else
      {
        return true;
      }
    }

    public void SetWarningString(string warningMessage)
    {
      _warningMessage = warningMessage;
    }
  }
}

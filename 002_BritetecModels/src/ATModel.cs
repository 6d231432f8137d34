/*
 * Holds a vehicle model with a name, a version and a year range, where a YearStart of 0 means no
 * start year and a null YearEnd means no end year. Fullname and YearStartVersion build display
 * text on first read and cache it in private fields. Once built, that text does not reflect later
 * changes to Name, the years or Version. Equals compares only Id, while GetHashCode mixes Name,
 * Version and the years. Only Miniature raises PropertyChanged.
 */
using NLog;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Text;
using System.Windows.Media.Imaging;

namespace Britetec.Models
{
  public class ATModel : INotifyPropertyChanged, IATSearchableItem
  {
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    public event PropertyChangedEventHandler PropertyChanged;

    public int Id { get; set; }

    [JsonProperty(PropertyName = "name")]
    public string Name { get; set; }

    [JsonProperty(PropertyName = "version")]
    public string Version { get; set; }

    [JsonProperty(PropertyName = "year_start")]
    public int YearStart { get; set; }

    [JsonProperty(PropertyName = "year_end")]
    public int? YearEnd { get; set; }

    /// <summary>
    /// Caches for Fullname and YearStartVersion; an empty result is not kept and is rebuilt on
    /// every read.
    /// </summary>
    private string fullname;
    private string yearStartVersion;

    protected void OnPropertyChanged(string name)
    {
      var handler = PropertyChanged;
      if (handler != null)
      {
        handler(this, new PropertyChangedEventArgs(name));
      }
    }

    public string ImageHash
    {
      get; set;
    }
    private BitmapSource miniature;

    public BitmapSource Miniature
    {
      // Freeze the bitmap when possible so it can cross thread boundaries
      get
      {
        // A frozen bitmap can no longer be modified, so a newly set bitmap is frozen on the first
        // read after the set.
        if (miniature != null && miniature.CanFreeze)
        {
          miniature.Freeze();
        }
        return miniature;
      }
      set
      {
        miniature = value;
        OnPropertyChanged("Miniature");
      }
    }

    public bool HasVersion
    {
      get { return !String.IsNullOrEmpty(Version); }
    }

    public bool HasYearEnd
    {
      get { return YearEnd.HasValue; }
    }

    /// <summary>
    /// Appends the name, then the years, then the version. For example, Name "A" with years 2010 to
    /// 2015 and Version "v2" gives "A 2010-2015 v2". With YearStart 0 and YearEnd 2015, the end
    /// year stands alone: "A 2015".
    /// </summary>
    public string Fullname
    {
      get
      {
        if (string.IsNullOrEmpty(fullname))
        {
          var sb = new StringBuilder();
          sb.Append(Name);

          if (YearStart > 0)
          {
            sb.AppendFormat(" {0}", YearStart);
            if (HasYearEnd)
            {
              sb.AppendFormat("-{0}", YearEnd);
            }
          }
          else if (HasYearEnd)
          {
            sb.AppendFormat(" {0}", YearEnd);
          }

          if (HasVersion)
          {
            sb.AppendFormat(" {0}", Version);
          }

          fullname = sb.ToString();
        }

        return fullname;
      }
    }

    public string SearchableName
    {
      get { return Fullname; }
    }

    /// <summary>
    /// Falls back to YearEnd when no start year is set, and to empty text when neither year is set.
    /// </summary>
    public string YearStartString
    {
      get
      {
        if (YearStart > 0)
        {
          return YearStart.ToString();
        }
        else if (HasYearEnd)
        {
          return YearEnd.ToString();
        }
        return string.Empty;
      }
    }

    /// <summary>
    /// Uses the same year rule as Fullname but shows neither the name nor the range. With no year
    /// and a version, the result starts with a space, for example " v2".
    /// </summary>
    public string YearStartVersion
    {
      get
      {
        if (string.IsNullOrEmpty(yearStartVersion))
        {
          var sb = new StringBuilder();
          if (YearStart > 0)
          {
            sb.Append(YearStart);
          }
          else if (HasYearEnd)
          {
            sb.Append(YearEnd);
          }

          if (HasVersion)
          {
            sb.AppendFormat(" {0}", Version);
          }

          yearStartVersion = sb.ToString();
        }

        return yearStartVersion;
      }
    }

    public override string ToString()
    {
      return Fullname;
    }

    /// <summary>
    /// Starts at 19 and multiplies by 37 before adding each field, with overflow wrapping under the
    /// default unchecked context. A null Name, a null Version and a missing YearEnd are skipped.
    /// </summary>
    public override int GetHashCode()
    {
      int hash = 19;

      if (Name != null)
      {
        hash = (hash * 37) + Name.GetHashCode();
      }

      if (Version != null)
      {
        hash = (hash * 37) + Version.GetHashCode();
      }

      hash = (hash * 37) + YearStart;

      if (YearEnd.HasValue)
      {
        hash = (hash * 37) + YearEnd.GetHashCode();
      }

      return hash;
    }

    public override bool Equals(object obj)
    {
      if (obj == null)
      {
        return false;
      }

      if (!(obj is ATModel))
      {
        return false;
      }

      return Equals(obj as ATModel);
    }

    public bool Equals(ATModel that)
    {
      if (that == null)
      {
        return false;
      }

      if (Id != that.Id)
      {
        return false;
      }

      return true;
    }
  }
}

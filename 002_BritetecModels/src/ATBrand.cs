using System;
using System.ComponentModel;
using NLog;
using Newtonsoft.Json;
using System.Windows.Media.Imaging;

namespace Britetec.Models
{
  /// <summary>
  /// Car make that is deserialized from JSON, shown through bindings with a theme-dependent logo,
  /// and matched in searches by its name.
  /// </summary>
  public class ATBrand : INotifyPropertyChanged, IATSearchableItem
  {
    // =========================================== //
    // Public Variables, Events, Types and Structs //
    // =========================================== //

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// The JSON keys must stay in step with the serialized data, because renaming a property here
    /// does not change what is read or written.
    /// </summary>
    [JsonProperty("id")]
    public int Id { get; set; }
    [JsonProperty("name")]
    public string Name { get; set; }
    [JsonProperty("type")]
    public VehicleType VehicleType { get; set; }
    [JsonProperty("logo_hash")]
    public string LogoHash { get; set; }
    [JsonProperty("logo_dark_hash")]
    public string LogoDarkHash { get; set; }

    /// <summary>
    /// The logo is not serialized and is set separately from the logo hashes.
    /// </summary>
    public BitmapSource Logo
    {
      get
      {
        // This is required since the C# image control does not support
        // unfrozen pixbuffers.  WPF will load the pixbuffer faster if we
        // do not freeze faster, but will loop waiting for the main thread
        // to freeze the pixbuffer, so if we do freezes, at least when we call
        // this getter ensures the object will be freezed.
        if (logo != null && logo.CanFreeze)
        {
          // A frozen BitmapSource becomes read-only and can be read from threads other than the
          // one that created it. Code that modifies it after the first get would fail.
          logo.Freeze();
        }
        return logo;
      }
      set
      {
        logo = value;
        // Raised on every set, even when the same bitmap is assigned again.
        OnPropertyChanged("Logo");
      }
    }

    /// <summary>
    /// Searches match on Name only, so a null Name gives a null searchable name.
    /// </summary>
    public string SearchableName
    {
      get
      {
        return Name;
      }
    }

    // ======================================================= //
    // Protected and Internal Variables, Events, Types and Structs //
    // ======================================================= //

    protected void OnPropertyChanged(string name)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public override string ToString()
    {
      // Bound controls and lists show the brand by Name.
      return Name;
    }

    // ==================================== //
    // Private Variables, Events, Types and Structs //
    // ==================================== //

    private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();

    public override bool Equals(Object obj)
    {
      if (obj == null)
        return false;
      if (!(obj is ATBrand))
        return false;
      return Equals(obj as ATBrand);
    }

    /// <summary>
    /// Two brands are equal when their Id matches, whatever their names or logos.
    /// </summary>
    public bool Equals(ATBrand that)
    {
      if (that == null)
        return false;
      if (Id != that.Id)
        return false;
      return true;
    }

    public override int GetHashCode()
    {
      return Id.GetHashCode();
    }

    // ==================================== //
    // Private Instance Methods and Delegates //
    // ==================================== //

    private BitmapSource logo;
  }
}

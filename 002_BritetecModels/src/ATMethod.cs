/*
 * Describes one ECU method read from JSON: its name and subtitle, the voltage source it runs on,
 * and a dictionary of operations keyed by operation name. Derived properties turn these fields
 * into display text, a fixed sort order, voltage-source checks and operation lookups. Each of them
 * is recomputed on every read, and nothing is cached. Name carries identity: equality, hashing,
 * ToString and SearchableName all rest on it, and IsDiagnostic needs it to be non-null.
 */
using Britetec.Tools;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Britetec.Models
{
  public class ATMethod : IATSearchableItem
  {
    public int Id { get; set; }

    [JsonProperty(PropertyName = "name")]
    public string Name { get; set; }

    [DefaultValue("")]
    [JsonProperty(PropertyName = "subtitle", DefaultValueHandling = DefaultValueHandling.Populate)]
    public string Subtitle { get; set; }

    [JsonProperty(PropertyName = "picto")]
    public string Picto { get; set; }

    [JsonProperty(PropertyName = "difficulty")]
    public int Difficulty { get; set; }

    [DefaultValue(false)]
    [JsonProperty(PropertyName = "beta", DefaultValueHandling = DefaultValueHandling.Populate)]
    public bool Beta { get; set; }

    /// <summary>
    /// IsBootOrBench and IsObd test whether the lowercased VoltageSource contains these strings, so
    /// a value holding both makes both properties true.
    /// </summary>
    public const string VOLTAGE_SOURCE_BOOT = "boot";
    public const string VOLTAGE_SOURCE_OBD = "obd";
    /// <summary>
    /// Generic methods have no voltage source; the value names neither boot nor obd.
    /// </summary>
    public const string NO_VOLTAGE_SOURCE = "none";

    /// <summary>
    /// A method with both operations also gets a DTC method in its aggregate.
    /// </summary>
    public const string READ_DTC_OPERATION = "ReadDTC";
    public const string CLEAR_DTC_OPERATION = "ClearDTC";

    [JsonProperty(PropertyName = "voltage_src")]
    public string VoltageSource { get; set; }

    [DefaultValue(false)]
    [JsonProperty(PropertyName = "checksums_correction")]
    public bool ChecksumsCorrection { get; set; }

    [JsonProperty(PropertyName = "mcu")]
    public string Mcu { get; set; }

    [JsonProperty(PropertyName = "create_backup")]
    public bool CreateBackup { get; set; }

    [JsonProperty(PropertyName = "has_help")]
    public bool HasHelp { get; set; }

    [JsonProperty(PropertyName = "blinking_help")]
    public bool IsBlinkingHelp { get; set; }

    [JsonProperty(PropertyName = "operations")]
    public Dictionary<string, ATOperation> Operations { get; set; }

    /// <summary>
    /// Returns empty text when Name is null or empty, and drops a subtitle made only of whitespace.
    /// For example, Name "A" with Subtitle "  " gives "A", and Name "A" with Subtitle "B" gives "A
    /// / B".
    /// </summary>
    public string FullName
    {
      get
      {
        if (string.IsNullOrEmpty(Name))
        {
          return string.Empty;
        }

        if (!string.IsNullOrEmpty(Subtitle) && Subtitle.Trim().Length > 0)
        {
          return $"{Name} / {Subtitle}";
        }

        return Name;
      }
    }

    public bool IsDiagnostic
    {
      get
      {
        if (Name.Equals(ATEcuList.DTC_METHOD_NAME) || Name.Equals(ATEcuList.DATALOG_METHOD_NAME))
        {
          return true;
        }

        return false;
      }
    }

    /// <summary>
    /// Groups methods by Name and then by Subtitle: DTC gets 0, preheater 10 to 12, EGR 20 to 23,
    /// staging 30, stage 1 40, and every other name 100. An empty subtitle takes the lowest value
    /// in its group. A null subtitle matches no case and lands on the group's default, for example
    /// 12 for the preheater. A subtitle missing from the JSON is populated as an empty string.
    /// </summary>
    public int SortingWeight
    {
      get
      {
        switch (Name)
        {
          case ATEcuList.DTC_METHOD_NAME:
            return 0;
          case Constants.METHOD_NAME_PREHEATER:
            switch (Subtitle)
            {
              case "":
                return 10;
              case Constants.METHOD_SUBNAME_TASK:
                return 11;
              default:
                return 12;
            }
          case Constants.METHOD_NAME_EGR:
            switch (Subtitle)
            {
              case "":
                return 20;
              case Constants.METHOD_SUBNAME_DEACTIVATED:
                return 21;
              case Constants.METHOD_SUBNAME_DELETED:
                return 22;
              default:
                return 23;
            }
          case Constants.METHOD_NAME_STAGING:
            return 30;
          case Constants.METHOD_NAME_STAGE1:
            return 40;
          default:
            return 100;
        }
      }
    }

    /// <summary>
    /// Case-insensitive substring test; VoltageSource must not be null.
    /// </summary>
    public bool IsBootOrBench
    {
      get
      {
        return VoltageSource.ToLower(CultureInfo.InvariantCulture).Contains(VOLTAGE_SOURCE_BOOT);
      }
    }

    public bool IsObd
    {
      get
      {
        return VoltageSource.ToLower(CultureInfo.InvariantCulture).Contains(VOLTAGE_SOURCE_OBD);
      }
    }

    /// <summary>
    /// A method with an empty operations dictionary cannot be selected; Operations must not be
    /// null.
    /// </summary>
    public bool IsSelectable
    {
      get { return Operations.Count > 0; }
    }

    public string SearchableName
    {
      get { return Name; }
    }

    public bool IsBeta
    {
      get { return Beta; }
    }

    /// <summary>
    /// Matches by substring, so any key that merely contains the special marker counts, not only a
    /// key equal to it.
    /// </summary>
    public bool HasSpecialOps
    {
      get
      {
        foreach (var opKey in Operations.Keys)
        {
          if (opKey.Contains(Constants.OPERATION_SPECIAL))
          {
            return true;
          }
        }

        return false;
      }
    }

    /// <summary>
    /// Exact key match against Operations; labels play no part.
    /// </summary>
    public bool IsOperationAllowed(string operation)
    {
      return Operations.Keys.Contains(operation);
    }

    /// <summary>
    /// Returns null when the key is absent, when its value is null, or when its label is empty, so
    /// callers cannot tell these cases apart.
    /// </summary>
    public string GetOperationName(string operation)
    {
      if (Operations.TryGetValue(operation, out var op))
      {
        if (op != null && !string.IsNullOrEmpty(op.Label))
        {
          return op.Label;
        }
      }

      return null;
    }

    /// <summary>
    /// Lowercases Picto, splits it on hyphens and uppercases the first letter of each part, so
    /// "engine-off-2" becomes "EngineOff2". Empty parts from doubled or edge hyphens are skipped,
    /// so "-a--b" becomes "AB". A null or empty Picto gives null.
    /// </summary>
    public string GetCamelCasedPicto()
    {
      if (string.IsNullOrEmpty(Picto))
      {
        return null;
      }

      var ret = string.Empty;

      var id = Picto.ToLower(CultureInfo.InvariantCulture);
      var parts = id.Split(new[] { '-' });
      if (parts.Length == 0)
      {
        return null;
      }

      foreach (var part in parts)
      {
        if (!string.IsNullOrEmpty(part))
        {
          ret += char.ToUpper(part[0]) + part.Substring(1);
        }
      }

      return ret;
    }

    public override string ToString()
    {
      return Name;
    }

    /// <summary>
    /// Rejects null and objects of other types, then defers to the typed overload.
    /// </summary>
    public override bool Equals(object obj)
    {
      if (obj == null)
      {
        return false;
      }

      if (!(obj is ATMethod))
      {
        return false;
      }

      return Equals(obj as ATMethod);
    }

    /// <summary>
    /// Equality and GetHashCode both use Name only.
    /// </summary>
    public bool Equals(ATMethod that)
    {
      if (that == null)
      {
        return false;
      }

      if (!Name.Equals(that.Name))
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// A null Name hashes to 0.
    /// </summary>
    public override int GetHashCode()
    {
      return Name != null ? Name.GetHashCode() : 0;
    }
  }
}

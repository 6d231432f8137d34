/*
 * Binds a brand, model, engine, ECU and method, plus a model-year-engine id, two location flags
 * and a tag list, into one value. The constructor rejects null for any of the five objects and
 * turns null tags into an empty list. Because of this, Equals, GetHashCode and the string methods
 * can dereference all of them without checks. Equality compares the five ids, the method name, the
 * model-year-engine id, both flags, and the tags regardless of their order.
 */
using System;
using System.Collections.Generic;

namespace Britetec.Models
{
  public class ATProtocol
  {
    public ATProtocol(ATBrand brand, ATModel model, ATEngine engine, ATEcu ecu, ATMethod method, int modelYearEngineId,
          bool hasEcuLocation, bool hasObdLocation, List<string> tags)
    {
      Brand = brand ?? throw new ArgumentNullException("brand");
      Model = model ?? throw new ArgumentNullException("model");
      Engine = engine ?? throw new ArgumentNullException("engine");
      Ecu = ecu ?? throw new ArgumentNullException("ecu");
      Method = method ?? throw new ArgumentNullException("method");
      ModelYearEngineId = modelYearEngineId;
      HasEcuLocation = hasEcuLocation;
      HasObdLocation = hasObdLocation;
      // Stores the caller's list reference itself, so later changes the caller makes to that list
      // show up here.
      Tags = tags ?? new List<string>();
    }

    public ATBrand Brand { get; private set; }
    public ATModel Model { get; private set; }
    public ATEngine Engine { get; private set; }
    public ATEcu Ecu { get; private set; }
    public ATMethod Method { get; private set; }

    public int ModelYearEngineId { get; private set; }
    /// <summary>
    /// These setters stay public, and both flags take part in Equals and GetHashCode, so changing a
    /// flag changes both results.
    /// </summary>
    public bool HasEcuLocation { get; set; }
    public bool HasObdLocation { get; set; }

    public List<string> Tags { get; private set; }

    public override bool Equals(object obj)
    {
      if (obj == null)
      {
        return false;
      }

      if (!(obj is ATProtocol))
      {
        return false;
      }

      return Equals(obj as ATProtocol);
    }

    public bool Equals(ATProtocol that)
    {
      if (that == null)
      {
        return false;
      }

      if (that.Brand.Id != this.Brand.Id)
      {
        return false;
      }

      if (that.Model.Id != this.Model.Id)
      {
        return false;
      }

      if (that.Engine.Id != this.Engine.Id)
      {
        return false;
      }

      if (that.Ecu.Id != this.Ecu.Id)
      {
        return false;
      }

      if (that.Method.Id != this.Method.Id)
      {
        return false;
      }

      if (that.Method.Name != this.Method.Name)
      {
        return false;
      }

      if (that.ModelYearEngineId != this.ModelYearEngineId)
      {
        return false;
      }

      if (that.HasEcuLocation != this.HasEcuLocation)
      {
        return false;
      }

      if (that.HasObdLocation != this.HasObdLocation)
      {
        return false;
      }

      // Tags match when the counts agree and each of this object's tags occurs in the other list,
      // so [a, b] equals [b, a].
      if (that.Tags.Count != this.Tags.Count)
      {
        return false;
      }

      foreach (var tag in Tags)
      {
        if (!that.Tags.Contains(tag))
        {
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Tags count only by number, as Equals ignores their order.
    /// </summary>
    public override int GetHashCode()
    {
      // Seeds with 851 and folds in each field with a multiplier of 37, with overflow wrapping
      // unchecked.
      return ((((((((851 + Brand.GetHashCode()) * 37 + Model.GetHashCode()) * 37 + Engine.GetHashCode()) * 37 +
                Ecu.GetHashCode()) * 37 + Method.GetHashCode()) * 37 + ModelYearEngineId) * 37 + Tags.Count) * 37 +
             (HasObdLocation ? 1 : 0)) * 37 + (HasEcuLocation ? 1 : 0);
    }

    public override string ToString()
    {
      return String.Format("Protocol id string, brandId : {0}, modelId : {1}, engineId : {2}, ecuId : {3}" +
                           ", methodId = {4}, modelYearEngineId = {5}, tags = [{6}], HasEcuLocation = {7}, HasObdLocation = {8}",
                           Brand.Id, Model.Id, Engine.Id, Ecu.Id, Method.Id, ModelYearEngineId, String.Join(", ", Tags), HasEcuLocation, HasObdLocation);
    }

    /// <summary>
    /// Model prints its Fullname through its ToString, and the ECU contributes its own Fullname
    /// directly.
    /// </summary>
    public string ToFullString()
    {
      return String.Format("{0} {1} {2} {3}", Brand, Model, Engine, Ecu.Fullname);
    }
  }
}

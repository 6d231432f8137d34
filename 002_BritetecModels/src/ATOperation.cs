using Newtonsoft.Json;

namespace Britetec.Models
{
  public class ATOperation : IATSearchableItem
  {
    [JsonProperty(PropertyName = "label")]
    public string Label { get; set; }

    /// <summary>
    /// Used when the JSON has no "image".
    /// </summary>
    [JsonProperty(PropertyName = "image")]
    public string ImageName { get; set; } = "favicon.png";

    [JsonProperty(PropertyName = "description")]
    public string Description { get; set; }

    public string SearchableName
    {
      get { return Label; }
    }
  }
}

using Newtonsoft.Json;

namespace Britetec.Models
{
  public class ATOperation : IATSearchableItem
  {
    /// <summary>
    /// Added: the operations the ECU write workers run; "write" is the name the operation
    /// header knows, the original is written back under its own name.
    /// </summary>
    public const string Write = "write";
    public const string Write_Origin = "write_origin";
    /// <summary>
    /// Added: a file the server holds (the software chosen after identifying, a back-to-stock
    /// file) is written under this name.
    /// </summary>
    public const string Write_Server = "write_server";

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

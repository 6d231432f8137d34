/*
 * Holds a uint id, a name and raw icon bytes, all set once by the constructor and read-only
 * afterwards.
 */
namespace Britetec.Models
{
  public class ATSlaveMetadata
  {
    public ATSlaveMetadata(uint id, string name, byte[] icon)
    {
      Id = id;
      Name = name;
      Icon = icon;
    }

    public uint Id { get; private set; }
    public string Name { get; private set; }
    public byte[] Icon { get; private set; }
  }
}

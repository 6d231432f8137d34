/*
 * Pairs one ATEcuScriptList for reading DTCs with one for clearing them, held in public fields
 * that the constructor sets.
 */
namespace Britetec.Models
{
  public class ATDTCScripts
  {
    public ATDTCScripts(ATEcuScriptList readDTCScripts, ATEcuScriptList clearDTCScripts)
    {
      this.readDTCScripts = readDTCScripts;
      this.clearDTCScripts = clearDTCScripts;
    }

    public ATEcuScriptList readDTCScripts;
    public ATEcuScriptList clearDTCScripts;
  }
}

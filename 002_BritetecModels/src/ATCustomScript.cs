/*
 * Wraps a caller-supplied bytecode array as an ATEcuScript, setting its Position to 1 and
 * ProgressWeight to 100, and returns that same array through the ByteCode override.
 */
using System;
using Newtonsoft.Json;
using NLog;

namespace Britetec.Models
{
  public class ATCustomScript : ATEcuScript
  {
    // =========================================== //
    // Public Variables, Events, Types and Structs //
    // =========================================== //

    public ATCustomScript(Byte[] bytecode)
    {
      this.Position = 1;
      this.ProgressWeight = 100;
      // The array reference is stored as given, without a copy, so later changes by the caller
      // show through ByteCode.
      this.bytecode = bytecode;
    }

    public override Byte[] ByteCode
    {
      get
      {
        return this.bytecode;
      }
    }

    // ==================================== //
    // Private Instance Methods and Delegates //
    // ==================================== //

    private readonly Byte[] bytecode;
  }
}

/*
 * Wraps a script byte array as an ATEcuScript, with a fixed progress weight of 100 and a
 * caller-chosen position.
 */
namespace Britetec.Models
{
    public class ATDtcScript : ATEcuScript
    {
        private readonly byte[] byteCode;


        public ATDtcScript(byte[] bytecode, int position)
        {
            Position = position;
            ProgressWeight = 100;
            byteCode = bytecode;
        }


        public override byte[] ByteCode
        {
            get
            {
                // Returns the same array passed to the constructor, not a copy.
                return byteCode;
            }
        }
    }
}

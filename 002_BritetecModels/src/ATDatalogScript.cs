/*
 * Wraps a datalog bytecode array as an ECU script with Position 1 and ProgressWeight 100.
 */
namespace Britetec.Models
{
    public class ATDatalogScript : ATEcuScript
    {
        private readonly byte[] bytecode;

        public ATDatalogScript(byte[] bytecode)
        {
            Position = 1;
            ProgressWeight = 100;
            this.bytecode = bytecode;
        }

        public override byte[] ByteCode => bytecode;
    }
}

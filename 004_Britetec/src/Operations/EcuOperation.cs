namespace Britetec.Operations
{
    /// <summary>
    /// Added: the names of the ECU operations a protocol's method allows (ATMethod.Operations
    /// keys), which the operation panel checks before offering identify, read and write.
    /// </summary>
    public static class EcuOperation
    {
        public const string OP_IDENT = "IDENTIFY";
        public const string OP_READFLASH = "Read";
        public const string OP_READEEPROM = "TcuMasterRead";
        public const string OP_READEXTRAFILE = "MG_Caldata";
        public const string OP_FLASH = "Write";
        public const string OP_FLASHEEPROM = "FLASH_PER";
        public const string OP_FLASHEXTRAFILE = "TcuMasterWrite";
        public const string OP_FLASHFULLHEXEEPROM = "MG_Calibration";
    }
}

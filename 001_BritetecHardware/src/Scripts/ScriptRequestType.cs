namespace Britetec.Hardware.Scripts
{
    /// <summary>
    /// Every member has an explicit number, grouped by high nibble: 0x0 for passwords, seed/key and
    /// signatures, 0x1 for ECU data, 0x2 for VR lookups, 0xF for reporting. Keep new members within
    /// their group.
    /// </summary>
    internal enum ScriptRequestType
    {
        GET_VERSION     = 0x01,
        TRICORE_PWD     = 0x02,
        GET_TIMESTAMP   = 0x03,
        SEEDKEY         = 0x04,
        PENDING_PWD     = 0x05,
        MEDC17_SIGNATURE = 6,
        MEDC17_SIGNATURE_ASYNC = 7,
        EDC16_SIGNATURE   = 8,

        ECU_DATA        = 0x10,
        ECU_LOADER      = 0x11,

        VR_GET          = 0x20,
        VR_IS_AVAILABLE = 0x21,
        VR_FRF_FORMAT   = 0x22,
        VR_ID           = 0x23,
        VR_FIND         = 0x24,
        VR_FRF_LAYOUT   = 0x25,
        VR_FRF_FIND_BEST_MATCH = 0x26,
        VR_SGO_LAYOUT   = 0x27,
        VR_TOYOTA_FIND_COMPATIBLE = 0x28,
        VR_TOYOTA_LIST_COMPATIBLE = 0x29,
        VR_VAG_SA2      = 0x2A,
        CODING_BMW      = 0x31,

        SEND_TELEMETRY  = 0xFC,
        USER_FEEDBACK   = 0xFD,
        PROGRESS        = 0xFE,
        EXTENDED        = 0xFF
    }
}

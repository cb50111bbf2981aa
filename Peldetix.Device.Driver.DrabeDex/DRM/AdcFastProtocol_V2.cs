namespace Peldetix.Device.Driver.DrabeDex.DRM
{

    /// <summary>
    /// Byte codes of the fast ADC stream. Paired _End values close ranges, e.g. every byte from
    /// 0xA0 to 0xBF is a sync code.
    /// </summary>
    public enum AdcFastProtocol_V2
    {
        // Sections identifiers
        FastADC_Typ_I1U1 = 0x84,     // Define section size etc. for II. list  
        FastADC_Typ_I1U2 = 0x85,
        FastADC_Typ_I2U1 = 0x86,
        FastADC_Typ_I2U2 = 0x87,

        FastADC_Sync = 0xA0,
        FastADC_Sync_End = 0xBF,

        FastADC_Scale = 0x8b,
        FastADC_NOP = 0x8F,

        /// <summary>
        /// Every byte from 0xC0 to 0xFF marks a data section.
        /// </summary>
        FastADC_IIUData = 0xc0,  // Data for II. list	
        FastADC_IIUData_End = 0xff,

        FastADC_ExtInput = 0x90,        // section maximum size anzeigen
        FastADC_ExtInput_End = 0x9F,

        FastADC_EndSection = 0x8a,
        FastADC_EOT = 0x81,
        /// <summary>
        /// -1 lies outside the byte range, so end of stream cannot collide with any byte code.
        /// </summary>
        FastADC_EOF = -1
    }
}

namespace Peldetix.Device.Driver.Lib.Ads1256
{
    /// <summary>
    /// ADS1256 SPI commands (datasheet, command definitions). RREG and WREG take the register
    /// number in their low nibble.
    /// </summary>
    public enum Command : byte
    {
        WAKEUP = 0x00,
        RDATA = 0x01,
        RDATAC = 0x03,
        SDATAC = 0x0F,
        RREG = 0x10,
        WREG = 0x50,
        SELFCAL = 0xF0,
        SELFOCAL = 0xF1,
        SELFGCAL = 0xF2,
        SYSOCAL = 0xF3,
        SYSGCAL = 0xF4,
        SYNC = 0xFC,
        STANDBY = 0xFD,
        RESET = 0xFE,
    }

    /// <summary>
    /// ADS1256 registers (datasheet, register map); there are <see cref="Ads1256.RegisterCount"/>.
    /// </summary>
    public enum Register : byte
    {
        STATUS = 0x00,
        MUX = 0x01,
        ADCON = 0x02,
        DRATE = 0x03,
        IO = 0x04,
        OFC0 = 0x05,
        OFC1 = 0x06,
        OFC2 = 0x07,
        FSC0 = 0x08,
        FSC1 = 0x09,
        FSC2 = 0x0A,
    }
}

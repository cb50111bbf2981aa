namespace Peldetix.Device.Driver.DrabeDex.License
{
    /// <summary>
    /// Licence groups. The number is the group's EEPROM block (one-time-code bitmap) and its
    /// rent-day slot; licence codes carry it in bits 7-10 and day codes as group * 6924 + days.
    /// </summary>
    public enum eLicGroup
    {
        Firmware = 0,
        AHRT = 1,
        FRSL = 2,
        SCRC = 3,
        DRM = 4,
        TechPCK = 5,
    }

    /// <summary>
    /// Answer to a licence code. Every value from Ok on is a success.
    /// </summary>
    public enum CheckLicenseResult
    {
        Invalid,
        KeyAlreadyUsed,
        CalibDueDate,
        Ok,
        FullLicense,
        LicenseExtended_10,
        LicenseExtended_30,
        LicenseExtended_90,
        LicenseExtended_365,
    }
}

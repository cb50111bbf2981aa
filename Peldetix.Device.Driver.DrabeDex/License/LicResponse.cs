/*
 * Holds the outcome of one license code check: the entered text, the device serial number, the
 * decrypted raw value, the group and code number split from it, and the result.
 */
using Peldetix.Device.Driver.DrabeDex.DeviceControl;

namespace Peldetix.Device.Driver.DrabeDex.License
{
    public class LicResponse
    {
        public CheckLicenseResult Result;
        public string LicenseCodeIn;
        public int RawCode;
        public eLicGroup Group;
        public int Code;
        public string SerialNumber;

        public override string ToString() => $"LicResp='{Result}' Group ='{Group}'  Code ={Code}";
    }
}

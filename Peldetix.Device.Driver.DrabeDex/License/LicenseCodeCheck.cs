/*
 * Keeps a 128-bit map of used one-time codes for one license group, stored on the device as 16
 * bytes. ReadBulk loads the map and WriteBulk stores it. CheckBit and SetBit test and mark one
 * code number, so callers read before testing and write after setting.
 */
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.Devices;

namespace Peldetix.Device.Driver.DrabeDex.License
{
    class LicenseCodeCheck
    {
        private readonly eLicGroup licGrp;
        private readonly DeviceControlDev _dc;
        /// <summary>
        /// One bit per code number 0-127; all bits are zero until a read succeeds.
        /// </summary>
        readonly byte[] Bulk = new byte[16];

        internal LicenseCodeCheck(eLicGroup licGrp, DeviceControlDev dc)
        {
            this.licGrp = licGrp;
            _dc = dc;
        }

        internal bool ReadBulk()
        {
            // On failure the map keeps its previous contents, which are all zero for a new
            // instance.
            if (mAtosBulk.ReadBulk(_dc, (int)licGrp, out var bulk))
            {

                for (var i = 0; i < 16; i++)
                    Bulk[i] = bulk[i];
                return true;
            }
            else
            {
                return false;
            }
        }

        internal void Clear()
        {
            for (var i = 0; i < Bulk.Length; i++)
                Bulk[i] = 0;
        }

        internal bool WriteBulk()
        {
            return mAtosBulk.WriteBulk(_dc, (int)licGrp, Bulk);
        }


        internal bool CheckBit(int n)
        {
            // Numbers outside 0-127 count as unused, and SetBit ignores them. Example: code 10 is
            // bit 2 of byte 1.
            if (n is < 0 or > 127)
                return false;
            var byteIdx = n >> 3;
            var bitIdx = n & 0x07;
            return (Bulk[byteIdx] & (byte)(1 << bitIdx)) != 0;

        }

        internal void SetBit(int n)
        {
            if (n is < 0 or > 127)
                return;
            var byteIdx = n >> 3;
            var bitIdx = n & 0x07;
            Bulk[byteIdx] |= (byte)(1 << bitIdx);
        }






    }
}

namespace Peldetix.Device.Driver.DrabeDex.License;

internal partial class RentTime
{
    private partial struct RentTimeData
    {
        /// <summary>
        /// End rent day of licence group i (0..15); SIG_FULL_LIC marks a full licence.
        /// </summary>
        internal unsafe ushort get_LastRentDays(int i) => _LastRentDays[i];

        internal unsafe void set_LastRentDays(int i, ushort value) => _LastRentDays[i] = value;

        internal unsafe void inc_LastRentDays(int i, ushort dt) => _LastRentDays[i] += dt;
    }
}

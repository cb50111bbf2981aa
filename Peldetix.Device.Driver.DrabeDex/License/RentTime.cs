/*
 * Keeps per-group rent-time licences as day counters in three 16-byte device bulk blocks. On
 * construction it reads the blocks, retrying once, and reinitialises them when the signature word
 * does not match. It then advances the current rent day by the days elapsed since the last
 * switch-on. Each of the 16 groups has an expiry day, or a marker word that means a full licence,
 * and a group is valid while its expiry day is above the current rent day. Save1 writes the expiry
 * table and Save2 writes the counters and signature; Command routes licence commands to these
 * operations.
 */
using System;
using System.Runtime.InteropServices;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;

namespace Peldetix.Device.Driver.DrabeDex.License;

internal partial class RentTime
{
    [StructLayout(LayoutKind.Explicit)]
    private partial struct RentTimeData
    {
        /// <summary>
        /// Raw1a, Raw1b and Raw2 are the byte images of bulk blocks StartBlock, StartBlock+1 and
        /// StartBlock+2, used for reading and writing.
        /// </summary>
        [FieldOffset(0)] internal unsafe fixed byte Raw1a [StartBlock];
        [FieldOffset(16)] internal unsafe fixed byte Raw1b[StartBlock];
        [FieldOffset(32)] internal unsafe fixed byte Raw2 [StartBlock];

        /// <summary>
        /// Sixteen ushort expiry days overlay bytes 0 to 31, so entries 0 to 7 live in Raw1a and
        /// entries 8 to 15 in Raw1b.
        /// </summary>
        [FieldOffset(0)] private unsafe fixed ushort _LastRentDays[StartBlock];
        /// <summary>
        /// ActRentDay, LastSwitchOn and Signatur lie in Raw2, so Save2 alone persists them.
        /// </summary>
        [field: FieldOffset(32)] internal ushort ActRentDay { get; set; }
        [field: FieldOffset(34)] internal ushort LastSwitchOn { get; set; }
        [field: FieldOffset(36)] internal ushort Signatur { get; set; }
    }

    private const ushort SIG_FULL_LIC = 0xFFFC;
    private const ushort MARKE = 0x5A73;

    private RentTimeData _RentTimeData;

    /// <summary>
    /// Serves both as the size of each block in bytes and entries, and as the first bulk block
    /// number.
    /// </summary>
    private const int StartBlock = 0x10;

    private readonly DeviceControlDev _dc;

    internal RentTime(DeviceControlDev dc)
    {
        _dc = dc;
        // One retry of the read; if both attempts fail, the constructor logs the error and returns
        // without checking the signature or updating the rent day.
        if (!LoadData())
            if (!LoadData())
            {
                DeviceControlDev.LogMessage("license() Error: Read not successful!");
                return;
            }

        // A missing signature means the blocks were never initialised, so all groups are reset and
        // a fresh trial is granted.
        if (_RentTimeData.Signatur != MARKE)
        {
            DeviceControlDev.LogMessage("license() Error: Signatur not found");
            InitRentTimeArray();
        }

        UpdateRentTime();
    }

    /// <summary>
    /// A day count from a fixed reference date, truncated to ushort, used as the unit for all
    /// counters.
    /// </summary>
    private static ushort LicToday => (ushort)(DateTime.Today - new DateTime(1966, 10, 19)).Days;

    private void UpdateRealTimeClock()
    {
        _RentTimeData.LastSwitchOn = LicToday;
        Save2();
    }

    internal void UpdateRentTime()
    {
        // The gap is clamped to -1 through 180. A clock set back costs one rent day, and long
        // power-off periods count at most 180 days. Example: LastSwitchOn 100 and today 105 give
        // ActRentDay + 5.
        var difToday = LicToday - _RentTimeData.LastSwitchOn;
        difToday = Math.Max(difToday, -1);
        difToday = Math.Min(difToday, 180);
        if (difToday < 0)
            _RentTimeData.ActRentDay--;
        else if (difToday < 180)
            _RentTimeData.ActRentDay += (ushort)difToday;
        else
            _RentTimeData.ActRentDay += 180;

        _RentTimeData.LastSwitchOn = LicToday;

        // Gaps under 14 days only change memory and are written on the next Save2 from another
        // path.
        if (difToday >= 14)
            Save2();
    }

    private void ExtendRenttime(eLicGroup Opt, int dt)
    {
        var i = (int)Opt;
        // Indices above 15 are outside the expiry table and are ignored.
        if (i > 15) return;
        if (IsFullLicense(Opt)) return;

        if (dt >= 0)
        {
            // A running licence is extended from its current expiry, and an expired one from
            // today. Example: ActRentDay 500, entry 495, dt 10 gives 510.
            if (_RentTimeData.get_LastRentDays(i) >= _RentTimeData.ActRentDay)
                _RentTimeData.inc_LastRentDays(i, (ushort) dt);
            else
                _RentTimeData.set_LastRentDays(i, (ushort)(_RentTimeData.ActRentDay + dt));
        }
        else
        {
            _RentTimeData.set_LastRentDays(i, (ushort) (_RentTimeData.ActRentDay - dt));
        }

        // If the new expiry equals the full-licence marker, it is moved one day past it, so an
        // extension never turns into a full licence.
        if (IsFullLicense(Opt))
            _RentTimeData.inc_LastRentDays(i, 1);
    }

    private void UseDays(ushort x)
    {
        // Only values below ActRentDay are added to it; otherwise the counter is set to 0. In both
        // cases the result is saved.
        if (x < _RentTimeData.ActRentDay)
            _RentTimeData.ActRentDay += x;
        else
            _RentTimeData.ActRentDay = 0;
        Save2();
    }

    private void SetFullLicense(eLicGroup Opt)
    {
        // The marker replaces the expiry day, and the caller must save the result.
        _RentTimeData.set_LastRentDays((int)Opt, SIG_FULL_LIC);
    }


    internal int GetRemainingRentTime(eLicGroup Opt)
    {
        var i = (int)Opt;
        // Masked to the 16 table entries. A negative result means the licence expired that many
        // days ago.
        i &= 15;
        if (IsFullLicense(Opt)) return int.MaxValue;
        return _RentTimeData.get_LastRentDays(i) - _RentTimeData.ActRentDay;
    }

    internal bool IsValidLicense(eLicGroup Opt)
    {
        return IsFullLicense(Opt) || GetRemainingRentTime(Opt) > 0;
    }

    internal bool IsFullLicense(eLicGroup Opt)
    {
        return _RentTimeData.get_LastRentDays((int)Opt) == SIG_FULL_LIC;
    }

    /// <summary>
    /// Resets both day counters to today, clears each group's expiry and its LicenseCodeCheck data,
    /// and grants the Firmware group 10 days. It then signs the data and writes all three blocks.
    /// </summary>
    private void InitRentTimeArray()
    {
        _RentTimeData.LastSwitchOn = LicToday;
        _RentTimeData.ActRentDay = LicToday;

        for (var i = 0; i < StartBlock; i++)
        {
            _RentTimeData.set_LastRentDays(i, 0);
            var lcc = new LicenseCodeCheck((eLicGroup)i, _dc);
            lcc.Clear();
            lcc.WriteBulk();
        }

        ExtendRenttime(eLicGroup.Firmware, 10); //10 days free rent time
        _RentTimeData.Signatur = MARKE;

        DeviceControlDev.LogMessage("license() InitRentTimeArray()");
        Save1();
        Save2();
    }

    /// <summary>
    /// Copies each 16-byte half of the expiry table into a buffer before writing it, because the
    /// fixed buffer must be pinned to be read through a pointer.
    /// </summary>
    private unsafe void Save1()
    {
        var data = new byte[StartBlock];
        fixed (byte* data1 = _RentTimeData.Raw1a)
        {
            for (var i = 0; i < StartBlock; i++)
                data[i] = data1[i];
        }
        Devices.mAtosBulk.WriteBulk(_dc, StartBlock, data);

        fixed (byte* data2 = _RentTimeData.Raw1b)
        {
            for (var i = 0; i < StartBlock; i++)
                data[i] = data2[i];
        }
        Devices.mAtosBulk.WriteBulk(_dc, StartBlock + 1, data);
    }

    private unsafe void Save2()
    {
        var data = new byte[StartBlock];
        fixed (byte* data0 = _RentTimeData.Raw2)
        {
            for (var i = 0; i < StartBlock; i++)
                data[i] = data0[i];
        }
        Devices.mAtosBulk.WriteBulk(_dc, StartBlock + 2, data);
    }

    private unsafe bool LoadData()
    {
        // Fills one fixed buffer from a bulk read. A null buffer fails without copying, and any
        // exception makes the whole load fail.
        bool ReadBlk(int blk, byte* raw)
        {
            var ok = Devices.mAtosBulk.ReadBulk(_dc, blk, out var data);
            if (data == null)
                return false;
            for (var i = 0; i < StartBlock; i++)
                raw[i] = data[i];
            return ok;
        }

        try
        {
            // All three reads are attempted even after a failure, and the result is true only if
            // all succeed.
            var b = true;
            fixed (byte* a = _RentTimeData.Raw1a)
            {
                b &= ReadBlk(StartBlock, a);
            }

            fixed (byte* a = _RentTimeData.Raw1b)
            {
                b &= ReadBlk(StartBlock + 1, a);
            }

            fixed (byte* a = _RentTimeData.Raw2)
            {
                b &= ReadBlk(StartBlock + 2, a);
            }

            return b;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns 0 for every command except MakeLicHash, which on Windows returns the generated
    /// value. An unknown command throws.
    /// </summary>
    internal long Command(Licenses.eLicenseCommand cmd, int value = 0)
    {
        switch (cmd)
        {
            case Licenses.eLicenseCommand.InitRentTime:
                InitRentTimeArray();
                break;
            case Licenses.eLicenseCommand.FullLicense:
                SetFullLicense((eLicGroup)value);
                Save1();
                Save2();
                break;
            case Licenses.eLicenseCommand.Today:
                UpdateRealTimeClock();
                break;
            case Licenses.eLicenseCommand.UseDay_1:
                UseDays(1);
                break;
            case Licenses.eLicenseCommand.UseDay_10:
                UseDays(10);
                break;
            case Licenses.eLicenseCommand.UpdateRTC:
                UpdateRentTime();
                break;
            case Licenses.eLicenseCommand.ExtendRentTimeDay:
                // The value carries both arguments: the quotient is the licence group and the
                // remainder is the number of days to extend.
                var group = value / 6924;
                var days = value % 6924;
                ExtendRenttime((eLicGroup)group, days);
                Save1();
                Save2();
                break;
            case Licenses.eLicenseCommand.MakeLicHash:
                // Outside Windows no hash is generated, and 0 is returned.
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return 0;

                return Generate.MakeLicense(_dc.Device.Equip.iSN, value, 98765);
            default:
                throw new ArgumentOutOfRangeException(nameof(cmd), cmd, null);
        }

        return 0;
    }
}

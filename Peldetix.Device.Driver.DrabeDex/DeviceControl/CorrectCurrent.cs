namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    /// <summary>
    /// Current correction after charging: the currents measured in results (with the last status
    /// for the output voltages) update the test object's correction of the H and/or L supply,
    /// and where the deviation is above Option.AdjustMaxDevToSkipCorrection the test current is
    /// sent again, now corrected by WRPSTestCurrent's command. Does nothing unless
    /// Option.AdjustCurrent is set.
    /// </summary>
    public static class CorrectCurrent
    {
        public static void CorrectHL(DeviceControlDev dev, GotResultWR results, bool H = true, bool L = true)
        {
            if (DeviceControlDev.Option.AdjustCurrent != true || results?.MeasParameter == null || dev.ResultStatus == null)
                return;

            var para = results.MeasParameter;
            if (H && para.MeasMode.WR_H && para.ItestH != null && DeviceControlDev.TestObject.WR_SET_IactH_Corr(results, dev.ResultStatus))
                para.ItestH.ExecCommand();
            if (L && para.MeasMode.WR_L && para.ItestL != null && DeviceControlDev.TestObject.WR_SET_IactL_Corr(results, dev.ResultStatus))
                para.ItestL.ExecCommand();
        }
    }
}

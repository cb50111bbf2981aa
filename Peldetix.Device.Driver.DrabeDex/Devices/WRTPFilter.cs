/*
 * Low-pass filter settings for the ratio measurement. Each one is a fixed instance whose command
 * is its filter text appended to a fixed prefix.
 */
using Peldetix.Device.Driver.Lib.Misc;
using Peldetix.Device.Driver.Lib.SerialDriver;

namespace Peldetix.Device.Driver.DrabeDex.Devices;

/// <summary>
/// WR: WinRatio Tiefpass Filter  =  "mfu12 " + filter
/// </summary>
public class WRTPFilter : mATOSCommand, ICaption
{
    public string Filter;

    public WRTPFilter(string filter, string Caption) : base(Caption) 
    {
        Filter = filter;
    }

    /// <summary>
    /// Built from Filter on each read, so changing Filter changes the command: TP1_0Hz4 sends
    /// "mfu12 0.4,1".
    /// </summary>
    public override string Cmd => "mfu12 " + this.Filter;

    public static readonly WRTPFilter TP_No = new WRTPFilter("0", "No");
    public static readonly WRTPFilter TP1_0Hz4 = new WRTPFilter("0.4,1", "TP1 0.4Hz");
    public static readonly WRTPFilter TP2_0Hz4 = new WRTPFilter("0.4,2", "TP2 0.4Hz");
    public static readonly WRTPFilter TP1_1Hz0 = new WRTPFilter("1,1", "TP1 1Hz");
    public static readonly WRTPFilter TP2_1Hz0 = new WRTPFilter("1,2", "TP2 1Hz");

    /// <summary>
    /// All five presets, for selection lists.
    /// </summary>
    public static readonly WRTPFilter[] AllFilters =
    {
        TP_No, TP1_0Hz4, TP2_0Hz4, TP1_1Hz0, TP2_1Hz0
    };
}

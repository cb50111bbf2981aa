namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    /// <summary>
    /// Demagnetisation procedure selected by WRDemagMode. The instrument has one: flux pulses on the
    /// primary winding, driven with alternating polarity (symmetrical), so both names are one value.
    /// </summary>
    public enum DemagMode
    {
        PrimFlux,
        Symmetrical = PrimFlux,
    }

    /// <summary>
    /// Winding side the demagnetisation steps drive.
    /// </summary>
    public enum DemagSide
    {
        Prim,
    }
}

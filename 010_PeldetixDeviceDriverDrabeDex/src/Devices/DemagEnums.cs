namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    /// <summary>
    /// Demagnetisation procedure selected by WRDemagMode.
    /// </summary>
    public enum DemagMode
    {
        PrimFlux,
        Symmetrical,
    }

    /// <summary>
    /// Winding side the demagnetisation steps drive.
    /// </summary>
    public enum DemagSide
    {
        Prim,
    }
}

/*
 * Holds one named on/off option with a single-bit mask, a hidden flag and a settable state, which
 * IsSet and ToString both report.
 */
namespace Peldetix.Device.Driver.Lib.DeviceControl;
public class DCOption
{
    public int Mask;
    public string Name;
    public bool Hidden;
    public bool Value { get; set; }

    public bool IsSet()
    {
        return Value;
    }
    public DCOption(int mask, string Name, bool Hidden = false)
    {
        // The argument is a bit index, not a mask: passing 3 stores 1 << 3, which is 8.
        Mask = 1 << mask;
        this.Name = Name;
        this.Hidden = Hidden;
    }
    public override string ToString()
    {
        return Value.ToString();
    }
}

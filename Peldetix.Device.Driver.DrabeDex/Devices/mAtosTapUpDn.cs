/*
 * Tap relay pulse commands, where the direction selects "mtu" or "mtd". Seconds are converted to
 * whole milliseconds, with the pulse sent first and the pre-delay second. Two one-second presets
 * cover up and down.
 */
namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public class mAtosTapUpDn : mATOSCommand
    {
        public class TapUp : mAtosTapUpDn
        {
            public TapUp(double pre_s, double pulse_s) : base("TapRel Up", true, pre_s, pulse_s)
            {
            }
        }

        public class TapDn : mAtosTapUpDn
        {
            public TapDn(double pre_s, double pulse_s) : base("TapRel Dn", false, pre_s, pulse_s)
            {
            }
        }

        public static mAtosTapUpDn TapUp_1sec =new TapUp(0, 1);
        public static mAtosTapUpDn TapDn_1sec =new TapDn(0, 1);

        public mAtosTapUpDn(string Caption, bool DirectionUp,double pre_s, double pulse_s) 
        {
            string c = (DirectionUp ? "mtu" : "mtd");
            string a = Caption;
            
            // TapUp(0.5, 1) sends "mtu 1000,500". F0 rounds, so 0.0004 s becomes 0.
            Set(a, $"{c} {pulse_s*1000:F0},{pre_s*1000:F0}");

        }
        
    } 
    
}

namespace Peldetix.Device.Driver.DrabeDex.Devices;


public class WRIntegrate : mATOSCommand
{
  public static WRIntegrate Pause = new WRIntegrate(false, false, 0.0);
  public static WRIntegrate Run   = new WRIntegrate(true, false, 0.0);
  public static WRIntegrate Clear   = new WRIntegrate(false, true, 0.0);

  /// <summary>
  /// Builds "mINT,&lt;I|p&gt;&lt;C|_&gt;,&lt;R&gt;", e.g. Run gives "mINT,I_,0". NaN resistance is
  /// sent as 0.
  /// </summary>
  public WRIntegrate(bool Integrate, bool clear, double rlast_Ohm = 0.0)
  {
    if (double.IsNaN(rlast_Ohm)) rlast_Ohm = 0.0;  
    var iiii = Integrate ? 'I' : 'p';
    var cc   = clear ? 'C' : '_';
    
    // The resistance is formatted with the current culture and no fixed precision, unlike the
    // other commands, which use format strings.
    Set("Integrate", $"mINT,{iiii}{cc},{rlast_Ohm}");
  }
  
}

public class WRIntegrateClearRun : WRIntegrate
{
  public WRIntegrateClearRun(double Rlast) : base(true, true, Rlast)
  {
  }

}

/*
 * Holds one digital I/O sample and formats it as a semicolon-separated line of seconds, to three
 * decimals, and value.
 */
namespace Peldetix.Device.Driver.DrabeDex.DRM;

public class DRM_Data_DIO
{
  public DRM_Tick Tick;
  public int DIO;

  public DRM_Data_DIO(DRM_Tick tick, int dio)
  {
    Tick = tick;
    DIO = dio;
  }

  public static string FormatCSVHeader()
  {
    return "t[s];dio";
  }

  public string FormatCSVLine()
  {
    return $"{Tick.sec:F3};{this.DIO}";
  }
}

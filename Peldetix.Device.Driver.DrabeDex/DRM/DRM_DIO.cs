/*
 * Records digital I/O states as a change log. NewData appends a tick/value pair only when the
 * value differs from the last one stored, and WriteCSV emits a header followed by one line per
 * recorded change.
 */
using System.Collections.Generic;
using System.IO;

namespace Peldetix.Device.Driver.DrabeDex.DRM;

public class DRM_DIO
{
  private readonly List<DRM_Data_DIO> Data;
  /// <summary>
  /// -1 means nothing has been recorded yet, so the first sample is stored unless it is itself -1.
  /// </summary>
  private int LastDIO = -1;

  public DRM_DIO()
  {
    Data = new List<DRM_Data_DIO>();
  }

  public void Clear()
  {
    Data.Clear();
    LastDIO = -1;
  }

  public void NewData(DRM_Tick tick, int dio)
  {
    if (LastDIO == dio)
      return;
    Data.Add(new DRM_Data_DIO(tick, dio));
    LastDIO = dio;
  }

  public void WriteCSV(StreamWriter sw)
  {
    sw.WriteLine(DRM_Data_DIO.FormatCSVHeader());
    foreach (DRM_Data_DIO data in Data)
      sw.WriteLine(data.FormatCSVLine());
  }

  public void WriteCSV(string Filename)
  {
    using (StreamWriter sw = new StreamWriter(Filename))
      WriteCSV(sw);
  }
}

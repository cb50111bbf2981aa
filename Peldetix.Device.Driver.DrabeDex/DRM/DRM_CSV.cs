/*
 * Writes export files by opening a StreamWriter on the given path and passing it to a
 * caller-supplied writer delegate, then disposing the stream when the delegate returns. The
 * overloads that take record collections read the sequence once and create no file at all when it
 * is empty. WriteTxtBin and WriteBin write raw bytes to an already open writer, either as hex text
 * or unchanged.
 */
using System;
using System.IO;
using System.Linq;


namespace Peldetix.Device.Driver.DrabeDex.DRM;

public class DRM_CSV
{
  public static void WriteCSV(string Filename, Action<StreamWriter, DRM_TickRange> CSVWriter, DRM_TickRange range)
  {
    using StreamWriter sw = new StreamWriter(Filename);
    CSVWriter.Invoke(sw, range);
  }

  public static void WriteCSV(string Filename, Action<StreamWriter> CSVWriter)
  {
    using StreamWriter sw = new StreamWriter(Filename);
    CSVWriter.Invoke(sw);
  }

  public static void WriteCSV(string Filename, Action<StreamWriter, DRM_TickRange, System.Collections.Generic.IEnumerable<DRM_DRMTraceCSV>> CSVWriter, DRM_TickRange range, System.Collections.Generic.IEnumerable<DRM_DRMTraceCSV> csv)
  {
    // Reuses the array when the caller passed one, and otherwise enumerates once, so Any and the
    // delegate see the same items without reading a lazy source twice.
    var drmTraceCsv = csv as DRM_DRMTraceCSV[] ?? csv.ToArray();
    if (drmTraceCsv.Any())
    {
      using StreamWriter sw = new StreamWriter(Filename);
      CSVWriter.Invoke(sw, range, drmTraceCsv);
    }
  }

  public static void WriteCSV(string Filename, Action<StreamWriter, System.Collections.Generic.IEnumerable<DRM_DRMParaCSV>> CSVWriter, System.Collections.Generic.IEnumerable<DRM_DRMParaCSV> csv)
  {
    var drmParaCsv = csv as DRM_DRMParaCSV[] ?? csv.ToArray();
    if (drmParaCsv.Any())
    {
      using StreamWriter sw = new StreamWriter(Filename);
      CSVWriter.Invoke(sw, drmParaCsv);
    }
  }
  public static void WriteCSV(string Filename, Action<StreamWriter, System.Collections.Generic.IEnumerable<DRM_ImoParaCSV>> CSVWriter, System.Collections.Generic.IEnumerable<DRM_ImoParaCSV> csv)
  {
    var imoParaCsv = csv as DRM_ImoParaCSV[] ?? csv.ToArray();
    if (imoParaCsv.Any())
    {
      using StreamWriter sw = new StreamWriter(Filename);
      CSVWriter.Invoke(sw, imoParaCsv);
    }
  }

  public static void WriteTxtBin(byte[] Buffer, StreamWriter sw)
  {
    // A null writer makes the call do nothing, like the null check in WriteBin.
    if (sw == null)
      return;
    int n = 0;
    foreach (byte b in Buffer)
    {
      sw.Write($"{b:X02} ");
      // Breaks the hex dump into rows of 64 bytes. For example, 130 bytes give two full rows and a
      // third row holding 2 bytes.
      if (++n == 64)
      {
        sw.WriteLine();
        n = 0;
      }
    }
    // Ends the last row. When the length is an exact multiple of 64, this adds an empty trailing
    // line.
    sw.WriteLine();
  }

  public static void WriteBin(byte[] Buffer, Stream sw)
  {
    sw?.Write(Buffer, 0, Buffer.Length);
  }
}

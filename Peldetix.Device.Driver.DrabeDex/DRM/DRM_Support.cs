/*
 * Supports fast sampled recording with four ring buffers of raw 16-bit samples: motor current,
 * I12, U12 and a slow U21. The four buffers share one length and are cleared, aligned and
 * range-updated together. Each buffer converts its shorts to physical units by subtracting an
 * offset and scaling by EndValue/32768. Sample positions are absolute tick counts reduced modulo
 * the buffer length, and the CSV export walks one tick range through all buffers at once.
 * DRM_Filename builds output paths from a format mask, and DRM_Handler keeps a single static
 * recording thread with create and stop calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;

namespace Peldetix.Device.Driver.DrabeDex.DRM;

public struct MinMax_dbl
{
  public double Min;
  public double Max;

  public MinMax_dbl(double min, double max)
  {
    Min = min;
    Max = max;
  }

  public MinMax_dbl(DRM_MinMax_int mm)
  {
    Min = mm.Min;
    Max = mm.Max;
  }

  public void Mult(double sc)
  {
    Min *= sc;
    Max *= sc;
  }

  public double ValueMinMax => Max - Min;

  public static MinMax_dbl operator *(MinMax_dbl a, double sc)
  {
    return new MinMax_dbl(a.Min * sc, a.Max * sc);
  }
}

public struct DRM_Time
{
  public int Tick;

  public DRM_Time(double t_s)
  {
    // One tick is 0.1 ms, so 0.25 s gives 2500 ticks. The cast truncates toward zero.
    Tick = (int) (t_s * 10000.0);
  }

  public void Clear() => Tick = 0;

  public double sec
  {
    get => Tick * 0.0001;
    set => Tick = (int) (value * 10000.0);
  }

  /// <summary>
  /// A segment is 100 ticks, or 10 ms, so 2599 ticks give 25 segments.
  /// </summary>
  public int Segments => Tick / 100;

  public override string ToString() => $"{sec:F3}s";
}

public class DRM_FastDataBuffers
{
  public DRM_FastDataBuffer Imo;
  public DRM_FastDataBuffer I12;
  public DRM_FastDataBuffer U12;
  public DRM_FastDataBuffer U21slow;
  public int Length { get; }

  public char Ch_I { get; set; }

  public char Ch_U { get; set; }

  public char Ch_Uslow { get; set; }

  public int NumOfSamples_RX { get; set; }

  public DRM_Tick StartTick = new DRM_Tick(0);

  public DRM_FastDataBuffers(int BufferSize_s)
  {
    // Buffers hold 10000 samples per second, so a size of 2 s gives 20000 entries in each buffer.
    Length = BufferSize_s * 10000;
    Imo = new DRM_FastDataBuffer(Length)
    {
      Caption = "Imot",
      Unit = "A"
    };
    I12 = new DRM_FastDataBuffer(Length)
    {
      Caption = "I12",
      Unit = "A"
    };
    U12 = new DRM_FastDataBuffer(Length)
    {
      Caption = "U12",
      Unit = "V"
    };
    U21slow = new DRM_FastDataBuffer(Length)
    {
      Caption = "U21s",
      Unit = "V"
    };
  }

  public void WriteCSV_shorts(StreamWriter st, DRM_TickRange range)
  {
    st.WriteLine($"Imot(End); {Imo.EndValue:F4} {Imo.Unit}");
    st.WriteLine($"I{Ch_I}(End);{I12.EndValue:F4} {I12.Unit}");
    st.WriteLine($"U{Ch_U}(End);{U12.EndValue:F4} {U12.Unit}");
    st.WriteLine($"n;t[s];Imot; I{Ch_I}; U{Ch_U}");
    // A null range exports whatever the motor buffer marks as valid, and that range is then used
    // for the other buffers as well.
    if (range == null)
      range = Imo.ValidRange;
    // The first column is the index relative to the range start while the time is absolute;
    // WriteCSV_floats does the reverse. Ticks that have not been written yet print as 0.
    range.ForEach_int((Action<int>) (i => st.WriteLine($"{i - range.From.Tick};{DRM_Tick.Tick2sec(i):F4}; {Imo.GetShort(i)}; {I12.GetShort(i)}; {U12.GetShort(i)}")));
  }

  public void WriteCSV_floats(StreamWriter st, DRM_TickRange range)
  {
    st.WriteLine($"Imot(End); {Imo.EndValue:F4}");
    st.WriteLine($"I{Ch_I}(End);{I12.EndValue:F4}");
    st.WriteLine($"U{Ch_U}(End);{U12.EndValue:F4}");
    st.WriteLine($"n;t;Imot[{Imo.Unit}]; I{Ch_I}[{I12.Unit}]; U{Ch_U}[{U12.Unit}]");
    if (range == null)
      range = Imo.ValidRange;
    // Ticks that have not been written yet print as NaN, because GetValue rejects indices at or
    // beyond Idx.
    range.ForEach_int((Action<int>) (i => st.WriteLine($"{i};{DRM_Tick.Tick2sec(i - range.From.Tick):F4}; {(double) Imo.GetValue(i):F4}; {(double) I12.GetValue(i):F4}; {(double) U12.GetValue(i):F2}")));
  }

  public void WriteCSV_IU_floats(StreamWriter st, DRM_TickRange range)
  {
    st.WriteLine($"I{Ch_I}(End);{I12.EndValue:F4}");
    st.WriteLine($"U{Ch_U}(End);{U12.EndValue:F4}");
    st.WriteLine($"U{Ch_Uslow}(End);{U21slow.EndValue:F4}");
    st.WriteLine($"n;t;I{Ch_I}[{I12.Unit}]; U{Ch_U}[{U12.Unit}]; U{Ch_Uslow}s[{U21slow.Unit}]");
    if (range == null)
      range = Imo.ValidRange;
    range.ForEach_int((Action<int>) (i => st.WriteLine($"{i};{DRM_Tick.Tick2sec(i - range.From.Tick):F4}; {(double) I12.GetValue(i):F4}; {(double) U12.GetValue(i):F2}; {(double) U21slow.GetValue(i):F2}")));
  }

  /// <summary>
  /// Pads every buffer to a multiple of 100 samples, so that all four end on a segment boundary.
  /// </summary>
  public void AlignBuffers()
  {
    Imo.AlignBuffer();
    U12.AlignBuffer();
    I12.AlignBuffer();
    U21slow.AlignBuffer();
  }

  public void Clear()
  {
    Imo.Clear();
    I12.Clear();
    U12.Clear();
    U21slow.Clear();
  }

  public void UpdateValidRange(DRM_TickRange newRange)
  {
    Imo.UpdateValidRange(newRange);
    I12.UpdateValidRange(newRange);
    U12.UpdateValidRange(newRange);
    U21slow.UpdateValidRange(newRange);
  }
}

[DebuggerDisplay("DRM_FastDataBuffer={this.D[Idx]*ScalingFactor}")]
public class DRM_FastDataBuffer
{
  private int idx;
  private readonly short[] D;
  public float EndValue;
  public short Offset;
  public string Caption;
  public string Unit;

  public int Lenght { get; }

  public int Idx => idx;

  /// <summary>
  /// Idx counts every sample ever added, not the position within the array.
  /// </summary>
  public bool isIdxMisaligned => Idx % 100 != 0;

  public void UpdateValidRange(DRM_TickRange newRange)
  {
    // The end of the valid range only moves forward. The start is pushed forward so the range
    // never covers more than Lenght ticks; for example, a length of 20000 and To of 25000 give
    // From of at least 5001.
    ValidRange.To = DRM_Tick.Max(ValidRange.To, newRange.To.Tick);
    ValidRange.From = DRM_Tick.Max(ValidRange.From, ValidRange.To.Tick + 1 - Lenght);
  }

  public void AlignBuffer()
  {
    while (isIdxMisaligned)
    {
      // Repeats the latest sample until the count reaches a multiple of 100. For example, at Idx
      // 1234 the sample at 1233 is copied 66 times, and an empty buffer gets nothing added.
      int index = Math.Max(0, idx - 1);
      Add(D[index % Lenght]);
    }
  }

  /// <summary>
  /// Full scale means a raw value 32768 above Offset maps to EndValue.
  /// </summary>
  public float ScalingFactor => EndValue / 32768f;

  public DRM_TickRange ValidRange { get; set; } = new DRM_TickRange(false);

  public DRM_FastDataBuffer(int length)
  {
    Lenght = length;
    D = new short[length];
    idx = 0;
  }

  public void Add(short s)
  {
    // Writes wrap around, so after Lenght samples the oldest ones are overwritten while idx keeps
    // counting.
    D[idx % Lenght] = s;
    ++idx;
  }

  public void Clear()
  {
    idx = 0;
    Array.Clear(D, 0, D.Length);
    ValidRange.Clear();
  }

  /// <summary>
  /// Ticks are absolute and are mapped into the ring with a modulo, and both bounds are inclusive.
  /// </summary>
  public long Sum(DRM_TickRange r)
  {
    long num = 0;
    for (int from = r.From.Tick; from <= r.To.Tick; ++from)
      num += D[from % Lenght] - Offset;
    return num;
  }

  public double Avg(DRM_TickRange r)
  {
    long num = 0;
    for (int from = r.From.Tick; from <= r.To.Tick; ++from)
      num += D[from % Lenght];
    // Subtracting Offset after averaging gives the same result as subtracting it from each sample,
    // as Sum does.
    return num / (double) r.Length.Tick - Offset;
  }

  public double AvgValue(DRM_TickRange r)
  {
    long num = 0;
    for (int from = r.From.Tick; from <= r.To.Tick; ++from)
      num += D[Math.Max(0, from % Lenght)];
    // Computes the same average as Avg, then scales it to physical units.
    return (num / (double) r.Length.Tick - Offset) * ScalingFactor;
  }

  public (long sum, long sum2, long sumAbs) Sums(DRM_TickRange r)
  {
    long sum = 0;
    long sum2 = 0;
    long sumAbs = 0;
    for (int from = r.From.Tick; from <= r.To.Tick; ++from)
    {
      int num = D[from % Lenght] - Offset;
      sum += num;
      // num*num is computed in long; a short minus a short offset can square beyond int range.
      sum2 += (long) num * num;
      sumAbs += Math.Abs(num);
    }
    return (sum, sum2, sumAbs);
  }

  public DRM_MinMax_int MinMax(DRM_TickRange r)
  {
    DRM_MinMax_int minMaxInt;
    // Starting at the int extremes means an empty range returns a Min greater than its Max.
    minMaxInt.Min = int.MaxValue;
    minMaxInt.Max = int.MinValue;
    for (int from = r.From.Tick; from <= r.To.Tick; ++from)
    {
      int val2 = D[from % Lenght] - Offset;
      minMaxInt.Min = Math.Min(minMaxInt.Min, val2);
      minMaxInt.Max = Math.Max(minMaxInt.Max, val2);
    }
    return minMaxInt;
  }

  public double GetValue(int i)
  {
    // Ticks before 0 or not yet written give NaN. A tick that the ring has already overwritten
    // returns whatever sample now occupies its slot.
    return i < 0 || i >= Idx ? double.NaN : (D[i % Lenght] - Offset) * ScalingFactor;
  }

  public short GetShort(int i)
  {
    // Out-of-range ticks give 0, and the raw value is returned without offset or scaling.
    return i < 0 || i >= Idx ? (short) 0 : D[i % Lenght];
  }
}

public class DRM_Filename
{
  public string Directory { get; }

  public string FilenameMask { get; private set; }

  public DRM_TCTransition Transistion { get; set; }

  public string CreateDate { get; private set; }

  public string FilenameBase
  {
    // The mask fills {0} with the machine name, {1} with Transistion.ToString_Ph_From_Next(), {2}
    // with the creation date, {3} with the current time, {4} with Text and {5} with
    // Transistion.ToString_Ph_From_End(). The current time is read on every access, so two reads
    // can give different paths.
    get => Path.Combine(Directory, string.Format(FilenameMask, 
        (object) Environment.MachineName, 
        (object) Transistion.ToString_Ph_From_Next(), 
        (object) CreateDate, 
        (object) DateTime.Now.ToString(FORMAT_DATE), 
        (object) Text, 
        (object) Transistion.ToString_Ph_From_End()));
  }

  public string FileName_FAB2 => FileNameWithExt("fab2");

  public string FileName_FABZ => FileNameWithExt("fab3z");

  public string FileNameWithExt(string ext) => FilenameBase + "." + ext;

  public string Text { get; set; } = string.Empty;

  /// <summary>
  /// Used by UpdateDate and FilenameBase; a changed format affects only values formatted after the
  /// change.
  /// </summary>
  public string FORMAT_DATE = "yyMMdd-HHmmss";

  public DRM_Filename(string directory, string fileNameMask)
  {
    Directory = directory;
    FilenameMask = fileNameMask;
    UpdateDate();
  }

  public void UpdateDate() => CreateDate = DateTime.Now.ToString(FORMAT_DATE);

  /// <summary>
  /// Copies only the directory, so Text and Transistion start unset and the creation date is taken
  /// anew.
  /// </summary>
  public DRM_Filename(DRM_Filename old, string fileNameMask)
    : this(old.Directory, fileNameMask)
  {
  }

  public void UpdateFileMask(string fileNameMask) => FilenameMask = fileNameMask;
}

public class DRM_Handler
{
  public static DeviceControlDev dc;
  public static DRM_RecordingThread FastHandler { get; set; }

  public static bool isCreated => FastHandler != null;

  /// <summary>
  /// The device reference is replaced even when a handler already exists, but the existing handler
  /// is kept. If the constructor throws, no handler is left and the method returns false.
  /// </summary>
  public static bool CreateFastHandler(DeviceControlDev _dc)
  {
    dc = _dc;
    if (isCreated)
      return true;
    try
    {
      FastHandler = new DRM_RecordingThread(dc);
      return true;
    }
    catch (Exception)
    {
      FastHandler = null;
      return false;
    }
  }

  public static void StopRecording(int n = 0) => FastHandler?.StopRecording(n);

  public static void SetImotor_Offset(double offset = double.NaN)
  {
    FastHandler.SetImotor_Offset(offset);
  }

  public static void StartMeasurement() => FastHandler.StartMeasurement();

  public static void StopFastHandler()
  {
    if (!isCreated)
      return;
    System.Diagnostics.Stopwatch stopwatch = Stopwatch.StartNew();
    FastHandler.StopThread();
    // Polls every 10 ms while the running handle is still signalled, then drops the handler so
    // that CreateFastHandler can build a new one.
    while (FastHandler.ThreadRunning.WaitOne(0))
      Thread.Sleep(10);
    FastHandler = null;
  }
}

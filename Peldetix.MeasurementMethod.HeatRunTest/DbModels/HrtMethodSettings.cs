/*
 * Holds the heat run settings: the connection and phase, the test current of each side, the
 * interval measurement (interval, count, fixed interval time) and the cooling curve analysis
 * settings. DefaultSettings builds a new object on each read.
 */
using System.ComponentModel.DataAnnotations;
using Peldetix.MeasurementMethod.DbModels;

namespace Peldetix.MeasurementMethod.HeatRunTest.DbModels;

public class HrtMethodSettings
{
    public static HrtMethodSettings DefaultSettings => new();

    public HrtMethodSettings() { }

    public HrtMethodSettings(HrtMethodSettings other)
    {
        Connection = new Connection(other.Connection);
        Phase = other.Phase;
        HSideCurrent = other.HSideCurrent;
        XSideCurrent = other.XSideCurrent;
        MeasurementInterval = other.MeasurementInterval;
        MeasurementCount = other.MeasurementCount;
        UseFixIntervalTime = other.UseFixIntervalTime;
        AnalysisSettings = new HrtAnalysisSettings(other.AnalysisSettings);
    }

    [Required] public Connection Connection { get; set; } = new();
    [Required] public string Phase { get; set; } = "A";
    public double HSideCurrent { get; set; } = 1.0;
    public double XSideCurrent { get; set; } = 1.0;
    /// <summary>
    /// Seconds between two interval measurements.
    /// </summary>
    public int MeasurementInterval { get; set; } = 15;
    public int MeasurementCount { get; set; } = 40;
    public bool UseFixIntervalTime { get; set; }
    [Required] public HrtAnalysisSettings AnalysisSettings { get; set; } = new();
}

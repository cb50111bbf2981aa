/*
 * Collects an inspection for a report: header text fields plus one typed list per measurement
 * report type. AddMeasurement routes each measurement into its list by runtime type. An unknown
 * type throws rather than being dropped. C# tries the switch cases in order, so a subclass of one
 * of these report types would land in the list of the first case it matches. The lists start empty
 * and can be replaced through their setters; AddMeasurement adds to whichever list is assigned at
 * that time.
 */
using Peldetix.MeasurementMethod.DynamicResistanceMeasurement.Report;
using Peldetix.MeasurementMethod.Demagnetization.Report;
using Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.Report;
using Peldetix.MeasurementMethod.HeatRunTest.Report;
using Peldetix.MeasurementMethod.Report;
using Peldetix.MeasurementMethod.ShortCircuitImpedance.Report;
using Peldetix.MeasurementMethod.TurnsRatioPst.Report;
using Peldetix.MeasurementMethod.WindingResistancePst.Report;
using Peldetix.MeasurementMethod.MagneticBalance.Report;
using Peldetix.MeasurementMethod.TurnsRatio.Report;
using Peldetix.MeasurementMethod.WindingResistance.Report;
using Peldetix.MeasurementMethod.WindingResistanceAuto.Report;
using Peldetix.MeasurementMethod.WindingResistanceInterval.Report;

namespace Peldetix.Measurement.Factory;

public class ReportInspection
{
    /// <summary>
    /// A null argument matches no type case, so it reaches the default branch, where calling
    /// GetType on it throws a NullReferenceException before the ArgumentOutOfRangeException is
    /// built.
    /// </summary>
    public void AddMeasurement(ReportMeasurement reportMeasurement)
    {
        switch (reportMeasurement)
        {
            case ReportTrMeasurement measurement:
                TurnsRatioMeasurements.Add(measurement);
                break;
            case ReportWrMeasurement measurement:
                WindingResistanceMeasurements.Add(measurement);
                break;
            case ReportMbMeasurement measurement:
                MagneticBalanceMeasurements.Add(measurement);
                break;
            case ReportWriMeasurement measurement:
                WrIntervalMeasurements.Add(measurement);
                break;
            case ReportWraMeasurement measurement:
                WrAutoMeasurements.Add(measurement);
                break;
            case ReportDemagMeasurement measurement:
                DemagMeasurements.Add(measurement);
                break;
            case ReportSciMeasurement measurement:
                SciMeasurements.Add(measurement);
                break;
            case ReportDrmMeasurement measurement:
                DrmMeasurements.Add(measurement);
                break;
            case ReportFrslMeasurement measurement:
                FrslMeasurements.Add(measurement);
                break;
            case ReportTrpsMeasurement measurement:
                TrpsMeasurements.Add(measurement);
                break;
            case ReportWrpsMeasurement measurement:
                WrpsMeasurements.Add(measurement);
                break;
            case ReportHrtMeasurement measurement:
                HrtMeasurements.Add(measurement);
                break;
            default:
                // The message carries the full type name so an unhandled report type can be
                // identified.
                throw new ArgumentOutOfRangeException(nameof(reportMeasurement), "Unknown measurement type: '" + reportMeasurement.GetType().FullName + "'.");
        }
    }

    /// <summary>
    /// Header fields start as empty strings, not null.
    /// </summary>
    public string ModifiedAt { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string DeviceType { get; set; } = string.Empty;
    public string DeviceSerialNumber { get; set; } = string.Empty;
    public string Weather { get; set; } = string.Empty;
    public string Remarks { get; set; } = string.Empty;

    /// <summary>
    /// Each list holds measurements only of its own report type.
    /// </summary>
    public List<ReportTrMeasurement> TurnsRatioMeasurements { get; set; } = [];
    public List<ReportWrMeasurement> WindingResistanceMeasurements { get; set; } = [];
    public List<ReportMbMeasurement> MagneticBalanceMeasurements { get; set; } = [];
    public List<ReportWriMeasurement> WrIntervalMeasurements { get; set; } = [];
    public List<ReportWraMeasurement> WrAutoMeasurements { get; set; } = [];
    public List<ReportDemagMeasurement> DemagMeasurements { get; set; } = [];
    public List<ReportSciMeasurement> SciMeasurements { get; set; } = [];
    public List<ReportDrmMeasurement> DrmMeasurements { get; set; } = [];
    public List<ReportFrslMeasurement> FrslMeasurements { get; set; } = [];
    public List<ReportTrpsMeasurement> TrpsMeasurements { get; set; } = [];
    public List<ReportWrpsMeasurement> WrpsMeasurements { get; set; } = [];
    public List<ReportHrtMeasurement> HrtMeasurements { get; set; } = [];
}

/*
 * Turns a short-circuit impedance measurement into the string-valued report model.
 * CreateReportMeasurements fills the base fields and formats the test voltage and frequency with
 * their units. It then adds the H-side connection of each phase and one report row for each row
 * the result provider enumerates, converting every number to text.
 */
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.Report;
using Peldetix.MeasurementMethod.ShortCircuitImpedance.Dtos;
using Peldetix.Service.Models;

namespace Peldetix.MeasurementMethod.ShortCircuitImpedance.Report;

/// <summary>
/// Builds the report data of a short-circuit impedance measurement: settings, the H-side
/// connection of each phase and one row per tap pair and phase. The test has no graphs.
/// </summary>
internal class SciReport : MeasurementReportBase
{
    /// <summary>
    /// Kept with its concrete type to reach the method settings, phase infos and SCI rows, which
    /// the base class does not expose.
    /// </summary>
    private readonly SciResultProvider _resultProvider;

    public SciReport(SciResultProvider resultProvider, ReportWindingInfo[] windingInfos)
        : base(resultProvider, windingInfos)
    {
        _resultProvider = resultProvider;
    }

    public override ReportMeasurement CreateReportMeasurements(bool skipEmptyResults, IList<string>? onlyGraphs, ParametersDictionary? parameters)
    {
        var settings = _resultProvider.MeasurementMethod.Settings;
        var reportMeasurement = new ReportSciMeasurement();
        FillBaseReportMeasurement(reportMeasurement);

        // The unit follows the number without a space, unlike the thermal print, which puts a
        // space before "V" and "Hz".
        reportMeasurement.Settings.TestVoltage = $"{settings.TestVoltage.DoubleToString()}V";
        reportMeasurement.Settings.TestFrequency = $"{settings.TestFrequency.DoubleToString()}Hz";
        reportMeasurement.ConnectionInfos.AddRange(_resultProvider.PhaseInfos.Select(x => new SingleConnectionInfo(x.Phase, x.HSideConnection)));

        // With skipEmptyResults, only tap pairs with no measured phase are dropped. Unmeasured
        // phases of a measured pair still become rows, with a null Timestamp and empty value
        // strings.
        foreach (SciTableRow row in _resultProvider.EnumerateAllResults(skipEmptyResults))
        {
            reportMeasurement.Results.Add(new ReportSciResult
            {
                Timestamp = row.Timestamp,
                HSideTapLabel = row.HSideTapLabel,
                XSideTapLabel = row.XSideTapLabel,
                Phase = row.Phase,
                Voltage = row.Voltage.DoubleToString(),
                ITest = row.ITest.DoubleToString(),
                Frequency = row.Frequency.DoubleToString(),
                Impedance = row.Impedance.DoubleToString(),
                AcResistance = row.AcResistance.DoubleToString(),
                LeakageReactance = row.LeakageReactance.DoubleToString(),
                LeakageInductance = row.LeakageInductance.DoubleToString(),
                RelativeImpedance = row.RelativeImpedance.PercentToString(),
            });
        }

        return reportMeasurement;
    }
}

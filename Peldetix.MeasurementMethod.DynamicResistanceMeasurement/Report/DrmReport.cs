/*
 * Builds the document-report object for a dynamic resistance measurement from the result provider.
 * It fills per-phase connection info, formatted settings strings, the shared base fields, one
 * formatted result row per table result, and then the selected graphs. Graphs are built only when
 * at least one result row exists, and the motor-related graphs only when motor current measurement
 * is enabled. Each graph is also gated by its key being in the selected list and by its data being
 * non-empty.
 */
using Peldetix.MeasurementMethod.DynamicResistanceMeasurement.Dtos;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Service.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Peldetix.MeasurementMethod.DynamicResistanceMeasurement.Report;

internal class DrmReport : MeasurementReportBase
{
    private readonly DrmResultProvider _resultProvider;
    private readonly DbModels.DrmMethodSettings _methodSettings;

    /// <summary>
    /// The base constructor receives resultProvider before the null check below runs.
    /// </summary>
    public DrmReport(DrmResultProvider resultProvider, ReportWindingInfo[] windingInfos)
        : base(resultProvider, windingInfos)
    {
        _resultProvider = resultProvider ?? throw new ArgumentNullException(nameof(resultProvider));
        // Keeps the Settings reference taken at construction, so if the provider's method is later
        // given a new Settings object, this report still reads the old one.
        _methodSettings = _resultProvider.MeasurementMethod.Settings;
    }

    /// <inheritdoc />
    public override ReportMeasurement CreateReportMeasurements(bool skipEmptyResults, IList<string> onlyGraphs, ParametersDictionary parameters)
    {
        // A null graph list means every graph in DrmConstants.AllReportGraphs. An empty list is
        // not null, so it produces a report with no graphs at all.
        return CreateDrmReportMeasurements(skipEmptyResults, onlyGraphs ?? DrmConstants.AllReportGraphs);
    }

    private ReportMeasurement CreateDrmReportMeasurements(bool skipEmptyResults, IList<string> selectedGraphs)
    {
        var measurement = new ReportDrmMeasurement();

        // Connection info
        var availablePhases = _resultProvider.TransformerMethodInfo.AvailablePhases;
        var phaseInfos = _resultProvider.NormalizedPhaseInfos;
        // Yields one entry per normalized phase info, taking the X-side or the H-side connection
        // to match the tap changer that is under test.
        measurement.ConnectionInfos.AddRange(phaseInfos.Select(phaseInfo => new SingleConnectionInfo(phaseInfo.Phase, _methodSettings.UseXSideTapChanger ? phaseInfo.XSideConnection : phaseInfo.HSideConnection)));

        // Settings    
        measurement.Settings.TapChangerUsed = FormatHelpers.WindingIndexToLongString(_methodSettings.UseXSideTapChanger ? _resultProvider.TransformerMethodInfo.XSideWindingIndex : _resultProvider.TransformerMethodInfo.HSideWindingIndex);
        measurement.Settings.ConnectionName = DrmFormatHelpers.ConnectionToString(_methodSettings.UsePhaseNeutralConnection);
        // Uses the default number formatting with "A" appended and no space, for example 10
        // becomes "10A".
        measurement.Settings.TestCurrent = $"{_methodSettings.TestCurrent}A";
        measurement.Settings.DynamicTriggerLevel = FormatHelpers.PercentToString(_methodSettings.DynamicTriggerLevel) + "%";
        measurement.Settings.DynamicAutoShortcircuit = FormatHelpers.BooleanToString(_methodSettings.DynamicAutoShortcircuit);
        measurement.Settings.TcMeasureMotorCurrent = FormatHelpers.BooleanToString(_methodSettings.TcMeasureMotorCurrent);
        // Frequency and current range apply only to motor current measurement. When it is off they
        // are set to empty strings rather than left unset, so the report always has a value there.
        if (_methodSettings.TcMeasureMotorCurrent)
        {
            measurement.Settings.TcFrequency = DrmFormatHelpers.TcFrequencyToString(_methodSettings.TcFrequency);
            measurement.Settings.TcCurrentRange = $"{_methodSettings.TcCurrentRange}A";
        }
        else
        {
            measurement.Settings.TcFrequency = string.Empty;
            measurement.Settings.TcCurrentRange = string.Empty;
        }

        // Common settings
        FillBaseReportMeasurement(measurement);

        // Results
        foreach (var tableRow in _resultProvider.EnumerateTableResults(skipEmptyResults))
        {
            // Rows keep the enumeration order of the provider, and each becomes an all-string
            // result through ConvertDrmTableRowResult.
            measurement.ReportResults.Add(ConvertDrmTableRowResult(tableRow));
        }
        // No rows means no graphs of any kind, even when graph keys were selected.
        if (measurement.ReportResults.Count > 0)
        {
            // Create all taps graph  
            foreach (var phase in availablePhases)
            {
                // The key is checked inside the phase loop, so each phase adds its own graph. The
                // per-phase graphs interleave in the list: all-taps for phase 1, then resistance
                // for phase 1, then all-taps for phase 2, and so on.
                if (selectedGraphs.Contains("DRM-GraphAllTaps"))
                {
                    var gd = DrmGraph.CreateAllTapsGraphData(_resultProvider, phase, false);
                    if (!gd.IsEmpty)
                    {
                        measurement.Graphs.Add(CreateStandardGraph(gd));
                    }
                }

                // Create resistance graph  
                if (_methodSettings.MeasureResistance && selectedGraphs.Contains("DRM-GraphResistance"))
                {
                    // Reached only when resistance measurement is enabled and the resistance key
                    // is selected.
                    var gd = DrmGraph.CreateResistanceGraphData(_resultProvider, phase);
                    if (!gd.IsEmpty)
                    {
                        measurement.Graphs.Add(CreateStandardGraph(gd));
                    }
                }
            }

            // Create motor graphs
            if (_methodSettings.TcMeasureMotorCurrent)
            {
                // Create all slow taps graph  
                foreach (var phase in availablePhases)
                {
                    if (selectedGraphs.Contains("DRM-GraphAllSlowTaps"))
                    {
                        var gd = DrmGraph.CreateAllTapsGraphData(_resultProvider, phase, true);
                        if (!gd.IsEmpty)
                        {
                            measurement.Graphs.Add(CreateStandardGraph(gd));
                        }
                    }

                    // Create motor current graph  
                    if (selectedGraphs.Contains("DRM-GraphMotorCurrent"))
                    {
                        // Motor current graphs need both this key and motor current measurement
                        // being enabled in the settings.
                        var gd = DrmGraph.CreateMotorGraphData(_resultProvider, phase);
                        if (!gd.IsEmpty)
                        {
                            measurement.Graphs.Add(CreateStandardGraph(gd));
                        }
                    }
                }

                // Create stairs graph  
                if (selectedGraphs.Contains("DRM-GraphStairs"))
                {
                    // One stairs graph covers all available phases together and is added after
                    // every per-phase graph. Passing CancellationToken.None means this build
                    // cannot be cancelled.
                    var gd = DrmGraph.CreateStairsGraphData(_resultProvider, availablePhases, CancellationToken.None);
                    if (!gd.IsEmpty)
                    {
                        measurement.Graphs.Add(CreateStandardGraph(gd));
                    }
                }
            }
        }

        return measurement;
    }

    /// <summary>
    /// Converts a table row field by field. Each nullable measurement goes through FormatOrEmpty
    /// with its own formatter and format code ("v" or "vp"). These are the same formatter and code
    /// pairs that the thermal table uses for the same fields. The slope percentage and the motor
    /// delay time appear only in this report.
    /// </summary>
    private ReportDrmResult ConvertDrmTableRowResult(DrmTableRow rowResult)
    {
        return new ReportDrmResult
        {
            Timestamp = rowResult.Timestamp,
            FromTapLabel = rowResult.FromTapLabel,
            ToTapLabel = rowResult.ToTapLabel,
            Phase = rowResult.Phase,
            DrmTotalTimeMs = FormatHelpers.FormatOrEmpty(rowResult.DrmTotalTime, value => DrmFormatHelpers.FormatFastTimeMs.Format(value, "v")),
            DrmCurrentDrop = FormatHelpers.FormatOrEmpty(rowResult.DrmCurrentDrop, value => DrmFormatHelpers.FormatDrmCurrentDrop.Format(value, "v")),
            DrmSlope = FormatHelpers.FormatOrEmpty(rowResult.DrmSlope, value => DrmFormatHelpers.FormatDrmSlope.Format(value, "vp")),
            DrmSlopePercentagePerMs = FormatHelpers.FormatOrEmpty(rowResult.DrmSlopePercentagePerMs, value => DrmFormatHelpers.FormatDrmSlopePercentage.Format(value, "v")),
            DrmITest = FormatHelpers.FormatOrEmpty(rowResult.DrmITest, value => DrmFormatHelpers.FormatDrmITest.Format(value, "vp")),

            MotorTotalTime = FormatHelpers.FormatOrEmpty(rowResult.MotorTotalTime, value => DrmFormatHelpers.FormatSlowTime.Format(value, "v")),
            MotorInrushCurrent = FormatHelpers.FormatOrEmpty(rowResult.MotorInrushCurrent, value => DrmFormatHelpers.FormatMotorInrushCurrent.Format(value, "vp")),
            MotorMciAcycle = FormatHelpers.FormatOrEmpty(rowResult.MotorMciAcycle, value => DrmFormatHelpers.FormatMotorAcycle.Format(value, "vp")),
            MotorMciAsec = FormatHelpers.FormatOrEmpty(rowResult.MotorMciAsec, value => DrmFormatHelpers.FormatMotorAsec.Format(value, "vp")),
            MotorDrmDelayTime = FormatHelpers.FormatOrEmpty(rowResult.MotorDrmDelayTime, value => DrmFormatHelpers.FormatSlowTime.Format(value, "v"))
        };
    }
}

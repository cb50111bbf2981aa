/*
 * Result provider of the short-circuit impedance test: results are keyed by H-side tap, X-side tap
 * and phase. It builds the view results, the table, the CSV export, the report and the thermal
 * print from them.
 */
using Microsoft.Extensions.Logging;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.Report;
using Peldetix.MeasurementMethod.ShortCircuitImpedance.DbModels;
using Peldetix.MeasurementMethod.ShortCircuitImpedance.Dtos;
using Peldetix.MeasurementMethod.ShortCircuitImpedance.Report;
using Peldetix.Service.Models;

namespace Peldetix.MeasurementMethod.ShortCircuitImpedance;

/// <summary>
/// Holds and presents short-circuit impedance results. Everything here reads TransformerMethodInfo
/// and the phase configurations, so Initialize and then SetResults or CreateNewResults must run
/// before views, tables, CSV or prints are built.
/// </summary>
internal class SciResultProvider : TransformerResultProviderBase
{
    private const MeasurementKind OwnMeasurementKind = SciHelpers.SciKind;

    public SciResultProvider(ILogger logger) : base(logger)
    {
    }

    /// <summary>
    /// Starts empty so views and counts work before SetResults or CreateNewResults supplies a
    /// real model.
    /// </summary>
    public SciResultsModel ActualResult { get; private set; } = new();

    /// <summary>
    /// Built in SetResults from the phase configurations. It stays empty until then, so
    /// EnumerateAllResults yields no rows and the CSV and print list no connections.
    /// </summary>
    public List<PhaseInfo> PhaseInfos { get; private set; } = [];

    /// <summary>
    /// The cast relies on Initialize having rejected any model that is not SciMethodModel.
    /// </summary>
    public SciMethodModel MeasurementMethod => (SciMethodModel)MeasurementInfo!.MeasurementMethod;

    private SciMethodSettings Settings => MeasurementMethod.Settings;

    public override MeasurementResultBase MeasurementResult => ActualResult;

    public override void Initialize(MeasurementInfo measurementInfo)
    {
        if (measurementInfo.MeasurementMethod.Kind != OwnMeasurementKind ||
            measurementInfo.MeasurementMethod is not SciMethodModel)
        {
            throw new ParameterException("Wrong measurement method.");
        }

        base.Initialize(measurementInfo);
    }

    public override void SetResults(MeasurementResultBase resultsBase)
    {
        // Both kind and type are checked; a mismatched document throws and leaves ActualResult
        // unchanged.
        if (resultsBase.Kind != OwnMeasurementKind || resultsBase is not SciResultsModel results)
        {
            throw new ParameterException("Wrong measurement results.");
        }

        // Results loaded without configurations get one per available phase, with the X side
        // shorted.
        if (results.PhaseConfigurations.Count == 0)
        {
            foreach (string phase in TransformerMethodInfo.AvailablePhases)
            {
                results.PhaseConfigurations[phase] = CreateShortCircuitImpedancePhaseConfiguration(phase, true);
            }

            // Tap counts are written only together with the default configurations. Results that
            // already carry configurations keep their stored counts.
            results.HSideTapCount = TransformerMethodInfo.HSideTapCount;
            results.XSideTapCount = TransformerMethodInfo.XSideTapCount;
        }

        ActualResult = results;
        // An existing LastTestTime is kept. Otherwise it takes the newest result time, which is
        // null when there are no results.
        MeasurementMethod.LastTestTime ??= SciHelpers.GetLastResultTimestamp(ActualResult);
        PhaseInfos = ActualResult.PhaseConfigurations.ToTurnsRatioPhaseInfos(Transformer);
    }

    protected override SciResultsModel CreateNewResults(Guid resultsGuid)
    {
        SciResultsModel results = new();
        // The document id combines the inspection id, "sci" and the new guid.
        string resultsId = CreateResultsDocumentId(MeasurementInfo!.Inspection.Id, SciHelpers.AbbreviateResultsName, resultsGuid);
        results.InitializeDocumentBaseFields(resultsId, DateTimeOffset.Now, resultsGuid);

        results.HSideTapCount = TransformerMethodInfo.HSideTapCount;
        results.XSideTapCount = TransformerMethodInfo.XSideTapCount;
        foreach (string phase in TransformerMethodInfo.AvailablePhases)
        {
            // Every available phase starts with the X side shorted, the same default SetResults
            // applies to results without configurations.
            results.PhaseConfigurations[phase] = CreateShortCircuitImpedancePhaseConfiguration(phase, true);
        }

        return results;
    }

    public override int GetCompletedTestCount() => SciHelpers.GetCompletedTestCount(ActualResult);

    public override DateTimeOffset? GetLastResultTimestamp() => SciHelpers.GetLastResultTimestamp(ActualResult);

    /// <summary>
    /// Only the measured values are removed; phase configurations and tap counts stay, so views
    /// keep their shape.
    /// </summary>
    public override void ClearResults() => ActualResult.Results.Clear();

    /// <summary>
    /// Relative impedance against the H-side rated voltage of the tap and the maximum rated power.
    /// </summary>
    public double? GetRelativeImpedance(double? impedance, int hSideTapIndex) =>
        SciHelpers.GetRelativeImpedance(impedance, TransformerMethodInfo.HSideWinding!.Taps![hSideTapIndex].RatedVoltage, Transformer.MaxRatedPower);

    /// <summary>
    /// "SciHSideView" lists every H-side tap at the selected X-side tap, "SciXSideView" the
    /// reverse; every available phase gets an entry, empty where nothing was measured.
    /// </summary>
    public SciViewResultsDto CreateViewResults(string viewType, int hSideSelectedTapIndex, int xSideSelectedTapIndex)
    {
        SciViewResultsDto results = new() { PhaseInfos = PhaseInfos };
        // Only the viewed side lists all its taps, and the other side is fixed at its selected
        // tap. For example, the H-side view with 3 H taps, X tap 1 selected and phases A, B and C
        // gives 9 entries.
        List<int> hSideTapIndices = viewType == SciConstants.SciHSideView
            ? Enumerable.Range(0, TransformerMethodInfo.HSideTapCount).ToList()
            : [hSideSelectedTapIndex];
        List<int> xSideTapIndices = viewType == SciConstants.SciXSideView
            ? Enumerable.Range(0, TransformerMethodInfo.XSideTapCount).ToList()
            : [xSideSelectedTapIndex];

        foreach (int hSideTapIndex in hSideTapIndices)
        {
            foreach (int xSideTapIndex in xSideTapIndices)
            {
                // Phases come from AvailablePhases, whereas EnumerateAllResults uses the phases of
                // the stored configurations.
                foreach (string phase in TransformerMethodInfo.AvailablePhases)
                {
                    SciMeasurementResultDto dto = new() { HSideTapIndex = hSideTapIndex, XSideTapIndex = xSideTapIndex, Phase = phase };
                    // When there is no stored result, the DTO carries only taps and phase and the
                    // client shows an empty entry.
                    if (ActualResult.Results.TryGetValue(SciResult.CreateTapsAndPhaseKey(hSideTapIndex, xSideTapIndex, phase), out SciResult? result))
                    {
                        dto.CopyValuesFrom(result);
                        // Relative impedance is recalculated on every read from the current rated
                        // voltage and power, so it follows changes to the transformer data.
                        dto.RelativeImpedance = GetRelativeImpedance(result.Impedance, hSideTapIndex);
                    }

                    results.Results.Add(dto);
                }
            }
        }

        return results;
    }

    /// <summary>
    /// One row per tap pair and phase in H-major, X-minor order; with skipEmptyResults a tap pair
    /// without any measured phase is left out.
    /// </summary>
    public IEnumerable<SciTableRow> EnumerateAllResults(bool skipEmptyResults = false, CancellationToken cancellationToken = default)
    {
        // Tap indices run up to the tap counts of the method info and index the winding tap arrays
        // directly, so each Taps array must have at least that many entries.
        for (int hSideTapIndex = 0; hSideTapIndex < TransformerMethodInfo.HSideTapCount; hSideTapIndex++)
        {
            var hSideTap = TransformerMethodInfo.HSideWinding!.Taps![hSideTapIndex];
            for (int xSideTapIndex = 0; xSideTapIndex < TransformerMethodInfo.XSideTapCount; xSideTapIndex++)
            {
                // Cancellation is checked once per tap pair, before any of its rows are built.
                cancellationToken.ThrowIfCancellationRequested();
                var xSideTap = TransformerMethodInfo.XSideWinding!.Taps![xSideTapIndex];
                List<SciTableRow> rows = [];

                foreach (PhaseInfo phaseInfo in PhaseInfos)
                {
                    SciTableRow row = new()
                    {
                        HSideTapIndex = hSideTapIndex,
                        XSideTapIndex = xSideTapIndex,
                        Phase = phaseInfo.Phase,
                    };
                    if (ActualResult.Results.TryGetValue(SciResult.CreateTapsAndPhaseKey(hSideTapIndex, xSideTapIndex, phaseInfo.Phase), out SciResult? result))
                    {
                        row.CopyValuesFrom(result);
                        row.RelativeImpedance = GetRelativeImpedance(result.Impedance, hSideTapIndex);
                    }

                    // Labels, connections and rated voltage are set after copying, so they always
                    // come from the transformer data and phase configuration, whatever the stored
                    // result held.
                    row.HSideTapLabel = hSideTap.Label;
                    row.XSideTapLabel = xSideTap.Label;
                    row.HSideConnection = phaseInfo.HSideConnection;
                    row.XSideConnection = phaseInfo.XSideConnection;
                    row.HSideRatedVoltage = hSideTap.RatedVoltage;
                    rows.Add(row);
                }

                // A tap pair is dropped only when none of its phases has a timestamp. For example,
                // if only phase B of a pair was measured, all three phase rows are still returned.
                if (skipEmptyResults && !rows.Any(x => x.Timestamp != null))
                {
                    continue;
                }

                foreach (var row in rows)
                {
                    yield return row;
                }
            }
        }
    }

    public override ResultViews GetResults()
    {
        var tableView = new ResultView(SciConstants.ResultViewTable, false);
        // Rows are built only when the view is generated, not when GetResults is called, and they
        // include unmeasured pairs.
        tableView.Generate = cancellationToken =>
        {
            SciTableData tableData = new()
            {
                DisplayHSideTaps = TransformerMethodInfo.HSideTapCount > 1,
                DisplayXSideTaps = TransformerMethodInfo.XSideTapCount > 1
            };
            tableData.Rows.AddRange(EnumerateAllResults(cancellationToken: cancellationToken));
            tableView.TableData = tableData;
        };

        return new ResultViews { Views = { tableView } };
    }

    protected override void CsvWriteInspectionHeader(StreamWriter writer, string csvSeparator)
    {
        base.CsvWriteInspectionHeader(writer, csvSeparator);

        // Each phase gets a header line with its H-side and X-side connections joined by "/",
        // before the test voltage and frequency lines.
        foreach (var phaseInfo in PhaseInfos)
        {
            CsvWriteHeaderLine(writer, csvSeparator, $"Connection {phaseInfo.Phase}", $"{phaseInfo.HSideConnection}/{phaseInfo.XSideConnection}");
        }

        CsvWriteHeaderLine(writer, csvSeparator, "Test Voltage [V]", Settings.TestVoltage.DoubleToString());
        CsvWriteHeaderLine(writer, csvSeparator, "Test Frequency [Hz]", Settings.TestFrequency.DoubleToString());
    }

    protected override void CsvWriteResults(StreamWriter writer, string csvSeparator)
    {
        base.CsvWriteResults(writer, csvSeparator);

        var hSideWindingLabel = TransformerMethodInfo.HSideWindingIndex.WindingIndexToShortString();
        var xSideWindingLabel = TransformerMethodInfo.XSideWindingIndex.WindingIndexToShortString();
        // The CSV has twelve columns, and the row values below must follow the same order.
        string[] headers =
        [
            $"Tap {hSideWindingLabel}",
            $"U {hSideWindingLabel} [V]",
            $"Tap {xSideWindingLabel}",
            "Phase",
            "U [V]",
            "I [A]",
            "f [Hz]",
            "Z [Ohm]",
            "R [Ohm]",
            "X [Ohm]",
            "L [H]",
            "Z/Zbase [%]"
        ];
        CsvWriteTableLine(writer, csvSeparator, headers);

        // The CSV always lists every tap pair and phase, measured or not.
        foreach (var row in EnumerateAllResults())
        {
            List<string?> columns =
            [
                row.HSideTapLabel,
                row.HSideRatedVoltage.DoubleToString(),
                row.XSideTapLabel,
                row.Phase,
                row.Voltage.DoubleToString(),
                row.ITest.DoubleToString(),
                row.Frequency.DoubleToString(),
                row.Impedance.DoubleToString(),
                row.AcResistance.DoubleToString(),
                row.LeakageReactance.DoubleToString(),
                row.LeakageInductance.DoubleToString(),
                row.RelativeImpedance.PercentToString()
            ];
            CsvWriteTableLine(writer, csvSeparator, columns);
        }
    }

    public override MeasurementReportBase GetMeasurementReportCreator(ReportWindingInfo[] windingInfos)
    {
        return new SciReport(this, windingInfos);
    }

    public override void ThermalPrint(Device.Driver.Lib.Printer.IPrinter printer, ThermalPrintParameters printParameters)
    {
        // A new printer object is made per print, so each print uses a fresh snapshot of the rows.
        new PrintingThermalSci(printer, this, printParameters).Print();
    }
}

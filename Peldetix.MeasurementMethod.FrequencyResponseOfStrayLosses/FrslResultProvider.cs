/*
 * Supplies the results of a frequency-response-of-stray-losses measurement. It checks the
 * measurement method and result kinds, creates empty result documents with one phase configuration
 * per available phase, and turns stored run results into table rows, graph views, view DTOs,
 * reports, thermal prints and CSV output. Run results are looked up by a key built from the phase,
 * and each run holds one result per test frequency. Saved rows and view results pass through
 * ExtendMeasurementResult, which adds a temperature-corrected AC resistance and an impedance built
 * from it. PhaseInfos stays empty until SetResults runs, so row enumeration and the CSV connection
 * lines produce nothing before then.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using Peldetix.Device.Driver.Lib.Printer;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.DbModels;
using Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.Dtos;
using Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.Report;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Service.Models;

namespace Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses;

internal class FrslResultProvider : TransformerResultProviderBase
{
   /// <summary>
   /// Kind that both Initialize and SetResults require of the incoming method and results.
   /// </summary>
   private const MeasurementKind OwnMeasurementKind = MeasurementKind.FRSL;

   /// <summary>
   /// Cached on the first read of ResistanceConverter and never reset, so later changes to the
   /// winding coefficients or the reference temperature are not picked up by this instance.
   /// </summary>
   private WRConverterRrefBase? _resistanceConverter;

   public FrslResultProvider(ILogger logger)
      : base(logger)
   {
   }

   #region Properties

   public FrslMethodModel MeasurementMethod => (FrslMethodModel)MeasurementInfo.MeasurementMethod;

   public FrslResultsModel ActualResult { get; private set; } = new();
   public override MeasurementResultBase MeasurementResult => ActualResult;

   public List<PhaseInfo> PhaseInfos { get; private set; } = new();

   public bool AreTemperaturesEnabled => Settings.TemperatureSettings.AreTemperaturesEnabled;

   private FrslMethodSettings Settings => MeasurementMethod.Settings;

   /// <summary>
   /// Uses the mean of the H-side and X-side winding coefficients, e.g. 235 and 225 give 230,
   /// together with the transformer reference temperature.
   /// </summary>
   public WRConverterRrefBase ResistanceConverter =>
      _resistanceConverter ??= WindingResistanceHelpers.CreateResistanceConverter(
         (TransformerMethodInfo.HSideWinding.TemperatureCoefficient + TransformerMethodInfo.XSideWinding.
            TemperatureCoefficient) / 2.0,
         Transformer.ReferenceTemperature);

   /// <summary>
   /// Read back from the converter so the CSV header shows the averaged coefficient actually used
   /// for correction.
   /// </summary>
   public double TemperatureCoefficient => ResistanceConverter.TK;

   #endregion Properties

   #region Initialization

   /// <summary>
   /// Rejects a method of another kind, or one that is not an FrslMethodModel, before base
   /// initialization, so the cast in MeasurementMethod cannot fail afterwards.
   /// </summary>
   public override void Initialize(MeasurementInfo measurementInfo)
   {
      if (measurementInfo.MeasurementMethod.Kind != OwnMeasurementKind ||
          measurementInfo.MeasurementMethod is not FrslMethodModel)
      {
         throw new ParameterException("Wrong measurement method.");
      }

      base.Initialize(measurementInfo);
   }

   /// <summary>
   /// Replaces the whole result set; a wrong kind or type throws and leaves the previous results in
   /// place.
   /// </summary>
   public override void SetResults(MeasurementResultBase resultsBase)
   {
      if (resultsBase.Kind != OwnMeasurementKind ||
          resultsBase is not FrslResultsModel actualResult)
      {
         throw new ParameterException("Wrong measurement results.");
      }

      ActualResult = actualResult;

      var measurementMethodModel = MeasurementMethod;
      // Only fills LastTestTime when it is still null; an existing value is kept.
      measurementMethodModel.LastTestTime ??= ActualResult.GetLastResultTimestamp();

      // Phase infos are rebuilt from the loaded phase configurations, not from the transformer's
      // available phases.
      PhaseInfos = ActualResult.PhaseConfigurations.ToTurnsRatioPhaseInfos(Transformer);
   }

   /// <summary>
   /// The document id combines the inspection id, the "frsl" tag and the given GUID, which is also
   /// passed as the document's own id.
   /// </summary>
   protected override FrslResultsModel CreateNewResults(Guid resultsGuid)
   {
      var frsl = new FrslResultsModel();

      var now = DateTimeOffset.Now;
      var documentId = CreateResultsDocumentId(MeasurementInfo.Inspection.Id, "frsl", resultsGuid);

      frsl.InitializeDocumentBaseFields(documentId, now, resultsGuid);

      frsl.HSideWindingIndex = TransformerMethodInfo.HSideWindingIndex;
      frsl.XSideWindingIndex = TransformerMethodInfo.XSideWindingIndex;

      foreach (var phase in TransformerMethodInfo.AvailablePhases)
      {
         frsl.PhaseConfigurations[phase] = CreateShortCircuitImpedancePhaseConfiguration(phase, true);
      }

      return frsl;
   }

   #endregion Initialization

   /// <summary>
   /// Views are added in a fixed order: uncorrected resistance graph, table, corrected resistance
   /// graph (only when temperatures are enabled), inductance graph. Both resistance graphs share a
   /// name and differ only in the correctedValues parameter.
   /// </summary>
   public override ResultViews GetResults()
   {
      var result = new ResultViews();

      result.Views.Add(GetResistanceGraphView("FRSL-GraphResistance", false));
      result.Views.Add(GetTableView("FRSL-Table"));

      if (AreTemperaturesEnabled)
      {
         result.Views.Add(GetResistanceGraphView("FRSL-GraphResistance", true));
      }

      result.Views.Add(GetInductanceGraphView("FRSL-GraphInductance"));

      return result;
   }

   private ResultView GetTableView(string name)
   {
      // The table's correctedValues flag follows the temperature setting rather than a caller
      // argument.
      var tableView = new ResultView(name, false)
      {
         Parameters =
         {
            ["correctedValues"] = AreTemperaturesEnabled
         }
      };

      // The table is built only when Generate is invoked; cancellation is checked once, before any
      // rows are built.
      tableView.Generate = cancellationToken =>
      {
         cancellationToken.ThrowIfCancellationRequested();

         var tableData = new FrslTableDataDto
         {
            DisplayHSideTaps = TransformerMethodInfo.HSideTapCount > 1,
            DisplayXSideTaps = TransformerMethodInfo.XSideTapCount > 1,
            ReferenceTemperature = Transformer.ReferenceTemperature,
            IsSinglePhase = Transformer.PhaseCount == 1
         };
         // Passes false so unmeasured frequencies still appear as rows.
         tableData.Rows.AddRange(EnumerateResults(false));

         tableView.TableData = tableData;
      };

      return tableView;
   }

   private ResultView GetResistanceGraphView(string name, bool useCorrectedValue)
   {
      var graphView = new ResultView(name, true)
      {
         Parameters =
         {
            ["correctedValues"] = useCorrectedValue
         }
      };

      graphView.Generate = cancellationToken =>
      {
         graphView.GraphData =
            FrslGraph.CreateResistanceGraphData(this, useCorrectedValue, cancellationToken);
      };

      return graphView;
   }

   private ResultView GetInductanceGraphView(string name)
   {
      var graphView = new ResultView(name, true);
      graphView.Generate = cancellationToken =>
      {
         graphView.GraphData =
            FrslGraph.CreateInductanceGraphData(this, cancellationToken);
      };
      return graphView;
   }

   /// <summary>
   /// Sorts by frequency, then phase, so rows come out as 50 Hz A, 50 Hz B, 100 Hz A. With the
   /// default, results without a timestamp are dropped.
   /// </summary>
   public IEnumerable<FrslTableRow> EnumerateResults(bool skipEmptyResults = true)
   {
      foreach (var row in EnumeratePhaseResults(skipEmptyResults)
                 .OrderBy(x => x.TestFrequency)
                 .ThenBy(x => x.Phase))
      {
         yield return row;
      }
   }

   private IEnumerable<FrslTableRow> EnumeratePhaseResults(bool skipEmptyResults)
   {
      // With no run results at all nothing is yielded, even when skipEmptyResults is false, so no
      // placeholder rows appear in that case.
      if (ActualResult.RunResults.Count == 0)
         yield break;

      foreach (var phaseInfo in PhaseInfos)
      {
         // The key depends only on the phase; the tap indexes of a row come from the stored run,
         // not from the caller.
         if (ActualResult.RunResults.TryGetValue(
                FrslRunResult.CreateKey(phaseInfo.Phase), out var runResult))
         {
            foreach (var result in runResult.Results.Values)
            {
               // A null timestamp marks a frequency that has not been measured yet.
               if (result.Timestamp == null && skipEmptyResults)
                  continue;

               FrslTableRow row = new FrslTableRow(
                  result, runResult.HSideTapIndex, runResult.XSideTapIndex, phaseInfo);

               SetTableRowTapData(row);

               // Saved rows are extended so corrected resistance and impedance are filled in.
               yield return ExtendMeasurementResult(row);
            }
         }
         else if (!skipEmptyResults)
         {
            // phase without results
            foreach (var frequency in Settings.TestFrequencies)
            {
               // Placeholder rows use tap index 0 on both sides and are not extended, so their
               // corrected values stay unset.
               var row = new FrslTableRow(0, 0, phaseInfo, frequency);

               SetTableRowTapData(row);
               yield return row;
            }
         }
      }
   }

   /// <summary>
   /// Tap indexes address the winding tap lists directly; an index outside a list throws instead of
   /// leaving the labels empty.
   /// </summary>
   private void SetTableRowTapData(FrslTableRow row)
   {
      var hSideTap = TransformerMethodInfo.HSideWinding.Taps[row.HSideTapIndex];
      var xSideTap = TransformerMethodInfo.XSideWinding.Taps[row.XSideTapIndex];

      row.HSideTapLabel = hSideTap.Label;
      row.HSideRatedVoltage = hSideTap.RatedVoltage;

      row.XSideTapLabel = xSideTap.Label;
      row.XSideRatedVoltage = xSideTap.RatedVoltage;
   }

   /// <summary>
   /// Removes every run but keeps the phase configurations and PhaseInfos.
   /// </summary>
   public override void ClearResults()
   {
      ActualResult.RunResults.Clear();
   }

   /// <summary>
   /// Overwrites any stored run for the same key with one whose per-frequency results are all
   /// empty.
   /// </summary>
   public void ClearRunResults(int hSideTapIndex, int xSideTapIndex, string phase)
   {
      var runResult = CreateEmptyRunResults(hSideTapIndex, xSideTapIndex, phase);
      ActualResult.RunResults[runResult.Key] = runResult;
   }

   public FrslRunResult CreateEmptyRunResults(int hSideTapIndex, int xSideTapIndex, string phase)
   {
      var runResult = new FrslRunResult
      {
         HSideTapIndex = hSideTapIndex,
         XSideTapIndex = xSideTapIndex,
         Phase = phase
      };

      // Assigning by frequency means a frequency listed twice in the settings yields only one
      // result entry.
      foreach (var frequency in Settings.TestFrequencies)
      {
         runResult.Results[frequency] = new FrslResult
         {
            TestFrequency = frequency
         };
      }

      return runResult;
   }

   public override int GetCompletedTestCount()
   {
      return ActualResult.GetCompletedTestCount();
   }

   public override DateTimeOffset? GetLastResultTimestamp()
   {
      return ActualResult.GetLastResultTimestamp();
   }

   public override MeasurementReportBase GetMeasurementReportCreator(ReportWindingInfo[] windingInfos)
   {
      return new FrslReport(this, windingInfos);
   }

   /// <summary>
   /// Prints without view parameters.
   /// </summary>
   public override void ThermalPrint(IPrinter printer, ThermalPrintParameters printParameters)
   {
      ThermalPrint(printer, printParameters, null);
   }

   public void ThermalPrint(IPrinter printer, ThermalPrintParameters printParameters,
      FrslPrintViewParameters? viewParameters)
   {
      var printer2 = new PrintingThermalFrsl(printer, this, printParameters, viewParameters);
      printer2.Print();
   }

   #region Graph

   /// <summary>
   /// Gets all distinct frequencies from measurement results and test settings.
   /// </summary>
   internal List<double> GetAllResultsFrequencies()
   {
      // get all existing results for test frequencies
      return ActualResult.RunResults.Values
         .SelectMany(x => x.Results.Keys)
         .Concat(Settings.TestFrequencies)
         .Distinct()
         .OrderBy(x => x)
         .ToList();
   }

   /// <summary>
   /// When no run is stored for the phase, a temporary empty run is graphed instead; it is not
   /// added to the results.
   /// </summary>
   internal FrslGraphResultsDto CreateGraphResults(int hSideTapIndex, int xSideTapIndex,
      string phase, bool useCorrectedValue)
   {
      var key = FrslRunResult.CreateKey(phase);
      ActualResult.RunResults.TryGetValue(key, out var runResult);

      return CreateGraphResults(
         runResult ?? CreateEmptyRunResults(hSideTapIndex, xSideTapIndex, phase),
         useCorrectedValue);
   }

   internal FrslGraphResultsDto CreateGraphResults(FrslRunResult runResult, bool useCorrectedValue)
   {
      return new FrslGraphResultsDto(runResult.Phase, runResult.HSideTapIndex,
         runResult.XSideTapIndex)
      {
         GraphData =
            FrslGraph.CreateMeasurementGraph(this, runResult, useCorrectedValue)
      };
   }

   #endregion Graph

   /// <summary>
   /// Creates the measurement result view.
   /// </summary>
   internal FrslViewResultsDto CreateViewResults(int hSideTapIndex, int xSideTapIndex, string phase)
   {
      // An unknown phase still gets a bare PhaseInfo, so the view can be built before results
      // exist.
      var dto = new FrslViewResultsDto
      {
         PhaseInfo = PhaseInfos.Find(x => x.Phase == phase) ?? new PhaseInfo(phase),
         HSideTapIndex = hSideTapIndex,
         XSideTapIndex = xSideTapIndex,
         ReferenceTemperature = Transformer.ReferenceTemperature,
      };

      dto.RunResults.AddRange(EnumerateViewFrequencyResults(phase));

      return dto;
   }

   /// <summary>
   /// Enumerates saved frequency measurement results.
   /// </summary>
   /// <returns>
   /// Returns frequency results saved in the database.
   /// If there are no results saved for the phase, empty results are created
   /// for the frequencies in the test frequency settings.
   /// </returns>
   private IEnumerable<FrslResultExtended> EnumerateViewFrequencyResults(string phase)
   {
      // Saved results come out in ascending frequency order and are extended; without a saved run,
      // unextended placeholders follow the settings order.
      var key = FrslRunResult.CreateKey(phase);
      if (ActualResult.RunResults.TryGetValue(key, out var runResult))
      {
         foreach (var result in runResult.Results.OrderBy(x => x.Key).Select(x => x.Value))
         {
            yield return ExtendMeasurementResult(new FrslResultExtended(result));
         }
      }
      else
      {
         foreach (var testFreq in Settings.TestFrequencies)
         {
            yield return new FrslResultExtended(testFreq);
         }
      }
   }

   public FrslResultExtended ExtendMeasurementResult(FrslResult result)
   {
      return ExtendMeasurementResult(new FrslResultExtended(result));
   }

   /// <summary>
   /// Generic so callers get back the same derived row type they passed in. Impedance is the square
   /// root of the sum of the squared corrected resistance and leakage reactance, e.g. 3 and 4 give
   /// 5. It is set only when both values are present and not NaN; otherwise CorrectedImpedance is
   /// left as it was.
   /// </summary>
   public T ExtendMeasurementResult<T>(T result) where T : FrslResultExtended
   {
      result.CorrectedAcResistance =
         CalculateCorrectedResistance(result.AcResistance, result.AverageTemperature);

      if (result.CorrectedAcResistance.HasValue &&
          result.LeakageReactance.HasValue &&
          !double.IsNaN(result.CorrectedAcResistance.Value) &&
          !double.IsNaN(result.LeakageReactance.Value))
      {
         result.CorrectedImpedance = Math.Sqrt(
            Math.Pow(result.CorrectedAcResistance.Value, 2) +
            Math.Pow(result.LeakageReactance.Value, 2));
      }

      return result;
   }

   /// <summary>
   /// Returns null when either the resistance or the average temperature is missing, which in turn
   /// skips the corrected impedance.
   /// </summary>
   private double? CalculateCorrectedResistance(double? acResistance,
      double? calculatedTemperature)
   {
      if (!acResistance.HasValue || !calculatedTemperature.HasValue)
      {
         return null;
      }

      // The converter was built with the transformer reference temperature and the averaged
      // coefficient.
      return ResistanceConverter.Convert(acResistance.Value, calculatedTemperature.Value);
   }

   /// <summary>
   /// Compares element by element, so reordering the same frequencies, e.g. {50, 100} to {100, 50},
   /// also counts as a change.
   /// </summary>
   public bool OnSettingsChanging(FrslMethodSettings newSettings)
   {
      // detect frequency settings change
      return !newSettings.TestFrequencies.SequenceEqual(Settings.TestFrequencies);
   }

   #region CSV

   protected override void CsvWriteTestObjectHeader(StreamWriter writer, string csvSeparator)
   {
      // Reference temperature and coefficient lines are appended after the base test object
      // header.
      base.CsvWriteTestObjectHeader(writer, csvSeparator);

      CsvWriteHeaderLine(writer, csvSeparator, $@"Reference Temperature [{FormatHelpers.TemperatureUnit}]",
         FormatHelpers.FormatTemperature(Transformer.ReferenceTemperature));

      CsvWriteHeaderLine(writer, csvSeparator, $@"Temperature Coefficient [{FormatHelpers.TemperatureUnit}]",
         FormatHelpers.FormatTemperatureCoefficent(TemperatureCoefficient));
   }

   protected override void CsvWriteInspectionHeader(StreamWriter writer, string csvSeparator)
   {
      base.CsvWriteInspectionHeader(writer, csvSeparator);

      foreach (var info in PhaseInfos)
      {
         // One line per phase info; a missing H-side connection is written as an empty value.
         CsvWriteHeaderLine(writer, csvSeparator, @"Connection " + info.Phase, info.HSideConnection ?? "");
      }

      CsvWriteHeaderLine(writer, csvSeparator, @"Test Voltage [V]", FormatHelpers.DoubleToString(Settings.TestVoltage));

      CsvWriteHeaderLine(writer, csvSeparator, @"Test Frequencies [Hz]",
         FrslFormatHelpers.FormatTestFrequencies(Settings.TestFrequencies, " / "));
   }

   /// <summary>
   /// Writes the column header row, then one line per row from EnumerateResults(false), so
   /// unmeasured frequencies appear with empty values.
   /// </summary>
   protected override void CsvWriteResults(StreamWriter writer, string csvSeparator)
   {
      base.CsvWriteResults(writer, csvSeparator);

      var hSideWindingName = FormatHelpers.WindingIndexToShortString(TransformerMethodInfo.HSideWindingIndex);
      var xSideWindingName = FormatHelpers.WindingIndexToShortString(TransformerMethodInfo.XSideWindingIndex);

      var data = new[]
      {
         "Phase",
         "Frequency [Hz]",
         "R [Ω]",
         "L [H]",
         "X [Ω]",
         "Z [Ω]",
         "R Corr. [Ω]",
         "Z Corr. [Ω]",
         "T1 [" + FormatHelpers.TemperatureUnit + "]",
         "T2 [" + FormatHelpers.TemperatureUnit + "]",
         "T3 [" + FormatHelpers.TemperatureUnit + "]",
         "T4 [" + FormatHelpers.TemperatureUnit + "]",
         "T5 [" + FormatHelpers.TemperatureUnit + "]",
         "TExt [" + FormatHelpers.TemperatureUnit + "]",
         "TAvg [" + FormatHelpers.TemperatureUnit + "]",
         "UTest [V]",
         "ITest [A]",
         "Tap " + hSideWindingName,
         "U " + hSideWindingName + " [V]",
         "Tap " + xSideWindingName,
         "U " + xSideWindingName + " [V]",
      };

      CsvWriteTableLine(writer, csvSeparator, data);

      foreach (var result in EnumerateResults(false))
      {
         // Values must stay in the same order as the header array above; temperatures are read by
         // sensor position, T1 to T5 then External.
         var values = new List<string>
         {
            result.Phase,
            FormatHelpers.DoubleToString(result.TestFrequency),
            FormatHelpers.DoubleToString(result.AcResistance),
            FormatHelpers.DoubleToString(result.LeakageInductance),
            FormatHelpers.DoubleToString(result.LeakageReactance),
            FormatHelpers.DoubleToString(result.Impedance),
            FormatHelpers.DoubleToString(result.CorrectedAcResistance),
            FormatHelpers.DoubleToString(result.CorrectedImpedance),
            FormatHelpers.TemperatureToString(result.Temperatures[(int)FrslSensors.T1]),
            FormatHelpers.TemperatureToString(result.Temperatures[(int)FrslSensors.T2]),
            FormatHelpers.TemperatureToString(result.Temperatures[(int)FrslSensors.T3]),
            FormatHelpers.TemperatureToString(result.Temperatures[(int)FrslSensors.T4]),
            FormatHelpers.TemperatureToString(result.Temperatures[(int)FrslSensors.T5]),
            FormatHelpers.TemperatureToString(result.Temperatures[(int)FrslSensors.External]),
            FormatHelpers.TemperatureToString(result.AverageTemperature),
            FormatHelpers.DoubleToString(result.TestVoltage),
            FormatHelpers.DoubleToString(result.ITest),
            result.HSideTapLabel,
            FormatHelpers.DoubleToString(result.HSideRatedVoltage),
            result.XSideTapLabel,
            FormatHelpers.DoubleToString(result.XSideRatedVoltage),
         };

         CsvWriteTableLine(writer, csvSeparator, values);
      }
   }

   #endregion CSV
}

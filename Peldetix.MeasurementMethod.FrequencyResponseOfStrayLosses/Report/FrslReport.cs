/*
 * Turns the stored FRSL results into a report measurement. It fills the settings and the
 * temperature coefficient as text, adds one connection entry per phase and one formatted row per
 * result, and adds the requested graphs when at least one row exists. The corrected resistance
 * graph also requires temperatures to be enabled.
 */
using Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.Dtos;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Service.Graphs;
using Peldetix.Service.Models;

namespace Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.Report;

internal class FrslReport : MeasurementReportBase
{
   private readonly FrslResultProvider _resultProvider;

   public FrslReport(FrslResultProvider resultProvider, ReportWindingInfo[] windingInfos) : base(resultProvider, windingInfos)
   {
      // The provider is kept as its FRSL type for the settings, rows and graphs used below.
      _resultProvider = resultProvider ?? throw new ArgumentNullException(nameof(resultProvider));
   }

   public override ReportMeasurement CreateReportMeasurements(bool skipEmptyResults, IList<string>? onlyGraphs, ParametersDictionary? parameters)
   {
      // A null filter means all report graphs are included.
      List<string> activeGraphs = new(onlyGraphs ?? FrslConstants.AllReportGraphs);
      var settings = _resultProvider.MeasurementMethod.Settings;

      ReportFrslMeasurement reportMeasurement = new();
      FillBaseReportMeasurement(reportMeasurement);

      reportMeasurement.Settings.TestVoltage = FormatHelpers.DoubleToString(settings.TestVoltage);
      // Frequencies are listed in their stored order; for example, 50, 100 and 200 give "50 / 100
      // / 200".
      reportMeasurement.Settings.TestFrequencies = FrslFormatHelpers.FormatTestFrequencies(settings.TestFrequencies, " / ");
      reportMeasurement.Settings.EnabledTemperatureProbes = TemperatureHelpers.FormatEnabledTemperatureProbes(settings.TemperatureSettings);
      reportMeasurement.TemperatureCoefficient = FormatHelpers.FormatTemperatureCoefficent(_resultProvider.TemperatureCoefficient);

      foreach (PhaseInfo phaseInfo in _resultProvider.PhaseInfos)
      {
         reportMeasurement.ConnectionInfos.Add(new SingleConnectionInfo(phaseInfo.Phase, phaseInfo.HSideConnection));
      }

      // skipEmptyResults is passed to the provider, which decides which rows are empty.
      foreach (FrslTableRow row in _resultProvider.EnumerateResults(skipEmptyResults))
      {
         // Temperatures are read by FrslSensors index, with the external probe at 0 and T1 to T5
         // at 1 to 5, so each row's Temperatures array must hold at least six entries.
         reportMeasurement.Results.Add(new ReportFrslResult
         {
            Timestamp = row.Timestamp,
            HSideTapLabel = row.HSideTapLabel,
            HSideRatedVoltage = FormatHelpers.DoubleToString(row.HSideRatedVoltage),
            XSideTapLabel = row.XSideTapLabel,
            XSideRatedVoltage = FormatHelpers.DoubleToString(row.XSideRatedVoltage),
            Phase = row.Phase,
            TestFrequency = FrslFormatHelpers.FormatTestFrequency(row.TestFrequency),
            ITest = FormatHelpers.DoubleToString(row.ITest),
            TestVoltage = FormatHelpers.DoubleToString(row.TestVoltage),
            Impedance = FormatHelpers.DoubleToString(row.Impedance),
            AcResistance = FormatHelpers.DoubleToString(row.AcResistance),
            LeakageReactance = FormatHelpers.DoubleToString(row.LeakageReactance),
            LeakageInductance = FormatHelpers.DoubleToString(row.LeakageInductance),
            AverageTemperature = FormatHelpers.TemperatureToString(row.AverageTemperature),
            Temperature1 = FormatHelpers.TemperatureToString(row.Temperatures[(int)FrslSensors.T1]),
            Temperature2 = FormatHelpers.TemperatureToString(row.Temperatures[(int)FrslSensors.T2]),
            Temperature3 = FormatHelpers.TemperatureToString(row.Temperatures[(int)FrslSensors.T3]),
            Temperature4 = FormatHelpers.TemperatureToString(row.Temperatures[(int)FrslSensors.T4]),
            Temperature5 = FormatHelpers.TemperatureToString(row.Temperatures[(int)FrslSensors.T5]),
            TemperatureExternal = FormatHelpers.TemperatureToString(row.Temperatures[(int)FrslSensors.External]),
            CorrectedImpedance = FormatHelpers.DoubleToString(row.CorrectedImpedance),
            CorrectedAcResistance = FormatHelpers.DoubleToString(row.CorrectedAcResistance)
         });
      }

      // Without any row no graph is added, even one that was requested.
      if (reportMeasurement.Results.Count > 0)
      {
         if (activeGraphs.Contains(FrslConstants.GraphMeasured))
         {
            reportMeasurement.Graphs.Add(GraphCreator.CreateStandardGraph(FrslGraph.CreateResistanceGraphData(_resultProvider, false)));
         }

         // The corrected graph also needs temperatures to be enabled, because corrected values
         // depend on them.
         if (activeGraphs.Contains(FrslConstants.GraphCorrected) && _resultProvider.AreTemperaturesEnabled)
         {
            reportMeasurement.Graphs.Add(GraphCreator.CreateStandardGraph(FrslGraph.CreateResistanceGraphData(_resultProvider, true)));
         }

         if (activeGraphs.Contains(FrslConstants.GraphInductance))
         {
            reportMeasurement.Graphs.Add(GraphCreator.CreateStandardGraph(FrslGraph.CreateInductanceGraphData(_resultProvider)));
         }
      }

      return reportMeasurement;
   }
}

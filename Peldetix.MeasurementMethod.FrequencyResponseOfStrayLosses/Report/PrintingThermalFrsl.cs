/*
 * Prints an FRSL measurement on a thermal printer. The constructor collects table rows from the
 * result provider, narrows them to the viewed phase when view parameters are given, and chooses
 * either corrected or uncorrected values from the print parameter "frslPrintCorrected".
 * Print_Results then writes the header, a single results table and, when there are at least two
 * rows, the requested graphs. Each graph is drawn as a bitmap through PrintingThermalGraphFrsl.
 * The P and S column titles are replaced only while the header prints, so a table printed without
 * the header keeps the plain letters.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.Dtos;
using Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.DbModels;
using Peldetix.MeasurementMethod.Report;
using Peldetix.Device.Driver.Lib.Printer;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.Report;
using Peldetix.MeasurementMethod.Properties;
using Peldetix.TestObject;
using Peldetix.Device.Driver.DrabeDex.Format;
using Peldetix.Measurement.DbModels;
using Peldetix.Service.Graphs;
using static Peldetix.Device.Driver.DrabeDex.Devices.DrabeDexFormatter;
using Peldetix.Service.Models;

namespace Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.Report;

internal class PrintingThermalFrsl : PrintingThermalBase
{
	/// <summary>
	/// Settings and Result read through the provider on every access rather than being cached.
	/// </summary>
	public FrslMethodSettings Settings => _resultProvider.MeasurementMethod.Settings;

	public FrslResultsModel Result => _resultProvider.ActualResult;

	private readonly PrintTable _tableFrsl;

	private readonly FrslResultProvider _resultProvider;

	private readonly FrslPrintViewParameters? _viewParameters;

	/// <summary>
	/// Rows after the empty-result filter and the optional phase filter; every later print step
	/// reads this list.
	/// </summary>
	private readonly List<FrslTableRow> _phaseResults;

	private readonly List<PhaseInfo> _phaseInfos;

	private readonly bool _hasTapChangerHSide;

	private readonly bool _hasTapChangerXSide;

	/// <summary>
	/// With no rows both flags stay false; otherwise exactly one of them is true.
	/// </summary>
	private readonly bool _showPerPhaseCorrected;

	private readonly bool _showPerPhaseUncorrected;

	/// <summary>
	/// Text is replaced in PrintFrslResultsHeader by the first letter of the winding label.
	/// </summary>
	private readonly PrintTableColumn tblPrim = new PrintTableColumn("P", 3, TextHorAlign.Center);

	private readonly PrintTableColumn tblSec = new PrintTableColumn("S", 3, TextHorAlign.Center);

	private readonly PrintTableColumn tblPhase = new PrintTableColumn("Ph", 3, TextHorAlign.Center);

	private readonly PrintTableColumn tblFreq = new PrintTableColumn("F[Hz]", 6, TextHorAlign.Center);

	private readonly PrintTableColumn tblR = new PrintTableColumn("R[Ω]", 9, TextHorAlign.Center);

	private readonly PrintTableColumn tblL = new PrintTableColumn("L[H]", 9, TextHorAlign.Center);

	/// <summary>
	/// The temperature unit is read once here, when the column is built.
	/// </summary>
	private readonly PrintTableColumn tblTemp = new PrintTableColumn("T[" + TemperatureUnit + "]", 6, TextHorAlign.Center);

	protected override List<string> GetAllPrintGraphs()
	{
		return FrslConstants.AllReportGraphs.ToList();
	}

	public PrintingThermalFrsl(IPrinter printer, FrslResultProvider resultProvider, ThermalPrintParameters printParameters, FrslPrintViewParameters? viewParameters)
		: base(printer, resultProvider, printParameters)
	{
		_resultProvider = resultProvider;
		_viewParameters = viewParameters;
		// Tap labels are printed only for sides that have a tap changer; otherwise the cell is
		// empty.
		_hasTapChangerHSide = base.HSideWinding.TapChanger != null;
		_hasTapChangerXSide = base.XSideWinding.TapChanger != null;
		// The column order must match the seven-cell array built in PrintFrslResultsData.
		_tableFrsl = new PrintTable(tblPrim, tblSec, tblPhase, tblFreq, tblR, tblL, tblTemp);
		_phaseInfos = Result.PhaseConfigurations.ToTurnsRatioPhaseInfos(base.Trafo);
		// Empty results are skipped only when the print parameters ask for Skip.
		bool skipEmptyResults = base.Parameters.PrintEmptyResults == PrintingSkipEmptyResults.Skip;
		_phaseResults = resultProvider.EnumerateResults(skipEmptyResults).ToList();
		if (_viewParameters != null)
		{
			// Keeps only the rows of the viewed phase. For example, phase "B" drops all A and C
			// rows.
			_phaseResults = _phaseResults.Where((FrslTableRow x) => x.Phase == _viewParameters.Phase).ToList();
		}
		bool frslPrintCorrected = printParameters.Parameters.GetOrDefault("frslPrintCorrected", defaultValue: false);
		// Leaving both flags false when there are no rows keeps every table block from running.
		if (_phaseResults.Count > 0)
		{
			_showPerPhaseCorrected = frslPrintCorrected;
			_showPerPhaseUncorrected = !frslPrintCorrected;
		}
	}

	protected override void Print_Results()
	{
		if (_phaseResults.Count == 0)
		{
			return;
		}
		// The measurement and FRSL headers print if either the table or graphs are enabled.
		if (base.PrtTable || base.PrtGraph)
		{
			PrintMeasurementHeader();
			PrintFrslResultsHeader();
		}
		if (base.Parameters.PrintResults == PrintingResults.Normal)
		{
			// Only one of the two table blocks runs, because the flags exclude each other.
			if (_showPerPhaseUncorrected)
			{
				PrintFontSize_42char_line();
				// Uses the last configured phase. With phases A, B and C, the fixed control
				// sequence is written after every C row, which closes each group of phases.
				string phase = _phaseInfos.Last().Phase;
				_tableFrsl.WriteTableHeader(base.Printer);
				foreach (FrslTableRow phaseResult in _phaseResults)
				{
					PrintFrslResultsData(phaseResult, corrected: false);
					if (phaseResult.Phase == phase)
					{
						base.Printer.Write("\u001bF\u0000\b");
					}
				}
				base.Printer.NL();
			}
			if (_showPerPhaseCorrected)
			{
				string phase2 = _phaseInfos.Last().Phase;
				PrintFontSize_42char_line();
				_tableFrsl.WriteTableHeader(base.Printer);
				foreach (FrslTableRow phaseResult2 in _phaseResults)
				{
					PrintFrslResultsData(phaseResult2, corrected: true);
					if (phaseResult2.Phase == phase2)
					{
						base.Printer.Write("\u001bF\u0000\b");
					}
				}
				base.Printer.NL();
			}
		}
		// One row cannot form a curve, so graphs need at least two rows.
		if (_phaseResults.Count <= 1)
		{
			return;
		}
		// The measurement-view graph needs view parameters that include taps. Its values are
		// corrected or uncorrected to match the table.
		if (base.PrintGraphs.Contains("FRSL-GraphMeasurementView") && _viewParameters?.Taps != null)
		{
			FrslGraphResultsDto frslGraphResultsDto = _resultProvider.CreateGraphResults(_viewParameters.Taps.HSideTapIndex, _viewParameters.Taps.XSideTapIndex, _viewParameters.Phase, _showPerPhaseCorrected);
			PrintFrslGraph(PrintingThermalGraphFrsl.PrintGraphType.GraphMeasurement, frslGraphResultsDto.GraphData);
		}
		if (base.PrintGraphs.Contains("FRSL-GraphMeasured"))
		{
			GraphData gr = FrslGraph.CreateResistanceGraphData(_resultProvider, considerTemperatureCompensation: false);
			PrintFrslGraph(PrintingThermalGraphFrsl.PrintGraphType.GraphRmeas, gr);
		}
		// The corrected resistance graph prints only when the provider reports temperatures as
		// enabled.
		if (base.PrintGraphs.Contains("FRSL-GraphCorrected") && _resultProvider.AreTemperaturesEnabled)
		{
			GraphData gr2 = FrslGraph.CreateResistanceGraphData(_resultProvider, considerTemperatureCompensation: true);
			PrintFrslGraph(PrintingThermalGraphFrsl.PrintGraphType.GraphRcorr, gr2);
		}
		if (base.PrintGraphs.Contains("FRSL-GraphInductance"))
		{
			GraphData gr3 = FrslGraph.CreateInductanceGraphData(_resultProvider);
			PrintFrslGraph(PrintingThermalGraphFrsl.PrintGraphType.GraphInductance, gr3);
		}
	}

	private void PrintMeasurementHeader()
	{
		PrintMeasurementHeader($"{ResThermalPrinter.PrtRep_Thermal_FrequencyResponseOfStrayLosses} {GetPrimSecTert(HSideWindingIndex)}:{GetPrimSecTert(XSideWindingIndex)} {HSideWinding.GetWindingAndPhaseDisplacement(isPrimary: true)}:{XSideWinding.GetWindingAndPhaseDisplacement(isPrimary: false)}");
	}

	private void PrintFrslConnectionstring()
	{
		// Only the first phase line carries the connection label; the lines after it use an empty
		// label so they line up under it.
		bool flag = true;
		foreach (PhaseInfo phaseInfo in _phaseInfos)
		{
			Fmt_TrafoHeaderLine5(flag ? ResThermalPrinter.PrtRep_Thermal_Conn : string.Empty, $"{phaseInfo.Phase}: {phaseInfo.HSideConnection} / {phaseInfo.XSideConnection}");
			flag = false;
		}
	}

	private void PrintFrslResultsHeader()
	{
		string frslFormattedTc = Peldetix.Service.Models.FormatHelpers.FormatTemperatureCoefficent(_resultProvider.TemperatureCoefficient);
		Fmt_TrafoHeaderLine5(ResThermalPrinter.PrtRep_Thermal_Utest, Peldetix.Service.Models.FormatHelpers.DoubleToString(Settings.TestVoltage) + " V");
		Fmt_TrafoHeaderLine5(ResThermalPrinter.PrtRep_Thermal_Freq, FrslFormatHelpers.FormatTestFrequencies(Settings.TestFrequencies, "/") + " Hz");
		Fmt_TrafoHeaderLine5(ResThermalPrinter.PrtRep_Thermal_WR_material, frslFormattedTc + Peldetix.Service.Models.FormatHelpers.TemperatureUnit);
		Fmt_TrafoHeaderLine5(ResThermalPrinter.PrtRep_Thermal_WR_TempRef, Peldetix.Service.Models.FormatHelpers.FormatTemperatureWithUnit(base.Trafo.ReferenceTemperature).Trim());
		Fmt_TrafoHeaderLine5(ResThermalPrinter.PrtRep_Thermal_WR_TempActive, TemperatureHelpers.FormatEnabledTemperatureProbes(Settings.TemperatureSettings, "/"));
		PrintFrslConnectionstring();
		// Substring(0, 1) needs a non-empty winding label, or it throws
		// ArgumentOutOfRangeException.
		tblPrim.Text = GetPrimSecTert(HSideWindingIndex).Substring(0, 1);
		tblSec.Text = GetPrimSecTert(XSideWindingIndex).Substring(0, 1);
		base.Printer.NL();
	}

	private void PrintFrslResultsData(FrslTableRow result, bool corrected)
	{
		// Corrected rows print the transformer reference temperature, and uncorrected rows print
		// the run's average. A missing average becomes NaN for the formatter.
		double temperature = (corrected ? base.Trafo.ReferenceTemperature : result.AverageTemperature.GetValueOrDefault(double.NaN));
		_tableFrsl.WriteTableRow(base.Printer, new string[7]
		{
			_hasTapChangerHSide ? result.HSideTapLabel : string.Empty,
			_hasTapChangerXSide ? result.XSideTapLabel : string.Empty,
			result.Phase,
			FrslFormatHelpers.FormatTestFrequency(result.TestFrequency),
			FrslFormatHelpers.FormatResistance.Format(corrected ? result.CorrectedAcResistance.GetValueOrDefault(double.NaN) : result.AcResistance.GetValueOrDefault(double.NaN), "vp"),
			FrslFormatHelpers.FormatInductance.Format(result.LeakageInductance.GetValueOrDefault(double.NaN), "vp"),
			Peldetix.Service.Models.FormatHelpers.FormatTemperature(temperature)
		});
	}

	private void PrintFrslGraph(PrintingThermalGraphFrsl.PrintGraphType type, GraphData graphData)
	{
		// An empty graph prints nothing, not even its blank lines.
		if (!graphData.IsEmpty)
		{
			// GraphMeasurement has no fixed title and uses the title carried in graphData.
			string title = type switch
			{
				PrintingThermalGraphFrsl.PrintGraphType.GraphRmeas => ResThermalPrinter.PrtRep_Thermal_Title_FRSL_measured, 
				PrintingThermalGraphFrsl.PrintGraphType.GraphRcorr => ResThermalPrinter.PrtRep_Thermal_Title_FRSL_corrected, 
				PrintingThermalGraphFrsl.PrintGraphType.GraphInductance => ResThermalPrinter.PrtRep_Thermal_Title_FRSL_inductance, 
				_ => graphData.Title, 
			};
			base.Printer.NL();
			if (!string.IsNullOrEmpty(title))
			{
				PrintFontSizeTitleGraph();
				base.Printer.Write(title);
			}
			// Draws a 640 by 384 bitmap; using disposes the graph object after the bitmap has been
			// sent to the printer.
			using (PrintingThermalGraphFrsl printingThermalGraphFrsl = new PrintingThermalGraphFrsl(this, graphData, type, 640, 384))
			{
				Bitmap bitmap = printingThermalGraphFrsl.GetBitMap();
				base.Printer.WriteBitmap(bitmap);
			}
			base.Printer.NL();
		}
	}
}

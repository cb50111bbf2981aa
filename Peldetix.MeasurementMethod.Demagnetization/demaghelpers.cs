/*
 * Collects the constants, formatters and lookups used by the demagnetization measurement. It
 * covers the license check, flux and start-current text, whether changed settings void stored
 * results, test counts, step lookup, and building a phase configuration. For a phase
 * configuration, a transformer combination is resolved first: ordinary transformers supply their
 * own, while phase-shifting transformers get one built from the chosen connection. A relay
 * combination for demagnetization is then looked up from it and handed to the winding-resistance
 * helper together with the winding indices.
 */
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.Driver.DrabeDex.Format;
using Peldetix.Device.TransformerTable.Standard;
using Peldetix.Device.TransformerTable.Transformer;
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.MeasurementMethod.Demagnetization.DbModels;
using Peldetix.Service.Models;
using Peldetix.TestObject;
using Peldetix.TestObject.DbModels;
using System;
using System.Collections.Generic;

#pragma warning disable CA1724

namespace Peldetix.MeasurementMethod.Demagnetization;

internal static class DemagHelpers
{
	public const MeasurementKind DemagnetizationKind = MeasurementKind.Demagnetization;

	public const string Shortname = "DM";

	public const string AbbreviateResultsName = "demag";

	public const float DefaultChartXMax = 0.01f;

	public const float DefaultChartYMax = 1.0f;

	public static readonly FormatWR.WR_I FormatDemagITest = WindingResistanceHelpers.FormatterITest;

	public static readonly FormatDM.DM_Flux FormatDemagFlux = new();

	public static readonly FormatDM.DM_P1 FormatDemagFluxPercent = new();

	/// <summary>
	/// Only the five fine steps are mapped, so any other DemagStep makes GetDemagSteps throw and
	/// GetDemagStepCount return 0.
	/// </summary>
	private static readonly Dictionary<DemagStep, WRDemagSteps> AllWrDemagSteps = new()
	{
		[DemagStep.Fine70A] = WRDemagSteps.Fine70A,
		[DemagStep.Fine80A] = WRDemagSteps.Fine80A,
		[DemagStep.Fine85A] = WRDemagSteps.Fine85A,
		[DemagStep.Fine90A] = WRDemagSteps.Fine90A,
		[DemagStep.Fine95A] = WRDemagSteps.Fine95A
	};

	public static bool CheckLicense(ICollection<LicenseOption> validOptions)
	{
		return validOptions.Contains(LicenseOption.WindingResistanceDemagnetization);
	}

	/// <summary>
	/// A null value is passed on as NaN, so the formatter decides how a missing value is shown; the
	/// two methods below do the same.
	/// </summary>
	public static string FormatFlux(double? value)
	{
		return FormatDemagFlux.Format(value ?? double.NaN, "v pu");
	}

	public static string FormatFluxPercent(double? value)
	{
		return FormatDemagFluxPercent.Format(value ?? double.NaN, "vu");
	}

	public static string FormatStartCurrent(double? value)
	{
		return FormatDemagITest.Format(value ?? double.NaN, "v pu");
	}

	public static bool DoesNewSettingsInvalidateResults(DemagMethodSettings oldSettings, DemagMethodSettings newSettings)
	{
		// Results are voided only by a different start current, compared through NumberHelpers
		// rather than with ==, or by a different step; any other setting may change freely.
		return !NumberHelpers.AreValuesEquals(oldSettings.StartCurrent, newSettings.StartCurrent) || oldSettings.Step != newSettings.Step;
	}

	public static int CalculateTestCount(TransformerMethodInfo transformerMethodInfo)
	{
		// The results hold one demagnetization (the last one run), so there is one test.
		return 1;
	}

	public static int GetCompletedTestCount(DemagResultsModel result)
	{
		// A result counts as completed only when the last result exists and has a timestamp, so a
		// missing result or a null timestamp both give 0.
		return result.LastResult?.Timestamp != null ? 1 : 0;
	}

	public static DateTimeOffset? GetLastResultTimestamp(DemagResultsModel result)
	{
		return result.LastResult?.Timestamp;
	}

	public static WRDemagSteps GetDemagSteps(DemagStep step)
	{
		if (!AllWrDemagSteps.TryGetValue(step, out var val))
		{
			throw new ParameterException($"Invalid steps value: {step}.");
		}

		return val;
	}

	/// <summary>
	/// Unlike GetDemagSteps, an unmapped step gives 0 here instead of throwing.
	/// </summary>
	public static int GetDemagStepCount(DemagStep step)
	{
		if (!AllWrDemagSteps.TryGetValue(step, out var val))
		{
			return 0;
		}

		return val.TotalStepCount;
	}

	public static WindingResistancePhaseConfiguration CreateDemagPhaseConfiguration(string? phase, TransformerMethodInfo transformerMethodInfo, DemagPstConnection pstConnection)
	{
		// An empty or null phase returns the empty configuration before the transformer
		// combination is resolved.
		if (string.IsNullOrEmpty(phase))
		{
			return WindingResistanceHelpers.GetEmptyPhaseConfiguration(phase);
		}
		TrafoCombinationsKZ kz = GeTrafoCombinationsKz(transformerMethodInfo, pstConnection);
		return CreateDemagPhaseConfiguration(phase, transformerMethodInfo, kz);
	}

	public static WindingResistancePhaseConfiguration CreateDemagPhaseConfiguration(string? phase, TransformerMethodInfo transformerMethodInfo, TrafoCombinationsKZ combinationsKz)
	{
		if (string.IsNullOrEmpty(phase))
		{
			return WindingResistanceHelpers.GetEmptyPhaseConfiguration(phase);
		}

		// The relay combination depends on the winding combination, the vector group and the D13
		// flag of the resolved combination.
		RelaisCombination relaisCombination = TablesWRDemag.FindRelaisCombinationDemag(combinationsKz.TrafoCombi.WindingCombi, combinationsKz.VG, combinationsKz.D13);
		return WindingResistanceHelpers.CreateWindingResistancePhaseConfiguration(
			phase,
			transformerMethodInfo.HSideWindingIndex,
			transformerMethodInfo.XSideWindingIndex,
			relaisCombination);
	}

	public static TrafoCombinationsKZ GeTrafoCombinationsKz(TransformerMethodInfo transformerMethodInfo, DemagPstConnection pstConnection)
	{
		// Non-phase-shifting transformers use their stored combination and ignore pstConnection
		// entirely.
		if (transformerMethodInfo.Transformer.Kind != TestObjectKind.PhaseShiftingTransformer)
		{
			return transformerMethodInfo.TrTrafoCombinationKz;
		}

		return GetPstTrafoCombinationKz(pstConnection);
	}

	public static TrafoCombinationsKZ GetPstTrafoCombinationKz(DemagPstConnection pstConnection)
	{
		// Yy0 selects star-star windings and every other connection selects delta-delta. The
		// vector group is always V0, and the D13 flag is true only for Dd0D13.
		return new TrafoCombinationsKZ(
			pstConnection == DemagPstConnection.Yy0
				? StandardManager.Actual.GetTrafoCombination(strWinding.Winding_Y_.PrimId, strWinding.Winding_Y_.SecId)
				: StandardManager.Actual.GetTrafoCombination(strWinding.Winding_D_.PrimId, strWinding.Winding_D_.SecId),
			VectorGroups.V0,
			pstConnection == DemagPstConnection.Dd0D13);
	}
}

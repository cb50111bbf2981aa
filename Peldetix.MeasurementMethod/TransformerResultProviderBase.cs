using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Peldetix.Device.TransformerTable;
using Peldetix.MeasurementMethod.DbModels;
using Peldetix.Service.Models;
using Peldetix.TestObject;
using Peldetix.TestObject.DbModels;

namespace Peldetix.MeasurementMethod;

/// <summary>
///     Common base class for all result providers.
/// </summary>
public abstract class TransformerResultProviderBase : ResultProviderBase
{
    /// <summary>
    ///     Create a new instance of <see cref="TransformerResultProviderBase" />
    /// </summary>
    /// <param name="logger">Logger to use in this result provider</param>
    protected TransformerResultProviderBase(ILogger logger)
        : base(logger)
    {
    }

    /// <summary>
    ///     Gets the <see cref="TransformerMethodInfo" /> instance of the underlying measurement info.
    /// </summary>
    public TransformerMethodInfo TransformerMethodInfo => (TransformerMethodInfo)MeasurementInfo.TestObjectMethodInfo;

    /// <summary>
    ///     The underlying transformer model.
    /// </summary>
    public TransformerModel Transformer => TransformerMethodInfo.Transformer;

    /// <summary>
    ///     Format the reference temperature of the transformer including unit (°C).
    /// </summary>
    /// <returns>Formatted reference temperature with unit</returns>
    public string? GetFormattedReferenceTemperature()
    {
        return Transformer.ReferenceTemperature.FormatTemperatureWithUnit().Trim();
    }

    /// <summary>
    ///     Create a new instance of <see cref="TurnsRatioPhaseConfiguration" /> for the desired phase.
    /// </summary>
    /// <param name="phase">Phase to get the configuration for</param>
    /// <returns>Phase configuration for the desired phase</returns>
    protected TurnsRatioPhaseConfiguration CreateTurnsRatioPhaseConfiguration(string phase)
    {
        // Guarded here because the helper throws on an empty phase; the caller gets an empty
        // configuration instead.
        if (string.IsNullOrEmpty(phase))
        {
            Logger.LogWarning("Invalid phase.");
            return TurnsRatioHelpers.GetEmptyPhaseConfiguration(phase);
        }

        return TurnsRatioHelpers.CreateTurnsRatioPhaseConfiguration(phase, TransformerMethodInfo, shortCircuitHSide: false,
            shortCircuitXSide: false);
    }

    /// <summary>
    /// Produces one configuration per available phase, in the order of AvailablePhases.
    /// </summary>
    protected List<WindingResistancePhaseConfiguration> CreateWindingResistancePhaseConfigurations(Transformer.ePPPN alternative)
    {
        var configurations = new List<WindingResistancePhaseConfiguration>();
        foreach (var phase in TransformerMethodInfo.AvailablePhases)
        {
            configurations.Add(CreateWindingResistancePhaseConfiguration(phase, alternative));
        }

        return configurations;
    }

    /// <summary>
    /// An empty phase yields an empty configuration with a warning instead of an exception, unlike
    /// the helper it delegates to.
    /// </summary>
    protected WindingResistancePhaseConfiguration CreateWindingResistancePhaseConfiguration(string phase, Transformer.ePPPN pppn)
    {
        if (string.IsNullOrEmpty(phase))
        {
            Logger.LogWarning("Invalid phase.");
            return WindingResistanceHelpers.GetEmptyPhaseConfiguration(phase);
        }

        return WindingResistanceHelpers.CreateWindingResistancePhaseConfiguration(phase, pppn, TransformerMethodInfo);
    }

    /// <summary>
    ///     Create a new instance of <see cref="TurnsRatioPhaseConfiguration" /> for the desired phase short circuit
    ///     impedance measurement.
    /// </summary>
    /// <param name="phase">Phase to get the configuration for</param>
    /// <param name="measureHSide">
    ///     true if the H-side is measured with short circuited X-side, false if the X-side is measured
    ///     with short circuited H-side
    /// </param>
    /// <returns>Phase configuration for the desired phase</returns>
    protected TurnsRatioPhaseConfiguration CreateShortCircuitImpedancePhaseConfiguration(string phase,
        bool measureHSide)
    {
        if (string.IsNullOrEmpty(phase))
        {
            Logger.LogWarning("Invalid phase.");
            return TurnsRatioHelpers.GetEmptyPhaseConfiguration(phase);
        }

        return TurnsRatioHelpers.CreateSciPhaseConfiguration(phase, TransformerMethodInfo,
            measureHSide);
    }

    /// <inheritdoc />
    protected override void CsvWriteTestObjectHeader(StreamWriter writer, string csvSeparator)
    {
        base.CsvWriteTestObjectHeader(writer, csvSeparator);

        CsvWriteHeaderLine(writer, csvSeparator, "Max. Rated Power [kVA]", Transformer.MaxRatedPower.RatedPowerToString(false));

        for (var i = 0; i < Transformer.Windings.Length; i++)
        {
            var winding = Transformer.Windings[i];
            // Disabled windings are skipped, so the header lists tap counts only for enabled
            // windings.
            if (winding.Enabled)
            {
                // The winding index is converted to its long name, so the header label does not
                // depend on raw indices.
                CsvWriteHeaderLine(writer, csvSeparator, $"{i.WindingIndexToLongString()} Winding Tap Count", winding.Taps!.Length
                    .ToString(FormatHelpers.FormatProvider));
            }
        }
    }
}

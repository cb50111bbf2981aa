/*
 * Wraps a WRConverterTempBase that turns a resistance into a temperature, and rebuilds it whenever
 * the conversion parameters change. Without a reference resistance no converter exists and every
 * conversion yields null. The parameterless constructor starts in that state until
 * SetConversionParameters is called.
 */
using Peldetix.Device.Driver.DrabeDex.Devices;

namespace Peldetix.MeasurementMethod;

public class ResistanceToTemperatureConverter
{
    private WRConverterTempBase? _converter;

    public ResistanceToTemperatureConverter()
    {
    }

    public ResistanceToTemperatureConverter(double temperatureCoefficient, double referenceTemperature, double? referenceResistance)
    {
        SetConversionParameters(temperatureCoefficient, referenceTemperature, referenceResistance);
    }

    public double TemperatureCoefficient { get; private set; }

    public double ReferenceTemperature { get; private set; }

    public double? ReferenceResistance { get; private set; }

    /// <summary>
    /// Sets resistance to temperature conversion parameters.
    /// </summary>
    /// <param name="temperatureCoefficient">Temperature coefficient at zero resistance in degrees Celsius.</param>
    /// <param name="referenceTemperature">Reference value of degrees Celsius.</param>
    /// <param name="referenceResistance">Reference value of resistance.</param>
    public void SetConversionParameters(double temperatureCoefficient, double referenceTemperature, double? referenceResistance)
    {
        TemperatureCoefficient = temperatureCoefficient;
        ReferenceTemperature = referenceTemperature;
        ReferenceResistance = referenceResistance;

        // A null reference resistance also discards any converter built earlier, so a previously
        // working instance stops converting.
        _converter = !ReferenceResistance.HasValue
            ? null
            : new WRConverterTempBase(TemperatureCoefficient, ReferenceTemperature, ReferenceResistance.Value);

    }

    public double? Convert(double? resistance)
    {
        // Returns null without calling the converter when the resistance is missing or NaN, or
        // when no converter is set. Other values, infinities included, go straight to CalcTemp.
        return _converter is not null && resistance.HasValue && !double.IsNaN(resistance!.Value)
            ? _converter.CalcTemp(resistance.Value)
            : null;
    }
}

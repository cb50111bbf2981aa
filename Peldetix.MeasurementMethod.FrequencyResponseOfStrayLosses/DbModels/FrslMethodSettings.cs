/*
 * Holds the test voltage, the list of test frequencies and the temperature settings for an FRSL
 * run. It starts from 10 V and fourteen frequencies from 15 to 400 Hz.
 */
using System.Linq;
using Peldetix.MeasurementMethod.DbModels;

namespace Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.DbModels;

public class FrslMethodSettings
{
	private const double DefaultTestVoltage = 10.0;

	private static readonly double[] DefaultTestFrequencies = new double[14]
	{
		15.0, 20.0, 25.0, 30.0, 40.0, 50.0, 60.0, 80.0, 100.0, 120.0,
		160.0, 220.0, 300.0, 400.0
	};

	/// <summary>
	/// Each read returns a new instance with its own copy of the array, so a caller that edits the
	/// result cannot change the static defaults.
	/// </summary>
	public static FrslMethodSettings DefaultSettings => new FrslMethodSettings
	{
		TestVoltage = DefaultTestVoltage,
		TestFrequencies = DefaultTestFrequencies.ToArray()
	};

	public double TestVoltage { get; set; } = 10.0;

	public double[] TestFrequencies { get; set; } = DefaultTestFrequencies.ToArray();

	public TemperatureSettings TemperatureSettings { get; set; } = new TemperatureSettings();

	public FrslMethodSettings()
	{
	}

	public FrslMethodSettings(FrslMethodSettings other)
	{
		TestVoltage = other.TestVoltage;
		// ToArray copies the frequencies, so source and copy never share one array.
		TestFrequencies = other.TestFrequencies.ToArray();
		TemperatureSettings = new TemperatureSettings(other.TemperatureSettings);
	}
}

/*
 * Stores one measured point of a run at a single test frequency: the probe temperatures, their
 * average and nullable electrical values such as impedance, AC resistance and leakage inductance.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Peldetix.MeasurementMethod.DbModels;

namespace Peldetix.MeasurementMethod.FrequencyResponseOfStrayLosses.DbModels;

public class FrslResult
{
	/// <summary>
	/// Starts from the helper's empty temperatures array rather than null, so the copy constructor
	/// can call ToArray on it safely.
	/// </summary>
	public double[] Temperatures { get; set; } = TemperatureHelpers.GetEmptyTemperaturesArray();

	/// <summary>
	/// The default is NaN, not null, so code that reads it must treat both as "no temperature".
	/// </summary>
	public double? AverageTemperature { get; set; } = double.NaN;

	public double TestFrequency { get; set; }

	public DateTimeOffset? Timestamp { get; set; }

	public double? ITest { get; set; }

	public double? TestVoltage { get; set; }

	public double? Voltage { get; set; }

	public double? Frequency { get; set; }

	public double? Impedance { get; set; }

	public double? AcResistance { get; set; }

	public double? LeakageReactance { get; set; }

	public double? LeakageInductance { get; set; }

	public FrslResult()
	{
	}

	/// <summary>
	/// Copies every scalar field and gives the copy its own Temperatures array through ToArray, so
	/// later probe updates on one object do not show up in the other.
	/// </summary>
	public FrslResult(FrslResult other)
	{
		Timestamp = other.Timestamp;
		TestFrequency = other.TestFrequency;
		ITest = other.ITest;
		TestVoltage = other.TestVoltage;
		Voltage = other.Voltage;
		Frequency = other.Frequency;
		Impedance = other.Impedance;
		AcResistance = other.AcResistance;
		LeakageReactance = other.LeakageReactance;
		LeakageInductance = other.LeakageInductance;
		Temperatures = other.Temperatures.ToArray();
		AverageTemperature = other.AverageTemperature;
	}
}

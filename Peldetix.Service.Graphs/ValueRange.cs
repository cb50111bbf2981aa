/*
 * Describes a float interval as a positional record compared by value, with helpers that the axis
 * code chains together. ClampRange clamps the minimum into one bound range and the maximum into
 * another, while WithMinimalRange widens narrow intervals around their midpoint. Average and
 * Difference round to nine decimals in double before casting back to float. Both bounds default to
 * the float extremes.
 */
using System;
using System.Diagnostics;

namespace Peldetix.Service.Graphs;

/// <summary>
/// A rather simple and flexible structure that describes a value range. Also with many practical methods.<para />
/// This is a record type, therefore comparison will be made by value.
/// </summary>
[DebuggerDisplay("{Minimum} / {Maximum}")]
public record ValueRange(float Minimum = float.MinValue, float Maximum = float.MaxValue) {
	/// <summary>
	/// Average of minimum and maximum.<para />
	/// Computed value takes <b>up to</b> 9 digits after decimal points.
	/// </summary>
	public float Average => (float)Math.Round((Minimum + Maximum) / 2, 9);

	/// <summary>
	/// Difference of maximum from minimum.<para />
	/// Computed value takes <b>up to</b> 9 digits after decimal points.
	/// </summary>
	public float Difference => (float)Math.Round(Maximum - Minimum, 9);
	/// <summary>
	/// Absolute difference of maximum from minimum.<para />
	/// Computed value takes <b>up to</b> 9 digits after decimal points.
	/// </summary>
	public float AbsoluteDifference => MathF.Abs(this.Difference);

	/// <summary>
	/// Clamp given value with boundary of minimum and maximum.
	/// </summary>
	/// <param name="value">Value to clamp.</param>
	/// <returns></returns>
	public float Clamp(float value) => Math.Clamp(value, Minimum, Maximum);
	/// <summary>
	/// Clamp the current range with boundary of another two ranges.<para />
	/// My be used to clamp between maximum and minimum bounds.
	/// </summary>
	/// <param name="minimalRange">Minimal range (minimum bound) to clamp minimum of current range.</param>
	/// <param name="maximalRange">Maximal range (maximum bound) to clamp maximum of current range.</param>
	/// <returns></returns>
	public ValueRange ClampRange(ValueRange minimalRange, ValueRange maximalRange) =>
		new(minimalRange.Clamp(Minimum), maximalRange.Clamp(Maximum));

	/// <summary>
	/// Given a minimal range value, return a new range as follow:
	/// - If current range absolute difference is <b>less than</b> twice the minimal range value, returns a new one with minimum set to (average - minimal range value), and maximum to (average + minimal range value).
	/// - Otherwise returns a new instance that is equal to the current instance.
	/// </summary>
	/// <param name="minimalRange"></param>
	/// <returns></returns>
	public ValueRange WithMinimalRange(float minimalRange) {
		// A span of at least twice the argument comes back as a value-equal copy, so the default
		// MinimalRangeValue of 0 leaves any non-NaN range unchanged.
		if (AbsoluteDifference >= 2 * minimalRange) { return new(this); }

		// The argument serves as the half-width, so the result spans twice minimalRange: 4 to 5
		// with minimalRange 2 has span 1 < 4 and average 4.5, giving 2.5 to 6.5.
		float half = minimalRange,
			average = Average,
			minimum = average - half,
			maximum = average + half;

		return new(minimum, maximum);
	}

	/// <summary>
	/// Lets callers unpack a range as var (min, max) = range, which the AxisRange getters rely on.
	/// </summary>
	public void Deconstruct(out float Minimum, out float Maximum) {
		Minimum = this.Minimum;
		Maximum = this.Maximum;
	}
}

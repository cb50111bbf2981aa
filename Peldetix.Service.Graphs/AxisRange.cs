/*
 * Collects the lowest and highest values passed to the UpdateMin and UpdateMax overloads and turns
 * them into GraphAxisRange values for chart axes. GetRange returns the raw extremes.
 * GetPaddedRange widens them by PaddingPercentage. Both finish with ValueRange.WithMinimalRange.
 * GetOptimalAxisRange also clamps the padded result with MinimumRange and MaximumRange, while the
 * static helpers build ranges without touching tracked values.
 */
namespace Peldetix.Service.Graphs;

public class AxisRange {
	/// <summary>
	/// Optional description for debugging purpose.
	/// </summary>
	public string Description { get; set; } = string.Empty;

	/// <summary>
	/// MinimumRange and MaximumRange default to the whole float range, so clamping changes nothing
	/// until they are set.
	/// </summary>
	public AxisRange() {
		MinimumRange = new(float.MinValue, float.MaxValue);
		MaximumRange = new(float.MinValue, float.MaxValue);
		EmptyRange = new(0f, 100f);
		PaddingPercentage = 0.005f;
		MinimalRangeValue = 0f;
	}

	/// <summary>
	/// Returned as is when nothing has been tracked, and supplies the missing side when only one
	/// extreme is known.
	/// </summary>
	public ValueRange EmptyRange { get; init; }

	/// <summary>
	/// Range for minimum value. When fetched, minimum will be no less than that.
	/// </summary>
	public ValueRange MinimumRange { get; init; }
	/// <summary>
	/// Range for maximum value. When fetched, maximum will be no more than that.
	/// </summary>
	public ValueRange MaximumRange { get; init; }

	/// <summary>
	/// When fetched, resulting range will have padding on both sides, by corresponding percentage.
	/// </summary>
	/// <remarks>
	/// For example, for a graph that has ranged values from 1 to 2 and padding percentage 10%, the resulting range will be 0.9 to 2.1.
	/// </remarks>
	public float PaddingPercentage { get; set; }
	/// <summary>
	/// Minimal difference between minimum and maximum results.
	/// </summary>
	public float MinimalRangeValue { get; set; }

	public float? CurrentMinimum => _minimum;
	public float? CurrentMaximum => _maximum;

	/// <summary>
	/// These stay null until a non-NaN value reaches the matching update method; both null means
	/// the range is empty.
	/// </summary>
	private float? _minimum;
	private float? _maximum;

	/// <summary>
	/// Given a number, update minimum if needed.
	/// </summary>
	/// <param name="value">Number to compare against.</param>
	public void UpdateMin(float value) {
		// NaN is dropped because Math.Min would return NaN and spoil every later comparison.
		if (float.IsNaN(value)) return;

		_minimum = _minimum.HasValue ? Math.Min(value, _minimum.Value) : value;
	}

	/// <summary>
	/// Given a number, update maximum if needed.
	/// </summary>
	/// <param name="value">Number to compare against.</param>
	public void UpdateMax(float value) {
		if (float.IsNaN(value)) return;

		_maximum = _maximum.HasValue ? Math.Max(value, _maximum.Value) : value;
	}

	/// <summary>
	/// Given a number, update minimum and maximum if needed.
	/// </summary>
	/// <param name="value">Number to compare against.</param>
	public void UpdateMinMax(float value) {
		this.UpdateMin(value);
		this.UpdateMax(value);
	}

	/// <summary>
	/// Given multiple numbers, find the minimum one and compare with existing minimum result.
	/// </summary>
	/// <param name="values"></param>
	public void UpdateMin(IEnumerable<float> values) {
		// NaN is left out before Min, which returns NaN for a sequence holding one; the Any() guard
		// avoids the InvalidOperationException that Min throws on an empty float sequence.
		if (values.Any(v => !float.IsNaN(v))) { this.UpdateMin(values.Where(v => !float.IsNaN(v)).Min()); }
	}
	/// <summary>
	/// Given multiple numbers, find the maximum one and compare with existing maximum result.
	/// </summary>
	/// <param name="values"></param>
	public void UpdateMax(IEnumerable<float> values) {
		if (values.Any()) { this.UpdateMax(values.Max()); }
	}
	/// <summary>
	/// Given multiple numbers, find the minimum and maximum ones and compare with existing minimum and maximum results.
	/// </summary>
	/// <param name="values"></param>
	public void UpdateMinMax(IEnumerable<float> values) {
		if (values.Any()) {
			this.UpdateMin(values);
			this.UpdateMax(values);
		}
	}

	/// <summary>
	/// Returns a value range in non-padded form.
	/// </summary>
	/// <returns></returns>
	public ValueRange GetRange() {
		if (!_minimum.HasValue && !_maximum.HasValue) { return EmptyRange; }

		// A missing side comes from EmptyRange: with only a minimum of 20 and the default
		// EmptyRange, the range is 20 to 100 before the minimal span applies.
		var result = new ValueRange(_minimum ?? EmptyRange.Minimum, _maximum ?? EmptyRange.Maximum)
			.WithMinimalRange(MinimalRangeValue);
		return result;
	}
	/// <summary>
	/// Get a value range padded by <see cref="PaddingPercentage"/>.
	/// </summary>
	/// <returns></returns>
	public ValueRange GetPaddedRange() {
		// Zero padding skips the sign checks below and gives exactly the GetRange result.
		if (this.PaddingPercentage == 0) { return GetRange(); }

		if (!_minimum.HasValue && !_maximum.HasValue) { return EmptyRange; }

		// One padding amount serves both sides, taken from the larger magnitude: minimum 10 and
		// maximum 50 at 0.005 give max(0.05, 0.25) = 0.25, so 9.75 to 50.25.
		var paddingValue = Math.Max(Math.Abs(_minimum ?? 0) * PaddingPercentage, Math.Abs(_maximum ?? 0) * PaddingPercentage);

		float paddedMinimum = EmptyRange.Minimum, paddedMaximum = EmptyRange.Maximum;
		if (_minimum.HasValue) {
			paddedMinimum = _minimum.Value - paddingValue;
			// Padding may not push a non-negative minimum below zero: minimum 0.1 and maximum 100
			// pad by 0.5, and 0.1 - 0.5 = -0.4 becomes 0.
			if (_minimum.Value >= 0 && paddedMinimum < 0) paddedMinimum = 0;
		}
		if (_maximum.HasValue) {
			paddedMaximum = _maximum.Value + paddingValue;
			// Mirrors the minimum rule, so a non-positive maximum never pads past zero.
			if (_maximum.Value <= 0 && paddedMaximum > 0) paddedMaximum = 0;
		}

		// The minimal span is enforced after padding and can replace the padded extremes when the
		// data range is narrow.
		var result = new ValueRange(paddedMinimum, paddedMaximum)
			.WithMinimalRange(MinimalRangeValue);
		return result;
	}

	/// <summary>
	/// Automatic range that is not padded, but MinimalRange will be respected.
	/// </summary>
	/// <returns></returns>
	public GraphAxisRange GetAxisRange(bool isFixRange = false) {
		var (min, max) = GetRange();
		return new(min, max, isFixRange);
	}
	/// <summary>
	/// A fix axis range that is not padded, but MinimalRange will be respected.
	/// </summary>
	/// <returns></returns>
	public GraphAxisRange GetFixAxisRange() {
		var (min, max) = GetRange();
		return new(min, max, true);
	}
	/// <summary>
	/// A padded axis range, and clamped by <see cref="MinimumRange"/> and <see cref="MaximumRange"/>. MinimalRange will be respected.
	/// </summary>
	/// <returns></returns>
	public GraphAxisRange GetOptimalAxisRange() {
		//  Get a padded range, then apply clamping. MinimalRange value will be applied in the end.
		var (min, max) = GetPaddedRange()
			.ClampRange(MinimumRange, MaximumRange);
		// The minimal span was already applied inside GetPaddedRange, before this clamp, and
		// Math.Clamp throws if a bound range has Minimum above Maximum.
		return new(min, max, false);
	}
	/// <summary>
	/// A padded axis range, and resulting extremities will not be clamped by <see cref="MinimumRange"/> and <see cref="MaximumRange"/>. <see cref="MinimalRangeValue"/> will be respected.
	/// </summary>
	/// <returns></returns>
	public GraphAxisRange GetFullAxisRange() {
		var (min, max) = GetPaddedRange();
		return new(min, max, false);
	}

	/// <summary>
	/// Builds a fixed range from the given bounds only.
	/// </summary>
	public static GraphAxisRange GetFixAxisRange(float minimum, float maximum) =>
		new(minimum, maximum, true);

	/// <summary>
	/// Given a category count, get an axis range that spans across it.<para />
	/// Minimum is always 0, maximum is always (count - 1).
	/// </summary>
	/// <param name="categoryCount">Category count for an axis.</param>
	/// <returns></returns>
	public static GraphAxisRange GetFullCategoryAxisRange(int categoryCount) => new(0, categoryCount - 1, true);
	/// <summary>
	/// Given a category count, get an axis range that is padded a little to the left and right side.<para />
	/// Minimum is always negative of a small amount, maximum is always (count - 1 + a small amount).
	/// </summary>
	/// <param name="categoryCount">Category count for an axis.</param>
	/// <returns></returns>
	public static GraphAxisRange GetPaddedCategoryAxisRange(int categoryCount) {
		// Padding is 1% of the count but at least 0.1: 5 categories give -0.1 to 4.1, and 50 give
		// -0.5 to 49.5.
		float paddingValue = Math.Max(categoryCount * 0.01f, 0.1f);
		return new(-paddingValue, categoryCount - 1 + paddingValue, true);
	}
}

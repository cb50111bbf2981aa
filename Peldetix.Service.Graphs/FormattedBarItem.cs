/*
 * Makes an OxyPlot bar item whose label text is the formatter applied to its value, falling back
 * to FormatHelpers.DoubleToString.
 */
using OxyPlot.Series;
using Peldetix.Service.Models;
using System;

namespace Peldetix.Service.Graphs;

internal class FormattedBarItem : BarItem {
	public FormattedBarItem(double value, int categoryIndex = -1, Func<double, string>? labelFormatter = null) : base(value, categoryIndex) {
		LabelFormatter = labelFormatter ?? FormatHelpers.DoubleToString;
	}

	public Func<double, string> LabelFormatter { get; set; }

	public string FormattedLabel => LabelFormatter(Value);
}

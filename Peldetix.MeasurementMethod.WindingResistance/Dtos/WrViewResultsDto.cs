/*
 * View payload sent to the client: the phase connection labels and, per side, the results of the
 * shown taps.
 */
using Peldetix.MeasurementMethod.Dtos;

namespace Peldetix.MeasurementMethod.WindingResistance.Dtos
{
    public class WrViewResultsDto
    {
        public List<PhaseInfo> PhaseInfos { get; set; } = new();
        public List<WrTapResultsDto> HSideTapResults { get; set; } = new();
        public List<WrTapResultsDto> XSideTapResults { get; set; } = new();
    }

    public class WrTapResultsDto
    {
        public int TapIndex { get; set; }
        public List<WrMeasurementResultDto> PhaseResults { get; set; } = new();
    }

    /// <summary>
    /// A result with its corrected value and deviations; Timestamp stays null for a phase not yet
    /// measured.
    /// </summary>
    public class WrMeasurementResultDto
    {
        public DateTimeOffset? Timestamp { get; set; }
        public bool IsHSide { get; set; }
        public int WindingIndex { get; set; }
        public int TapIndex { get; set; }
        public string Phase { get; set; } = string.Empty;
        public double ITest { get; set; }
        public double ActualResistance { get; set; }
        public double CorrectedResistance { get; set; }
        public double[] Temperatures { get; set; } = TemperatureHelpers.GetEmptyTemperaturesArray();
        public double CalculatedTemperature { get; set; } = double.NaN;
        public double ReferenceTemperature { get; set; } = double.NaN;
        public double? ActualPhDeviation { get; set; }
        public bool? ActualPhDeviationPassed { get; set; }
        public double? CorrectedPhDeviation { get; set; }
        public bool? CorrectedPhDeviationPassed { get; set; }
    }
}

/*
 * The magnetic balance table: one row per injected phase with the relative and absolute voltages
 * measured on phases A, B and C (index 0 to 2), plus the imbalance.
 */
namespace Peldetix.MeasurementMethod.MagneticBalance.Dtos
{
    using System;
    using System.Collections.Generic;

    using Peldetix.Measurement.DbModels;
    using Peldetix.MeasurementMethod.Dtos;

    public class MbTableData : TableData
    {
        public MbTableData()
        {
            Kind = MeasurementKind.MB;
        }

        public double TCI { get; set; } = double.NaN;

        public List<MbTableRow> Rows { get; set; } = new();
    }

    public class MbTableRow
    {
        public MbTableRow() { }

        public MbTableRow(MbTableRow other)
        {
            Timestamp        = other.Timestamp;
            Phase            = other.Phase;
            ITest            = other.ITest;
            VoltageRelatives = other.VoltageRelatives;
            Voltages         = other.Voltages;
        }

        public DateTimeOffset? Timestamp { get; set; }

        public string Phase { get; set; } = string.Empty;

        public double ITest { get; set; } = double.NaN;

        public double?[] VoltageRelatives { get; set; } = new double?[3];

        public double?[] Voltages { get; set; } = new double?[3];
    }

    public class MbViewResultsDto
    {
        public double TCI { get; set; } = double.NaN;

        public List<MbTableRow> Results { get; set; } = new();
    }

    /// <summary>
    /// The live row of the injected phase, with the phase measured now.
    /// </summary>
    public class MbMeasurementResultDto : MbTableRow
    {
        public MbMeasurementResultDto() { }

        public MbMeasurementResultDto(MbTableRow row) : base(row) { }

        public double TCI { get; set; } = double.NaN;

        public string? ActuallyMeasuredPhaseTo { get; set; }

        public bool IsTestRunning { get; set; }
    }
}

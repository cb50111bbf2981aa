/*
 * Payloads for the client: the table of one winding pair with its rows and a flag for showing the
 * tap column, and a settings update whose winding resistance settings may be absent.
 */
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.MeasurementMethod.WindingResistance.DbModels;
using Peldetix.MeasurementMethod.WindingResistance.Dtos;

namespace Peldetix.MeasurementMethod.WindingResistancePst.Dtos
{
    public class WrpsTableData : TableData
    {
        public WrpsTableData() => Kind = MeasurementKind.WrpsResistance;

        public string Connection { get; set; } = string.Empty;
        public bool DisplayTaps { get; set; }
        public List<WrTableRow> Rows { get; set; } = new();
    }

    public class WrpsSettingsUpdateDto : MeasurementSettingsUpdate
    {
        public WrMethodSettings? Settings { get; set; }
    }
}

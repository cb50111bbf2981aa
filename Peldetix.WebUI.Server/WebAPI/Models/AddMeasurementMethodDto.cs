/*
 * Request to insert a measurement method into an inspection's test plan at an index.
 */
using Peldetix.Measurement.DbModels;

namespace Peldetix.WebUI.Server.WebAPI.Models
{
    public class AddMeasurementMethodDto
    {
        public InspectionModel Inspection { get; set; }
        public int TestPlanIndex { get; set; }
        public MeasurementMethodBase MeasurementMethod { get; set; }
    }
}

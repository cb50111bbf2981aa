/*
 * Bundles the parameters, test object and inspection sections into one report object, each
 * starting as a new non-null instance.
 */
using Peldetix.Measurement.Factory;

namespace Peldetix.Service.Report.Data;

public class ReportData
{
    public ReportParameters Parameters { get; set; } = new();
    public ReportTestObject TestObject { get; set; } = new();
    public ReportInspection Inspection { get; set; } = new();
}

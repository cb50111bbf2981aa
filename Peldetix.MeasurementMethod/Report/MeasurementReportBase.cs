using Peldetix.Service.Graphs;
using Peldetix.Service.Models;

namespace Peldetix.MeasurementMethod.Report;

/// <summary>
/// Builds the report data of one measurement from its result provider. The winding infos hold one
/// entry per winding of the test object, in winding order.
/// </summary>
public abstract class MeasurementReportBase
{
    protected MeasurementReportBase(ResultProviderBase resultProvider, ReportWindingInfo[] windingInfos)
    {
        ResultProvider = resultProvider;
        WindingInfos = windingInfos;
    }

    protected ResultProviderBase ResultProvider { get; }

    protected ReportWindingInfo[] WindingInfos { get; }

    /// <summary>
    /// A null graph list means every report graph of the method.
    /// </summary>
    public abstract ReportMeasurement CreateReportMeasurements(bool skipEmptyResults, IList<string>? onlyGraphs,
        ParametersDictionary? parameters);

    /// <summary>
    /// Title, the two windings' infos, test count and last test time of the method.
    /// </summary>
    protected void FillBaseReportMeasurement(ReportMeasurement reportMeasurement)
    {
        var measurementInfo = ResultProvider.MeasurementInfo;
        reportMeasurement.Title = measurementInfo.MeasurementMethod.Title;
        reportMeasurement.HSideWindingInfo = GetWindingInfo(measurementInfo.HSideWindingIndex);
        reportMeasurement.XSideWindingInfo = GetWindingInfo(measurementInfo.XSideWindingIndex);
        reportMeasurement.TestCount = measurementInfo.MeasurementMethod.TestCount;
        reportMeasurement.LastTestTime = FormatHelpers.DateTimeToString(ResultProvider.GetLastTestTime());
    }

    protected Graph CreateStandardGraph(GraphData graphData)
    {
        return GraphCreator.CreateStandardGraph(graphData);
    }

    private ReportWindingInfo GetWindingInfo(int windingIndex)
    {
        return windingIndex >= 0 && windingIndex < WindingInfos.Length ? WindingInfos[windingIndex] : new ReportWindingInfo();
    }
}

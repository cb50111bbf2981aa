/*
 * Header data shared by heat-run views: connection name, phase info, and for each side the tap,
 * winding text, winding index and analysis result. Taps and analysis results are nullable, so
 * either side may lack one or both.
 */
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.TestObject.Dtos;


namespace Peldetix.MeasurementMethod.HeatRunTest.Dtos;

public class HrtViewHeader
{
    public string ConnectionName { get; set; } = string.Empty;
    public PhaseInfo PhaseInfo { get; set; } = new PhaseInfo();
    public TapInfo? HSideTap { get; set; }
    public TapInfo? XSideTap { get; set; }
    public string HSideWindingText { get; set; } = string.Empty;
    public string XSideWindingText { get; set; } = string.Empty;
    public int HSideWindingIndex { get; set; }
    public int XSideWindingIndex { get; set; }
    public HrtAnalysisResult? HSideAnalysisResult { get; set; }
    public HrtAnalysisResult? XSideAnalysisResult { get; set; }
}

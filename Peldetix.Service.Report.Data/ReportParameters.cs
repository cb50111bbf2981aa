/*
 * Holds report-wide display settings with defaults, plus per-method page visibility flags keyed by
 * string.
 */
using System.Collections.Generic;

namespace Peldetix.Service.Report.Data;

public class ReportParameters
{
    public string Language { get; set; } = "en";
    public string TemperatureUnit { get; set; } = "°C";
    public bool IsNameplateVisible { get; set; } = true;
    public bool ShowNameplateWindings { get; set; } = true;
    public bool ShowNameplateVectorGroups { get; set; } = true;
    public bool ShowNameplatePhaseShifting { get; set; } = false;
    public string ReportDate { get; set; } = string.Empty;

    /// <summary>
    /// Get-only, so callers fill this dictionary in place rather than replacing it; it starts
    /// empty, and adding a duplicate key throws.
    /// </summary>
    public Dictionary<string, ReportMethodParameters> MethodParameters { get; } = new();
}

public class ReportMethodParameters
{
    public bool IsVisible { get; set; }
    public bool IsSettingsPageVisible { get; set; }
    public bool IsResultsPageVisible { get; set; }
    public bool IsGraphsPageVisible { get; set; }
}

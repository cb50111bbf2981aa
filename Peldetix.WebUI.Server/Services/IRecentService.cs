using Peldetix.MeasurementMethod;

namespace Peldetix.WebUI.Server.Services;

/// <summary>
/// The last measurement context (test object, inspection, test plan and method), so it can be reopened.
/// </summary>
public interface IRecentService
{
    /// <summary>
    /// The context in memory, without reading anything; empty until one is known.
    /// </summary>
    RecentMeasurement GetCachedRecentMeasurement();

    /// <summary>
    /// The context, with the test object and inspection read from the repository after a restart.
    /// </summary>
    Task<RecentMeasurement> GetRecentMeasurementAsync();

    Task UpdateRecentMeasurementAsync(RecentMeasurement recentMeasurement);
}

/*
 * Holds the last measurement context for the whole process and persists a compact form of it
 * through IConfigurationService under one key. After a start, the first GetRecentMeasurementAsync
 * rebuilds the context by loading the test object and inspection documents by id. Once a value is
 * cached, every read returns it without touching storage. Updates replace the cache first and then
 * write ids and indices.
 */
using Peldetix.Measurement.DbModels;
using Peldetix.MeasurementMethod;
using Peldetix.Service.Device;
using Peldetix.Service.Repository;
using Peldetix.TestObject.DbModels;

namespace Peldetix.WebUI.Server.Services;

/// <summary>
/// Keeps the recent measurement in memory and its document ids and indices as the configuration
/// value "RecentMeasurement", from which the documents are read again after a restart.
/// </summary>
public class RecentService : IRecentService
{
    private const string ConfigurationName = "RecentMeasurement";

    private readonly ILogger<RecentService> _logger;
    private readonly IRepositoryService _repositoryService;
    private readonly IConfigurationService _configurationService;
    private readonly object _lockObject = new();
    /// <summary>
    /// Null until the first read or update; afterwards only UpdateRecentMeasurementAsync replaces
    /// it, and it never goes back to null.
    /// </summary>
    private RecentMeasurement? _recent;

    public RecentService(ILogger<RecentService> logger, IRepositoryService repositoryService, IConfigurationService configurationService)
    {
        _logger = logger;
        _repositoryService = repositoryService;
        _configurationService = configurationService;
    }

    public RecentMeasurement GetCachedRecentMeasurement()
    {
        lock (_lockObject)
        {
            // If nothing is cached yet, an empty context is created and cached. A later
            // GetRecentMeasurementAsync then returns this empty one and never reads the stored
            // value.
            return _recent ??= new RecentMeasurement();
        }
    }

    public async Task<RecentMeasurement> GetRecentMeasurementAsync()
    {
        lock (_lockObject)
        {
            if (_recent != null)
                return _recent;
        }

        // The lock is not held across the awaits below, so two callers may both load. The final
        // ??= keeps whichever result was stored first, and both callers get that one.
        var recent = new RecentMeasurement();
        var stored = _configurationService.GetConfigurationValueOrDefault<StoredRecentMeasurement?>(ConfigurationName, null);
        // Both ids are needed. A stored value missing either, or no stored value at all, yields
        // the empty context.
        if (stored?.TestObjectId != null && stored.InspectionId != null)
        {
            try
            {
                var testObject = await _repositoryService.GetDocumentAsync<TestObjectModel>(stored.TestObjectId, true).ConfigureAwait(false);
                var inspection = await _repositoryService.GetDocumentAsync<InspectionModel>(stored.InspectionId, true).ConfigureAwait(false);
                if (testObject != null && inspection != null)
                {
                    // A missing time becomes DateTimeOffset.MinValue for the constructor, and the
                    // property is then set back to the stored nullable value.
                    recent = new RecentMeasurement(stored.LastMeasurementTime ?? DateTimeOffset.MinValue, testObject, inspection,
                        stored.TestPlanIndex, stored.MeasurementMethodIndex)
                    {
                        LastMeasurementTime = stored.LastMeasurementTime
                    };
                }
            }
            catch (Exception e)
            {
                // After any failure the empty context is cached below, so the load is not retried
                // until an update replaces it.
                _logger.LogWarning(e, "Unable to load recent measurement.");
            }
        }

        lock (_lockObject)
        {
            return _recent ??= recent;
        }
    }

    public async Task UpdateRecentMeasurementAsync(RecentMeasurement recentMeasurement)
    {
        lock (_lockObject)
        {
            // The cache changes before the write, so readers see the new context even if saving
            // fails.
            _recent = recentMeasurement;
        }

        // Only ids and indices are stored, not the documents. A null TestObject or Inspection
        // stores a null id, which the loader treats as nothing to restore.
        var stored = new StoredRecentMeasurement
        {
            LastMeasurementTime = recentMeasurement.LastMeasurementTime,
            TestObjectId = recentMeasurement.TestObject?.Id,
            InspectionId = recentMeasurement.Inspection?.Id,
            TestPlanIndex = recentMeasurement.TestPlanIndex,
            MeasurementMethodIndex = recentMeasurement.MeasurementMethodIndex
        };
        await _configurationService.SetConfigurationAsync(ConfigurationName, stored).ConfigureAwait(false);
    }

    /// <summary>
    /// Shape of the JSON value kept under ConfigurationName.
    /// </summary>
    private sealed class StoredRecentMeasurement
    {
        public DateTimeOffset? LastMeasurementTime { get; set; }
        public string? TestObjectId { get; set; }
        public string? InspectionId { get; set; }
        public int TestPlanIndex { get; set; }
        public int MeasurementMethodIndex { get; set; }
    }
}

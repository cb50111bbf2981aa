/*
 * Presents the measurement services through the IMeasurementControl interface by forwarding each
 * member to one of six injected services. Run state and flags come from the state service,
 * recent-measurement updates go to the recent service, and license checks go to the license
 * service. Saves go to the repository or the measurement factory, hub messages go to the hub
 * controller, and result loading goes to the measurement factory. The class keeps no state of its
 * own beyond these references, so every call is a single delegation with no ordering between
 * members.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Peldetix.MeasurementMethod;
using Peldetix.MeasurementMethod.Contracts;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.Service.Repository;
using Peldetix.WebUI.Server.Hubs;

namespace Peldetix.WebUI.Server.Services.Measurements;

public class MeasurementControl : IMeasurementControl
{
    private readonly IStateService _stateService;
    private readonly IRecentService _recentService;
    private readonly ILicenseService _licenseService;
    private readonly IRepositoryService _repositoryService;
    private readonly IHubController _hubService;
    private readonly IMeasurementFactory _measurementFactory;

    public MeasurementControl(IStateService stateService,
                              IRecentService recentService,
                              ILicenseService licenseService,
                              IRepositoryService repositoryService,
                              IHubController hubService,
                              IMeasurementFactory measurementFactory)
    {
        _stateService = stateService;
        _recentService = recentService;
        _licenseService = licenseService;
        _repositoryService = repositoryService;
        _hubService = hubService;
        _measurementFactory = measurementFactory;
    }

    public RunControlDto RunControl => _stateService.RunControl;

    /// <summary>
    /// True when either flag is set, so the Unsafe flag alone makes this report true even while
    /// MeasurementRunning is false.
    /// </summary>
    public bool IsMeasurementRunning => _stateService.Flags.MeasurementRunning
                                       || _stateService.Flags.Unsafe;

    public Task UpdateRecentMeasurementAsync(RecentMeasurement recentMeasurement) =>
        _recentService.UpdateRecentMeasurementAsync(recentMeasurement);

    public bool IsOptionActive(LicenseOption option) => _licenseService.IsOptionActive(option);

    public System.Collections.Generic.ICollection<LicenseOption> GetValidOptions() => _licenseService.GetValidOptions();

    /// <summary>
    /// Always passes true as the repository's second argument; the returned string is whatever
    /// PutDocumentAsync produces.
    /// </summary>
    public Task<string> SaveDocumentAsync<T>(T value) where T: Peldetix.Service.Models.IRepositoryEntry
        => _repositoryService.PutDocumentAsync(value, true);

    /// <summary>
    /// Every message goes through SendToMaster, with type and payload passed on unchanged.
    /// </summary>
    public void SendHubMessage(string type, object message)
        => _hubService.SendToMaster(type, message);

    public Task LoadResultsAsync(IResultProvider resultprovider) => _measurementFactory.LoadResultsAsync(resultprovider);

    public Task<string> UpdateAndSaveDocumentAsync(Peldetix.Service.Models.DocumentBase document)
    => _measurementFactory.UpdateAndSaveDocumentAsync(document);
}

/*
 * Services the host offers measurement methods: run-button state and a running flag, license
 * checks, document saving, hub messages sent by type name, and result loading from a result
 * provider.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldetix.MeasurementMethod.Dtos;
using Peldetix.Service.Models;

namespace Peldetix.MeasurementMethod.Contracts;

public interface IMeasurementControl
{
    RunControlDto RunControl { get; }
    bool IsMeasurementRunning { get; }

    Task UpdateRecentMeasurementAsync(RecentMeasurement recentMeasurement);
    bool IsOptionActive(LicenseOption option);
    ICollection<LicenseOption> GetValidOptions();
    Task<string> SaveDocumentAsync<T>(T value) where T : IRepositoryEntry;
    void SendHubMessage(string type, object message);
    Task LoadResultsAsync(IResultProvider resultprovider);
    Task<string> UpdateAndSaveDocumentAsync(DocumentBase document);
}

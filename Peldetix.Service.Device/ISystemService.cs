/*
 * Contract for asynchronous version and build queries, a combined Versions result and Ethernet
 * settings; SystemService implements it.
 */
using System.Threading.Tasks;

namespace Peldetix.Service.Device
{
    public interface ISystemService
    {
        Task<string> GetSystemVersionAsync();

        Task<string> GetSystemBuildAsync();

        Task<string> GetFirmwareVersionAsync();

        Task<string> GetFirmwareBuildAsync();

        Task<Versions> GetVersionsAsync();

        Task<EthernetSettings> GetEthernetSettingsAsync();
    }
}

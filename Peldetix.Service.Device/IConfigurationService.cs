/*
 * Contract for reading typed configuration values with a fallback default, and for setting values
 * with optional saving.
 */
using System.Threading.Tasks;

namespace Peldetix.Service.Device
{
    public interface IConfigurationService
    {
        T GetConfigurationValueOrDefault<T>(string name, T defaultValue = default!);

        Task SetConfigurationAsync<T>(string name, T value, bool save = true);
    }
}

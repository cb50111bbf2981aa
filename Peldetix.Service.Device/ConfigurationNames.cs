/*
 * Holds a configuration key as a constant whose value equals its name.
 */
namespace Peldetix.Service.Device
{
    public static class ConfigurationNames
    {
        public const string TrpsInvertResultSign = "TrpsInvertResultSign";
    }
}

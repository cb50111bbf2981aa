/*
 * State of the device's wired network connection.
 */
namespace Peldetix.Service.Device
{
    public class EthernetSettings
    {
        public bool IsConnected { get; set; }
    }
}

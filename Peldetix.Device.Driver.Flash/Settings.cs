/*
 * Supplies fixed configuration strings for a file path, a device name and a serial port.
 */
namespace Peldetix.Device.Driver.Flash
{
    internal class Settings
    {
        public string A20Filename
        {
            get => @"\FFSDISK\tlf1_bl.a20";
            // Assigned values are discarded, so each getter keeps returning its literal, and Save
            // persists nothing.
            set
            {
            }
        }

        public string Device
        {
            get => @"WR14";
            set
            {
            }
        }

        public string ComPort
        {
            get => "Com1";
            set
            {
            }
        }

        public void Save()
        {
        }
    }
}

using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.WebUI.Server.Services;
using Peldetix.WebUI.Server.WebAPI.Models;

namespace Peldetix.WebUI.Server.Hubs
{
    /// <summary>
    /// Pushes messages to the hub clients from outside a hub invocation.
    /// </summary>
    public interface IHubController
    {
        void SendToMaster(string messageType, object data);

        Task SendToMasterAsync(string messageType, object data);

        void SendStatus(StatusFlags flags);

        void SendDeviceMessage(DCMessage.Data message);

        void SendMountPoints(IEnumerable<string> mountPoints);

        void SendProcessing(ProcessingType processingType);
    }
}

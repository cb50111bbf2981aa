/*
 * Pushes messages to SignalR clients from code that runs outside a hub invocation. Each typed
 * method shapes its payload and funnels into SendToMaster, which broadcasts to every master-hub
 * connection. SendStatus also addresses the one device connection whose id IStateService holds at
 * that moment. The void methods return before delivery, and Forget attaches a continuation whose
 * only job is to log a failed send.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.WebUI.Server.Services;
using Peldetix.WebUI.Server.WebAPI.Models;

namespace Peldetix.WebUI.Server.Hubs
{
    /// <summary>
    /// Sends through the hub contexts: everything "to master" goes to all clients of the master
    /// hub; the status flags also go to the registered local device. Sending is fire and forget
    /// for the synchronous methods, failures are logged.
    /// </summary>
    [NonController]
    public class HubController : IHubController
    {
        private readonly ILogger<HubController> _logger;
        private readonly IHubContext<MasterHub> _master;
        private readonly IHubContext<DeviceHub> _device;
        private readonly IStateService _state;

        public HubController(ILogger<HubController> logger, IHubContext<MasterHub> master, IHubContext<DeviceHub> device, IStateService state)
        {
            _logger = logger;
            _master = master;
            _device = device;
            _state = state;
        }

        public void SendToMaster(string messageType, object data)
        {
            // The send is not awaited; Forget observes the task so a failure is logged rather than
            // left as an unobserved exception.
            Forget(messageType, SendToMasterAsync(messageType, data));
        }

        public Task SendToMasterAsync(string messageType, object data)
        {
            return _master.Clients.All.SendAsync(messageType, data);
        }

        public void SendStatus(StatusFlags flags)
        {
            SendToMaster("StatusFlags", flags);

            // Read once into a local so the emptiness check and the send use the same value, even
            // if the property changes meanwhile.
            var deviceConnectionId = _state.DeviceConnectionId;
            if (!string.IsNullOrEmpty(deviceConnectionId))
            {
                Forget("StatusFlags", _device.Clients.Client(deviceConnectionId).SendAsync("StatusFlags", flags));
            }
        }

        public void SendDeviceMessage(DCMessage.Data message)
        {
            // Kat is sent as its ToString text, and the anonymous object becomes the payload's
            // Category and Message fields.
            SendToMaster("DeviceMessage", new
            {
                Category = message.Kat.ToString(),
                Message = message.Message
            });
        }

        public void SendMountPoints(IEnumerable<string> mountPoints)
        {
            // ToList materialises the sequence now, because the send runs after this method has
            // returned.
            SendToMaster("MountPoints", mountPoints.ToList());
        }

        public void SendProcessing(ProcessingType processingType)
        {
            SendToMaster("Processing", new ProcessingDto(processingType, null));
        }

        private void Forget(string messageType, Task task)
        {
            // OnlyOnFaulted makes the continuation run just for failed sends.
            // TaskScheduler.Default keeps it off any captured context, and the discard drops the
            // continuation task itself.
            _ = task.ContinueWith(
                t => _logger.LogWarning(t.Exception, $"Unable to send hub message '{messageType}'."),
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted,
                TaskScheduler.Default);
        }
    }
}

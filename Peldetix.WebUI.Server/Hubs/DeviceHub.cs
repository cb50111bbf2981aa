/*
 * SignalR hub for one local device: only connections from localhost are accepted, and only one at
 * a time. The registered connection id lives in the shared IStateService, because hub instances
 * don't last between calls. On connect, the device is registered and then sent the remote-access
 * status and the status flags. Every method the client can call first checks that the caller is
 * the registered connection. Send helpers do nothing while no device is registered.
 */
using Microsoft.AspNetCore.SignalR;
using Peldetix.Measurement.Dtos;
using Peldetix.WebUI.Server.Authentication;
using Peldetix.WebUI.Server.Services;
using Peldetix.WebUI.Server.Util;
using Peldetix.WebUI.Server.WebAPI;
using System.Diagnostics.CodeAnalysis;

namespace Peldetix.WebUI.Server.Hubs
{
    [SuppressMessage("CodeQuality", "IDE0051:Nicht verwenderter Privater Member wurde entfernt", Justification = "Methods are used by client.")]
    public class DeviceHub : Hub, IDeviceHub
    {
        /// <summary>
        /// Resolves to "/hubs/_device", the route the hub is mapped to and that clients connect to.
        /// </summary>
        public static readonly string HubPath = "/hubs/" + OwnPath;

        private const string OwnPath = "_device";
        private readonly ILogger<DeviceHub> _logger;
        private readonly IStateService _state;
        private readonly IProfileService _profileService;
        private readonly IAuthService _authService;
        private static readonly object RegistrationLock = new object();

        /// <summary>
        /// Compares with the id stored in shared state, because each invocation's Context only
        /// knows its own connection.
        /// </summary>
        private bool IsConnectedDevice
        {
            get
            {
                return _state.DeviceConnectionId == Context.ConnectionId;
            }
        }

        public DeviceHub(
            ILogger<DeviceHub> logger,
            IStateService state,
            IProfileService profileService,
            IAuthService authService)
        {
            _logger = logger;
            _state = state;
            _profileService = profileService;
            _authService = authService;
        }

        public override async Task OnConnectedAsync()
        {
            // A HubException thrown here rejects the connection before it is registered.
            if (!Context.IsFromLocalHost())
            {
                _logger.LogWarning($"Connection hub {OwnPath} ID '{Context.ConnectionId}' is not localhost.");
                throw new HubException("Forbidden. Only allowed for localhost.");
            }
            // The client's uuid from the query string is stored next to the connection id.
            var clientId = Context.ExtractUuidFromQuery();
            // A second device is refused while any connection id is stored, so the first device
            // keeps its place until it disconnects.
            lock (RegistrationLock)
            {
                if (!string.IsNullOrEmpty(_state.DeviceConnectionId))
                {
                    _logger.LogWarning($"Connection hub {OwnPath} ID '{Context.ConnectionId}'. Another device is already connected: '{_state.DeviceConnectionId}'.");
                    throw new HubException("Forbidden. Another localhost device is already connected.");
                }
                _state.DeviceConnectionId = Context.ConnectionId;
                _state.DeviceClientId = clientId;
            }
            _logger.LogDebug($"Connection hub {OwnPath} connected. ID: '{Context.ConnectionId}'.");
            await base.OnConnectedAsync().ConfigureAwait(false);
            // The status is sent only after registration, because SendAsync addresses the stored
            // connection id and skips sending while it is empty.
            await Task.WhenAll(SendRemoteStatusAsync(), SendStatusFlagsAsync()).ConfigureAwait(false);
        }

        public override async Task OnDisconnectedAsync(Exception? exception)
        {
            // Only the registered device clears the registration; a rejected or foreign connection
            // that disconnects leaves it in place.
            if (IsConnectedDevice)
            {
                _state.DeviceConnectionId = null;
            }
            _logger.LogDebug($"Connection hub {OwnPath} disconnected. ID: '{Context.ConnectionId}'");
            if (exception != null)
            {
                _logger.LogError(exception, $"Client hub {OwnPath} disconnected '{Context.ConnectionId}' due to error: {exception.Message}");
            }
            await base.OnDisconnectedAsync(exception).ConfigureAwait(false);
        }

        private void CheckIsLocalDevice()
        {
            // Any caller other than the registered device gets a "Not authorized." HubException,
            // and the requested action does not run.
            if (!IsConnectedDevice)
            {
                throw new HubException("Not authorized.");
            }
        }

        private Task SendAsync(string messageType, object data)
        {
            // With no device registered, this returns a completed task, so callers never fail for
            // lack of a recipient.
            if (string.IsNullOrEmpty(_state.DeviceConnectionId))
                return Task.CompletedTask;
            return Clients.Client(_state.DeviceConnectionId).SendAsync(messageType, data);
        }

        /// <summary>
        /// Public, so it can be called through IDeviceHub to push changed flags to the device; it
        /// sends the flags as they are in state when called.
        /// </summary>
        public Task SendStatusFlagsAsync()
        {
            return SendAsync("StatusFlags", _state.Flags);
        }

        private Task SendRemoteStatusAsync()
        {
            var status = _authService.GetRemoteStatus();
            return SendAsync("RemoteStatus", status);
        }

        public async Task<ProfileDto> GetCurrentProfile()
        {
            CheckIsLocalDevice();
            return await _profileService.GetCurrentProfileAsync().ConfigureAwait(false);
        }

        public Task SetCurrentProfile(string profileId)
        {
            CheckIsLocalDevice();
            return _profileService.SetProfileAsync(profileId);
        }

        public ListResultDto<ProfileDto> GetProfiles()
        {
            CheckIsLocalDevice();
            return _profileService.GetProfiles();
        }

        public Task ActivateRemoteAccess()
        {
            CheckIsLocalDevice();
            return _authService.ActivateRemoteAccessAsync();
        }

        public Task DeactivateRemoteAccess()
        {
            CheckIsLocalDevice();
            return _authService.DeactivateRemoteAccessAsync();
        }

        /// <summary>
        /// Lets the device ask for the remote status again; the reply comes as a "RemoteStatus"
        /// message, not as a return value.
        /// </summary>
        public Task UpdateRemoteStatus()
        {
            CheckIsLocalDevice();
            return SendRemoteStatusAsync();
        }
    }

#pragma warning restore IDE0051
}

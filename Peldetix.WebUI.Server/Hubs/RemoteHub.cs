using Microsoft.AspNetCore.SignalR;

namespace Peldetix.WebUI.Server.Hubs
{
    /// <summary>
    /// Hub of remote-access clients; they get the remote status when it changes.
    /// </summary>
    public class RemoteHub : Hub
    {
        /// <summary>
        /// Resolves to "/hubs/_remote", the route the hub is mapped to and that clients connect to.
        /// </summary>
        public static readonly string HubPath = "/hubs/" + OwnPath;

        private const string OwnPath = "_remote";
        private readonly ILogger<RemoteHub> _logger;

        public RemoteHub(ILogger<RemoteHub> logger)
        {
            _logger = logger;
        }

        public override async Task OnConnectedAsync()
        {
            _logger.LogDebug($"Connection hub {OwnPath} connected. ID: '{Context.ConnectionId}'.");
            await base.OnConnectedAsync().ConfigureAwait(false);
        }

        public override async Task OnDisconnectedAsync(Exception? exception)
        {
            _logger.LogDebug($"Connection hub {OwnPath} disconnected. ID: '{Context.ConnectionId}'");
            await base.OnDisconnectedAsync(exception).ConfigureAwait(false);
        }
    }
}

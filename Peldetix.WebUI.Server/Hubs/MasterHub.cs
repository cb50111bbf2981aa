using Microsoft.AspNetCore.SignalR;

namespace Peldetix.WebUI.Server.Hubs
{
    /// <summary>
    /// Hub of the controlling client: every message the server sends "to master" (measurement
    /// states and results, meters, self test lines, status flags, device messages) goes to the
    /// clients connected here.
    /// </summary>
    public class MasterHub : Hub
    {
        /// <summary>
        /// Resolves to "/hubs/_master", the route the hub is mapped to and that clients connect to.
        /// </summary>
        public static readonly string HubPath = "/hubs/" + OwnPath;

        private const string OwnPath = "_master";
        private readonly ILogger<MasterHub> _logger;

        public MasterHub(ILogger<MasterHub> logger)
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
            if (exception != null)
            {
                _logger.LogError(exception, $"Client hub {OwnPath} disconnected '{Context.ConnectionId}' due to error: {exception.Message}");
            }
            await base.OnDisconnectedAsync(exception).ConfigureAwait(false);
        }
    }
}

namespace Peldetix.WebUI.Server.Hubs
{
    /// <summary>
    /// What the local device's hub offers besides the client calls.
    /// </summary>
    public interface IDeviceHub
    {
        Task SendStatusFlagsAsync();
    }
}

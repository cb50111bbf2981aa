namespace Peldetix.WebUI.Server.Configuration
{
    /// <summary>
    /// Section "FileBrowser": the folder whose sub-folders are the mounted USB sticks.
    /// </summary>
    public class FileBrowserConfig
    {
        public string RootDirectory { get; set; } = string.Empty;
    }
}

namespace Peldetix.WebUI.Server.Services;

/// <summary>
/// Settings of the program that the user changes; kept in the settings file.
/// </summary>
public class ApplicationSettings
{
    /// <summary>
    /// Remote access may be switched on at all.
    /// </summary>
    public bool EnableRemoteAccess { get; set; }

    /// <summary>
    /// The local device switches remote access on when it starts.
    /// </summary>
    public bool StartWithRemoteAccessActive { get; set; }

    /// <summary>
    /// Language of the user interface and of reports, e.g. "en".
    /// </summary>
    public string Language { get; set; } = "en";
}

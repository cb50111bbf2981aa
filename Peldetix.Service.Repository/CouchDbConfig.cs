// ReSharper disable once CheckNamespace

namespace Peldetix.Service.Repository;

/// <summary>
/// Holds the database URL and credentials, each defaulting to an empty string until bound.
/// </summary>
public class CouchDbConfig
{
    public string DatabaseUrl { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

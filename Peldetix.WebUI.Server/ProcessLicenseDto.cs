/// <summary>
/// Holds a license code that defaults to an empty string, not null.
/// </summary>
public class ProcessLicenseDto
{
    public string LicenseCode { get; set; } = string.Empty;
}

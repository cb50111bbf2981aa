/*
 * Declares license handling: checking licenses, listing valid options and available licenses,
 * validating and applying a license code, and asking whether an option is active.
 */
using Peldetix.MeasurementMethod;

namespace Peldetix.WebUI.Server.Services;

public interface ILicenseService
{
    void CheckLicenses();
    ICollection<LicenseOption> GetValidOptions();
    void SendValidOptions();
    ICollection<License> GetAvailableLicenses();
    License GetLicense(LicenseOption option);
    bool IsLicenseCodeValid(string licenseCode);
    void ProcessLicenseCode(string licenseCode);
    bool IsOptionActive(LicenseOption option);
}

using Peldetix.MeasurementMethod;
using Peldetix.WebUI.Server.Services;

namespace Peldetix.Instrument.Tests;

/// <summary>
/// The program's licence service with the options a test grants on top of what the instrument's
/// licences give. Test code only: the program itself never makes an option valid this way.
/// </summary>
internal sealed class TestLicenseService(LicenseService licenses) : ILicenseService
{
    public HashSet<LicenseOption> Granted { get; } = [];

    public ICollection<LicenseOption> GetValidOptions() => licenses.GetValidOptions().Union(Granted).ToList();

    public bool IsOptionActive(LicenseOption option) => Granted.Contains(option) || licenses.IsOptionActive(option);

    public void CheckLicenses() => licenses.CheckLicenses();

    public void SendValidOptions() => licenses.SendValidOptions();

    public ICollection<License> GetAvailableLicenses() => licenses.GetAvailableLicenses();

    public License GetLicense(LicenseOption option) => licenses.GetLicense(option);

    public bool IsLicenseCodeValid(string licenseCode) => licenses.IsLicenseCodeValid(licenseCode);

    public void ProcessLicenseCode(string licenseCode) => licenses.ProcessLicenseCode(licenseCode);
}

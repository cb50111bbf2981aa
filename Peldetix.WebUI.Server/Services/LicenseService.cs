/*
 * Tracks how many licensed days each device option has left and tells the master client which
 * options are usable. CheckLicenses waits for the driver's license instance, asks it about each
 * known license group and stores one License per option in a dictionary guarded by one lock.
 * GetValidOptions and IsOptionActive read that dictionary, and both put every option behind the
 * firmware option. ProcessLicenseCode checks a code's format, sends it to the device, logs it,
 * refreshes the dictionary and turns the device's answer into an exception or a notice.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Peldetix.Device.Driver.DrabeDex.License;
using Peldetix.MeasurementMethod;
using Peldetix.Service.Device;
using Peldetix.WebUI.Server.Hubs;
using Peldetix.WebUI.Server.Properties;
using Peldetix.WebUI.Server.WebAPI.Models;

namespace Peldetix.WebUI.Server.Services;

public class LicenseService : ILicenseService
{
  private readonly ILogger<LicenseService> _logger;
  private readonly IStateService _state;
  private readonly IHubController _hub;
  private readonly IUpdateLogService _updateLogService;
  /// <summary>
  /// Filled only by UpdateOption, so an option is absent until CheckLicenses has run.
  /// </summary>
  private readonly Dictionary<LicenseOption, License> _availableLicenses = new();
  /// <summary>
  /// Accepts ten digits grouped three, three and four, with each dot optional: "111.222.3333" and
  /// "1112223333" match, "111-222-3333" does not.
  /// </summary>
  private readonly Regex _licenseRegex = new("^\\d{3}\\.?\\d{3}\\.?\\d{4}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
  private readonly object _lockObject = new();

  public LicenseService(ILogger<LicenseService> logger, IStateService state, IHubController hub, IUpdateLogService updateLogService)
  {
    _logger = logger;
    _state = state;
    _hub = hub;
    _updateLogService = updateLogService;
  }

  public void CheckLicenses()
  {
    // wait for driver to be initialized
    DateTimeOffset timeout = DateTimeOffset.Now + TimeSpan.FromSeconds(10);
    // Polls every 50 ms for up to 10 seconds until the driver exposes its license instance.
    while (Licenses.GetInstance == null && DateTimeOffset.Now <= timeout)
    {
      Thread.Sleep(50);
    }

    if (Licenses.GetInstance == null)
    {
      _logger.LogError("Unable to check licenses.");
      // Zero days leaves firmware inactive, so the broadcast below sends an empty option list.
      UpdateOption(LicenseOption.Firmware, 0);
      SendValidOptions();
      return;
    }

    // UpdateOption and GetValidOptions take this lock again, which a Monitor lock allows on the
    // same thread.
    lock (_lockObject)
    {
      foreach (LicenseGroup item in LicenseGroup.AvailableOptions)
      {
        LicState state = Licenses.GetInstance.IsLicenseValid(item.Group);

        UpdateOption(item.Option, state.RemainingDays);

        _logger.LogDebug($"License option {item.Option}, remaining days: {state.RemainingDays}");
      }

      SendValidOptions();
    }
  }

  public ICollection<LicenseOption> GetValidOptions()
  {
    lock (_lockObject)
    {
      List<LicenseOption> availableOptions = new();

      // Firmware acts as a gate: without remaining firmware days no option is reported, whatever
      // its own entry says.
      if (IsOptionActive(LicenseOption.Firmware))
      {
        availableOptions.AddRange(
          _availableLicenses.Where(x => x.Value.IsValid).Select(x => x.Key)
        );
      }

      return availableOptions;
    }
  }

  public void SendValidOptions()
  {
    _hub.SendToMaster("ValidOptions", GetValidOptions());
  }

  public ICollection<License> GetAvailableLicenses()
  {
    lock (_lockObject)
    {
      return _availableLicenses.Values.OrderBy(x => x.Option).ToList();
    }
  }

  public License GetLicense(LicenseOption option)
  {
    lock (_lockObject)
    {
      // Throws KeyNotFoundException for an option that CheckLicenses has not stored yet.
      return _availableLicenses[option];
    }
  }

  public bool IsLicenseCodeValid(string licenseCode)
  {
    return _licenseRegex.IsMatch(licenseCode);
  }

  public void ProcessLicenseCode(string licenseCode)
  {
    // The format is checked locally, so a malformed code never reaches the device.
    if (!IsLicenseCodeValid(licenseCode))
    {
      _logger.LogDebug("Invalid license entered: " + licenseCode);
      throw new ArgumentException(Resources.LicenseErrorInvalidLicenseCode);
    }

    // Send license code to device (checksum check)
    LicResponse response;
    try
    {
      response = Licenses.GetInstance.License_Check_Code(licenseCode);

      // Write to log file
      string message = $"New license entered: {licenseCode}, result={response.Result}";
      _logger.LogInformation(message);
      _updateLogService.WriteStartHeader();
      _updateLogService.WriteEntry(message);

      // Refreshes the stored days and rebroadcasts them, so a newly unlocked option shows up at
      // once.
      CheckLicenses();
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Unable to check license code: " + licenseCode);
      // Refreshes even on failure, so the stored state matches the device before the generic error
      // is raised.
      CheckLicenses();
      throw new Exception(Resources.LicenseErrorInternal);
    }

    switch (response.Result)
    {
      case CheckLicenseResult.Invalid:
        throw new ArgumentException(Resources.LicenseErrorInvalidLicenseCode);
      case CheckLicenseResult.KeyAlreadyUsed:
        throw new ArgumentException(Resources.LicenseErrorKeyAlreadyUsed);
      case CheckLicenseResult.CalibDueDate:
        _hub.SendProcessing(ProcessingType.UpdateCalibDueDate);
        break;
      // A relational pattern: any result at or above Ok that no earlier case matched counts as
      // accepted, and other values fall to default.
      case >= CheckLicenseResult.Ok:
        break;
      default:
        _logger.LogInformation($"Unknown license result: {response.Result}");
        throw new Exception(Resources.LicenseErrorInternal);
    }
  }

  public bool IsOptionActive(LicenseOption option)
  {
    lock (_lockObject)
    {
      // Example: firmware at 30 days with the option at 0 gives false, and firmware at 0 gives
      // false for every option, firmware included.
      if (!_availableLicenses.ContainsKey(LicenseOption.Firmware) || _availableLicenses[LicenseOption.Firmware].RemainingDays <= 0)
      {
        return false;
      }
      return _availableLicenses.ContainsKey(option) && _availableLicenses[option].RemainingDays > 0;
    }
  }

  private void UpdateOption(LicenseOption option, int remainingDays)
  {
    lock (_lockObject)
    {
      // Replaces the entry with a new License rather than changing the stored one.
      _availableLicenses[option] = new License(option, remainingDays);
    }
  }
}

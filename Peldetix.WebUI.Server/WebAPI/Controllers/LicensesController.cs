/*
 * Serves api/v1/licenses: it lists the available licenses, returns one license selected by
 * LicenseOption, and passes a submitted license code to ILicenseService. Each License is reduced
 * by ConvertLicense to a LicenseDto holding its option, remaining days and validity. Failures are
 * logged and returned as problem details titled with localized strings from Resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Peldetix.MeasurementMethod;
using Peldetix.WebUI.Server.Services;
using Peldetix.WebUI.Server.Properties;
using Peldetix.WebUI.Server.WebAPI.Models;

namespace Peldetix.WebUI.Server.WebAPI.Controllers
{
    [Route("api/v1/licenses")]
    [ApiController]
    public class LicensesController : ControllerBase
    {
        private readonly ILogger<LicensesController> _logger;
        private readonly ILicenseService _licenseService;

        public LicensesController(ILogger<LicensesController> logger, ILicenseService licenseService)
        {
            _logger = logger;
            _licenseService = licenseService;
        }

        [HttpGet]
        [ProducesResponseType(200)]
        public ActionResult<ICollection<LicenseDto>> Get()
        {
            try
            {
                // The list is materialized inside the try, so errors raised while enumerating the
                // service result are caught here as well.
                var licenses = _licenseService.GetAvailableLicenses().Select(ConvertLicense).ToList();

                return Ok(licenses);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, $"Unable to get available licenses.");
                return Problem($"Unable to get available licenses.", title: Resources.LicenseGetErrorTitle);
            }
        }

        [HttpGet("{option}")]
        [ProducesResponseType(200)]
        public ActionResult<LicenseDto> Get(LicenseOption option)
        {
            try
            {
                var license = _licenseService.GetLicense(option);
                return Ok(ConvertLicense(license));
            }
            catch (Exception e) 
            {
                _logger.LogWarning(e, $"Unable to get license with code {option}.");
                return Problem($"Unable to get license", title: Resources.LicenseGetErrorTitle);
            }
        }

        [HttpPost]
        [ProducesResponseType(200)]
        public ActionResult Post([FromBody] ProcessLicenseDto license)
        {
            // A blank code is rejected with a validation problem before the service is called.
            if (string.IsNullOrWhiteSpace(license.LicenseCode))
            {
                return ValidationProblem(Resources.LicenseErrorInvalidLicenseCode, title: Resources.LicenseAddErrorTitle);
            }

            try
            {
                _licenseService.ProcessLicenseCode(license.LicenseCode);
                return Ok();
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Unable to add license.");
                // An ArgumentException from the service is treated as bad input and returns 400;
                // every other exception returns 500.
                return Problem("Unable to add license.", statusCode: e is ArgumentException ? 400 : 500, title: Resources.LicenseAddErrorTitle);
            }
        }

        /// <summary>
        /// Copies only the option, remaining days and validity flag into the DTO.
        /// </summary>
        private static LicenseDto ConvertLicense(License license)
        {
            return new LicenseDto(license.Option, license.RemainingDays, license.IsValid);
        }
    }
}

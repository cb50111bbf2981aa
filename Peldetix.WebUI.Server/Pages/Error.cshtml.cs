/*
 * Razor error page model that shows a request id so a failed request can be matched to its trace.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Diagnostics;

namespace Peldetix.WebUI.Server.Pages
{
    /// <summary>
    /// No-store, no-cache headers, so an error response is never served again from a cache.
    /// </summary>
    [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
    public class ErrorModel : PageModel
    {
        private readonly ILogger<ErrorModel> _logger;

        public string RequestId { get; set; } = string.Empty;

        public ErrorModel(ILogger<ErrorModel> logger)
        {
            _logger = logger;
        }

        public bool ShowRequestId => !string.IsNullOrEmpty(RequestId);

        public void OnGet()
        {
            // Uses the current diagnostic Activity id when there is one, and otherwise ASP.NET
            // Core's per-request trace identifier.
            RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier;
        }
    }
}

/*
 * Turns an exception caught by ASP.NET Core's exception handler middleware into a problem details
 * response. The development route adds the exception type, message and stack trace. The general
 * route returns only the message. Both routes report a cancelled operation as 499.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Peldetix.WebUI.Server;

[Route("api/[controller]")]
[ApiController]
[AllowAnonymous]
[ApiExplorerSettings(IgnoreApi = true)]
public class ErrorController : ControllerBase
{
    /// <summary>
    /// Non-standard HTTP Status code.
    /// The client closed request before the server could send a response.
    /// </summary>
    public const int Status499ClientClosedRequest = 499;

    private readonly ILogger<ErrorController> _logger;

    public ErrorController(ILogger<ErrorController> logger)
    {
        _logger = logger;
    }

    [Route("/Error-local-development")]
    public IActionResult ErrorLocalDevelopment(
        [FromServices] IWebHostEnvironment webHostEnvironment)
    {
        // Throws outside Development, so stack traces are never sent from this route in other
        // environments.
        if (webHostEnvironment.EnvironmentName != "Development")
        {
            throw new InvalidOperationException(
                "This shouldn't be invoked in non-development environments.");
        }

        var context = HttpContext.Features.Get<IExceptionHandlerFeature>();
        var ex = context?.Error;
        // The handler feature is absent when the route is requested without a caught exception; a
        // bare problem result with the default 500 status is then returned.
        if (ex is null)
            return Problem();

        var result = Problem(ex.Message);

        if (ex is OperationCanceledException)
        {
            // A cancelled operation is reported as 499 rather than the default 500.
            result.StatusCode = Status499ClientClosedRequest;
        }

        if (result.Value is ProblemDetails details)
        {
            // Adds the exception details as an extra "exception" member of the problem JSON.
            details.Extensions["exception"] = new
            {
                Type = ex.GetType().ToString(),
                Message = ex.Message,
                StackTrace = ex.StackTrace,
            };
        }
        return result;
    }

    [Route("/Error")]
    public IActionResult Error()
    {
        var context = HttpContext.Features.Get<IExceptionHandlerFeature>();
        // Only the message is sent. A missing feature or exception gives a null detail and status
        // 500.
        var result = Problem(context?.Error?.Message);

        if (context?.Error is OperationCanceledException)
        {
            result.StatusCode = Status499ClientClosedRequest;
        }

        return result;
    }

}

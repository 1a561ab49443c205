/*
 * Turns an ApiException from any action into a page with its status and message; a 401 sends the
 * user back to the sign-in page instead.
 */
using Application.Common.Exceptions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ViewFeatures;

namespace ALVOVIA.Infrastructure;

public class GlobalExceptionFilter : IExceptionFilter
{
    private readonly ILogger<GlobalExceptionFilter> _logger;

    public GlobalExceptionFilter(ILogger<GlobalExceptionFilter> logger)
    {
        _logger = logger;
    }

    public void OnException(ExceptionContext context)
    {
        if (context.Exception is not ApiException ex) return;

        _logger.LogWarning("API error {StatusCode}: {Message}", ex.StatusCode, ex.Message);
        context.Result = ex.StatusCode == StatusCodes.Status401Unauthorized
            ? new RedirectToActionResult("Login", "Account", null)
            : new ViewResult
            {
                ViewName = "Error",
                StatusCode = ex.StatusCode,
                ViewData = new ViewDataDictionary(new EmptyModelMetadataProvider(), context.ModelState) { ["Message"] = ex.Message }
            };
        context.ExceptionHandled = true;
    }
}

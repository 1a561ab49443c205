/*
 * Sign-in and sign-out against the API, and the two calls the launcher makes: Ready, answered once
 * the backend serves requests, and Stop, which ends the host when its access token matches the
 * StopAccessToken setting.
 */
using Application.Common.Exceptions;
using Application.Services;
using Microsoft.AspNetCore.Mvc;

namespace ALVOVIA.Controllers;

public class AccountController : Controller
{
    private readonly IIdentityService _identityService;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly IConfiguration _configuration;

    public AccountController(IIdentityService identityService, IHostApplicationLifetime lifetime, IConfiguration configuration)
    {
        _identityService = identityService;
        _lifetime = lifetime;
        _configuration = configuration;
    }

    [HttpGet]
    public IActionResult Login() => View();

    [HttpPost]
    public async Task<IActionResult> Login(string username, string password)
    {
        try
        {
            await _identityService.Login(username, password);
        }
        catch (ApiException ex)
        {
            ViewData["Error"] = ex.Message;
            return View();
        }
        return RedirectToAction("Index", "Home");
    }

    public IActionResult Logout()
    {
        _identityService.Logout();
        return RedirectToAction(nameof(Login));
    }

    public IActionResult Ready() => Ok("Ready");

    public IActionResult Stop(string access_token)
    {
        var expected = _configuration["StopAccessToken"];
        if (string.IsNullOrEmpty(expected) || access_token != expected)
            return Unauthorized();
        _lifetime.StopApplication();
        return Ok("Stopping");
    }
}

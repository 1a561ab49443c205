/*
 * Reads, writes and deletes cookies on the request currently being handled, found through the HTTP
 * context accessor.
 */
using Application.Common.Interfaces;
using Microsoft.AspNetCore.Http;

namespace ALVOVIA;
public class CookieService : ICookieService
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public CookieService(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    public string Get(string key)
    {
      
        // Returns null when no request is in progress or the cookie is absent.
        return _httpContextAccessor.HttpContext?.Request.Cookies[key];
    }

    public void Set(string key, string value, TimeSpan? expires = null)
    {
        // HttpOnly hides the cookie from page scripts, Secure limits it to HTTPS, and Strict keeps
        // it off cross-site requests. Without a lifetime, it expires after 7 days.
        var options = new CookieOptions
        {
            HttpOnly = true,
            Secure = true,
            SameSite = SameSiteMode.Strict,
            Expires = DateTimeOffset.UtcNow.Add(expires ?? TimeSpan.FromDays(7))
        };
        _httpContextAccessor.HttpContext?.Response.Cookies.Append(key, value, options);
    }

    public void Delete(string key)
    {
        // Outside a request nothing happens, and no exception is raised.
        _httpContextAccessor.HttpContext?.Response.Cookies.Delete(key);
    }
}

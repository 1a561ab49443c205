/*
 * Keeps the backend bearer token in the AccessToken cookie, which ApiClient reads before each
 * authenticated call. Saving a token gives the cookie a 15-day lifetime instead of the cookie
 * service's 7-day default.
 */
using Application.Common.Interfaces;

namespace ALVOVIA.Utilities
{
    public class CookieTokenStorage : IAccessTokenStorage
    {
        private const string TokenKey = "AccessToken";
        private const int ExpirationDays = 15;

        private readonly ICookieService _cookieService;

        public CookieTokenStorage(ICookieService cookieService)
        {
            _cookieService = cookieService;
        }

        public string? GetToken()
        {
            return _cookieService.Get(TokenKey);
        }

        public void SetToken(string token)
        {
            _cookieService.Set(TokenKey, token, TimeSpan.FromDays(ExpirationDays));
        }

        public void ClearToken()
        {
            _cookieService.Delete(TokenKey);
        }
    }
}

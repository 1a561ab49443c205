/*
 * Contract for storing, reading and clearing a single access token string.
 */
namespace Application.Common.Interfaces
{
    public interface IAccessTokenStorage
    {
        string GetToken();
        void SetToken(string token);
        void ClearToken();
    }
}

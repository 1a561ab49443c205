/*
 * Contract for login and logout, token validity checks and loading the current user.
 */
using Core.Models;

namespace Application.Services
{
    public interface IIdentityService
    {
        Task Login(string username, string password);
        bool IsTokenValid();
        void Logout();
        Task<User> GetCurrentUser();
    }
}

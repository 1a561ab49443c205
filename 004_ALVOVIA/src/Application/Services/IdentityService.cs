/*
 * Signs the user in and out against the API. Login keeps the token through IAccessTokenStorage
 * (the AccessToken cookie) and the user in AppSession; Logout clears both.
 */
using Application.Common.Interfaces;
using Application.Storages;
using Core.Models;

namespace Application.Services;

/// <summary>
/// Keeps two stores in step: the token store that later API calls rely on, and AppSession's user,
/// which both Login and GetCurrentUser overwrite. IsTokenValid asks neither the API nor AppSession;
/// it only checks for a non-blank stored token, so it reports true while such a token is held,
/// whether or not the API would still accept it.
/// </summary>
public class IdentityService : BaseService, IIdentityService
{
    private readonly IAccessTokenStorage _tokenStorage;

    public IdentityService(IApiClient apiClient, IAccessTokenStorage tokenStorage) : base(apiClient)
    {
        _tokenStorage = tokenStorage;
    }

    public async Task Login(string username, string password)
    {
        // Passes false, as the background calls in AlvoviaFileService do, because no token is
        // stored before sign-in.
        var token = await ApiClient.PostAsync<UserToken>("Account/Login", new { UserName = username, Password = password }, false);
        // If PostAsync throws, neither this line nor the session update runs, so a failed login
        // leaves both stores as they were.
        _tokenStorage.SetToken(token.Token);
        AppSession.Instance.SetUser(new User
        {
            UserID = token.UserID,
            UserName = token.Username,
            FullName = token.FullName,
            PhoneNumber = token.PhoneNumber,
            Email = token.Email,
            Address = token.Address,
            Avatar = token.Avatar,
            CreateDate = token.CreateDate,
            ExpiredDate = token.ExpiredDate,
            AccountType = token.AccountType,
            RoleType = token.RoleType,
            IsRememberPassword = token.IsRememberPassword,
            IpAddress = token.IpAddress
        });
    }

    public bool IsTokenValid()
    {
        return !string.IsNullOrWhiteSpace(_tokenStorage.GetToken());
    }

    public async Task<User> GetCurrentUser()
    {
        // Goes with the stored token and replaces the session user with the API's copy, so fields
        // set at Login are overwritten.
        var user = await ApiClient.GetAsync<User>("Account/GetCurrentUser");
        AppSession.Instance.SetUser(user);
        return user;
    }

    public void Logout()
    {
        _tokenStorage.ClearToken();
        AppSession.Instance.Clear();
    }
}

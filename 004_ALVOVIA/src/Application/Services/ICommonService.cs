/*
 * Contract for loading the system key list stored under one key, such as the file statuses.
 */
using Core.Models;

namespace Application.Services;

public interface ICommonService
{
    Task<List<SystemKey>> GetSystemKeysAsync(string key);
}

/*
 * Fetches system key lists by sending a GET through the inherited API client, with the key passed
 * as a query parameter.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Application.Common.Interfaces;
using Core.Models;

namespace Application.Services;

public class CommonService : BaseService, ICommonService
{
    public CommonService(IApiClient apiClient) : base(apiClient)
    {
    }

    public Task<List<SystemKey>> GetSystemKeysAsync(string key)
    {
        return ApiClient.GetAsync<List<SystemKey>>("Common/GetSystemKey", new { key });
    }
}

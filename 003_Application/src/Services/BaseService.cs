/*
 * Base for services that reach the server through a shared IApiClient instance.
 */
using Application.Common.Interfaces;

namespace Application.Services;

public abstract class BaseService
{
    protected readonly IApiClient ApiClient;

    protected BaseService(IApiClient apiClient)
    {
        ApiClient = apiClient;
    }
}

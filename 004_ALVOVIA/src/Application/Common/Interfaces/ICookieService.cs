/*
 * Contract for reading, writing and deleting cookies on the current request.
 */
namespace Application.Common.Interfaces;

public interface ICookieService
{
    string Get(string key);
    void Set(string key, string value, TimeSpan? expires = null);
    void Delete(string key);
}

/*
 * Contract for refusing a repeated request: IsDuplicate marks a key for a while and reports
 * whether it was already marked; Remove clears the mark.
 */
namespace ALVOVIA.Utilities;

public interface IRequestCacheService
{
    bool IsDuplicate(string key, TimeSpan expiration);
    void Remove(string key);
}

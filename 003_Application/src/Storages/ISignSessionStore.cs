/*
 * Contract for holding one current SignSession, which may be absent.
 */
using Core.Models;

namespace Application.Storages;

public interface ISignSessionStore
{
    void SetSession(SignSession session);
    SignSession? GetSession();
    void Clear();
}

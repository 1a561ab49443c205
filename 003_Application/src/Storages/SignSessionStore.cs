/*
 * Holds the current token signing session that SignWorker reads for every job. One static lock
 * guards reads, writes and Clear.
 */
using Core.Models;

namespace Application.Storages;

public class SignSessionStore : ISignSessionStore
{
    private SignSession _currentSession;
    private static readonly Lock Lock = new();

    public void SetSession(SignSession session)
    {
        lock (Lock)
        {
            _currentSession = session;
        }
    }

    public SignSession GetSession()
    {
        lock (Lock)
        {
            return _currentSession;
        }
    }

    public void Clear()
    {
        lock (Lock)
        {
            // Clear closes the token session before dropping it. SetSession replaces a session
            // without closing the previous one.
            _currentSession?.Session.CloseSession();
            _currentSession = null;
        }
    }
}

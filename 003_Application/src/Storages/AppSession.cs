/*
 * Process-wide holder of the signed-in user, created lazily as a single instance with
 * double-checked locking.
 */
using Core.Models;

namespace Application.Storages;

public class AppSession
{
    private static readonly Lock _lock = new();
    private static AppSession _instance;
    public User User { get; private set; }

    private AppSession()
    {
    }

    public static AppSession Instance
    {
        get
        {
            // The outer check skips the lock once the instance exists. The ??= inside the lock
            // keeps racing threads to one instance.
            if (_instance == null)
            {
                using (_lock.EnterScope())
                {
                    _instance ??= new AppSession();
                }
            }

            return _instance;
        }
    }


    public void SetUser(User user)
    {
        User = user;
    }

    /// <summary>
    /// Clear drops only the user. The instance itself remains.
    /// </summary>
    public void Clear()
    {
        User = null;
    }
}

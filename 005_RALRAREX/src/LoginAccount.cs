/*
 * Holds a login's user name and password; both setters trim surrounding whitespace, so assigning
 * null throws NullReferenceException.
 */
using System;
using System.Web;

public class LoginAccount
{
    private string username;
    private string password;
    public string UserName
    {
        get
        {
            return this.username;
        }
        set
        {
            this.username = value.Trim();
        }
    }
    public string Password
    {
        get { return this.password; }

        set
        {
            this.password = value.Trim();
        }
    }
}

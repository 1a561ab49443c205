/*
 * Exception that only passes its message to the base Exception.
 */
namespace Core.Exceptions;
public class InvalidTokenException : Exception
{
    public InvalidTokenException(string message) : base(message)
    {
    }
}

/*
 * The "SignUnderText" section: the keywords under which the signature is placed, tried in order.
 */
namespace ALVOVIA.Models;

public class SignUnderText
{
    public List<string> Keywords { get; set; } = new();
}

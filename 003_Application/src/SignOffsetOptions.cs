/*
 * Holds the signature box size and position, bound from "SignConfig".
 */
namespace Application;

public class SignOffsetOptions
{
    public int Width { get; set; }
    public int Height { get; set; }
    public int OffsetX { get; set; }
    public int OffsetY { get; set; }
}

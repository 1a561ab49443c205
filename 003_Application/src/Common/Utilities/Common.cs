/*
 * Copies any stream into a new MemoryStream positioned at zero, so the caller gets its own
 * seekable copy.
 */
namespace Application.Common.Utilities;

using System.IO;

public static class Common
{
    public static MemoryStream ToMemoryStream(Stream input)
    {
        // Avoid double-copy when possible: if already a MemoryStream, return a new one that owns a copy of bytes
        if (input is MemoryStream ms)
        {
            // ToArray copies the whole buffer regardless of the source's current position.
            return new MemoryStream(ms.ToArray());
        }

        // Copies only from the input's current position onward.
        var output = new MemoryStream();
        input.CopyTo(output);
        output.Position = 0;
        return output;
    }
}

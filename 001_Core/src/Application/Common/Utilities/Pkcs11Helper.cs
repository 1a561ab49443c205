/*
 * Finds the PKCS#11 library file that matches the running process. It picks the 64-bit or 32-bit
 * path under the app's Resources folder and writes the file from an embedded resource when it is
 * absent. It then reads the file's PE header and throws if the machine type does not fit the
 * process, so a mismatched build fails here rather than later when the library is loaded.
 */
using System;
using System.IO;
using System.Reflection;

namespace Application.Common.Utilities;
public static class Pkcs11Helper
{
    // 🟢 Static cache đường dẫn DLL
    private static string path64 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "win64", "bit4xpki.dll");
    private static string path32 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "win32", "bit4xpki.dll");

    public static string ExtractBit4idDll()
    {
        bool isX64Process = Environment.Is64BitProcess;
        // The choice follows the process bitness, not the OS: a 32-bit process on 64-bit Windows
        // gets the win32 file.
        string path = isX64Process ? path64 : path32;

        // Extract nếu chưa tồn tại
        if (!File.Exists(path))
        {
            // The embedded resource is named <assembly>.Resources.<arch>.bit4xpki.dll.
            var resourceName = Assembly.GetExecutingAssembly().GetName().Name + ".Resources." + (isX64Process ? "win64" : "win32") + ".bit4xpki.dll";
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
                ?? throw new FileNotFoundException("Resource not found: " + resourceName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var fileStream = new FileStream(path, FileMode.Create, FileAccess.Write);
            stream.CopyTo(fileStream);
        }

        // Kiểm tra architecture DLL
        string dllArch = GetDllArchitecture(path);
        // An ARM64 or Unknown result fails both checks, so only x64 or x86 images are returned.
        if (isX64Process && dllArch != "x64")
            throw new BadImageFormatException($"DLL {path} là {dllArch} nhưng tiến trình đang chạy 64-bit");
        if (!isX64Process && dllArch != "x86")
            throw new BadImageFormatException($"DLL {path} là {dllArch} nhưng tiến trình đang chạy 32-bit");

        return path;
    }

    /// <summary>
    /// Reads the 4-byte offset stored at 0x3C, then the 2-byte machine field four bytes past it,
    /// just after the PE signature, and maps it to a name. A file too short for these reads throws
    /// EndOfStreamException.
    /// </summary>
    private static string GetDllArchitecture(string filePath)
    {
        using FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
        using BinaryReader br = new BinaryReader(fs);

        // 1️⃣ Đọc offset PE header từ DOS header tại 0x3C
        fs.Seek(0x3C, SeekOrigin.Begin);
        int peOffset = br.ReadInt32();

        // 2️⃣ Machine type nằm 4 byte sau PE header
        fs.Seek(peOffset + 4, SeekOrigin.Begin);
        ushort machine = br.ReadUInt16();

        // 3️⃣ Mapping machine type
        return machine switch
        {
            0x8664 => "x64",
            0x014C => "x86",
            0xAA64 => "ARM64",
            _ => "Unknown"
        };
    }

}

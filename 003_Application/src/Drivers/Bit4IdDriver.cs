/*
 * Supplies the Bit4id PKCS#11 library path for the requested bitness and acts as the fallback
 * driver, since it also accepts TokenVendor.Unknown. Before returning the path it reads the DLL's
 * PE header and throws BadImageFormatException when the machine type does not match.
 */
using Application.Common.Constants;
using Application.Common.Interfaces;
using System;
using System.IO;
using System.Reflection;

namespace Application.Drivers
{
    public class Bit4IdDriver : ITokenDriver
    {
        public TokenVendor Vendor => TokenVendor.Bit4id;

        public string GetDriverPath(bool is64Bit)
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var archFolder = is64Bit ? "win64" : "win32";
            // Resolved under the application base directory, e.g. Resources\win64\bit4xpki.dll for
            // a 64-bit process.
            var dllPath = Path.Combine(baseDir, "Resources", archFolder, "bit4xpki.dll");
            if (!File.Exists(dllPath))
            {
                var asm = Assembly.GetExecutingAssembly();
                // A missing file is copied out of the embedded resource
                // <assembly>.Resources.<arch>.bit4xpki.dll; when no such resource exists,
                // FileNotFoundException is thrown.
                var resourceName = asm.GetName().Name + ".Resources." + archFolder + ".bit4xpki.dll";
                using (var resStream = asm.GetManifestResourceStream(resourceName))
                {
                    if (resStream == null) throw new FileNotFoundException("Resource not found: " + resourceName);
                    Directory.CreateDirectory(Path.GetDirectoryName(dllPath));
                    using (var fs = new FileStream(dllPath, FileMode.Create, FileAccess.Write))
                        resStream.CopyTo(fs);
                }
            }
            string architecture = GetDllArchitecture(dllPath);
            if (is64Bit && architecture != "x64")
                throw new BadImageFormatException($"DLL {dllPath} là {architecture} nhưng tiến trình đang chạy 64-bit");
            if (!is64Bit && architecture != "x86")
                throw new BadImageFormatException($"DLL {dllPath} là {architecture} nhưng tiến trình đang chạy 32-bit");
            return dllPath;
        }

        public bool CanHandle(TokenVendor vendor)
        {
            return vendor == TokenVendor.Bit4id || vendor == TokenVendor.Unknown; // Default driver
        }

        /// <summary>
        /// Offset 0x3C of a PE file holds the PE header offset, and the machine field lies 4 bytes
        /// past it, after the signature, which is not checked here. Only x64 and x86 pass the
        /// caller's test.
        /// </summary>
        private static string GetDllArchitecture(string filePath)
        {
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            using (var br = new BinaryReader(fs))
            {
                fs.Seek(0x3C, SeekOrigin.Begin);
                int peHeader = br.ReadInt32();
                fs.Seek(peHeader + 4, SeekOrigin.Begin);
                ushort machine = br.ReadUInt16();
                return machine switch
                {
                    0x8664 => "x64",
                    0x014c => "x86",
                    0xaa64 => "ARM64",
                    _ => "Unknown"
                };
            }
        }
    }
}

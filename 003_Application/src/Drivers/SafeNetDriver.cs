/*
 * Supplies the SafeNet eToken PKCS#11 library path and accepts only TokenVendor.SafeNet. A missing
 * DLL is first written out from the embedded resource for the requested bitness. Its PE header is
 * then checked, so a library built for the other bitness raises BadImageFormatException instead of
 * being returned.
 */
using Application.Common.Constants;
using Application.Common.Interfaces;
using System;
using System.IO;
using System.Reflection;

namespace Application.Drivers
{
    public class SafeNetDriver : ITokenDriver
    {
        public TokenVendor Vendor => TokenVendor.SafeNet;

        /// <summary>
        /// Computed once when the type initializes, from the application base directory.
        /// </summary>
        private static readonly string Path64 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "win64", "eToken.dll");
        private static readonly string Path32 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "win32", "eToken.dll");

        public bool CanHandle(TokenVendor vendor)
        {
            return vendor == TokenVendor.SafeNet;
        }

        public string GetDriverPath(bool is64Bit)
        {
            var dllPath = is64Bit ? Path64 : Path32;
            if (!File.Exists(dllPath))
            {
                ExtractSafeNetDll(dllPath, is64Bit);
            }
            string architecture = GetDllArchitecture(dllPath);
            if (is64Bit && architecture != "x64")
                throw new BadImageFormatException($"DLL {dllPath} là {architecture} nhưng tiến trình đang chạy 64-bit");
            if (!is64Bit && architecture != "x86")
                throw new BadImageFormatException($"DLL {dllPath} là {architecture} nhưng tiến trình đang chạy 32-bit");
            return dllPath;
        }

        /// <summary>
        /// Creates the target folder first so the FileStream can open. A missing resource throws
        /// before any file is created.
        /// </summary>
        private void ExtractSafeNetDll(string targetPath, bool is64Bit)
        {
            var resourceName = is64Bit ? "BackEnd.Resources.win64.eToken.dll" : "BackEnd.Resources.win32.eToken.dll";
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    throw new FileNotFoundException("SafeNet eToken resource không tìm thấy: " + resourceName);
                using (var fileStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write))
                    stream.CopyTo(fileStream);
            }
        }

        /// <summary>
        /// Unlike the Bit4id check, this one validates the signature: the PE offset comes from byte
        /// 60, and the four signature bytes, read as a little-endian uint, must equal 17744. Only
        /// the x86 and x64 machine codes are named; any other, ARM64 included, becomes "unknown"
        /// and fails the caller's check.
        /// </summary>
        private string GetDllArchitecture(string dllPath)
        {
            using (var fs = new FileStream(dllPath, FileMode.Open, FileAccess.Read))
            using (var br = new BinaryReader(fs))
            {
                fs.Seek(60, SeekOrigin.Begin);
                int peHeader = br.ReadInt32();
                fs.Seek(peHeader, SeekOrigin.Begin);
                uint peHead = br.ReadUInt32();
                if (peHead != 17744) // "PE\0\0"
                    throw new BadImageFormatException("Không phải PE file hợp lệ");
                ushort machine = br.ReadUInt16();
                return machine switch
                {
                    0x14c => "x86",
                    0x8664 => "x64",
                    _ => "unknown"
                };
            }
        }
    }
}

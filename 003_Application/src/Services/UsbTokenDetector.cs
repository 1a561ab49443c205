/*
 * Lists smart card readers and USB tokens on Windows from two sources, WMI queries over
 * Win32_PnPEntity and the WinSCard reader list. The merged list keeps only entries whose name,
 * description or manufacturer contains a token keyword, then drops duplicates by name and device
 * ID. Each source catches and logs its own failures, so one failing source still leaves the
 * other's results, and DetectUsbTokens itself catches everything and never throws.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;

namespace Application.Services
{
    public class UsbTokenDetector
    {
        private readonly ILogger<UsbTokenDetector> _logger;

        // SCARD API constants
        private const uint SCARD_S_SUCCESS = 0x00000000;
        /// <summary>
        /// Passed as the context scope; a zero return from any SCard call means success.
        /// </summary>
        private const uint SCARD_SCOPE_USER = 0x00000000;

        // SCARD API imports
        [DllImport("winscard.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern uint SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        [DllImport("winscard.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern uint SCardReleaseContext(IntPtr hContext);

        /// <summary>
        /// Declared with a byte buffer and ANSI strings so the reader names come back as a raw
        /// multi-string that ListSmartCardReaders decodes. A null buffer asks only for the required
        /// length.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardListReaders", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern uint SCardListReaders(IntPtr hContext, string? mszGroups, byte[]? mszReaders, ref uint pcchReaders);

        public UsbTokenDetector(ILogger<UsbTokenDetector> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Phát hiện tất cả USB tokens
        /// </summary>
        /// <returns>Danh sách thông tin thiết bị token</returns>
        public List<UsbTokenInfo> DetectUsbTokens()
        {
            // If anything below throws, the entries gathered so far are returned, unfiltered when
            // the filter did not run.
            var tokens = new List<UsbTokenInfo>();
            try
            {
                var wmiTokens = GetTokensFromWMI();
                tokens.AddRange(wmiTokens);
                var scardTokens = GetTokensFromSmartCardApi();
                tokens.AddRange(scardTokens);
                tokens = FilterGovernmentTokens(tokens);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Lỗi khi phát hiện USB tokens");
            }
            return tokens;
        }

        private List<UsbTokenInfo> GetTokensFromWMI()
        {
            var tokens = new List<UsbTokenInfo>();
            try
            {
                // Devices served by the smart card service or reader class are tagged
                // "SmartCardReader". The second query catches USB devices whose names only suggest
                // a token. A device matching both queries is added twice and is collapsed later by
                // the Name and DeviceId grouping.
                using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Service='SCardSvr' OR Service='SmartCardReader'");
                foreach (ManagementObject device in searcher.Get())
                {
                    var token = CreateTokenFromWMI(device, "SmartCardReader");
                    if (token != null) tokens.Add(token);
                }
                using var deviceSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE '%USB%' AND (Name LIKE '%Smart%' OR Name LIKE '%Token%' OR Name LIKE '%Card%' OR Name LIKE '%eToken%' OR Name LIKE '%Bit4id%' OR Name LIKE '%SafeNet%' )");
                foreach (ManagementObject device in deviceSearcher.Get())
                {
                    var token = CreateTokenFromWMI(device, "USB");
                    if (token != null) tokens.Add(token);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Không thể lấy tokens từ WMI");
            }
            return tokens;
        }

        /// <summary>
        /// Returns null for nameless devices or when reading a property throws, so the caller skips
        /// them.
        /// </summary>
        private UsbTokenInfo? CreateTokenFromWMI(ManagementObject device, string source)
        {
            try
            {
                var name = device["Name"]?.ToString() ?? "";
                var deviceId = device["DeviceID"]?.ToString() ?? "";
                var manufacturer = device["Manufacturer"]?.ToString() ?? "";
                var description = device["Description"]?.ToString() ?? "";
                // A known USB vendor ID in the device ID takes precedence over the Manufacturer
                // property reported by WMI.
                var vendor = GetVendorFromDeviceId(deviceId) ?? manufacturer;
                if (string.IsNullOrEmpty(name)) return null;
                return new UsbTokenInfo
                {
                    Name = name,
                    DeviceId = deviceId,
                    Manufacturer = vendor,
                    Description = description,
                    Source = source,
                    DetectionMethod = "WMI"
                };
            }
            catch
            {
                return null;
            }
        }

        private List<UsbTokenInfo> GetTokensFromSmartCardApi()
        {
            var tokens = new List<UsbTokenInfo>();
            try
            {
                var readers = ListSmartCardReaders();
                foreach (var reader in readers)
                {
                    // Entries from this source carry no DeviceId or Manufacturer, so filtering and
                    // de-duplication rely on the reader name alone.
                    if (string.IsNullOrEmpty(reader)) continue;
                    tokens.Add(new UsbTokenInfo
                    {
                        Name = reader,
                        Description = reader,
                        Source = "SmartCardAPI",
                        DetectionMethod = "SCard"
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Không thể lấy tokens từ Smart Card API");
            }
            return tokens;
        }

        /// <summary>
        /// Uses a two-call pattern: SCardListReaders with a null buffer reports the length in
        /// characters, and the second call fills a buffer of that size. Any non-success code yields
        /// an empty list rather than an exception.
        /// </summary>
        private List<string> ListSmartCardReaders()
        {
            var readers = new List<string>();
            IntPtr context = IntPtr.Zero;
            try
            {
                var result = SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out context);
                if (result != SCARD_S_SUCCESS) return readers;
                uint pcchReaders = 0;
                result = SCardListReaders(context, null, null, ref pcchReaders);
                if (result != SCARD_S_SUCCESS || pcchReaders == 0) return readers;
                byte[] readerBuffer = new byte[pcchReaders];
                result = SCardListReaders(context, null, readerBuffer, ref pcchReaders);
                if (result == SCARD_S_SUCCESS)
                {
                    // The buffer holds null-terminated names followed by one extra null. For
                    // "A\0B\0\0" (5 bytes), dropping the last byte gives "A\0B\0", which splits
                    // into "A", "B" and an empty entry that is filtered out.
                    string readerListString = Encoding.ASCII.GetString(readerBuffer, 0, (int)pcchReaders - 1);
                    var list = readerListString.Split('\0');
                    readers.AddRange(list.Where(s => !string.IsNullOrEmpty(s)));
                }
            }
            finally
            {
                if (context != IntPtr.Zero) SCardReleaseContext(context);
            }
            return readers;
        }

        /// <summary>
        /// Short keywords match inside longer words, so "ca" also accepts names such as "Card".
        /// Entries sharing Name and DeviceId keep their first occurrence, and WMI entries come
        /// first because they were added first.
        /// </summary>
        private List<UsbTokenInfo> FilterGovernmentTokens(List<UsbTokenInfo> allTokens)
        {
            var filtered = new List<UsbTokenInfo>();
            var keywords = new[] {
                "bit4id", "safenet", "gemalto", "etoken", "vnpt", "fpt", "viettel", "newtel",
                "ca", "smart card", "smartcard", "usb token", "crypto token", "minidriver",
                "card reader", "minilector", "cryptoidentity", "cryptomate"
            };
            foreach (var token in allTokens)
            {
                var tokenText = $"{token.Name} {token.Description} {token.Manufacturer}".ToLowerInvariant();
                if (keywords.Any(keyword => tokenText.Contains(keyword)))
                {
                    filtered.Add(token);
                }
            }
            return filtered
                .GroupBy(t => t.Name + "|" + t.DeviceId)
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>
        /// Maps a USB vendor ID inside a PnP device ID to a vendor name, e.g.
        /// "USB\VID_096E&amp;..." gives "Bit4id". Contains is an ordinal substring test against
        /// each key, and no match returns null.
        /// </summary>
        private string? GetVendorFromDeviceId(string deviceId)
        {
            var vendorMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                {"VID_096E", "Bit4id"},
                {"VID_0529", "SafeNet"}
            };
            foreach (var kvp in vendorMap)
            {
                if (deviceId.Contains(kvp.Key)) return kvp.Value;
            }
            return null;
        }
    }

    /// <summary>
    /// Unset fields read as empty strings rather than null.
    /// </summary>
    public class UsbTokenInfo
    {
        public string Name { get; set; } = "";
        public string DeviceId { get; set; } = "";
        public string Manufacturer { get; set; } = "";
        public string Description { get; set; } = "";
        public string Source { get; set; } = "";
        public string DetectionMethod { get; set; } = "";

        public override string ToString()
        {
            return $"{Name} ({Manufacturer}) via {DetectionMethod}";
        }
    }
}

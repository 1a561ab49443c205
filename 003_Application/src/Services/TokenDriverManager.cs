/*
 * Holds the two vendor drivers and chooses between them. DetectVendor turns a token's manufacturer
 * and slot text into a TokenVendor, and GetDriver or GetDriverPath maps that vendor to a driver
 * and its PKCS#11 library path. A vendor that no driver accepts falls back to the Bit4id driver.
 */
using Application.Common.Constants;
using Application.Common.Interfaces;
using Application.Drivers;
using System.Collections.Generic;
using System.Linq;

namespace Application.Services
{
    public class TokenDriverManager : ITokenDriverManager
    {
        private readonly List<ITokenDriver> _drivers;
        private readonly ITokenDriver _defaultDriver;

        public TokenDriverManager()
        {
            // List order matters: GetDriver takes the first driver whose CanHandle accepts the
            // vendor, and Bit4IdDriver also accepts Unknown, so Unknown resolves to Bit4id.
            _drivers =
            [
                new Bit4IdDriver(),
                new SafeNetDriver()
            ];
            _defaultDriver = _drivers.First(d => d.Vendor == TokenVendor.Bit4id);
        }

        public string GetDriverPath(TokenVendor vendor, bool is64Bit)
        {
            var driver = GetDriver(vendor);
            return driver.GetDriverPath(is64Bit);
        }

        public TokenVendor DetectVendor(string? manufacturerId, string? slotDescription)
        {
            if (string.IsNullOrEmpty(manufacturerId) && string.IsNullOrEmpty(slotDescription))
            {
                return TokenVendor.Unknown;
            }
            
            // Matching is case-insensitive on trimmed text, and a null side becomes empty so only
            // the other side is tested.
            var manufacturer = manufacturerId?.Trim().ToLowerInvariant() ?? "";
            var description = slotDescription?.Trim().ToLowerInvariant() ?? "";
            
            // SafeNet is tested before Bit4id, so text naming both, or a manufacturer of "Gemalto"
            // with any description, yields SafeNet.
            if (manufacturer.Contains("safenet") || manufacturer.Contains("gemalto") || 
                description.Contains("etoken") || description.Contains("safenet"))
            {
                return TokenVendor.SafeNet;
            }
            
            if (manufacturer.Contains("bit4id") || description.Contains("bit4id") || 
                description.Contains("minidriver"))
            {
                return TokenVendor.Bit4id;
            }
            
            return TokenVendor.Unknown;
        }

        public ITokenDriver GetDriver(TokenVendor vendor)
        {
            var driver = _drivers.FirstOrDefault(d => d.CanHandle(vendor));
            return driver ?? _defaultDriver;
        }

        public IEnumerable<TokenVendor> GetSupportedVendors()
        {
            return _drivers.Select(d => d.Vendor);
        }
    }
}

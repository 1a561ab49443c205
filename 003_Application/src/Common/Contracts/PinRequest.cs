/*
 * Carries a token slot ID and PIN for login, with optional vendor and mechanism names.
 */
namespace Application.Common.Contracts
{
    public class PinRequest
    {
        public ulong SlotId { get; set; }
        public string Pin { get; set; }
        public string? Vendor { get; set; } // Optional: User-specified vendor
        public List<string>? Mechanism { get; set; }
    }
}

/*
 * Contract for storing a slot ID and PIN, optionally with a vendor and mechanism list. Both
 * getters return null when nothing is stored.
 */
namespace Application.Storages;

public interface IUsbPinStorage
{
    (ulong slotId, string pin)? GetPin();
    (ulong slotId, string pin, string? vendor, List<string>? mechanisms)? GetPinWithVendor();
    void SetPin(ulong slotId, string pin);
    void SetPin(ulong slotId, string pin, string? vendor, List<string>? mechanisms);
    void ClearPin();
}

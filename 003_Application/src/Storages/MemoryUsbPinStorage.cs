/*
 * Keeps the token slot id, PIN, vendor and mechanism list as one memory-cache entry under a fixed
 * key. The entry expires three hours after it is set, and every getter returns null once it has
 * expired or been removed.
 */
using Application.Common.Contracts;
using Microsoft.Extensions.Caching.Memory;

namespace Application.Storages;

public class MemoryUsbPinStorage : IUsbPinStorage
{
    private const string Key = "UsbPinSlot";
    private readonly IMemoryCache _memoryCache;

    public MemoryUsbPinStorage(IMemoryCache memoryCache)
    {
        _memoryCache = memoryCache;
    }

    public (ulong slotId, string pin)? GetPin()
    {
        if (!_memoryCache.TryGetValue(Key, out PinRequest? pinData)) return null;
        return (pinData.SlotId, pinData.Pin);
    }

    public (ulong slotId, string pin, string vendor, List<string> mechanisms)? GetPinWithVendor()
    {
        if (!_memoryCache.TryGetValue(Key, out PinRequest? pinData)) return null;
        // The vendor falls back to "Bit4id", the same default that SetPin and SlotsInfo use.
        return (pinData.SlotId, pinData.Pin, pinData.Vendor ?? "Bit4id", pinData.Mechanism);
    }

    public void SetPin(ulong slotId, string pin)
    {
        // This overload stores the default vendor and null mechanisms.
        SetPin(slotId, pin, null, null);
    }

    public void SetPin(ulong slotId, string pin, string vendor, List<string> mechanisms)
    {
        var pinData = new PinRequest
        {
            SlotId = slotId, Pin = pin, Vendor = vendor ?? "Bit4id",
            Mechanism = mechanisms
        };
        // Each call overwrites the entry and restarts its three-hour lifetime from now.
        _memoryCache.Set(Key, pinData, TimeSpan.FromHours(3));
    }

    public void ClearPin()
    {
        _memoryCache.Remove(Key);
    }
}

/*
 * Describes a token slot and its user certificate. Vendor defaults to "Bit4id", matching
 * MemoryUsbPinStorage.
 */
namespace Application.Services;

public class SlotsInfo
{
    public ulong Id { get; set; }
    public string Description { get; set; }
    public string SerialNumber { get; set; }
    public string Vendor { get; set; } = "Bit4id";
    public string Label { get; set; }
    public string ManufacturerId { get; set; }
    public string UserCertName { get; set; }
}

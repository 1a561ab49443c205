/*
 * Token vendors known to driver selection; Unknown is served by the Bit4id driver.
 */
namespace Application.Common.Constants
{
    public enum TokenVendor
    {
        Bit4id,
        SafeNet, // SafeNet eToken products
        Unknown  // Không xác định được hãng
    }
}

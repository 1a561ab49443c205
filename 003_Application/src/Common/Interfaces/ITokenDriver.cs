using Application.Common.Constants;

namespace Application.Common.Interfaces
{
    /// <summary>
    /// Interface cho driver PKCS#11 của từng hãng token
    /// </summary>
    public interface ITokenDriver
    {
        /// <summary>
        /// Hãng token mà driver này hỗ trợ
        /// </summary>
        TokenVendor Vendor { get; }

        /// <summary>
        /// Lấy đường dẫn DLL PKCS#11 cho kiến trúc tương ứng
        /// </summary>
        /// <param name="is64Bit">True nếu là 64-bit</param>
        /// <returns>Đường dẫn đầy đủ đến DLL PKCS#11</returns>
        string GetDriverPath(bool is64Bit);

        /// <summary>
        /// Kiểm tra xem driver này có hỗ trợ token đó không
        /// </summary>
        /// <param name="vendor">Hãng token</param>
        /// <returns>True nếu hỗ trợ</returns>
        bool CanHandle(TokenVendor vendor);
    }

    /// <summary>
    /// Interface cho Token Driver Manager
    /// </summary>
    public interface ITokenDriverManager
    {
        /// <summary>
        /// Lấy driver path cho token vendor cụ thể
        /// </summary>
        string GetDriverPath(TokenVendor vendor, bool is64Bit);

        /// <summary>
        /// Phát hiện vendor từ thông tin slot
        /// </summary>
        TokenVendor DetectVendor(string? manufacturerId, string? slotDescription);

        /// <summary>
        /// Lấy driver phù hợp cho vendor
        /// </summary>
        ITokenDriver GetDriver(TokenVendor vendor);

        /// <summary>
        /// Lấy danh sách vendor được hỗ trợ
        /// </summary>
        IEnumerable<TokenVendor> GetSupportedVendors();
    }
}

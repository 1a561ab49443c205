/*
 * Holds the profile and session data of a signed-in account as plain properties with no behaviour.
 * It covers identifiers, contact and address data, ward, district and province codes, the token
 * string with its creation and expiry times, role and account type, certificate strings, and
 * organisation and signing-right strings. Only DepartmentID and Birthday are nullable, so any
 * other unset Guid, int or DateTime member reads as Guid.Empty, 0 or DateTime.MinValue. Strings
 * read as null until assigned.
 */
using System;

namespace Core.Models;
/// <summary>
/// ExpiredDate and TimeUpdateExpiredDateToDB are independent values, so changing one leaves the
/// other untouched; any rule linking them must be kept by whoever sets them. StateCode and the
/// separate WardID, DistrictID and ProvinceID numbers are likewise not tied together, so code that
/// fills one must keep the others consistent itself.
/// </summary>
public class UserToken
{
    /// <summary>
    /// Id
    /// </summary>
    public Guid ID { get; set; }

    /// <summary>
    /// UserID
    /// </summary>
    public Guid UserID { get; set; }

    /// <summary>
    /// AccountID
    /// </summary>
    public Guid AccountID { get; set; }

    /// <summary>
    /// Id của phòng ban
    /// </summary>
    public Guid? DepartmentID { get; set; }

    /// <summary>
    /// Ảnh đại diện
    /// </summary>
    public string Avatar { get; set; }

    /// <summary>
    /// Tên đăng nhập
    /// </summary>
    public string Username { get; set; }

    /// <summary>
    /// Họ và tên
    /// </summary>
    public string FullName { get; set; }

    /// <summary>
    /// Chức vụ
    /// </summary>
    public string Position { get; set; }

    /// <summary>
    /// Ngày sinh
    /// </summary>
    public DateTime? Birthday { get; set; }

    /// <summary>
    /// Số điện thoại
    /// </summary>
    public string PhoneNumber { get; set; }

    /// <summary>
    /// Email
    /// </summary>
    public string Email { get; set; }

    /// <summary>
    /// Mã phường/xã
    /// </summary>
    public int WardID { get; set; }

    /// <summary>
    /// Giới tính
    /// </summary>
    public int Sex { get; set; }

    /// <summary>
    /// Mã quận/huyện
    /// </summary>
    public int DistrictID { get; set; }

    /// <summary>
    /// Mã tỉnh/thành phố
    /// </summary>
    public int ProvinceID { get; set; }

    /// <summary>
    /// Địa chỉ
    /// </summary>
    public string Address { get; set; }

    /// <summary>
    /// CMT
    /// </summary>
    public string Identification { get; set; }

    /// <summary>
    /// Fax
    /// </summary>
    public string Fax { get; set; }

    /// <summary>
    /// Ghi nhớ mất khẩu (true, false)
    /// </summary>
    public bool IsRememberPassword { get; set; }

    /// <summary>
    /// Token được mã hóa
    /// </summary>
    public string Token { get; set; }

    /// <summary>
    /// Ngày hết hạn
    /// </summary>
    public DateTime ExpiredDate { get; set; }

    /// <summary>
    /// Ngày tạo
    /// </summary>
    public DateTime CreateDate { get; set; }

    /// <summary>
    /// Ngày cập nhật thông tin ExpiredDate vào cơ sở dữ liệu
    /// </summary>
    public DateTime TimeUpdateExpiredDateToDB { get; set; }

    /// <summary>
    /// Ip tài khoản login
    /// </summary>
    public string IpAddress { get; set; }

    /// <summary>
    /// Chứng thư số
    /// </summary>
    public string Certificate { get; set; }

    /// <summary>
    /// Loại tài khoản
    /// </summary>
    public int AccountType { get; set; }

    /// <summary>
    /// Tên đăng nhập để xác thực, nếu là email của doanh nghiệp, cá nhân, trỏ tới bảng DNCN
    /// </summary>
    public string AccountName { get; set; }

    /// <summary>
    /// Vai trò  của tài khoản (Chuyên viên, lãnh đạo, doanh nghiệp, cá nhân)
    /// </summary>
    public int RoleType { get; set; }

    /// <summary>
    /// Địa chỉ đầy đủ
    /// </summary>
    public string FullAddress { get; set; }

    /// <summary>
    /// Dùng để xác thực đăng nhập lần đầu yêu cầu đòi hỏi đổi mật khẩu
    /// </summary>
    public bool IsFirstLogin { get; set; }

    /// <summary>
    /// Mã đơn vị của ngày sử dụng
    /// </summary>
    public string OrganCode { get; set; }

    /// <summary>
    /// Quyền được ký các bộ phận của văn bản điện tử
    /// </summary>
    public string RightToSignFiled { get; set; }

    /// <summary>
    /// Chứng thư số của ngày dùng ở ký nháy
    /// </summary>
    public string CertificateField { get; set; }

    /// <summary>
    /// Nhóm quyền
    /// </summary>
    public string RoleName { get; set; }

    /// <summary>
    /// Mã xã, huyện, tỉnh trả về dưới dạng string phân cấp cách nhau bởi số 0, ví dụ: 57001400
    /// </summary>
    public string StateCode { get; set; }

    /// <summary>
    /// Mã  ngày dùng cho việc dùng CSDL Postgres
    /// </summary>
    public string SystemDate { get; set; }


}

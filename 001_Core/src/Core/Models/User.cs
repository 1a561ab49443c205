/*
 * Plain account record with no behaviour. UserID is the only nullable member, so the DateTime, int
 * and bool members read as DateTime.MinValue, 0 or false until set. The strings start as null
 * because none has an initializer.
 */
using System;

namespace Core.Models;
public class User
{
    /// <summary>
    /// Id người dùng
    /// </summary>
    public Guid? UserID { get; set; }

    /// <summary>
    /// Tên đăng nhập
    /// </summary>
    public string UserName { get; set; }

    /// <summary>
    /// Họ và tên người dùng
    /// </summary>
    public string FullName { get; set; }

    /// <summary>
    /// Số điện thoại
    /// </summary>
    public string PhoneNumber { get; set; }

    /// <summary>
    /// Email
    /// </summary>
    public string Email { get; set; }

    /// <summary>
    /// Địa chỉ
    /// </summary>
    public string Address { get; set; }

    /// <summary>
    /// Ảnh đại diện
    /// </summary>
    public string Avatar { get; set; }

    /// <summary>
    /// Ngày tạo
    /// </summary>
    public DateTime CreateDate { get; set; }

    /// <summary>
    /// Ngày hết hạn
    /// </summary>
    public DateTime ExpiredDate { get; set; }
    /// <summary>
    /// Loại tài khoản
    /// </summary>
    public int AccountType { get; set; }
    /// <summary>
    /// Loại vai trò
    /// </summary>
    public int RoleType { get; set; }
    /// <summary>
    /// Kiểm tra tài khoản
    /// </summary>
    public bool IsFirstLogin { get; set; }

    /// <summary>
    /// Ghi nhớ đăng nhập
    /// </summary>
    public bool IsRememberPassword { get; set; }
    /// <summary>
    /// Like the other strings here, this has no initializer and is null until set.
    /// </summary>
    public string IpAddress { get; set; }

}

using RALRAREX.DataValidator;
using System;
using System.Linq;
using System.Security.Cryptography;

namespace RALRAREX
{
    /// <summary>
    /// OTP
    /// </summary>
    public static class OTP
    {
        static string OTPStoreNameGetOneByPhoneNumber = "usp_ConfirmOTP_GetOneByPhoneNumber";
        static string OTPStoreNameGetOneByUserId = "usp_ConfirmOTP_GetOneByUserId";
        static string OTPStoreNameInsert = "usp_ConfirmOTP_Insert";
        static string ConfirmOTPStoreNameConfirmOTP = "usp_ConfirmOTP_ConfirmOTP";
        static string ConfirmOTPStoreNameByUserID = "usp_ConfirmOTP_ByUserID";
        static string ConfirmOTPStoreNameUpdateStatus = "usp_ConfirmOTP_UpdateStatus";

        /// <summary>
        /// Số lần nhập sai tối đa OTP vượt qua số lần sẽ bị khóa tài khoản
        /// </summary>
        const int N = 10;
        /// <summary>
        /// Số lần nhập sai OTP vượt qua số lần này chuyển sang dùng Captcha
        /// </summary>
        const int X = 3;
        /// <summary>
        /// Thời gian tối thiếu giữa 2 lần gửi OTP
        /// </summary>
        const int XSecond = 30;
        /// <summary>
        /// OTPCharNum = Số chữ số của OTP
        /// </summary>
        const int OTPCharNum = 6;
        /// <summary>
        /// Các ký tự chữ số có thể có trong OTP
        /// </summary>
        static string charsNumber = "0123456789";
        /// <summary>
        /// Số OTP giây
        /// </summary>
        public static int TIME_OTP { get; set; }
        /// <summary>
        /// GoogleRecaptcha --- SITE KEY
        /// </summary>
        public static string GG_RECAPTCHA_SITEKEY { get; set; }
        /// <summary>
        /// GoogleRecaptcha --- SECRET KEY
        /// </summary>
        public static string GG_RECAPTCHA_SECRETKEY { get; set; }

        static OTP()
        {
            GG_RECAPTCHA_SITEKEY = Common.GetSettingWithDefault("GG_RECAPTCHA_SITEKEY", "YOUR_RECAPTCHA_SITE_KEY");
            GG_RECAPTCHA_SECRETKEY = Common.GetSettingWithDefault("GG_RECAPTCHA_SECRETKEY", "YOUR_RECAPTCHA_SECRET_KEY");

            TIME_OTP = Convertor.ToNumber(Common.GetSettingWithDefault("TIME_OTP", "300"), 300);
        }

        /// <summary>
        /// Tạo OTP
        /// </summary>
        /// <param name="UserID"></param>
        /// <param name="IP"></param>
        /// <param name="NDSMS"></param>
        /// <param name="captcha"></param>
        /// <param name="rs"></param>
        /// <param name="type"></param>
        /// <param name="phoneNumber"></param>
        /// <returns></returns>
        public static string CreateOTP(long UserID, string IP, string NDSMS, string captcha, out Result rs, int type = 0, string phoneNumber = "")
        {
            rs = null;

            string ms = "";
            ConfirmOTP OTPold = null;
            if (!string.IsNullOrWhiteSpace(phoneNumber))
            {
                ms = Common.ValidateMobilePhoneNumber(phoneNumber);
                if (ms.Length > 0) return ms;

                ms = GetOneNewestByPhoneNumber(phoneNumber, out OTPold);
                if (ms.Length > 0) return ms;
            }
            else
            {
                ms = GetOneNewestByUserId(UserID, out OTPold);
                if (ms.Length > 0) return ms;
            }
            if (OTPold != null)
                if (DateTime.Now < OTPold.CreateDate.AddSeconds(XSecond))
                {
                    rs = string.Format("Mã OTP vừa được yêu cầu gửi đi. Để yêu cầu gửi lại, Bạn vui lòng thử lại sau {0} giây nữa !", XSecond).ToResult(-3);
                    return "";
                }

            Captcha.SetParamBruteForce(N, X, GG_RECAPTCHA_SECRETKEY);
            ms = Captcha.CheckBruteForce(IP, captcha, GG_RECAPTCHA_SITEKEY, GG_RECAPTCHA_SECRETKEY, out rs);
            if (ms.Length > 0) return Log.ToMNFMessage(ms, "Captcha.CheckBruteForce");
            if (rs != null) return "";

            var strOTP = RandomNumber(OTPCharNum);
            NDSMS = NDSMS.Replace("$OTP", strOTP);
            var OTPExpriedDate = System.DateTime.Now.AddSeconds(TIME_OTP);
            ms = InsertUpdate(UserID, phoneNumber, strOTP, OTPExpriedDate, type, IP, NDSMS);

            if (ms.Length > 0) return ms;


            rs = ResultStatic.ToResultOk(new { OTPExpriedDate, TIME_OTP });
            return ms;
        }

        /// <summary>
        /// Lấy OTP mới nhất theo số điện thoại
        /// </summary>
        /// <param name="PhoneNumber"></param>
        /// <param name="confirmOTP"></param>
        /// <returns></returns>
        static string GetOneNewestByPhoneNumber(string PhoneNumber, out ConfirmOTP confirmOTP)
        {
            var ms = DBM.GetOne(OTPStoreNameGetOneByPhoneNumber, new { PhoneNumber }, out confirmOTP);
            if (ms.Length > 0) return ms;

            return "";
        }

        /// <summary>
        /// Lấy OTP mới nhất theo userid
        /// </summary>
        /// <param name="UserID"></param>
        /// <param name="confirmOTP"></param>
        /// <returns></returns>
        static string GetOneNewestByUserId(long UserID, out ConfirmOTP confirmOTP)
        {
            var ms = DBM.GetOne(OTPStoreNameGetOneByUserId, new { UserID }, out confirmOTP);
            if (ms.Length > 0) return ms;

            return "";
        }


        /// <summary>
        /// Tạo số ngẫu nhiên
        /// </summary>
        /// <param name="length">Số chữ số của OTP</param>
        /// <returns></returns>
        static string RandomNumber(int length)
        {
            return DoRandomString(charsNumber, length);
        }

        /// <summary>
        /// Tạo số ngẫu nhiên
        /// </summary>
        /// <param name="strchars">Chuỗi mặt nạ 1 số ký tự chữ số có thể có trong OTP</param>
        /// <param name="length">Số chữ số của OTP</param>
        /// <returns></returns>
        static string DoRandomString(string strchars, int length)
        {
            using (var random = new RNGCryptoServiceProvider())
            {
                return new string(Enumerable.Repeat(strchars, length)
                  .Select(s => s[NextIndex(random, s.Length)]).ToArray());
            }
        }

        /// <summary>
        /// Lấy chỉ số ngẫu nhiên trong khoảng [0, max)
        /// </summary>
        /// <param name="random"></param>
        /// <param name="max"></param>
        /// <returns></returns>
        static int NextIndex(RandomNumberGenerator random, int max)
        {
            if (max <= 0) return 0;
            var bytes = new byte[4];
            random.GetBytes(bytes);
            return (int)(BitConverter.ToUInt32(bytes, 0) % (uint)max);
        }

        /// <summary>
        /// Thêm hoặc Cập nhật đối tượng
        /// </summary>
        /// <param name="UserID"></param>
        /// <param name="PhoneNumber"></param>
        /// <param name="OTP"></param>
        /// <param name="OTPExpriedDate"></param>
        /// <param name="type"></param>
        /// <param name="IP"></param>
        /// <param name="NDSMS"></param>
        /// <returns></returns>
        static string InsertUpdate(long UserID, string PhoneNumber, string OTP, DateTime OTPExpriedDate, int type = 0, string IP = "", string NDSMS = "")
        {
            return DBM.ExecStore
              (
                OTPStoreNameInsert,
             new
             {
                 UserID,
                 PhoneNumber,
                 OTP,
                 OTPExpriedDate,
                 type,
                 IP,
                 NDSMS,
             });
        }

        /// <summary>
        /// Confirm OTP
        /// </summary>
        /// <param name="OTP"></param>
        /// <param name="UserID"></param>
        /// <param name="IP"></param>
        /// <param name="type"></param>
        /// <param name="captcha"></param>
        /// <param name="rs"></param>
        /// <param name="phoneNumber"></param>
        /// <param name="projName"></param>
        /// <returns></returns>
        public static string ConfirmOTP(long UserID, string IP, string OTP, int type, string captcha, out Result rs, string phoneNumber = "", string projName = " từ eContract ")
        {
            rs = null;

            ConfirmOTP OTPold = null;

            var ms = ValidateOTP(OTP);
            if (ms.Length > 0) return Log.ToMessageForUser(ms);

            if (!string.IsNullOrWhiteSpace(phoneNumber))
            {
                ms = Common.ValidateMobilePhoneNumber(phoneNumber);
                if (ms.Length > 0) return ms;

                //lấy OTP mới nhất theo số điện thoại
                ms = GetOneByPhoneNumber(phoneNumber, OTP, out OTPold, type);
                if (ms.Length > 0)
                    return Log.ToMNFMessage(ms, "ConfirmOTP.GetOneByPhoneNumber " + phoneNumber);
            }
            else
            {
                //lấy OTP mới nhất theo userid
                ms = GetOneByUserID(UserID, OTP, out OTPold, type);
                if (ms.Length > 0)
                    return Log.ToMNFMessage(ms, $"ConfirmOTP.GetOneByUserID {UserID}");
            }
            //Nhập sai hoặc OTP hết hạn
            if (OTPold == null || OTPold.OTP != OTP && !string.IsNullOrWhiteSpace(phoneNumber) || OTPold.CreateDate.AddSeconds(TIME_OTP) < System.DateTime.Now)
            {
                Captcha.SetParamBruteForce(N, X, GG_RECAPTCHA_SECRETKEY);
                ms = Captcha.CheckBruteForce(IP, captcha, GG_RECAPTCHA_SITEKEY, GG_RECAPTCHA_SECRETKEY, out rs);
                if (ms.Length > 0) return Log.ToMNFMessage(ms, "Captcha.CheckBruteForce " + IP);
                if (rs != null) return "";

                //Nếu OTP không đúng
                if (OTPold == null || OTPold.OTP != OTP && !string.IsNullOrWhiteSpace(phoneNumber))
                    rs = string.Format("Mã OTP đã nhập (<b>{0}</b>) không đúng. Bạn vui lòng kiểm tra lại tin nhắn mới nhất"
                         + "{1}"
                         + "và nhập lại đúng {2} chữ số của Mã OTP trong tin nhắn này", OTP, projName, OTPCharNum).ToResult(-3);
                else
                    rs = "Mã OTP đã hết hiệu lực. Bạn vui lòng kiểm tra lại.".ToResult(-3);

                return "";
            }

            ms = UpdateStatus(OTPold.ID, phoneNumber, type);
            if (ms.Length > 0) return ms;

            rs = "".ToResultOk();
            return ms;
        }

        /// <summary>
        /// Lấy OTP
        /// </summary>
        /// <param name="PhoneNumber"></param>
        /// <param name="OTP"></param>
        /// <param name="confirmOTP"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        static string GetOneByPhoneNumber(string PhoneNumber, string OTP, out ConfirmOTP confirmOTP, int type)
        {
            var ms = DBM.GetOne(ConfirmOTPStoreNameConfirmOTP, new { PhoneNumber, OTP, type }, out confirmOTP);
            if (ms.Length > 0) return ms;

            return "";
        }

        /// <summary>
        /// Lấy OTP
        /// </summary>
        /// <param name="UserID"></param>
        /// <param name="OTP"></param>
        /// <param name="confirmOTP"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        static string GetOneByUserID(long UserID, string OTP, out ConfirmOTP confirmOTP, int type)
        {
            var ms = DBM.GetOne(ConfirmOTPStoreNameByUserID, new { UserID, OTP, type }, out confirmOTP);
            if (ms.Length > 0) return ms;

            return "";
        }

        /// <summary>
        /// Update status
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="phoneNumber"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        static string UpdateStatus(long ID, string phoneNumber, int type)
        {
            return DBM.ExecStore
              (
                ConfirmOTPStoreNameUpdateStatus,
             new
             {
                 ID,
                 phoneNumber,
                 type
             });
        }

        /// <summary>
        /// Kiểm tra OTP
        /// </summary>
        /// <param name="OTP"></param>
        /// <returns></returns>
        static string ValidateOTP(string OTP)
        {
            if (string.IsNullOrWhiteSpace(OTP))
                return Log.ToMessageForUser("Mã OTP không hợp lệ");

            return DataValidator.DataValidator.ToErrorMessage(DataValidator.DataValidator.Validate(new { OTP }));
        }
    }

    /// <summary>
    /// Model ConfirmOTP
    /// </summary>
    public class ConfirmOTP
    {
        /// <summary>
        /// ID
        /// </summary>
        public long ID { get; set; }

        /// <summary>
        /// UserID
        /// </summary>
        public long UserID { get; set; }

        /// <summary>
        /// số điện thoại
        /// </summary>
        public string PhoneNumber { get; set; }

        /// <summary>
        /// OTP
        /// </summary>
        public string OTP { get; set; }

        /// <summary>
        /// Ngày hết hạn OTP
        /// </summary>
        public DateTime OTPExpriedDate { get; set; }

        /// <summary>
        /// Loại OTP (OTPConfirmType)
        /// </summary>
        public int Type { get; set; }

        /// <summary>
        /// Ngày tạo
        /// </summary>
        public DateTime CreateDate { get; set; }

        /// <summary>
        /// IP
        /// </summary>
        public string IP { get; set; }

        /// <summary>
        /// Nội dung tin nhắn
        /// </summary>
        public string NDSMS { get; set; }

    }
}

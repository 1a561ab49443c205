/*
 * Shared helpers: settings from the appSettings of App.config or Web.config, emptiness checks, the
 * mobile phone number check that OTP uses, and WebForms script registration for error popups.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.UI;
using RALRAREX.DataValidator;

namespace RALRAREX
{
    public static class Common
    {
        /// <summary>
        /// Returns the appSettings value, or defaultValue when the key is missing or blank. With
        /// logMissing a missing key is written to the log; Log and DBM pass false because they read
        /// their settings while their own static constructors run.
        /// </summary>
        public static string GetSettingWithDefault(string key, string defaultValue, bool logMissing = true)
        {
            string value = ConfigurationManager.AppSettings[key];
            if (!string.IsNullOrWhiteSpace(value))
                return value;
            if (logMissing)
                Log.WriteLog("Setting " + key + " is missing, default used @GetSettingWithDefault");
            return defaultValue;
        }

        public static bool IsEmpty(string s)
        {
            return string.IsNullOrWhiteSpace(s);
        }

        /// <summary>Returns "" for a 10-digit mobile number starting with 0, else the error text.</summary>
        public static string ValidateMobilePhoneNumber(string phoneNumber)
        {
            if (IsEmpty(phoneNumber))
                return "Bạn chưa nhập số điện thoại";
            Result r = new IsAMobileNumberValidationRule().Validate(phoneNumber);
            if (!r.isOk || phoneNumber.Length != 10 || phoneNumber[0] != '0')
                return "Số điện thoại di động không hợp lệ";
            return "";
        }

        public static void ShowErrorPopup(string message, Page page, int width = 400)
        {
            string script = string.Format("alert({0});", HttpUtility.JavaScriptStringEncode(message, true));
            RegisterScript(script, page, "ShowErrorPopup");
        }

        public static void RegisterScript(string script, Page page, string key)
        {
            if (page == null) return;
            page.ClientScript.RegisterStartupScript(page.GetType(), key, script, true);
        }
    }
}

/*
 * Small shared types: the empty parameter object DBM binds when a procedure takes no input, the
 * loader delegate Cache keeps per type, the XSS defence modes, the password policy and the literal
 * text form DBM_Mysql writes for values it does not format itself.
 */
using System;
using System.Globalization;
using System.Linq;

namespace RALRAREX
{
    /// <summary>No public properties, so no parameters are bound.</summary>
    public class Empty
    {
    }

    /// <summary>Looks up the numeric ID of an object from its GUID; returns "" or the error text.</summary>
    public delegate string FuncSelectIDByGUID(Guid guid, out long id);

    public enum XSSDefenseType
    {
        HttpUtility,
        Sanitizer,
        HtmlAttribute,
        HtmlAttributeExceptAmpAndQuot
    }

    public static class PasswordPolicy
    {
        /// <summary>True when the password has at least the given length and counts of upper case,
        /// lower case, digit and other characters.</summary>
        public static bool IsValid(string password, int minLength, int minUpper, int minLower, int minDigit, int minSpecial)
        {
            if (password == null || password.Length < minLength) return false;
            return password.Count(char.IsUpper) >= minUpper
                && password.Count(char.IsLower) >= minLower
                && password.Count(char.IsDigit) >= minDigit
                && password.Count(c => !char.IsLetterOrDigit(c)) >= minSpecial;
        }
    }

    public static class ImageChecker
    {
        /// <summary>Invariant text of a value: null gives "", byte arrays give hex.</summary>
        public static string ObjToString(object value)
        {
            if (value == null || value == DBNull.Value) return "";
            byte[] bytes = value as byte[];
            if (bytes != null) return BitConverter.ToString(bytes).Replace("-", "");
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}

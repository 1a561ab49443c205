/*
 * Encodes or sanitizes strings against script injection, either one string at a time or for every
 * writable string property of an object. The object overload walks the properties by reflection
 * and passes each non-blank string value through the string overload with the chosen defense type.
 */
using System;

namespace RALRAREX {
    /// <summary>
    /// 防止 XSS 字符串攻擊工具類
    /// </summary>
    public static class XSSDefense {
        /// <summary>
        /// 把所有<see cref="string"/>類型的屬性全部作XSS字串檢測與轉換
        /// </summary>
        /// <typeparam name="T">指定類別</typeparam>
        /// <param name="obj">指定類別實體</param>
        /// <param name="defenseType">防禦方式</param>
        /// <returns><typeparamref name="T"/></returns>
        public static T XSSKiller<T>(this T obj, XSSDefenseType defenseType = XSSDefenseType.HttpUtility) {
            try {
                System.Reflection.PropertyInfo[] properties = obj.GetType().GetProperties();
                string val = string.Empty;

                foreach (System.Reflection.PropertyInfo property in properties) {
                    // Read-only properties and indexers are skipped. Non-string values become null
                    // through the as cast and are left alone.
                    if (!property.CanWrite || property.GetIndexParameters().Length > 0)
                        continue;
                    val = property.GetValue(obj, null) as string;
                    if (!string.IsNullOrWhiteSpace(val))
                        property.SetValue(obj, XSSKiller(val, defenseType), null);
                }

                return obj;
            }
            catch {
                // Any exception returns obj as it is, and properties rewritten before the failure
                // keep their new values.
                return obj;
            }
        }

        /// <summary>
        /// 過濾字串中的XSS語句
        /// </summary>
        /// <param name="val">檢測字串</param>
        /// <param name="defenseType">防禦方式</param>
        /// <returns>過濾XSS的字串</returns>
        public static string XSSKiller(this string val, XSSDefenseType defenseType = XSSDefenseType.Sanitizer) {
            try {
                if (defenseType == XSSDefenseType.HttpUtility) {
                    return System.Web.HttpUtility.HtmlEncode(val);
                }
                if (defenseType == XSSDefenseType.Sanitizer) {
                    return Microsoft.Security.Application.Sanitizer.GetSafeHtml(val);
                }
                if (defenseType == XSSDefenseType.HtmlAttribute) {
                    return System.Web.HttpUtility.HtmlAttributeEncode(val);
                }
                if (defenseType == XSSDefenseType.HtmlAttributeExceptAmpAndQuot) {
                    // Undoes the encoding of &, ' and ", so only < stays encoded. For example,
                    // a&b<"c" becomes a&b&lt;"c".
                    return System.Web.HttpUtility.HtmlAttributeEncode(val).Replace("&amp;", "&").Replace("&#39;", "'").Replace("&quot;", "\"");
                }
                // An unknown defense type returns the input unchanged, while an exception from an
                // encoder returns an empty string.
                return val;
            }
            catch {
                return "";
            }
        }
    }
}

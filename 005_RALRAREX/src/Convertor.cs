/*
 * Conversions with a fallback value instead of exceptions, and conversions that follow the library's
 * string-result convention: "" on success, the error text otherwise, with the value in an out.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;
using Newtonsoft.Json;

namespace RALRAREX
{
    /// <summary>
    /// Turns loosely typed input into numbers, booleans, GUIDs and objects. The To* methods return
    /// defaultValue when value is null or cannot be parsed. StringToGuid, JsonToObject and
    /// DataTableToList instead report failure as text. DataTableToList maps rows onto properties by
    /// reflection and converts every cell through ChangeType, which handles nullable, Guid and enum
    /// targets.
    /// </summary>
    public static class Convertor
    {
        public static int ToNumber(object value, int defaultValue)
        {
            int v;
            // Trims first, so " 42 " gives 42, while "4.2" or a value beyond int's range gives
            // defaultValue; parsing follows the current culture.
            return value != null && int.TryParse(value.ToString().Trim(), out v) ? v : defaultValue;
        }

        public static long ToLong(object value, long defaultValue)
        {
            long v;
            return value != null && long.TryParse(value.ToString().Trim(), out v) ? v : defaultValue;
        }

        public static double ToDouble(object value, double defaultValue, IFormatProvider provider)
        {
            double v;
            // The value is written as text and parsed with the same provider, InvariantCulture
            // when none is given; with it "1,234.5" gives 1234.5 because thousands separators are
            // allowed.
            return value != null && double.TryParse(Convert.ToString(value, provider ?? CultureInfo.InvariantCulture).Trim(), NumberStyles.Float | NumberStyles.AllowThousands,
                provider ?? CultureInfo.InvariantCulture, out v) ? v : defaultValue;
        }

        /// <summary>Accepts true/false in any case, and numbers (non-zero is true).</summary>
        public static bool ToBoolean(object value, bool defaultValue)
        {
            if (value == null) return defaultValue;
            if (value is bool) return (bool)value;
            string s = value.ToString().Trim();
            bool b;
            if (bool.TryParse(s, out b)) return b;
            long n;
            // So "TRUE" gives true, "0" false and "-3" true, while "yes" falls back to
            // defaultValue.
            return long.TryParse(s, out n) ? n != 0 : defaultValue;
        }

        public static string StringToGuid(string s, out Guid guid)
        {
            if (Guid.TryParse(s, out guid)) return "";
            return "Chuỗi \"" + s + "\" không phải GUID hợp lệ @StringToGuid";
        }

        public static string StringToObject<T>(string s, out T obj) where T : class
        {
            // Only forwards to JsonToObject, so s must be JSON.
            return JsonToObject(s, out obj);
        }

        public static string JsonToObject<T>(string json, out T obj) where T : class
        {
            // obj stays null on failure, and JSON "null" also yields null with an empty result.
            obj = null;
            try
            {
                obj = JsonConvert.DeserializeObject<T>(json);
                return "";
            }
            catch (Exception ex)
            {
                return "JsonToObject: " + ex.Message;
            }
        }

        /// <summary>
        /// One object per row; each column fills the writable public property of the same name
        /// (ignoring case), converted to the property's type. DBNull leaves the default value. For a
        /// string or primitive T each row gives its first column.
        /// </summary>
        public static string DataTableToList<T>(DataTable dt, out List<T> list)
        {
            list = new List<T>();
            // A null table gives an empty list and no error, the same as a table with no rows.
            if (dt == null) return "";
            try
            {
                // Single-value targets skip the property mapping; a DBNull cell adds default(T).
                if (typeof(T) == typeof(string) || typeof(T).IsPrimitive || typeof(T) == typeof(Guid) || typeof(T) == typeof(decimal))
                {
                    foreach (DataRow row in dt.Rows)
                        list.Add(row[0] == DBNull.Value ? default(T) : (T)ChangeType(row[0], typeof(T)));
                    return "";
                }
                var props = new List<KeyValuePair<DataColumn, PropertyInfo>>();
                foreach (DataColumn c in dt.Columns)
                {
                    // Columns are matched once, before the rows. A column without a writable
                    // property is ignored, and a property without a column keeps its initial
                    // value.
                    PropertyInfo p = typeof(T).GetProperty(c.ColumnName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    if (p != null && p.CanWrite) props.Add(new KeyValuePair<DataColumn, PropertyInfo>(c, p));
                }
                foreach (DataRow row in dt.Rows)
                {
                    // T needs a public parameterless constructor; otherwise the exception text is
                    // returned and list keeps the rows converted so far.
                    T item = Activator.CreateInstance<T>();
                    foreach (var cp in props)
                    {
                        object v = row[cp.Key];
                        if (v == DBNull.Value) continue;
                        cp.Value.SetValue(item, ChangeType(v, cp.Value.PropertyType), null);
                    }
                    list.Add(item);
                }
                return "";
            }
            catch (Exception ex)
            {
                return "DataTableToList<" + typeof(T).Name + ">: " + ex.Message;
            }
        }

        private static object ChangeType(object v, Type type)
        {
            Type t = Nullable.GetUnderlyingType(type) ?? type;
            // Guid gets its own branch because Convert.ChangeType cannot produce one; other values
            // are parsed from their text, so a malformed string throws.
            if (t == typeof(Guid)) return v is Guid ? v : new Guid(v.ToString());
            // Enum.ToObject takes the integral value, so an int cell 2 becomes the member whose
            // value is 2; a string cell throws.
            if (t.IsEnum) return Enum.ToObject(t, v);
            // Values already of the target type pass through; others, such as a long 5 for an int
            // property, go through Convert.ChangeType with the invariant culture.
            return t.IsInstanceOfType(v) ? v : Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
        }
    }
}

/* Common's settings and checks, and Convertor's conversions with their fallbacks. */
using System;
using System.Collections.Generic;
using System.Data;
using RALRAREX;
using Xunit;

namespace RALRAREX.Tests
{
    public class CommonTests
    {
        class Row { public int Id { get; set; } public string Name { get; set; } public Guid Key { get; set; } }

        [Fact]
        public void Settings_come_from_app_config_with_a_default_for_missing_keys()
        {
            // The test App.config is expected to set TIME_OTP to 300, so the default 1 is not
            // used. An unknown key gives the supplied default when the third argument is false.
            Assert.Equal("300", Common.GetSettingWithDefault("TIME_OTP", "1"));
            Assert.Equal("fallback", Common.GetSettingWithDefault("NO_SUCH_KEY", "fallback", false));
            Assert.True(Common.IsEmpty("  "));
            // A ten-digit number starting with 0 passes with an empty result. Five digits give a
            // non-empty error text.
            Assert.Equal("", Common.ValidateMobilePhoneNumber("0912345678"));
            Assert.NotEqual("", Common.ValidateMobilePhoneNumber("09123"));
        }

        [Fact]
        public void Convertor_falls_back_and_maps_rows_by_column_name()
        {
            Assert.Equal(12, Convertor.ToNumber("12", 0));
            // Unparsable input returns the supplied fallback instead of throwing.
            Assert.Equal(7, Convertor.ToNumber("x", 7));
            Assert.True(Convertor.ToBoolean("1", false));
            Assert.Equal(2.5, Convertor.ToDouble("2.5", 0, null));
            Guid g;
            Assert.NotEqual("", Convertor.StringToGuid("not a guid", out g));

            var dt = new DataTable();
            // Column id differs from property Id in case and is long, not int, and Key holds text
            // for a Guid property. The mapping is expected to match names regardless of case and
            // to convert the types.
            dt.Columns.Add("id", typeof(long)); dt.Columns.Add("Name", typeof(string)); dt.Columns.Add("Key", typeof(string));
            var key = Guid.NewGuid();
            dt.Rows.Add(5L, "An", key.ToString());
            List<Row> list;
            Assert.Equal("", Convertor.DataTableToList(dt, out list));
            Assert.Equal(5, list[0].Id);
            Assert.Equal("An", list[0].Name);
            Assert.Equal(key, list[0].Key);

            Dictionary<string, int> obj;
            Assert.Equal("", Convertor.JsonToObject("{\"a\":1}", out obj));
            Assert.Equal(1, obj["a"]);
            // Malformed JSON gives a non-empty error text rather than an exception.
            Assert.NotEqual("", Convertor.JsonToObject("{bad", out obj));
        }
    }
}

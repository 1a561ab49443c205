/* DBM, Log, OTP and Cache against the MariaDB that .ci/run starts (connection string in App.config). */
using System;
using System.Collections.Generic;
using System.Data;
using RALRAREX;
using Xunit;

namespace RALRAREX.Tests
{
    /// <summary>
    /// Row type for T_Item, which GetList and GetOne are expected to fill by matching the columns
    /// Id, Name and Price.
    /// </summary>
    public class Item
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
    }

    public class DbTests
    {
        /// <summary>The library's convention: "" on success, the error text otherwise.</summary>
        static void Ok(string result) => Assert.True(result == "", result);

        /// <summary>
        /// Runs once before the first test of this class. It creates the tables and procedures the
        /// tests call, then empties T_Item so that row counts start at zero. CREATE OR REPLACE lets
        /// a rerun redefine the procedures without failing.
        /// </summary>
        static DbTests()
        {
            foreach (var sql in new[]
            {
                "CREATE TABLE IF NOT EXISTS T_Item (Id INT PRIMARY KEY, Name VARCHAR(100), Price DECIMAL(10,2))",
                "CREATE OR REPLACE PROCEDURE t_Item_Add(IN pId INT, IN pName VARCHAR(100), IN pPrice DECIMAL(10,2)) " +
                "BEGIN INSERT INTO T_Item VALUES (pId, pName, pPrice) ON DUPLICATE KEY UPDATE Name = pName, Price = pPrice; SELECT COUNT(*) FROM T_Item; END",
                "CREATE OR REPLACE PROCEDURE t_Item_Count(OUT Total INT) BEGIN SELECT COUNT(*) INTO Total FROM T_Item; END",
                "CREATE OR REPLACE PROCEDURE t_Item_List(IN pMinPrice DECIMAL(10,2)) BEGIN SELECT * FROM T_Item WHERE Price >= pMinPrice ORDER BY Id; END",
                "CREATE OR REPLACE PROCEDURE t_Item_Get(IN pId INT) BEGIN SELECT * FROM T_Item WHERE Id = pId; END",
                "CREATE OR REPLACE PROCEDURE t_Item_Bump(IN pId INT) BEGIN UPDATE T_Item SET Price = Price + 1 WHERE Id = pId; SELECT Price FROM T_Item WHERE Id = pId; END",
                "CREATE TABLE IF NOT EXISTS T_Line (`Order` INT PRIMARY KEY, Qty DOUBLE)",
                "DELETE FROM T_Item"
            })
                Ok(DBM.ExecQueryString(sql));
        }

        /// <summary>
        /// The counts assume T_Item holds only what this test adds. The other tests remove their
        /// own rows by rollback or bulk delete, and xUnit runs the tests of one class one at a
        /// time.
        /// </summary>
        [Fact]
        public void Procedures_run_with_outs_tables_and_typed_rows()
        {
            // Anonymous-object properties are bound to procedure parameters with a p prefix, so Id
            // reaches pId, as the definitions above show.
            Ok(DBM.ExecStore("t_Item_Add", new { Id = 1, Name = "Bút", Price = 5.5m }));
            int total;
            // The out int receives the COUNT(*) that t_Item_Add selects at its end, which is 2
            // after two inserts.
            using (var dbm = new DBM())
                Ok(dbm.ExecStore("t_Item_Add", new { Id = 2, Name = "Vở", Price = 12m }, out total));
            Assert.Equal(2, total);
            // Here a string names the OUT parameter Total, and its value comes back through total.
            Ok(DBM.ExecStore("t_Item_Count", "Total", out total));
            Assert.Equal(2, total);

            DataTable dt;
            // MinPrice 10 keeps only the 12.00 row, so row 0 is Vở.
            Ok(DBM.ExecStore("t_Item_List", new { MinPrice = 10m }, out dt));
            Assert.Equal("Vở", dt.Rows[0]["Name"]);
            List<Item> items;
            // ORDER BY Id in t_Item_List fixes the mapped list as 1, 2.
            Ok(DBM.GetList("t_Item_List", new { MinPrice = 0m }, out items));
            Assert.Equal(new[] { 1, 2 }, items.ConvertAll(i => i.Id));
            Item one;
            Ok(DBM.GetOne("t_Item_Get", new { Id = 2 }, out one));
            Assert.Equal(12m, one.Price);

            Ok(DBM.ExecQueryStringMySQL("SELECT Name FROM T_Item WHERE Price < pMax", new { Max = 10m }, out dt));
            Assert.Equal("Bút", dt.Rows[0][0]);
            // pMin is a prefix of pMinPlus, so this checks that each name is bound to its own
            // value. The range 5 to 6 matches only the 5.50 row.
            Ok(DBM.ExecQueryStringMySQL("SELECT Name FROM T_Item WHERE Price BETWEEN pMin AND pMinPlus", new { Min = 5m, MinPlus = 6m }, out dt));
            Assert.Equal("Bút", dt.Rows[0][0]);

            List<object> outs;
            // The cast to List<string> picks this overload with a null list of names. Both outs[0]
            // and dt are expected to show the bumped price, 12 + 1 = 13.
            Ok(DBM.ExecStore("t_Item_Bump", new { Id = 2 }, (List<string>)null, out outs, out dt));
            Assert.Equal(13m, outs[0]);
            Assert.Equal(13m, dt.Rows[0][0]);

            // A failed call returns error text that contains the procedure name.
            Assert.Contains("t_No_Such_Proc", DBM.ExecStore("t_No_Such_Proc", new { Id = 1 }));
            // A null parameters object yields text starting with "Error: parameters is null"
            // instead of a throw.
            Assert.StartsWith("Error: parameters is null", DBM.ExecStore<Item>("t_Item_Add", null));
        }

        [Fact]
        public void Rolled_back_transaction_leaves_no_row()
        {
            using (var dbm = new DBM())
            {
                // Everything done through this DBM after BeginTransac is undone by
                // RollBackTransac.
                dbm.BeginTransac();
                // SetStoreNameAndParams has to come before the argument-less ExecStore, which runs
                // what it set.
                Ok(dbm.SetStoreNameAndParams("t_Item_Add", new { Id = 99, Name = "Tạm", Price = 1m }));
                Ok(dbm.ExecStore());
                dbm.RollBackTransac();
            }
            Item one;
            DBM.GetOne("t_Item_Get", new { Id = 99 }, out one);
            // GetOne leaves its out value null when no row matches.
            Assert.Null(one);
        }

        [Fact]
        public void Bulk_merge_then_delete_by_primary_key()
        {
            var table = new DataTable();
            table.Columns.Add("Id", typeof(int)); table.Columns.Add("Name", typeof(string)); table.Columns.Add("Price", typeof(decimal));
            // A name containing a single quote checks that the merge stores such text unchanged.
            table.Rows.Add(10, "O'Neil", 1m);
            table.Rows.Add(11, "Thước", 2m);
            using (var dbm = new DBM())
            {
                dbm.OpenConnection();
                Ok(DBM_Mysql.BulkMergeMySql(dbm, table, "T_Item"));
                table.Rows[1]["Price"] = 3m;
                // Merging the same Ids again updates rather than duplicates. Row 11's price goes
                // from 2 to 3, matched on the primary key.
                Ok(DBM_Mysql.BulkMergeMySql(dbm, table, "T_Item"));
                Item one;
                DBM.GetOne("t_Item_Get", new { Id = 11 }, out one);
                Assert.Equal(3m, one.Price);
                DBM.GetOne("t_Item_Get", new { Id = 10 }, out one);
                Assert.Equal("O'Neil", one.Name);
                // Deletes the rows whose primary key matches a row of the table, so Id 10 is gone.
                Ok(DBM_Mysql.BulkDeleteMySql(dbm, table, "T_Item"));
                DBM.GetOne("t_Item_Get", new { Id = 10 }, out one);
                Assert.Null(one);

                var lines = new DataTable();
                // Order is a reserved word in SQL (the CREATE above quotes it with backticks), so
                // this checks that the bulk helpers cope with such a column name.
                lines.Columns.Add("Order", typeof(int)); lines.Columns.Add("Qty", typeof(double));
                lines.Rows.Add(1, 2.5);
                var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
                // vi-VN writes 2.5 as 2,5. The value must still read back as 2.5, so the merge
                // must not format numbers with the thread culture. The finally restores the
                // culture for later code.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("vi-VN");
                try { Ok(DBM_Mysql.BulkMergeMySql(dbm, lines, "T_Line")); }
                finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
                DataTable dt;
                DBM.ExecQueryStringMySQL("SELECT Qty FROM T_Line WHERE `Order` = 1", new { }, out dt);
                Assert.Equal(2.5, dt.Rows[0][0]);
                Ok(DBM_Mysql.BulkDeleteMySql(dbm, lines, "T_Line"));
                lines.Rows.Clear();
                // With no rows left, the delete is still expected to return an empty success
                // result.
                Ok(DBM_Mysql.BulkDeleteMySql(dbm, lines, "T_Line"));
            }
        }

        [Fact]
        public void Logs_are_stored_and_the_error_path_shows_the_users_text_or_the_log_id()
        {
            var obj = Guid.NewGuid();
            // The user and function ids, 42 and 3, are stored against the object Guid, and
            // HistoryLog.GetList reads them back.
            Ok(Log.WriteHistoryLog("Tạo hồ sơ", obj, 42L, "127.0.0.1", 3));
            List<HistoryLog> history;
            Ok(HistoryLog.GetList(obj, out history));
            Assert.Equal(42, history[0].UserID);
            Assert.Equal(3, history[0].FuncId);
            Ok(Log.WriteActivityLog("Đăng nhập", 42, "127.0.0.1"));
            string content = "Mở hồ sơ " + Guid.NewGuid().ToString("N");
            // The overload taking a DBM writes through that instance. The content is unique, so
            // the row read back is this one.
            using (var dbm = new DBM())
                Ok(Log.WriteActivityLog(dbm, content, 12, "10.9.8.7"));
            DataTable row;
            DBM.ExecQueryStringMySQL("SELECT UserID, IP FROM LogActivity WHERE LogContent = pContent", new { Content = content }, out row);
            // UserID is read back as a string here.
            Assert.Equal("12", (string)row.Rows[0][0]);
            Assert.Equal("10.9.8.7", (string)row.Rows[0][1]);

            string marker = Guid.NewGuid().ToString("N");
            // ToUMMessage marks the text as meant for the user, so ProcessError returns it
            // unchanged. The log row stores it followed by the context and the parameters as "Id:
            // 7", without MessageForUser.
            Assert.Equal("Ngày không hợp lệ", Log.ProcessError(("Ngày không hợp lệ").ToUMMessage("SaveDossier " + marker, new { Id = 7 })));
            DataTable dt;
            DBM.ExecQueryStringMySQL("SELECT LogContent, TypeLog FROM LogError WHERE LogContent LIKE pLike", new { Like = "%" + marker + "%" }, out dt);
            string stored = (string)dt.Rows[0][0];
            Assert.StartsWith("Ngày không hợp lệ, SaveDossier " + marker + ": Id: 7", stored);
            Assert.DoesNotContain(Log.MessageForUser, stored);

            // Plain text is not shown to the user. ProcessError returns the general English
            // message ending in [#id], where id is the LogError row holding the original text.
            string shown = Log.ProcessError("Mất kết nối " + marker);
            var m = System.Text.RegularExpressions.Regex.Match(shown, @"\[#(\d+)\]$");
            Assert.StartsWith(Log.MessageGeneralErrorEn, shown);
            DBM.ExecQueryStringMySQL("SELECT LogContent FROM LogError WHERE ID = pID", new { ID = long.Parse(m.Groups[1].Value) }, out dt);
            Assert.StartsWith("Mất kết nối " + marker, (string)dt.Rows[0][0]);
        }

        [Fact]
        public void Otp_confirms_the_right_code_once_and_refuses_wrong_expired_and_early_repeat()
        {
            // A random user id makes a clash with rows left by earlier runs unlikely.
            long user = new Random().Next(100000, 900000);
            Result rs;
            Ok(OTP.CreateOTP(user, "10.1.0.1", "Ma OTP: $OTP", "", out rs));
            Assert.True(rs.isOk);
            // A second request for the same user straight after the first is refused with Status
            // -3.
            Ok(OTP.CreateOTP(user, "10.1.0.1", "Ma OTP: $OTP", "", out rs));
            Assert.Equal(-3, rs.Status);

            DataTable dt;
            DBM.ExecQueryStringMySQL("SELECT OTP FROM ConfirmOTP WHERE UserID = pUserID", new { UserID = user }, out dt);
            // The wrong code is a six-digit string that differs from the stored one.
            string code = (string)dt.Rows[0][0], wrong = code == "000000" ? "111111" : "000000";

            // The call itself succeeds, so the refusal is only visible in the text in rs.Object.
            Ok(OTP.ConfirmOTP(user, "10.1.0.2", wrong, 0, "", out rs));
            Assert.Contains("không đúng", (string)rs.Object);
            Ok(OTP.ConfirmOTP(user, "10.1.0.2", code, 0, "", out rs));
            Assert.True(rs.isOk);
            // Reusing a code that was already accepted gives Status -3, so each code confirms only
            // once.
            Ok(OTP.ConfirmOTP(user, "10.1.0.2", code, 0, "", out rs));
            Assert.Equal(-3, rs.Status);

            long late = user + 1;
            OTP.CreateOTP(late, "10.1.0.3", "Ma OTP: $OTP", "", out rs);
            // Backdating CreateDate by an hour makes the right code count as expired.
            DBM.ExecQueryStringMySQL("UPDATE ConfirmOTP SET CreateDate = NOW() - INTERVAL 1 HOUR WHERE UserID = pUserID", new { UserID = late }, out dt);
            DBM.ExecQueryStringMySQL("SELECT OTP FROM ConfirmOTP WHERE UserID = pUserID", new { UserID = late }, out dt);
            Ok(OTP.ConfirmOTP(late, "10.1.0.3", (string)dt.Rows[0][0], 0, "", out rs));
            Assert.Contains("hết hiệu lực", (string)rs.Object);
        }

        [Fact]
        public void Cache_calls_its_loader_once_and_auto_clean_drops_rarely_hit_entries()
        {
            int calls = 0;
            FuncSelectIDByGUID loader = (Guid g, out long id) => { calls++; id = 5; return ""; };
            // The loader counts its calls and always yields id 5.
            Ok(Cache.Add("Dossier", "Dossier", loader));
            var guid = Guid.NewGuid();
            long id;
            // The string and Guid overloads share one entry, so the second lookup hits the cache
            // and calls stays at 1.
            Ok(Cache.GetIDbyGUID(guid.ToString(), "Dossier", out id));
            Ok(Cache.GetIDbyGUID(guid, "Dossier", out id));
            Assert.Equal(5, id);
            Assert.Equal(1, calls);

            // A threshold of 5 and a last clean two hours ago are expected to trigger a clean that
            // drops the entry for guid, which was hit only twice. The new Guid then costs one call
            // and guid another, for a total of 3.
            Cache.AutoClean_Threshold = 5;
            Cache.AutoClean_LastCleanTime = DateTime.Now.AddHours(-2);
            Ok(Cache.GetIDbyGUID(Guid.NewGuid(), "Dossier", out id));
            Ok(Cache.GetIDbyGUID(guid, "Dossier", out id));
            Assert.Equal(3, calls);
        }
    }
}

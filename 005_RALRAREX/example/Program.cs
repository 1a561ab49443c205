/*
 * The library's short example: reads its settings through Common, hashes and checks a password,
 * reads an amount in Vietnamese words, validates a record, and writes then reads a history log
 * through DBM's stored procedures on the local MariaDB.
 */
using System;
using System.Collections.Generic;
using DORNEFEN;
using RALRAREX;
using RALRAREX.DataValidator;

namespace RALRAREX.Example
{
    public static class Program
    {
        public static int Main()
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            Console.WriteLine("Ứng dụng: " + Common.GetSettingWithDefault("AppName", "RALRAREX"));

            string hash;
            bool ok;
            PasswordHelper.ComputeHash("MatKhau@2024", out hash);
            PasswordHelper.VerifyHash("MatKhau@2024", hash, out ok);
            Console.WriteLine("Mật khẩu đúng: " + ok);

            Console.WriteLine("1.250.000 đồng: " + MoneyRead.NumberToTextVND(1250000));

            var errors = DataValidator.DataValidator.Validate(new { FullName = "Nguyễn Văn An", Email = "an@@example" });
            Console.WriteLine("Kiểm tra dữ liệu: " + (errors.ToErrorMessage() == "" ? "hợp lệ" : errors.ToErrorMessage()));

            Guid dossier = Guid.NewGuid();
            string err = Log.WriteHistoryLog("Tạo hồ sơ mẫu", dossier, 1L, "127.0.0.1");
            List<HistoryLog> history = null;
            if (err == "") err = HistoryLog.GetList(dossier, out history);
            if (err != "")
            {
                Console.WriteLine("Lỗi cơ sở dữ liệu: " + err);
                return 1;
            }
            Console.WriteLine("Lịch sử hồ sơ: " + history[0].STT + ". " + history[0].LogContent + " (" + history[0].CreateDate + ")");
            return 0;
        }
    }
}

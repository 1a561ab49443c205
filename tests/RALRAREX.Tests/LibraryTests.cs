/* RALRAREX jobs that need no server: passwords, amounts in words, validation, XSS and SQL screens,
   brute-force blocking with its captcha branch, super login and step timings. */
using System.Collections.Generic;
using System.Threading;
using RALRAREX;
using DORNEFEN;
using RALRAREX.DataValidator;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RALRAREX.Tests
{
    /// <summary>
    /// Code has no setter and returns a constant, so the object overload of XSSKiller must get past
    /// a read-only string property; only Name is asserted.
    /// </summary>
    public class Card
    {
        public string Code => "";
        public string Name { get; set; }
    }

    public class LibraryTests
    {
        [Fact]
        public void Password_hash_verifies_only_the_right_password()
        {
            string hash;
            // ComputeHash returns "" and the hash through out; VerifyHash takes that hash back and
            // reports through ok whether the password matches it.
            Assert.Equal("", PasswordHelper.ComputeHash("Mật khẩu@123", out hash));
            bool ok;
            Assert.Equal("", PasswordHelper.VerifyHash("Mật khẩu@123", hash, out ok));
            Assert.True(ok);
            Assert.Equal("", PasswordHelper.VerifyHash("mat khau", hash, out ok));
            Assert.False(ok);
        }

        [Fact]
        public void Amounts_read_in_Vietnamese_and_English()
        {
            Assert.StartsWith("Một triệu hai trăm", MoneyRead.NumberToTextVND(1200000));
            Assert.Contains("nghìn", MoneyRead.NumberToTextVND(1500, "đồng", "VND"));
            // Amounts below one read as zero, and 0.5 does not round up; with and without the
            // explicit currency arguments the text is the same.
            Assert.Equal("Không đồng chẵn", MoneyRead.NumberToTextVND(0.5, "đồng", "VND"));
            Assert.Equal("Không đồng chẵn", MoneyRead.NumberToTextVND(0.3));
            // A negative amount reads as its absolute value with a "[-] " prefix and ends with a
            // period.
            Assert.Equal("[-] Một nghìn năm trăm đồng chẵn.", MoneyRead.NumberToTextVND(-1500));
            // For KRW the zero reading has no "chẵn" word.
            Assert.Equal("Không won", MoneyRead.NumberToTextVND(0.3, "won", "KRW"));
            Assert.StartsWith("One thousand", MoneyRead.NumberToWordENG(1000m, "dollars", "USD"), System.StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public void Validator_passes_a_good_record_and_reports_an_empty_required_field()
        {
            // Validate takes any object; a good record gives an empty message and HasCB1 false.
            var good = DataValidator.DataValidator.Validate(new { FullName = "Nguyễn Văn An", Email = "an@example.vn" });
            Assert.Equal("", good.ToErrorMessage());
            Assert.False(good.HasCB1());

            // An empty FullName makes HasCB1 true, puts the field name into the message, and makes
            // the user-facing message start with Log.MessageForUser.
            var bad = DataValidator.DataValidator.Validate(new { FullName = "", Email = "an@example.vn" });
            Assert.True(bad.HasCB1());
            Assert.Contains("FullName", bad.ToErrorMessage());
            Assert.StartsWith(Log.MessageForUser, bad.ToErrorMessageForUser());

            // Script tags and event-handler attributes fail the XSS rule, while a bare "<" and a
            // plain <b> tag pass.
            Assert.False(new XSSValidationRule().Validate("<script src=\"x.js\"></script>").isOk);
            Assert.False(new XSSValidationRule().Validate("<img src=x onerror=alert(1)>").isOk);
            Assert.True(new XSSValidationRule().Validate("a < b, <b>đậm</b>").isOk);
            Assert.True(new NoSpecialCharacterValidationRule().Validate("HOÀNG THỊ NGỌC ẮNG Ó").isOk);
            Assert.True(new HasAVietnameseCharacterValidationRule().Validate("Tiến").isOk);
            // Four digits fail the mobile rule, while ten digits starting with 0 pass.
            Assert.False(new IsAMobileNumberValidationRule().Validate("0341").isOk);
            Assert.True(new IsAMobileNumberValidationRule().Validate("0341234567").isOk);
            // A relative path such as "hoso/a.pdf" fails the physical-path rule.
            Assert.False(new CheckPhysicalFilePath().Validate("hoso/a.pdf").isOk);
        }

        [Fact]
        public void Markup_is_neutralised_and_injection_text_flagged()
        {
            // HttpUtility mode HTML-encodes the text; the default mode removes the script element
            // and the onclick attribute and keeps the text.
            Assert.Equal("&lt;b&gt;", "<b>".XSSKiller(XSSDefenseType.HttpUtility));
            string safe = "<p onclick=\"x()\">Chào<script>alert(1)</script></p>".XSSKiller();
            Assert.DoesNotContain("script", safe);
            Assert.DoesNotContain("onclick", safe);
            Assert.Contains("Chào", safe);
            Assert.True("Nguyễn Văn An".IsSqlInjectionSafe());
            // A quote followed by DROP and a comment fails the SQL screen, and so does CREATE
            // SEQUENCE.
            Assert.False("1'; DROP TABLE Users; --".IsSqlInjectionSafe());
            Assert.False("CREATE SEQUENCE seq_hoso".IsSqlInjectionSafe());
            var card = new Card { Name = "<b>" };
            // The object overload returns the object with its string property HTML-encoded.
            Assert.Equal("&lt;b&gt;", card.XSSKiller().Name);
        }

        [Fact]
        public void Brute_force_blocks_past_threshold_except_whitelisted_and_forgets_old_failures()
        {
            // With these parameters, three failures from one IP are enough to block it.
            BruteForceGuard.SetParameters(5, 2, false, "");
            string message;
            for (int i = 0; i < 3; i++) BruteForceGuard.AddFailure("10.0.0.1", "sai mật khẩu");
            Assert.True(BruteForceGuard.IsBlocked("10.0.0.1", out message));

            // A whitelisted IP stays unblocked after the same three failures.
            BruteForceGuard.AddToWhiteList("10.0.0.2");
            for (int i = 0; i < 3; i++) BruteForceGuard.AddFailure("10.0.0.2");
            Assert.False(BruteForceGuard.IsBlocked("10.0.0.2", out message));

            // Errors passed through Log.ProcessError this way do not block the IP they name.
            for (int i = 0; i < 3; i++) Log.ProcessError("sai mã đối tác", new { }, "10.0.0.3", true);
            Assert.False(BruteForceGuard.IsBlocked("10.0.0.3", out message));

            BruteForceGuard.DurationInMin = 0;
            Assert.False(BruteForceGuard.IsBlocked("10.0.0.1", out message));
            // BruteForceGuard and Captcha keep static state, so each test puts the parameters
            // back, and the assembly attribute turns off parallel runs so tests do not see each
            // other's state.
            BruteForceGuard.SetParameters(5, 10, false, "");
        }

        [Fact]
        public void Captcha_is_asked_for_once_an_ip_is_blocked()
        {
            Captcha.SetParamBruteForce(5, 1, "secret");
            Result r;
            // The first check passes with no result; by the second call the IP is blocked, and the
            // result carries status -2 and an object that includes the site key.
            Assert.Equal("", Captcha.CheckBruteForce("10.0.0.9", "", "site-key", "secret", out r));
            Assert.Null(r);
            Assert.Equal("", Captcha.CheckBruteForce("10.0.0.9", "", "site-key", "secret", out r));
            Assert.Equal(-2, r.Status);
            Assert.Contains("site-key", Newtonsoft.Json.JsonConvert.SerializeObject(r.Object));
            BruteForceGuard.SetParameters(5, 10, false, "");
        }

        [Fact]
        public void Super_login_checks_token_and_pass_per_ip()
        {
            Assert.Equal("", SuperLogin.AddIP("tok", "pass", 7, "192.168.9.1"));
            Assert.NotEqual("", SuperLogin.AddIP("tok", "pass", 7, "192.168.9.1"));
            Assert.NotEqual("", SuperLogin.AddIP("tok", "pass", 7, "192.168.9.2", "192.168.9.1"));
            Assert.Equal("", SuperLogin.AddIP("tok", "pass", 7, "192.168.9.2"));
            int role;
            // The role id given to AddIP, 7, is read back by IP.
            Assert.Equal("", SuperLogin.GetRoleId("192.168.9.1", out role));
            Assert.Equal(7, role);
            bool ok;
            SuperLogin.IsSuperTokenAndPass("192.168.9.1", "tok", "pass", out ok);
            Assert.True(ok);
            SuperLogin.IsSuperPass("192.168.9.1", "wrong", out ok);
            Assert.False(ok);
        }

        [Fact]
        public void Step_durations_name_each_step()
        {
            var steps = new StepDurations();
            steps.Start();
            Thread.Sleep(5);
            steps.AddStep("đọc", "a.pdf");
            steps.AddStep("ghi");
            steps.Stop();
            // Each AddStep records the time since the previous mark, with an optional note in
            // brackets; steps are joined by "; " and each time has two decimals.
            Assert.Matches(@"^đọc: \d+\.\d\d ms\. \[a\.pdf\]; ghi: \d+\.\d\d ms\.$", steps.StepDurationsInfo);
            Assert.True(steps.TotalElapsed >= 5);
        }
    }
}

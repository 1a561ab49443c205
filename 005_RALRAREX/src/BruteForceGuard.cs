/*
 * Counts failed attempts per client IP in a process-wide table and reports an IP as blocked once
 * it has more failures than the threshold within the last DurationInMin minutes. AddFailure
 * records failures in a BruceForceIP entry; IsBlocked asks that entry, which first drops expired
 * failures and removes itself from the table when none remain. Whitelisted IPs are never counted
 * or blocked. All state is static, shared by every request in the process and held only in memory;
 * SetParameters also affects existing entries, since they read the thresholds at each check.
 * ShowCaptcha separately verifies a posted reCAPTCHA answer.
 */
using RALRAREX;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace RALRAREX
{
    public static class BruteForceGuard
    {
        /// <summary>
        /// Keyed by IP; each BruceForceIP receives this dictionary so it can remove itself. The
        /// arguments are concurrency level and initial capacity.
        /// </summary>
        private static ConcurrentDictionary<string, BruceForceIP> BlackList = new ConcurrentDictionary<string, BruceForceIP>(Environment.ProcessorCount * 2, 100);
        private static ConcurrentBag<string> WhiteList = new ConcurrentBag<string>();
        private static readonly object WhiteListLock = new object();
        public static int DurationInMin = 5;
        /// <summary>
        /// Blocking needs more failures than this, so with 10 the eleventh failure inside the
        /// window blocks; partner entries use ThresholdForPartner.
        /// </summary>
        public static int Threshold = 10;
        public static int ThresholdForPartner = 50;
        private static bool WriteLogToDB = false;
        public static string ReCaptchaSecretKey = "";
        public static void SetParameters(int durationInMin, int threshold, bool writeLogToDB, string reCaptchaSecretKey, int thresholdForPartner = 50)
        {
            DurationInMin = durationInMin;
            Threshold = threshold;
            WriteLogToDB = writeLogToDB;
            ReCaptchaSecretKey = reCaptchaSecretKey;
            ThresholdForPartner = thresholdForPartner;
        }
        public static void AddToWhiteList(params string[] IPs)
        {
            lock (WhiteListLock)
            {
                foreach (string ip in IPs)
                {
                    WhiteList.Add(ip);
                }
            }
        }
        public static void RemoveFromWhiteList(params string[] IPs)
        {
            lock (WhiteListLock)
            {
                foreach (string ip in IPs)
                {
                    // ConcurrentBag cannot remove a chosen item, so the bag is rebuilt without the
                    // first copy of ip; an IP added twice needs two removals.
                    List<string> remaining = WhiteList.ToList();
                    if (remaining.Remove(ip))
                        WhiteList = new ConcurrentBag<string>(remaining);
                }
            }
        }
        public static string GetWhiteList()
        {
            return string.Join(", ", WhiteList);
        }
        public static string AddFailure(string IP, string message = null, bool IsPartner = false)
        {
            string error = "";
            try
            {
                // The new BruceForceIP argument is built on every call but stored only when the IP
                // has no entry, so a later IsPartner value never changes an existing entry.
                if (WhiteList.Contains(IP)) { return ""; };
                BlackList.GetOrAdd(IP, new BruceForceIP(BlackList, IP, IsPartner)).AddFailure(message);

                // When logging is on, DBM.ExecStore's result becomes the return value, so
                // non-empty text can come from logging even though the failure was counted.
                if (WriteLogToDB)
                {
                    error = DBM.ExecStore("sp_BruteForceGuard_Insert", new
                    {
                        IP,
                        Message = message
                    });
                }
            }
            catch (Exception ex)
            {
                error = ex.ToString();
            }
            return error;
        }
        public static string RemoveBlockedIP(string IP)
        {
            try
            {
                BruceForceIP bfIP;
                // Drops the IP's whole failure history at once.
                if (!BlackList.TryRemove(IP, out bfIP))
                {
                    return "IP không tồn tại";
                }
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }
            return "";
        }
        public static bool IsBlocked(string IP, out string message)
        {
            BruceForceIP bfIP;
            return IsBlocked(IP, out bfIP, out message);
        }
        public static bool IsBlocked(string IP, out BruceForceIP bfIP, out string message)
        {
            bfIP = null;
            message = "";
            try
            {
                if (WhiteList.Contains(IP)) { return false; };

                if (!BlackList.TryGetValue(IP, out bfIP))
                {
                    return false;
                }
                if (bfIP == null)
                {
                    return false;
                }
                // Reading IsBlocked also discards expired failures and may remove the entry from
                // the table.
                return bfIP.IsBlocked;
            }
            catch (Exception ex)
            {
                // Any exception counts as blocked, with its text in message.
                message = ex.ToString();
                return true;
            }
        }
        public static string GetBlockedInfo(string IP)
        {
            BruceForceIP bfIP;
            string message;
            if (!IsBlocked(IP, out bfIP, out message))
            {
                return "IP " + IP + " is not blocked" + (string.IsNullOrEmpty(message) ? "" : ("; Error: " + message));
            }
            else
            {
                // Always shows Threshold, even for partner entries; FirstFailure and LastFailure
                // are the oldest and newest remaining failures.
                return string.Format("IP {0} is blocked (#{1}/{2}-{3}-{4}-{5})", IP, bfIP.NumOfFailures, BruteForceGuard.Threshold, BruteForceGuard.DurationInMin, bfIP.FirstFailure, bfIP.LastFailure);
            }
        }
        public static string GetBlockedInfo(out List<string> list)
        {
            list = null;
            IOrderedEnumerable<BruceForceIP> listBruceForceIPs;
            // Lists every entry, most failures first, including IPs no longer blocked, whose lines
            // say 'is not blocked'; the lookups may prune entries, but the sorted array snapshot
            // is unaffected.
            var error = GetInfo(out listBruceForceIPs);
            if (error.Length > 0) return error;
            list = new List<string>();
            foreach (var ip in listBruceForceIPs)
            {
                list.Add(GetBlockedInfo(ip.IP));
            }
            return error;
        }
        public static string GetInfo(out IOrderedEnumerable<BruceForceIP> listBruceForceIPs)
        {
            var error = "";
            listBruceForceIPs = null;
            try
            {
                // ToArray snapshots the values; the sort runs when the caller enumerates.
                listBruceForceIPs = BlackList.Values.ToArray().OrderByDescending(i => i.NumOfFailures);
            }
            catch (Exception ex)
            {
                listBruceForceIPs = null;
                error = ex.ToString();
            }
            return error;
        }
        public static string ShowCaptcha(Page page, HtmlGenericControl ReCaptcha, HttpRequest Request)
        {
            string error = "";
            try
            {
                // The control must already have a display style, otherwise ToString throws and the
                // exception text is returned. The captcha is made visible on every call, but an
                // answer is checked only when the style was already block, so the first call just
                // shows it and returns an empty string.
                string displayStyle = ReCaptcha.Style["display"].ToString();
                ReCaptcha.Attributes.Add("style", "display: block");
                if (displayStyle == "block")
                {
                    string captchaResponse = Request["g-recaptcha-response"];
                    if (string.IsNullOrWhiteSpace(captchaResponse))
                    {
                        return Log.ToMessageForUser("Bạn hãy tick vào ô dưới đây để tiếp tục");
                    }
                    string postedSecretKey = BruteForceGuard.ReCaptchaSecretKey;
                    string remoteIp = Request.UserHostAddress;
                    using WebClient client = new WebClient();
                    // Sends the secret, the posted answer and the client address to the reCAPTCHA
                    // verification service and reads its 'success' flag; on failure a script
                    // reloading the widget is registered and the error codes are returned.
                    JObject result = JObject.Parse(client.DownloadString(string.Format("https://www.google.com/recaptcha/api/siteverify?secret={0}&response={1}&remoteip={2}", HttpUtility.UrlEncode(postedSecretKey), HttpUtility.UrlEncode(captchaResponse), HttpUtility.UrlEncode(remoteIp))));
                    if (!(bool)result.SelectToken("success"))
                    {
                        Common.RegisterScript("$.getScript('https://www.google.com/recaptcha/api.js?hl=vi', function () {});", page, "CaptchaReload");
                        return "Error: " + result.SelectToken("error-codes").ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.ToString();
            }
            return error;
        }
    }
}

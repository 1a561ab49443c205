/*
 * Throttles repeated failures per IP address. Each check records a failure with BruteForceGuard.
 * Once the IP is blocked, the caller must pass a solved reCAPTCHA token, which is verified with
 * Google's siteverify service before the block is lifted.
 */
using System;
using System.Net;
using Newtonsoft.Json.Linq;

namespace RALRAREX {
    public class Captcha {
        private const string MESSAGE = "Bạn hãy tick vào ô captcha để tiếp tục";
        private const int STATUS_ERROR = -2;

        // ham api
        public static void SetParamBruteForce(int durationInMin, int threshold, string GG_RECAPTCHA_SECRETKEY) {
            // Sets BruteForceGuard's block duration in minutes, its failure threshold and the
            // secret key.
            BruteForceGuard.SetParameters(durationInMin, threshold, false, GG_RECAPTCHA_SECRETKEY);
        }

        public static string CheckBruteForce(string ip, string recaptchaResponse, string GG_RECAPTCHA_SITEKEY,
            string GG_RECAPTCHA_SECRETKEY, out Result r)
        {
            r = null;
            // Calling this counts as one failure for the IP before the block is checked.
            BruteForceGuard.AddFailure(ip);
            string mess;
            if (BruteForceGuard.IsBlocked(ip, out mess))
            {
                // Blocked with no token: r carries the site key and a message with status -2 so
                // the client can show the captcha, and the empty return means no error.
                if (string.IsNullOrWhiteSpace(recaptchaResponse))
                {
                    r = GetObjectResult(GG_RECAPTCHA_SITEKEY);
                    return "";
                }

                try
                {
                    var url = string.Format("https://www.google.com/recaptcha/api/siteverify?secret={0}&response={1}&remoteip={2}", GG_RECAPTCHA_SECRETKEY, recaptchaResponse, ip);

                    using var wc = new WebClient();
                    var verification = JObject.Parse(wc.DownloadString(url));
                    // A failed verification gives the same captcha result; a successful one
                    // removes the IP from the block list.
                    if (!(bool)verification.SelectToken("success")) {
                        r = GetObjectResult(GG_RECAPTCHA_SITEKEY);
                        return "";
                    }
                    else
                    {
                        //Unlock IP
                        BruteForceGuard.RemoveBlockedIP(ip);
                    }
                }
                catch (Exception ex)
                {
                    return ex.ToString();
                }
            }

            // mess comes from IsBlocked and is returned both when the IP was never blocked and
            // when it was just unblocked.
            return mess;
        }

        private static Result GetObjectResult(string GG_RECAPTCHA_SITEKEY)
        {
            return new { RecaptchaSitekey = GG_RECAPTCHA_SITEKEY, Message = MESSAGE }.ToResult(STATUS_ERROR);
        }
    }
}

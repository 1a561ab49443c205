/*
 * Keeps a static in-memory table that maps each client IP to an account with a token, a password
 * and a role id. AddIP fills the table. GetRoleId and the three Is… checks look up an IP and
 * report their result through an out value. The returned string holds an error message, or is
 * empty otherwise. Every check goes through Check, which compares the given token, password or
 * both with the ones stored for that IP.
 */
using System.Collections.Generic;

namespace RALRAREX {
    public static class SuperLogin {
        class OneAccount {
            public string SuperToken { get; set; }
            public string SuperPass { get; set; }
            public int RoleId { get; set; }
            public OneAccount(string SuperToken, string SuperPass, int RoleId) {
                this.SuperToken = SuperToken;
                this.SuperPass = SuperPass;
                this.RoleId = RoleId;
            }
        }
        /// <summary>
        /// The table is keyed by IP. Several IPs added in one call get equal data, but each IP gets
        /// its own OneAccount instance.
        /// </summary>
        static Dictionary<string, OneAccount> Accounts = new Dictionary<string, OneAccount>();

        /// <summary>
        /// Every IP is checked before any is added, so one IP already in the table rejects the
        /// whole call and leaves the table unchanged.
        /// </summary>
        public static string AddIP(string superToken, string superPass, int RoleId, params string[] ips) {
            foreach (var oneIp in ips) {
                if (Accounts.ContainsKey(oneIp)) {
                    return "ip (" + oneIp + ") has existed already";
                }
            }
            foreach (var oneIp in ips) {
                Accounts.Add(oneIp, new OneAccount(superToken, superPass, RoleId));
            }
            return "";
        }

        public static string GetRoleId(string ip, out int roleId) {
            roleId = -1;
            OneAccount account = null;
            if (!Accounts.TryGetValue(ip, out account)) {
                return "ip (" + ip + ") not exist";
            }
            if (account == null) {
                return "account is null";
            }
            roleId = account.RoleId;
            return "";
        }

        public static string IsSuperToken(string ip, string token, out bool ok) {
            return Check("Token", ip, token, null, out ok);
        }

        public static string IsSuperPass(string ip, string pass, out bool ok) {
            return Check("Pass", ip, null, pass, out ok);
        }

        public static string IsSuperTokenAndPass(string ip, object token, object pass, out bool ok) {
            return Check("TokenAndPass", ip, token, pass, out ok);
        }

        private static string Check(string type, string ip, object token, object pass, out bool ok) {
            ok = false;
            if ((type == null) || ((type != "Token") && (type != "Pass") && (type != "TokenAndPass"))) {
                return "type is not supported";
            }
            if (string.IsNullOrWhiteSpace(ip)) {
                return "ip is null or empty";
            }
            // An unknown IP is not reported as an error. The message is empty but ok stays false,
            // so callers must read ok and not rely on the message.
            if (!Accounts.ContainsKey(ip)) {
                return "";
            }
            OneAccount account = null;
            if (!Accounts.TryGetValue(ip, out account)) {
                return "Cannot get account";
            }
            if (account == null) {
                return "account is null";
            }
            if ((type == "Token") || (type == "TokenAndPass")) {
                if (token == null) {
                    return "token is null";
                }
                if (!token.ToString().Equals(account.SuperToken)) {
                    return "token is not SuperToken";
                }
            }
            if ((type == "Pass") || (type == "TokenAndPass")) {
                if (pass == null) {
                    return "pass is null";
                }
                // A wrong password also returns an empty message with ok false, while a wrong
                // token returns a message. For TokenAndPass the token is compared first, so a bad
                // token gives its own message even when the password is wrong too.
                if (!pass.ToString().Equals(account.SuperPass)) {
                    return "";
                }
            }
            ok = true;
            return "";
        }
    }
}

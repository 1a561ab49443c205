/*
 * The failures ValidateOne collected for one property, under the name shown to the user. The
 * messages join into one text, and CB1 or CB2 failures are told by the rule that failed.
 */
using System.Collections.Generic;
using System.Linq;

namespace RALRAREX.DataValidator
{
    public class ValidationResults : List<Result>
    {
        public string ShowName { get; set; }

        public ValidationResults(string showName)
        {
            ShowName = showName;
        }

        /// <summary>
        /// "" when nothing failed, else the show name and one message a line. The text for the
        /// log also tags each message with the severity of its rule.
        /// </summary>
        public string ToErrorMessage(bool forUser)
        {
            if (Count == 0) return "";
            var lines = this.Select(r => (forUser || r.Rule == null ? "" : "[CB" + r.Rule.ruleType + "] ") + r.Object);
            return ShowName + ": " + string.Join("\r\n", lines);
        }

        public bool HasCB1()
        {
            return this.Any(r => r.Rule != null && r.Rule.isCB1());
        }

        public bool HasCB2()
        {
            return this.Any(r => r.Rule != null && r.Rule.isCB2());
        }
    }
}

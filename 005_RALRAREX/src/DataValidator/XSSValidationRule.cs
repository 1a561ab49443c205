/*
 * Rejects text that contains one of a fixed list of HTML tags, with or without attributes, or an
 * event-handler attribute on any tag. ValidateOne runs this rule on every
 * string value before the registered rules.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;


namespace RALRAREX.DataValidator
{
    public class XSSValidationRule : ValidationRule
    {
        
        private string[] badWords = { @"<\s*/?\s*(script|a|object|applet)\b[^>]*>", @"<\w[^>]*\son\w+\s*=" };
        public XSSValidationRule(int ruleType=RuleTypeCB1) : base(ruleType, "Chứa nội dung không hợp lệ (XSS)")
        {
           
        }
        
        public override Result Validate(object o)
        {
            if (o == null)
            {
                return "object is null".GetResultError();
            }

            // Lower-casing lets "<SCRIPT>" match. Each pattern is searched for, and the text it
            // matched is shown.
            string x = o.ToString().ToLower();
            foreach(string bw in badWords)
            {
                Match m = Regex.Match(x, bw);
                if (m.Success)
                {
                    return string.Format("Chứa nội dung không hợp lệ (XSS: \"{0}\")", m.Value).GetResultError();
                }
            }
            
            return Result.ResultOk;
        }


    }
}

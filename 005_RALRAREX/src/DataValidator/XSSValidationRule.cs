/*
 * Rejects text that contains one of a fixed list of HTML tags. ValidateOne runs this rule on every
 * string value before the registered rules.
 */
using System;
using System.Linq;


namespace RALRAREX.DataValidator
{
    public class XSSValidationRule : ValidationRule
    {
        
        private string[] badWords = { "<script>", "</script>", "<a>", "</a>", "<object>", "</object>", "<applet>", "</applet>" };
        public XSSValidationRule(int ruleType=RuleTypeCB1) : base(ruleType, "Chứa nội dung không hợp lệ (XSS)")
        {
           
        }
        
        public override Result Validate(object o)
        {
            if (o == null)
            {
                return "object is null".GetResultError();
            }

            // Lower-casing lets "<SCRIPT>" match. The check is a plain substring search for each
            // listed tag.
            string x = o.ToString().ToLower();
            foreach(string bw in badWords)
            {
                if (x.Contains(bw))
                {
                    return string.Format("Chứa nội dung không hợp lệ (XSS: \"{0}\")", bw).GetResultError();
                }
            }
            
            return Result.ResultOk;
        }


    }
}

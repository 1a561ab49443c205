/*
 * Gives every rule a severity level, a message and one Validate method that returns a Result for a
 * single value. isCB1 and isCB2 compare ruleType against the constants.
 */
namespace RALRAREX.DataValidator
{
    public abstract class ValidationRule
    {
        public const int RuleTypeCB0=0;// can be a warning
        public const int RuleTypeCB1=1; // Dieu kien bat buoc
        public const int RuleTypeCB2=2; // du lieu dung loi, can alert

        

        public int ruleType { get; set; }
        public string Message { get; set; }

        public ValidationRule(int ruleType, string msg)
        {
            this.ruleType = ruleType;
            this.Message = msg;
        }

        public abstract Result Validate(object o);

        /// <summary>
        /// Derived rules embed this text in their errors, so rewriting Message changes what
        /// ToString returns.
        /// </summary>
        public override string ToString()
        {
            return Message;
        }
        public bool isCB1()
        {
            return ruleType == ValidationRule.RuleTypeCB1;
        }
        public bool isCB2()
        {
            return ruleType == ValidationRule.RuleTypeCB2;
        }


    }

}

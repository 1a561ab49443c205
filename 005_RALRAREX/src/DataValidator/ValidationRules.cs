/*
 * Holds the rules that DataValidator attaches to property names. Each rule turns one object into
 * text with ToString and returns a Result: Result.ResultOk on success, or an error carrying the
 * rule's Message or a more specific text. Most rules test the text against an allowed character
 * set through DataValidator.AllChar or HasChar, or against prefixes, lengths or a regular
 * expression. A few parse numbers, GUIDs or URIs. A null object fails every rule except
 * LengthInRangeValidationRule with a zero minimum. The account rule calls back into
 * DataValidator.Validate, so it uses the same registry.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;


namespace RALRAREX.DataValidator
{
    public class IsAHomePhoneNumberValidationRule : ValidationRule
    {
        
        private string check = "0123456789+()";
        public IsAHomePhoneNumberValidationRule(int ruleType=RuleTypeCB1) : base(ruleType, "Không phải số điện thoại nhà riêng")
        {
           
        }
        
        public override Result Validate(object o)
        {
            if (o == null)
            {
                return "object is null".GetResultError();
            }

            string x = o.ToString();
            // Allows only digits, '+', '(' and ')', with no check on where '+' or the brackets
            // appear. Length 10–14 is enforced by the registry's length rule, and an empty string
            // passes here.
            if (DataValidator.AllChar(x, check))
            {
                return Result.ResultOk;
            }
            return this.GetResultError();
        }
    }
    public class IsAMobileNumberValidationRule : ValidationRule
    {

        private string check = "0123456789";
        public IsAMobileNumberValidationRule(int ruleType = RuleTypeCB1) : base(ruleType, "Không phải số điện thoại di động")
        {

        }

        public override Result Validate(object o)
        {
            if (o == null)
            {
                return "object is null".GetResultError();
            }

            string x = o.ToString();
            // After a digits-only test, prefixes decide. 01, 020, 021, 023, 024, 026 and 028 pass
            // only at 11 digits. 032–039, 056, 058, 059, 070, 076–079, any 08 or 09 number, and
            // 043 or 052, pass only at 10 digits. Examples: "0912345678" passes, "09123456789"
            // and "08312345678" fail.
            if (DataValidator.AllChar(x, check))
            {
                if (((x.StartsWith("01") || x.StartsWith("028") || x.StartsWith("023") || x.StartsWith("024") || x.StartsWith("026") || x.StartsWith("020") || x.StartsWith("021")) && x.Length == 11) || ((x.StartsWith("032") || x.StartsWith("033") || x.StartsWith("034") || x.StartsWith("035") || x.StartsWith("036") || x.StartsWith("037") || x.StartsWith("038") || x.StartsWith("039") || x.StartsWith("070") || x.StartsWith("079") || x.StartsWith("077") || x.StartsWith("076") || x.StartsWith("078") || x.StartsWith("083") || x.StartsWith("084") || x.StartsWith("085") || x.StartsWith("081") || x.StartsWith("082") || x.StartsWith("056") || x.StartsWith("058") || x.StartsWith("059") || x.StartsWith("08") || x.StartsWith("09") || x.StartsWith("043") || x.StartsWith("052")) && x.Length == 10))
                    return Result.ResultOk;
            }
            
            return this.GetResultError();
        }
    }
    public class IsACMTValidationRule : ValidationRule
    {

        private string check = "0123456789";
        public IsACMTValidationRule(int ruleType = RuleTypeCB1) : base(ruleType, "Không phải số chứng minh thư")
        {

        }

        public override Result Validate(object o)
        {
            if (o == null)
            {
                return "object is null".GetResultError();
            }

            string x = o.ToString();
            // Digits only; the 9–12 length comes from the registry, and an empty string passes
            // here.
            if (DataValidator.AllChar(x, check))
            {
                return Result.ResultOk;
            }
            return this.GetResultError();
        }
    }
    public class IsAMSTValidationRule : ValidationRule
    {

        private string check = "0123456789-";
        public IsAMSTValidationRule(int ruleType = RuleTypeCB1) : base(ruleType, "Không phải Mã số thuế")
        {

        }

        public override Result Validate(object o)
        {
            if (o == null)
            {
                return "object is null".GetResultError();
            }
            string x = o.ToString();
            if (DataValidator.AllChar(x, check))
            {
                // Requires at most one '-', not at the start or end, and a length of 0, 10, 13 or
                // 14. "0101234567" and "0101234567-001" pass. A 9-digit value fails here even
                // though the registry's 9–14 length rule allows it.
                if(x.Count(i=>i=='-') <= 1 && !x.StartsWith("-") && !x.EndsWith("-"))
                if (x.Length == 0 || x.Length == 10 || x.Length == 13 || x.Length == 14)
                {
                        return Result.ResultOk;
                    }
            }
            // Rewrites Message on this shared instance so the error names the value. The text
            // stays on the rule afterwards, and ToString returns it until the next failure.
            Message = string.Format("\"{0}\" không phải Mã số thuế hợp lệ",x);
            return this.GetResultError();
        }
    }
    public class IsAMNSValidationRule : ValidationRule
    {

        private string check = "0123456789";
        public IsAMNSValidationRule(int ruleType = RuleTypeCB1) : base(ruleType, "Không phải Mã số đơn vị quan hệ ngân sách")
        {

        }

        public override Result Validate(object o)
        {
            if (o == null)
            {
                return "object is null".GetResultError();
            }
            string x = o.ToString();
            if (DataValidator.AllChar(x, check))
            {
                // Digits only, and a length of exactly 0 or 7: "1234567" passes, "123456" fails.
                if (x.Length == 0 || x.Length == 7)
                {
                    return Result.ResultOk;
                }
            }
            Message = string.Format("\"{0}\" không phải Mã số đơn vị quan hệ ngân sách", x);
            return this.GetResultError();
        }
    }
    public class IsAMST_MNSValidationRule : ValidationRule
    {

        private string check = "0123456789-";
        public IsAMST_MNSValidationRule(int ruleType = RuleTypeCB1) : base(ruleType, "Không phải Mã số thuế hoặc Mã số đơn vị quan hệ ngân sách")
        {

        }

        public override Result Validate(object o)
        {
            if (o == null)
            {
                return "object is null".GetResultError();
            }
            string x = o.ToString();
            if (DataValidator.AllChar(x, check))
            {
                // Combines both formats: the same hyphen rules as IsAMSTValidationRule, with
                // lengths 0, 7, 9, 10, 13 or 14. A 7-character hyphenated value such as "123-456"
                // also passes.
                if (x.Count(i => i == '-') <= 1 && !x.StartsWith("-") && !x.EndsWith("-"))
                    if (x.Length == 0 || x.Length == 9 || x.Length == 10 || x.Length == 13 || x.Length == 14|| x.Length == 7)
                    {
                        return Result.ResultOk;
                    }
            }
            Message = string.Format("\"{0}\" Không phải Mã số thuế hoặc Mã số đơn vị quan hệ ngân sách", x);
            return this.GetResultError();
        }
    }



    public class IsEmailValidationRule : ValidationRule
    {
        Regex regexItem = new Regex("^(?(\")(\".+?(?<!\\\\)\"@)|(([0-9a-z]((\\.(?!\\.))|[-!#\\$%&'\\*\\+/=\\?\\^`\\{\\}\\|~\\w])*)(?<=[0-9a-z])@))(?(\\[)(\\[(\\d{1,3}\\.){3}\\d{1,3}\\])|(([0-9a-z][-0-9a-z]*[0-9a-z]*\\.)+[a-z0-9][\\-a-z0-9]{0,22}[a-z0-9]))$", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
        public IsEmailValidationRule(int ruleType=RuleTypeCB1) : base(ruleType, "Không phải email hợp lệ")
        {
          
        }
        
        public override Result Validate(object o)
        {
            if (o == null)
            {
                return "Email is null".GetResultError();
            }
            if (regexItem.IsMatch(o.ToString()))
                return Result.ResultOk;
             return this.GetResultError();

        }


    }

    public class EmptyValidationRule : ValidationRule
    {
        public EmptyValidationRule(int ruleType=RuleTypeCB1) : base(ruleType, "Giá trị không rỗng")
        {

        }

        public override Result Validate(object o)
        {
            if (o == null)
            {
                return "Giá trị là null".GetResultError();
            }
            // Passes only on exactly empty text; null is reported as an error, not as empty.
            if (o.ToString() == "")
                return Result.ResultOk;
            return this.GetResultError();

        }
    }


    public class NotEmptyValidationRule : ValidationRule
    {
        public NotEmptyValidationRule(int ruleType=RuleTypeCB1) : base(ruleType, "Giá trị là rỗng")
        {
           
        }
        public override Result Validate(object o)
        {
            if (o == null)
            {
                return "object is null".GetResultError();
            }
            // Compares with "" without trimming, so a value made only of spaces passes.
            if (o.ToString() != "")
                return Result.ResultOk;
            return this.GetResultError();

        }
    }

    public class RequiredValidationRule : ValidationRule
    {
        public RequiredValidationRule(int ruleType=RuleTypeCB1) : base(ruleType, "là trường bắt buộc")
        {
            
        }
     
        public override Result Validate(object o)
        {
            if (o == null)
            {
                // A null value returns this rule's Message as the error text; empty text fails the
                // same way as in NotEmptyValidationRule.
                return ToString().GetResultError();
            }
            if (o.ToString() != "")
                return Result.ResultOk;
            return this.GetResultError();

        }
    }

    public class HasABlankCharacterValidationRule : ValidationRule
    {
        Regex regexItem = new Regex(@"^[ ]*$");
        public HasABlankCharacterValidationRule(int ruleType=RuleTypeCB1) : base(ruleType, "Không có ký tự trắng")
        {
          
        }

        public override Result Validate(object o)
        {
            if (o == null)
            {
                return "object is null".GetResultError();
            }

            // Needs at least one ordinary space; tabs don't count, so a one-word name such as "An"
            // fails.
            if (DataValidator.HasChar(o.ToString(), " "))
            {
                return Result.ResultOk;
            }
            return this.GetResultError();

        }

    }

    public class MoreThan4WordsValidationRule : ValidationRule
    {

        public MoreThan4WordsValidationRule(int ruleType=RuleTypeCB1) : base(ruleType, "Nhiều hơn 4 từ")
        {
           
        }
        

        public override Result Validate(object o)
        {
            if (o == null)
            {
                return "object is null".GetResultError();
            }

            
           
            string s = o.ToString();
            int c = 0;
            // Counts space characters and fails at the fourth one, so four single-spaced words
            // pass and five fail. Double spaces count twice: "Lê  Văn  An" has four spaces and
            // fails.
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == ' ')
                {
                    c++;
                    if (c >= 4)
                        return this.GetResultError(); 
                   
                }
            }
            return Result.ResultOk;
        }



    }
    public class NoSpecialCharacterValidationRule : ValidationRule
    {

        string check = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ" +
    "abcdefghijklmnopqrstuvwxyz" +
    "ÀÁÂÃÈÉÊÌÍÒÓÔÕÙÚÝ" +
    "àáâãèéêìíòóôõùúý" +
    "ĂăĐđĨĩŨũƠơƯư" +
    "ẠạẢảẤấẦầẨẩẪẫẬậẮắẰằẲẳẴẵẶặẸẹẺẻẼẽẾếỀềỂểỄễỆệỈỉỊịỌọỎỏỐốỒồỔổỖỗỘộỚớỜờỞởỠỡỢợỤụỦủỨứỪừỬửỮữỰựỲỳỴỵỶỷỸỹ- ";
        public NoSpecialCharacterValidationRule(int ruleType = RuleTypeCB1) : base(ruleType, "Có ký tự đặc biệt")
        {

        }

        public override Result Validate(object o)
        {
            if (o == null)
            {
                return "object is null".GetResultError();
            }

            // Every character must be a digit, an ASCII letter, one of the listed Vietnamese
            // letters, '-' or a space. "Nguyễn Văn A." fails because of the dot.
            if(!DataValidator.AllChar(o.ToString(), check))
            {
                return this.GetResultError();
            }


            return Result.ResultOk;
        }
    }
    public class NoSpecialCharacterExtensionValidationRule : ValidationRule
    {

        string check = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ" +
    "abcdefghijklmnopqrstuvwxyz" +
    "ÀÁÂÃÈÉÊÌÍÒÓÔÕÙÚÝ" +
    "àáâãèéêìíòóôõùúý" +
    "ĂăĐđĨĩŨũƠơƯư" +
    "ẠạẢảẤấẦầẨẩẪẫẬậẮắẰằẲẳẴẵẶặẸẹẺẻẼẽẾếỀềỂểỄễỆệỈỉỊịỌọỎỏỐốỒồỔổỖỗỘộỚớỜờỞởỠỡỢợỤụỦủỨứỪừỬửỮữỰựỲỳỴỵỶỷỸỹ-_.,$/\\ ";
        public NoSpecialCharacterExtensionValidationRule(int ruleType = RuleTypeCB1) : base(ruleType, "Có ký tự đặc biệt")
        {

        }

        public override Result Validate(object o)
        {
            if (o == null)
            {
                return "object is null".GetResultError();
            }

            // The allowed set is the same as NoSpecialCharacterValidationRule plus '_', '.', ',',
            // '$', '/' and backslash, so "a_b/c.d" passes.
            if (!DataValidator.AllChar(o.ToString(), check))
            {
                return this.GetResultError();
            }


            return Result.ResultOk;
        }
    }

    public class AllUppercaseCharactersValidationRule : ValidationRule
    {
        public AllUppercaseCharactersValidationRule(int ruleType = RuleTypeCB1) : base(ruleType, "Có ký tự viết thường")
        {
        }

        public override Result Validate(object o)
        {
            if (o == null)
            {
                return "object is null".GetResultError();
            }
           

            string s = o.ToString();
            // ToUpper uses the current culture. Characters without case pass, so "ABC-123" passes,
            // and so does an empty string.
            if (s.ToUpper() == s)
            {
                return Result.ResultOk;
            }
            return this.GetResultError();
        }

    }
    public class AllABC09CharactersValidationRule : ValidationRule
    {
        string check = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        public AllABC09CharactersValidationRule(int ruleType = RuleTypeCB1) : base(ruleType, "Có ký tự không phải là A-Z, a-z, 0-9")
        {
        }

        public override Result Validate(object o)
        {
            if (o == null)
            {
                return "object is null".GetResultError();
            }

            
            // ASCII letters and digits only: a space or a Vietnamese letter fails, and an empty
            // string passes.
            if (DataValidator.AllChar(o.ToString(), check))
            {
                return Result.ResultOk;
            }
            return this.GetResultError();
        }

    }

    public class HasALowercaseCharacterValidationRule: ValidationRule
    {
        string check = "abcdefghijklmnopqrstuvwxyz" +
            "àáâãèéêìíòóôõùúăđĩũơưăạảấầẩẫậắằẳẵặẹẻẽềềểễệỉịọỏốồổỗộớờởỡợụủứừửữựỳỵỷỹ";
        public HasALowercaseCharacterValidationRule(int ruleType = RuleTypeCB1) : base(ruleType, "Không có ký tự viết thường (tất cả đều viết hoa)")
        {
        }

        public override Result Validate(object o)
        {
            if (o == null)
            {
                return "object is null".GetResultError();
            }


            // "NGUYỄN VĂN AN" has no listed lowercase letter and fails. In the name rules this
            // rule is registered as CB2.
            if (DataValidator.HasChar(o.ToString(), check))
            {
                return Result.ResultOk;
            }
            return this.GetResultError();
        }

    }

    public class HasAVietnameseCharacterValidationRule : ValidationRule
    {
        string vietnameseChars = "ÀÁÂÃÈÉÊÌÍÒÓÔÕÙÚĂĐĨŨƠàáâãèéêìíòóôõùúăđĩũơƯĂẠẢẤẦẨẪẬẮẰẲẴẶẸẺẼẾỀỂưăạảấầẩẫậắằẳẵặẹẻẽếềểỄỆỈỊỌỎỐỒỔỖỘỚỜỞỠỢỤỦỨỪễệỉịọỏốồổỗộớờởỡợụủứừỬỮỰỲỴÝỶỸửữựýỳỵỷỹ";
        public HasAVietnameseCharacterValidationRule(int ruleType = RuleTypeCB1) : base(ruleType, "Không có ký tự Việt")
        {
        }

        public override Result Validate(object o)
        {
            if (o == null)
            {
                return "object is null".GetResultError();
            }

            string s = o.ToString();
            for (int i = 0; i < s.Length; i++)
            {
                // Stops at the first character found in vietnameseChars. Plain-ASCII text such as
                // "Nguyen Van An" has none and fails.
                if (vietnameseChars.IndexOf(s[i]) >=0)
                {
                    return Result.ResultOk;
                }
            }
            return this.GetResultError();
        }

    }

    public class LengthInRangeValidationRule : ValidationRule
    {
        public long min { get; set; }
        public long max { get; set; }
        /// <summary>
        /// The message is fixed here from the bounds. If min equals max, it states the exact
        /// length. A non-zero min gives a from–to range, and a min of 0 gives a maximum only. For
        /// example, (10, 11) gives "cần dài từ 10 đến 11 ký tự".
        /// </summary>
        public LengthInRangeValidationRule(int min, int max, int ruleType=RuleTypeCB1)
            : base(ruleType, (min==max?string.Format("cần dài đúng {0} ký tự", min):(min != 0 ? string.Format("cần dài từ {0} đến {1} ký tự", min, max) : string.Format("chỉ được dài tối đa {0} ký tự",  max))))
        {
            this.min = min;
            this.max = max;

        }

      
       

        public override Result Validate(object o)
        {
            if (o == null)
            {
                // Null counts as length 0: it is an error when min is above 0 and a pass when min
                // is 0.
                if(min>0)
                    return "không được để trống !".GetResultError();
                return Result.ResultOk;
            }
            // Only leading and trailing spaces are trimmed, not tabs. For example, " 0912345678 "
            // counts as 10 characters and passes (10, 11).
            int le = o.ToString().TrimStart(' ').TrimEnd(' ').Length;
            if (le < min || le > max)
            {
                // The text starts with this rule's Message, through ToString, followed by the
                // original untrimmed value.
                return string.Format("{0}, giá trị \"{1}\" không hợp lệ", this, o).GetResultError();
            }
            return Result.ResultOk;

        }
    }

    public class InRangeValidationRule : ValidationRule
    {
        public const int TypeInt = 1;
        public const int TypeLong = 2;
        public const int TypeFloat = 3;
        public int type { get; set; }
        public long minInt { get; set; }
        public long maxInt { get; set; }

        public long minLong { get; set; }
        public long maxLong { get; set; }

        public float minFloat { get; set; }
        public float maxFloat { get; set; }


        /// <summary>
        /// The overload chosen at the call site sets type, and type decides which parser and which
        /// pair of bounds are used.
        /// </summary>
        public InRangeValidationRule(int min, int max, int ruleType=RuleTypeCB1)
            : base(ruleType, "Không phải là số")
        {
            type = TypeInt;
            minInt = min;
            maxInt = max;
          

        }
        public InRangeValidationRule(long min, long max, int ruleType=RuleTypeCB1)
          : base(ruleType, "Không phải là số")
        {
            type = TypeLong;
            minLong = min;
            maxLong = max;


        }
        public InRangeValidationRule( float min, float max, int ruleType=RuleTypeCB1)
          : base(ruleType, "Không phải là số")
        {
            type = TypeFloat;
            minFloat = min;
            maxFloat = max;

        }
      


        public override Result Validate(object o)
        {
            if (o == null)
            {
                return "object is null".GetResultError();
            }

            int ii = 0;
            long ll = 0;
            float ff = 0;
            string s = o.ToString();
            // The value's text is parsed rather than cast, so the string "42" and the int 42
            // behave alike. Any parse failure is reported as not a number, including an int
            // overflow such as "3000000000".
            try
            {
                switch (type)
                {
                    case TypeInt:
                        ii = int.Parse(s);
                        break;
                    case TypeLong:
                        ll = long.Parse(s);
                        break;
                    case TypeFloat:
                        // float.Parse follows the current culture, so the accepted decimal
                        // separator depends on it.
                        ff = float.Parse(s);
                        break;
                    default:
                        return "type is unknown".GetResultError();


                }


            }
            catch { return string.Format("\"{0}\" không phải là số (type: {1})", s, type).GetResultError(); }

            string checkString;
            bool violation;
            switch (type)
            {
                case TypeInt:
                    violation = ii < minInt || ii > maxInt;
                    checkString = string.Format("từ {0} đến {1}", minInt, maxInt);
                    break;
                case TypeLong:
                    violation = ll < minLong || ll > maxLong;
                    checkString = string.Format("từ {0} đến {1}", minLong, maxLong);
                    break;
                case TypeFloat:
                    violation = ff < minFloat || ff > maxFloat;
                    checkString = string.Format("từ {0} đến {1}", minFloat, maxFloat);
                    break;
                default:
                    // type has a public setter, so a value other than the three constants ends up
                    // here.
                    return string.Format("Type ({0}) không được hỗ trợ",type).GetResultError();



            }

            // Both bounds are inclusive. AccountID "1000000" passes, while "1000001" fails and the
            // message states the range 0 to 1000000.
            if (violation)
                return ("Giá trị (" + s + ") không hợp lệ. Giá trị hợp lệ cần trong khoảng " + checkString).GetResultError();
            return Result.GetResultOk(null);

        }
    }

    public class CheckGUIDValidationRule : ValidationRule
    {
        public long min { get; set; }
        public long max { get; set; }
        public CheckGUIDValidationRule( int ruleType = RuleTypeCB1)
            : base(ruleType, "Không phải GUID")
        {
            

        }



        public override Result Validate(object o)
        {
            if (o == null)
            {
                return "object is null".GetResultError();
            }
            try
            {
                // Validity is whatever the Guid(string) constructor accepts, for example with or
                // without hyphens or braces. The FormatException it throws, also on an empty
                // string, becomes this rule's error.
                new Guid(o.ToString());
            }
            catch (Exception)
            {
                return this.GetResultError();
            }
            return Result.ResultOk;

        }
    }

    public class CheckPhysicalFilePath : ValidationRule
    {
        public CheckPhysicalFilePath(int ruleType = RuleTypeCB1)
            : base(ruleType, "Không đúng định dạng PhysicalFilePath")
        {
        }
        public override Result Validate(object o)
        {
            if (o == null)
            {
                return "FilePath is null".GetResultError();
            }
            string p = o as string;
            // Only string values are checked; any other type fails, even if its text is a path.
            if (p == null)
                return this.GetResultError();

            if (!Uri.TryCreate(p, UriKind.RelativeOrAbsolute, out Uri u))
                return this.GetResultError();
            if (!u.IsAbsoluteUri || !u.IsFile)
                return this.GetResultError();

            return Result.ResultOk;
         }
    }
    public class CheckAccountValidationRule : ValidationRule
    {
        public CheckAccountValidationRule(int ruleType) : base(ruleType, "Tài khoản (Account) không hợp lệ")
        {
        }

        public override Result Validate(object o)
        {
            if (o == null)
            {
                return "object is null".GetResultError();
            }
            LoginAccount account = o as LoginAccount;
            if (account == null)
            {
                return "Account is null".GetResultError();
            }
            // Each field is wrapped in an anonymous object whose property name matches a registry
            // key. This gives it the UserName or Password rules plus the markup screen. Failures
            // come back as one joined message.
            string msg = DataValidator.Validate(new { UserName = account.UserName }).ToErrorMessage();
            if (msg.Length > 0)
                return msg.GetResultError();
            msg = DataValidator.Validate(new { Password = account.Password }).ToErrorMessage();
            if (msg.Length > 0)
                return msg.GetResultError();
            // Rejects a password that contains any substring of the user name that is two or more
            // characters long, trying every length at every start position. For example, user
            // "anna" fails with password "Xy@nn123" because of "nn". The comparison is
            // case-sensitive, and a one-character name is never compared.
            int l = account.UserName.Length;
            string a = "";
            for (int i = 2; i <= l; i++)
            {
                for (int j = 0; j <= l - i; j++)
                {
                    a = account.UserName.Substring(j, i);
                    if (account.Password.Contains(a))
                        return "Password không được chứa thông tin người dùng".GetResultError();
                }

            }
            return Result.ResultOk;
        }
    }
    public class CheckPasswordValidationRule : ValidationRule
    {
        public CheckPasswordValidationRule(int ruleType) : base(ruleType, "Mật khẩu không hợp lệ (Mật khẩu phải có ít nhất 8 ký tự, bao gồm ít nhất một chữ in hoa, ít nhất một chữ thường, ít nhất một chữ số và ít nhất 1 ký tự đặc biệt)")
        {
        }

        public override Result Validate(object o)
        {
            if (o == null)
            {
                return "object is null".GetResultError();
            }
            // Non-string values fail with their own message before PasswordPolicy.IsValid decides;
            // the requirements text set in the constructor is this rule's Message.
            string password = o as string;
            if (password == null)
            {
                return "Password is null".GetResultError();
            }
           
            if (!PasswordPolicy.IsValid(password, 8, 1, 1, 1, 1)) return this.GetResultError();

            return Result.ResultOk;
        }
    }
   


}

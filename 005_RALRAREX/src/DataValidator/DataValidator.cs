/*
 * Keeps one shared registry that maps a property name to the rules that check it, fills it once
 * with built-in rules, and runs those rules over an object's public properties. Validate reads
 * each property by reflection and passes its name, display name and value to ValidateOne.
 * ValidateOne first screens string values with XSSValidationRule, then runs every registered rule
 * and keeps each failure. Extension methods turn the resulting list into text or test it for CB1
 * or CB2 failures. The registry is static, so rules added or replaced at run time affect every
 * caller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;


namespace RALRAREX.DataValidator
{
    public static class DataValidator
    {
        public static int MinEmailLength = 5;
        public static int MaxEmailLength = 100;

        /// <summary>
        /// Keys are exact, case-sensitive property names. Aliases get separate entries that hold
        /// the same rule instances, so any state a rule keeps, such as a rewritten Message, shows
        /// under every alias.
        /// </summary>
        static ConcurrentDictionary<string, ConcurrentBag<ValidationRule>> validators = new ConcurrentDictionary<string, ConcurrentBag<ValidationRule>>();

        /// <summary>
        /// Runs once, before the class is first used. For example, FullName "Nguyễn Văn An" passes
        /// every rule: it is non-empty and 13 characters long, has only letters and spaces,
        /// contains lowercase letters and a space, has a Vietnamese letter, and has only 2 spaces.
        /// </summary>
        static DataValidator()
        {
            // The int literals select the int overload, so values are parsed with int.Parse.
            // "1000001" parses but is out of range.
            AddRules(new string[] { "AccountID", "UserID" }, new InRangeValidationRule(0, 1000000));
            // The value checked under this key must be a LoginAccount object, not a string.
            AddRules("Account",new CheckAccountValidationRule(ValidationRule.RuleTypeCB1));
            AddRules("Password", new CheckPasswordValidationRule(ValidationRule.RuleTypeCB1));
            AddRules("UserName", new LengthInRangeValidationRule(1,128));
            AddRules(new string[] { "HoTen", "FullName", "HoVaTen" }, new NotEmptyValidationRule(ValidationRule.RuleTypeCB1), new LengthInRangeValidationRule(3, 128), new NoSpecialCharacterValidationRule(ValidationRule.RuleTypeCB1), new HasALowercaseCharacterValidationRule(ValidationRule.RuleTypeCB2), new HasABlankCharacterValidationRule(ValidationRule.RuleTypeCB2), new HasAVietnameseCharacterValidationRule(ValidationRule.RuleTypeCB2), new MoreThan4WordsValidationRule(ValidationRule.RuleTypeCB2));
            AddRules(new string[] { "DT", "ĐT","HomePhone","Phone" }, new NotEmptyValidationRule(ValidationRule.RuleTypeCB1), new LengthInRangeValidationRule(10, 14), new IsAHomePhoneNumberValidationRule());
            AddRules(new string[] { "DTDD", "ĐTDĐ", "Mobile" }, new NotEmptyValidationRule(ValidationRule.RuleTypeCB1), new LengthInRangeValidationRule(10, 11), new IsAMobileNumberValidationRule());
            AddRules(new string[] { "CMT" }, new NotEmptyValidationRule(ValidationRule.RuleTypeCB1), new LengthInRangeValidationRule(9, 12), new IsACMTValidationRule());
            AddRules(new string[] { "HoChieu", "Passport" }, new NotEmptyValidationRule(ValidationRule.RuleTypeCB1), new LengthInRangeValidationRule(8, 10), new NoSpecialCharacterValidationRule(ValidationRule.RuleTypeCB1));
            AddRules(new string[] { "Email" }, new NotEmptyValidationRule(ValidationRule.RuleTypeCB1), new LengthInRangeValidationRule(6, 128), new IsEmailValidationRule(ValidationRule.RuleTypeCB1));
            AddRules(new string[] { "MST", "MaSoThue" }, new NotEmptyValidationRule(ValidationRule.RuleTypeCB1), new LengthInRangeValidationRule(9, 14), new IsAMSTValidationRule(ValidationRule.RuleTypeCB1));
            AddRules(new string[] { "MDV", "MaDonVi" }, new NotEmptyValidationRule(ValidationRule.RuleTypeCB1), new LengthInRangeValidationRule(6, 7), new NoSpecialCharacterValidationRule(ValidationRule.RuleTypeCB1));
            AddRules(new string[] { "ObjectGUID", "GUID" }, new CheckGUIDValidationRule(ValidationRule.RuleTypeCB1));
            AddRules(new string[] { "FilePath", "PhysicalFilePath","URL" }, new CheckPhysicalFilePath(ValidationRule.RuleTypeCB1));
            AddRules(new string[] { "FileName" }, new LengthInRangeValidationRule(1, 128));
            AddRules("OTP", new LengthInRangeValidationRule(6, 6));
        }

        /// <summary>
        /// Add rules
        /// </summary>
        public static void AddRules(string pName, params ValidationRule[] rules)
        {
            AddOnePropertyName(pName, false, rules);

        }

        /// <summary>
        /// Add rules
        /// </summary>
        public static void AddRules(string[] propertyNames, params ValidationRule[] rules)
        {
            foreach (var pN in propertyNames)
                AddOnePropertyName(pN, false, rules);
        }

        /// <summary>
        /// Change rules
        /// </summary>
        public static void ChangeRules(string pName, params ValidationRule[] rules)
        {
            // Replaces the rules stored under the name instead of appending to them.
            AddOnePropertyName(pName, true, rules);
        }

        /// <summary>
        /// Change rules
        /// </summary>
        public static void ChangeRules(string[] propertyNames, params ValidationRule[] rules)
        {
            foreach (var pN in propertyNames)
                AddOnePropertyName(pN, true, rules);
        }

    


        /// <summary>
        /// Blank names are ignored. If isChange is set and the name already has rules, a new empty
        /// bag replaces the old one and the given rules go into it. Otherwise the rules are
        /// appended to the existing bag, or to a newly created one.
        /// </summary>
        public static void AddOnePropertyName(string propertyName, bool isChange, params ValidationRule[] rules)
        {
            if (string.IsNullOrWhiteSpace(propertyName)) return;

            // One registration at a time, so a replacement and an append for the same name do not
            // interleave.
            lock (validators)
            {
                // The new bag is built on every call, but GetOrAdd stores it only when the name is
                // not yet present.
                var bag = validators.GetOrAdd(propertyName, new ConcurrentBag<ValidationRule>());
                if (isChange && bag.Count > 0)
                {
                    // Storing the new bag in the dictionary is what makes ValidateOne see the
                    // replacement.
                    bag = new ConcurrentBag<ValidationRule>();
                    validators[propertyName] = bag;
                }

                foreach (var r in rules)
                {
                    bag.Add(r);
                }
            }
        }

        /// <summary>
        /// Checks every public property of the static type T, so anonymous types work, and returns
        /// one result per checked property. Every property that is not excluded needs registered
        /// rules, or its result carries a "no validator" error.
        /// </summary>
        public static List<ValidationResults> Validate<T>(T obj, params string[] mapProperties) where T : class
        {
            List<ValidationResults> kq = new List<ValidationResults>();

            Dictionary<string, string> mapDic = new Dictionary<string, string>();
            // "Prop|Display" renames a property in messages, and a bare "Prop" excludes it because
            // its display name becomes null. An entry with more than one '|' is used whole as a
            // key. Naming the same property twice makes Dictionary.Add throw.
            if (mapProperties != null)
                foreach (string m in mapProperties)
                {
                    string[] arr= m.Split('|');
                    if (arr.Length == 1)
                        mapDic.Add(arr[0],null);
                    else if (arr.Length == 2)
                        mapDic.Add(arr[0], arr[1]);
                    else
                        mapDic.Add(m, null);
                }

            foreach (PropertyInfo p in typeof(T).GetProperties())
            {
                object value = p.GetValue(obj, null);
                string propertyName = p.Name;
                string showName = propertyName;
                if (mapDic.ContainsKey(propertyName))
                    showName = mapDic[propertyName];
                // A null or blank display name is how a property is left out.
                if (!string.IsNullOrWhiteSpace(showName))
                {
                    ValidationResults rs = ValidateOne(propertyName, showName, value);
                    kq.Add(rs);
                }
            }

            return kq;
        }

        /// <summary>
        /// Collects every failed check rather than stopping at the first one. Rules are looked up
        /// by pName, while the result is labelled with pShowName.
        /// </summary>
        public static ValidationResults ValidateOne(string pName, string pShowName, object pValue)
        {
            ValidationResults validResult = new ValidationResults(pShowName);
            if (string.IsNullOrEmpty(pName))
            {
                validResult.Add("pName is null or empty @ValidateOne".GetResultError());
                return validResult;
            }

            ConcurrentBag<ValidationRule> bag = null;
            if(!validators.TryGetValue(pName, out bag)|| bag == null)
            {
                validResult.Add(Result.GetResultError("Không có validator nào cho " + pName));
                return validResult;
            }

            // Only strings get the markup screen; values of other types go straight to the
            // registered rules.
            if (pValue is string)
            {
                var kq_xss = new XSSValidationRule().Validate(pValue);
                if (!kq_xss.isOk)
                {
                    validResult.Add(kq_xss);
                }
            }
            // ToArray takes a snapshot, so rules added during the loop don't disturb it.
            // ConcurrentBag has no fixed order, so messages may not follow the order in which the
            // rules were added.
            foreach (ValidationRule r in bag.ToArray())
            {
                var kq = r.Validate(pValue);
                if (!kq.isOk)
                {
                    validResult.Add(kq);
                }
            }


            return validResult;
        }

        /// <summary>
        /// Joins the messages of all results, with a blank line between them. Returns "" when
        /// nothing failed.
        /// </summary>
        public static string ToErrorMessage(this List<ValidationResults> lvr)
        {
            return lvr.ToErrorMessage(false);
        }
        public static string ToErrorMessageForUser(this List<ValidationResults> lvr)
        {
           
            string kq = lvr.ToErrorMessage(true);
            // Returning early means ToMessageForUser only ever receives non-empty text.
            if (kq.Length == 0)
                return "";
            return kq.ToMessageForUser();
        }
        static string ToErrorMessage(this List<ValidationResults> lvr, bool forUser)
        {
            string kq = "";
            foreach (var v in lvr.ToArray())
            {
                string e = v.ToErrorMessage(forUser);
                if (e.Length > 0)
                    kq += e + "\r\n\r\n";
            }
            return kq.TrimEnd('\r', '\n');
            
        }

        /// <summary>
        /// Returns true as soon as any result reports a CB1 failure. An empty list gives false.
        /// </summary>
        public static bool HasCB1(this List<ValidationResults> lvr)
        {
            foreach (var v in lvr.ToArray())
            {
                if (v.HasCB1())
                    return true;
            }
            return false;
        }
        public static bool HasCB2(this List<ValidationResults> lvr)
        {
            foreach (var v in lvr.ToArray())
            {
                if (v.HasCB2())
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true if any character of s appears in check. An empty s gives false.
        /// </summary>
        public static bool HasChar(string s, string check)
        {
            for (int i = 0; i < s.Length; i++)
            {
                if (check.IndexOf(s[i]) >= 0) return true;
            }
            return false;
        }
        /// <summary>
        /// Returns true if every character of s appears in check. An empty s gives true, so empty
        /// values pass the character-set rules and are caught only where NotEmptyValidationRule is
        /// registered.
        /// </summary>
        public static bool AllChar(string s, string check)
        {
            for (int i = 0; i < s.Length; i++)
            {
                if (check.IndexOf(s[i]) < 0) return false;
            }
            return true;
        }
    }
}

/*
 * Screens a string against a fixed list of case-insensitive regular expressions and reports it
 * unsafe as soon as any one matches. The pattern strings are compiled once into a static list when
 * the class is first used, and the extension method walks that list in order. Tautologies such as
 * "OR 1 = 1", SQL command and DDL keywords followed by whitespace, comment markers, semicolons and
 * runs of two or more hyphens all count as injection.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;


namespace RALRAREX
{
    public static class SqlSafeUtil
    {
        /// <summary>
        /// Null or empty input returns true without running any pattern; otherwise the first
        /// matching pattern returns false. Example: "x' OR a = a" matches the second pattern and
        /// gives false, "John Smith" matches none and gives true, and plain prose such as "please
        /// update it" gives false through the UPDATE pattern.
        /// </summary>
        public static bool IsSqlInjectionSafe(this string dataString)
        {
            if (string.IsNullOrEmpty(dataString))
                return true;
            foreach (Regex expression in validationPatterns)
            {
                if (matches(expression, dataString))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Match searches anywhere in the string, so the leading and trailing (.*) groups do not
        /// change whether a pattern is found.
        /// </summary>
        private static bool matches(Regex regex, string dataString)
        {
            return regex.Match(dataString).Success;
        }

        /// <summary>
        /// Keeps the array order, so patterns are tried in the order they are listed in
        /// SQL_REGEXPS.
        /// </summary>
        private static List<Regex> buildPatterns(string[] expressionStrings)
        {
            List<Regex> expressions = new List<Regex>();
            foreach (string expressionString in expressionStrings)
            {
                expressions.Add(getPattern(expressionString));
            }
            return expressions;
        }

        private static Regex getPattern(string regEx)
        {
            // IgnoreCase is what makes the two symbol patterns case-insensitive; the others
            // already carry an inline (?i).
            return new Regex(regEx, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Keywords that may follow CREATE, ALTER, TRUNCATE, LOCK, UNLOCK and RELEASE; commas are
        /// replaced by regex alternation bars when those patterns are built.
        /// </summary>
        private static readonly string SQL_TYPES = "TABLE, TABLESPACE, PROCEDURE, FUNCTION, TRIGGER, " +
           "KEY, VIEW, MATERIALIZED VIEW, LIBRARY, DATABASE LINK, DBLINK, INDEX, CONSTRAINT, TRIGGER, USER, " +
           "SCHEMA, DATABASE, PLUGGABLE DATABASE, BUCKET, CLUSTER, COMMENT, SYNONYM, TYPE, JAVA, SESSION, " +
           "ROLE, PACKAGE, PACKAGE BODY, OPERATOR, SEQUENCE, RESTORE POINT, PFILE, CLASS, CURSOR, OBJECT, RULE, " +
           "USER, DATASET, DATASTORE, COLUMN, FIELD, OPERATOR";

        /// <summary>
        /// Must come after SQL_TYPES, because static initializers run in textual order. Example:
        /// "x; y" matches the semicolon pattern and "a -- b" matches the two-hyphen pattern.
        /// </summary>
        private static readonly string[] SQL_REGEXPS = new string[]
        {
            "(?i)(.*)(\\b)+(OR|AND)(\\s)+(true|false)(\\s)*(.*)", // true false
            "(?i)(.*)(\\b)+(OR|AND)(\\s)+(\\w)(\\s)*(\\=)(\\s)*(\\w)(\\s)*(.*)", // => 1 or a = a
            "(?i)(.*)(\\b)+(OR|AND)(\\s)+(equals|not equals)(\\s)+(true|false)(\\s)*(.*)", // equals true false or
            "(?i)(.*)(\\b)+(OR|AND)(\\s)+([0-9A-Za-z_'][0-9A-Za-z\\d_']*)(\\s)*(\\=)(\\s)*([0-9A-Za-z_'][0-9A-Za-z\\d_']*)(\\s)*(.*)", // 1 = 1
            "(?i)(.*)(\\b)+(OR|AND)(\\s)+([0-9A-Za-z_'][0-9A-Za-z\\d_']*)(\\s)*(\\!\\=)(\\s)*([0-9A-Za-z_'][0-9A-Za-z\\d_']*)(\\s)*(.*)", // 2 != 1
            "(?i)(.*)(\\b)+(OR|AND)(\\s)+([0-9A-Za-z_'][0-9A-Za-z\\d_']*)(\\s)*(\\<\\>)(\\s)*([0-9A-Za-z_'][0-9A-Za-z\\d_']*)(\\s)*(.*)", // 2<>1
            // SQL Commands
            "(?i)(.*)(\\b)+SELECT(\\b)+\\s.*(\\b)(.*)",
            "(?i)(.*)(\\b)+INSERT(\\b)+\\s.*(\\b)+INTO(\\b)+\\s.*(.*)",
            "(?i)(.*)(\\b)+UPDATE(\\b)+\\s.*(.*)",
            "(?i)(.*)(\\b)+DELETE(\\b)+\\s.*(\\b)+FROM(\\b)+\\s.*(.*)",
            "(?i)(.*)(\\b)+UPSERT(\\b)+\\s.*(.*)",
            "(?i)(.*)(\\b)+SAVEPOINT(\\b)+\\s.*(.*)",
            "(?i)(.*)(\\b)+CALL(\\b)+\\s.*(.*)",
            "(?i)(.*)(\\b)+ROLLBACK(\\b)+\\s.*(.*)",
            "(?i)(.*)(\\b)+KILL(\\b)+\\s.*(.*)",
            // DDL commands
            "(?i)(.*)(\\b)+DROP(\\b)+\\s.*(.*)",
            "(?i)(.*)(\\b)+CREATE(\\b)+(\\s)*(" + SQL_TYPES.Replace(",", "|") + ")(\\b)+\\s.*(.*)", // CREAT DATABASE and TABLE
            "(?i)(.*)(\\b)+ALTER(\\b)+(\\s)*(" + SQL_TYPES.Replace(",", "|") + ")(\\b)+\\s.*(.*)",
            "(?i)(.*)(\\b)+TRUNCATE(\\b)+(\\s)*(" + SQL_TYPES.Replace(",", "|") + ")(\\b)+\\s.*(.*)",
            "(?i)(.*)(\\b)+LOCK(\\b)+(\\s)*(" + SQL_TYPES.Replace(",", "|") + ")(\\b)+\\s.*(.*)",
            "(?i)(.*)(\\b)+UNLOCK(\\b)+(\\s)*(" + SQL_TYPES.Replace(",", "|") + ")(\\b)+\\s.*(.*)",
            "(?i)(.*)(\\b)+RELEASE(\\b)+(\\s)*(" + SQL_TYPES.Replace(",", "|") + ")(\\b)+\\s.*(.*)",
            "(?i)(.*)(\\b)+DESC(\\b)+(\\w)*\\s.*(.*)",
            "(?i)(.*)(\\b)+DESCRIBE(\\b)+(\\w)*\\s.*(.*)",

            // dangerous symbol
            "(.*)(/\\*|\\*/|;){1,}(.*)", // multiple comment 
            "(.*)(-){2,}(.*)" // multiple (-)
        };

        /// <summary>
        /// Declared after SQL_REGEXPS for the same ordering reason; if it came earlier,
        /// buildPatterns would get a null array and the class would fail to initialize.
        /// </summary>
        private static readonly List<Regex> validationPatterns = buildPatterns(SQL_REGEXPS);
    }
}

/*
 * The reply envelope shared by the library and the servers built on it: Status, StatusCode, Object,
 * isError and isOk, the same shape the API clients read. A negative Status is an error whose text
 * sits in Object. Extension methods turn error strings, log IDs and validation rules into Results.
 */
using Newtonsoft.Json;
using RALRAREX.DataValidator;

namespace RALRAREX
{
    public class Result
    {
        public const int STATUS_OK = 1, STATUS_ERROR = -1;

        public int Status { get; set; }
        public int StatusCode { get; set; }
        public object Object { get; set; }
        public bool isError { get { return Status < 0; } }
        public bool isOk { get { return !isError; } }

        /// <summary>The rule whose check failed, so validation results can tell CB1 from CB2.</summary>
        [JsonIgnore]
        public ValidationRule Rule { get; set; }

        public static Result ResultOk { get { return GetResultOk(null); } }

        public static Result GetResultOk(object obj)
        {
            return new Result { Status = STATUS_OK, StatusCode = 200, Object = obj };
        }

        public static Result GetResultError(string message, int status = STATUS_ERROR, int statusCode = 400)
        {
            return new Result { Status = status, StatusCode = statusCode, Object = message };
        }
    }

    public static class ResultStatic
    {
        public static Result ToResultOk(object obj)
        {
            return Result.GetResultOk(obj);
        }

        public static Result ToResultOk(this string msg)
        {
            return Result.GetResultOk(msg);
        }

        /// <summary>Wraps any object with the given status; a negative status makes it an error.</summary>
        public static Result ToResult(this object obj, int status)
        {
            return new Result { Status = status, StatusCode = status < 0 ? 400 : 200, Object = obj };
        }

        public static Result GetResultError(this string msg)
        {
            return Result.GetResultError(msg);
        }

        public static Result GetResultError(this ValidationRule rule)
        {
            Result r = Result.GetResultError(rule.Message);
            r.Rule = rule;
            return r;
        }

        /// <summary>An empty text is success; any other text is an error carrying it.</summary>
        public static Result ToResultError(this string msg)
        {
            return string.IsNullOrWhiteSpace(msg) ? Result.ResultOk : Result.GetResultError(msg);
        }

        /// <summary>A log ID becomes the user-facing general error text with its reference.</summary>
        public static Result ToResultError_User(this string logId)
        {
            return Result.GetResultError(logId.ToMessage(Log.MessageGeneralError).ToMessageForUser());
        }

        public static Result ToResultError_System(this string logId)
        {
            return Result.GetResultError(logId.ToGeneralSystemErrorMessage(), Result.STATUS_ERROR, 500);
        }
    }
}

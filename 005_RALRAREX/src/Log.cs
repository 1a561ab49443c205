/*
 * Central logging and error-message helper. Callers record history, activity and error rows
 * through stored procedures named in static fields, run either on a supplied DBM or through DBM's
 * static ExecStore. Every writer returns a string: empty means success, and anything else is error
 * text, which HasError tests. Error paths build a log line from the message, the reflected
 * parameter values and the caller's member, file and line, then store it and get back a log ID
 * that becomes the reference number in the text shown to the user. Messages can carry the
 * MessageForUser and MoreDetailLog markers. DoProcessError splits them into a stored detail part
 * and a displayed user part, then reports the client IP to BruteForceGuard.
 */
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web.UI;

namespace RALRAREX
{
    /// <summary>
    /// Static and extension members only; inside this class the bare name Log means this class,
    /// which is why Serilog calls are written as Serilog.Log.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// ToGeneralSystemErrorMessage and ToMessage build on the English text of this pair.
        /// </summary>
        public static string MessageGeneralError = "Có lỗi xảy ra. Xin vui lòng thử lại sau (lỗi đã được thông báo cho quản trị)";
        public static string MessageGeneralErrorEn = "An error occurred. Please try again later (error has been reported to admin)";
        /// <summary>
        /// Stored procedure names; each writer returns an error string instead of calling when its
        /// name is empty, and because these are public and mutable a change affects every later
        /// call.
        /// </summary>
        public static string LogStoreNameWriteHistory = "sp_LogHistory_Insert";
        public static string LogStoreNameReadHistory = "sp_LogHistory_ReadByObjectGUID";
        public static string LogStoreNameActivity = "sp_LogActivity_Insert";
        public static string LogStoreNameError = "sp_LogError_Insert";

        /// <summary>
        /// When true, BuildLog appends the source file name and line number to each error line.
        /// </summary>
        public static bool LogFilename {get; set; }
        /// <summary>
        /// Cap in characters applied to error content and to the parameter text of activity logs.
        /// </summary>
        public static int LogContentMaxLength { get; set; }
        /// <summary>
        /// TypeLog value that DoProcessError stores for messages carrying the MessageForUser marker
        /// when the caller left typeLog at 0.
        /// </summary>
        private const int TypeLog_UserError = 1;
        private const string FirstQuotes = " [!|";
        private const string LastQuotes = "|!]";
        /// <summary>
        /// Markers embedded in message strings: text after MessageForUser is shown to the user, and
        /// everything from MoreDetailLog on is detail kept for the log only. For example
        /// ToUMMessage turns "Bad date" with prefix "Save" into "[MessageForUser] Bad
        /// date[MoreDetailLog] Save".
        /// </summary>
        public static string MessageForUser = "[MessageForUser] ";
        public static string MoreDetailLog = "[MoreDetailLog] ";

        /// <summary>
        /// Reads both settings once, before the first use of Log. Any value other than TRUE, in any
        /// letter case, turns file and line output off; 4000 is passed to Convertor.ToNumber as the
        /// fallback length.
        /// </summary>
        static Log()
        {
            Log.LogFilename = Common.GetSettingWithDefault("LogFilename", "TRUE", false).ToUpper() == "TRUE";
            Log.LogContentMaxLength = Convertor.ToNumber(Common.GetSettingWithDefault("LogContentMaxLength", "", false), 4000);
        }
        /// <summary>
        /// Passes the object to Enterprise Library's Logger. Returns empty on success; on an
        /// exception it records message, stack trace and inner exception through Serilog and
        /// returns the exception's full text instead of throwing.
        /// </summary>
        public static string WriteLog(object msg)
        {
            try
            {
                Logger.Write(msg);
                return "";
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(string.Format("[WriteLog] Exception Message: {0} - StackTrace: {1} - InnerException: {2}", ex.Message, ex.StackTrace, ex.InnerException));
                return ex.ToString();
            }
        }

        /// <summary>
        /// Writes a history row with the caller's DBM, creating one when null.
        /// SetStoreNameAndParams must return empty before ExecStore runs, otherwise its error text
        /// is returned. The anonymous object's member names come from the parameter names, so
        /// renaming a parameter changes the name handed to DBM.
        /// </summary>
        public static string WriteHistoryLog(DBM dbm, string LogContent, Guid ObjectGUID, Guid UserID, string IP = "", int FuncId = 0)
        {
            if (LogStoreNameWriteHistory == "")
                return "Error: No LogStoreNameHistory @WriteHistoryLog";

            if (dbm == null) dbm = new DBM();
            string rs = dbm.SetStoreNameAndParams(LogStoreNameWriteHistory, new { LogContent, ObjectGUID, FuncId, UserID, IP });
            if (rs.Length > 0)
                return rs;

            return dbm.ExecStore();
        }
        /// <summary>
        /// Same as the Guid overload but with a numeric user id.
        /// </summary>
        public static string WriteHistoryLog(DBM dbm, string LogContent, Guid ObjectGUID, long UserID, string IP = "", int FuncId = 0)
        {
            if (LogStoreNameWriteHistory == "")
                return "Error: No LogStoreNameHistory @WriteHistoryLog";

            if (dbm == null) dbm = new DBM();
            string rs = dbm.SetStoreNameAndParams(LogStoreNameWriteHistory, new { LogContent, ObjectGUID, FuncId, UserID, IP });
            if (rs.Length > 0)
                return rs;

            return dbm.ExecStore();
        }
        /// <summary>
        /// Variants without a DBM go through the static DBM.ExecStore, one call per write.
        /// </summary>
        public static string WriteHistoryLog(string LogContent, Guid ObjectGUID, Guid UserID, string IP = "", int FuncId = 0)
        {
            if (LogStoreNameWriteHistory == "")
                return "Error: No LogStoreNameHistory @WriteHistoryLog";

            return DBM.ExecStore(LogStoreNameWriteHistory, new { LogContent, ObjectGUID, FuncId, UserID, IP });
        }
        public static string WriteHistoryLog(string LogContent, Guid ObjectGUID, long UserID, string IP = "", int FuncId = 0)
        {
            if (LogStoreNameWriteHistory == "")
                return "Error: No LogStoreNameHistory @WriteHistoryLog";

            return DBM.ExecStore(LogStoreNameWriteHistory, new { LogContent, ObjectGUID, FuncId, UserID, IP });
        }
        /// <summary>
        /// ObjectGUID and UserID are passed through as strings without conversion.
        /// </summary>
        public static string WriteHistoryLog(string LogContent, string ObjectGUID, string UserID, string IP = "", int FuncId = 0)
        {
            if (LogStoreNameWriteHistory == "")
                return "Error: No LogStoreNameHistory @WriteHistoryLog";

            return DBM.ExecStore(LogStoreNameWriteHistory, new { LogContent, ObjectGUID, FuncId, UserID, IP });
        }
        /// <summary>
        /// Appends the reflected parameter values, e.g. LogContent "Updated" with new { Qty = 3 }
        /// becomes "Updated. {Qty: 3}"; nothing is appended when that text is blank, and no length
        /// cap is applied here.
        /// </summary>
        public static string WriteHistoryLog<T>(string LogContent, T parameters, Guid ObjectGUID, long UserID = 0, string IP = "", int FuncId = 0) where T : class
        {
            if (LogStoreNameWriteHistory == "")
                return "Error: No LogStoreNameHistory @WriteHistoryLog";

            string value = BuildParametersToString(parameters);
            if (!string.IsNullOrWhiteSpace(value))
                LogContent += ". {" + value + "}";

            return DBM.ExecStore(LogStoreNameWriteHistory, new { LogContent, ObjectGUID, FuncId, UserID, IP });
        }

        /// <summary>
        /// Delegates to the generic overload with no parameters and an empty ObjectGUID.
        /// </summary>
        public static string WriteActivityLog(string LogContent, int UserID = 0, string IP = "")
        {
            return WriteActivityLog(LogContent, new { }, Guid.Empty, UserID, IP);
        }
        /// <summary>
        /// String user id variant; ObjectGUID is sent as an empty string, and a failed call is also
        /// recorded through Serilog before its text is returned.
        /// </summary>
        public static string WriteActivityLog(string LogContent, string UserID, string IP = "")
        {
            if (string.IsNullOrWhiteSpace(LogStoreNameActivity))
                return "Error: No LogStoreNameActivity @WriteActivityLog";

            string erro = DBM.ExecStore(LogStoreNameActivity, new { LogContent, ObjectGUID = "", UserID, IP });
            if (erro.Length > 0)
            {
                Serilog.Log.Error("[WriteActivityLog] Execute store " + LogStoreNameActivity + " Error Content: " + erro);
            }
            return erro;
        }
        /// <summary>
        /// Unlike the history writers, a null DBM returns an error string rather than creating one.
        /// LogContent is truncated first; with the default 4000, a 4500-character text keeps its
        /// first 4000 characters.
        /// </summary>
        public static string WriteActivityLog(DBM dbm, string LogContent, int UserID = 0, string IP = "")
        {
            if (dbm == null)
                return "Error: dbm is null @WriteHistoryLog";

            if (LogContent.Length > LogContentMaxLength)
                LogContent = LogContent.Substring(0, LogContentMaxLength);

            string rs = dbm.SetStoreNameAndParams(LogStoreNameActivity, new { LogContent, ObjectGUID = Guid.Empty, UserID, IP });
            if (rs.Length > 0)
                return rs;

            return dbm.ExecStore();
        }

        /// <summary>
        /// Error writer on a caller-supplied DBM, storing TypeLog 0. The compiler fills the caller
        /// information at the call site, and BuildLog appends it before the length cap. On success
        /// it returns an empty string rather than a log ID; when ExecStore fails, the error text
        /// goes to the console and is appended to Error_log.txt beside the executing assembly, and
        /// "0" is returned.
        /// </summary>
        public static string WriteErrorLog(
            DBM dbm, 
            string LogContent,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            if (string.IsNullOrWhiteSpace(LogStoreNameError))
                return "Error: No LogStoreNameError @WriteErrorLog";

            LogContent = BuildLog(LogContent, new { }, memberName, sourceFilePath, sourceLineNumber);
            if (LogContent.Length > LogContentMaxLength)
                LogContent = LogContent.Substring(0, LogContentMaxLength);

            string logGUID = string.Empty;

            string rs = dbm.SetStoreNameAndParams(LogStoreNameError, new { LogContent, TypeLog = 0 });
            if (rs.Length > 0) 
                return rs;

            string erro = dbm.ExecStore();
            if (erro.Length > 0)
            {
                System.Console.WriteLine(erro);
                System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Error_log.txt"), "\r\n" + erro);
                return "0"; 
            }
            return logGUID;
        }

        /// <summary>
        /// Activity row tied to an object, without extra parameters.
        /// </summary>
        public static string WriteActivityLog(string LogContent, Guid ObjectGUID, int UserID = 0, string IP = "")
        {
            return WriteActivityLog(LogContent, new { }, ObjectGUID, UserID, IP);
        }
        /// <summary>
        /// Reflects parameters into text and caps only that text at LogContentMaxLength before
        /// appending it, so LogContent itself reaches the store at full length. A non-empty result
        /// from ExecStore is logged through Serilog and returned.
        /// </summary>
        public static string WriteActivityLog<T>(string LogContent, T parameters, Guid ObjectGUID, int UserID = 0, string IP = "") where T : class
        {
            if (string.IsNullOrWhiteSpace(LogStoreNameActivity))
                return "Error: No LogStoreNameActivity @WriteActivityLog";

            string value = BuildParametersToString(parameters);
            if (value.Length > LogContentMaxLength) value = value.Substring(0, LogContentMaxLength);

            if (!String.IsNullOrWhiteSpace(value))
                LogContent += ". {" + value + "}";

            string erro = DBM.ExecStore(LogStoreNameActivity, new { LogContent, ObjectGUID, UserID, IP });
            if (erro.Length > 0)
            {
                Serilog.Log.Error("[WriteActivityLog] Execute store " + LogStoreNameActivity + " Error Content: " + erro);
            }
            return erro;
        }
        /// <summary>
        /// When a plain string is passed, C# picks this non-generic overload over
        /// WriteErrorLog&lt;T&gt;(T parameters, ...), since both match equally and the non-generic
        /// one wins the tie. Messages that Common.IsEmpty reports empty write nothing and return
        /// empty.
        /// </summary>
        public static string WriteErrorLog(
            string message, 
            int typeLog = 0, 
            [CallerMemberName] string memberName = "", 
            [CallerFilePath] string sourceFilePath = "", 
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            if (Common.IsEmpty(message)) return "";

            // A line number of 0 means caller information was not supplied, so the stack is walked
            // instead: frame 1 is whoever called this method. Without debug symbols
            // GetFileLineNumber returns 0.
            if(sourceLineNumber == 0)
            {
                try
                {
                    StackTrace stackTrace = new StackTrace();
                    StackFrame callingFrame = stackTrace.GetFrame(1);
                    sourceLineNumber = callingFrame.GetFileLineNumber();
                    if (string.IsNullOrEmpty(sourceFilePath)) 
                        sourceFilePath = callingFrame.GetFileName();
                }
                catch (Exception ex)
                {
                    // A failure here is only reported to Serilog; the write continues with
                    // whatever location values were obtained.
                    Serilog.Log.Error(string.Format("[WriteErrorLog] Exception Message: {0} - StackTrace: {1} - InnerException: {2}", ex.Message, ex.StackTrace, ex.InnerException));
                }
            }

            return WriteErrorLog(message, new { }, typeLog, memberName, sourceFilePath, sourceLineNumber);
        }

        /// <summary>
        /// Logs only the parameters, with an empty message.
        /// </summary>
        public static string WriteErrorLog<T>(
            T parameters,
            int typeLog = 0,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0) where T : class
        {
            return WriteErrorLog("", parameters, typeLog, memberName, sourceFilePath, sourceLineNumber);
        }

        /// <summary>
        /// Core error writer: builds the content with BuildLog, caps it, and asks DBM.ExecStore for
        /// the ID output. That ID is what callers show as the reference number; on failure the
        /// error goes to Serilog and "0" is returned, so a user may see [#0].
        /// </summary>
        public static string WriteErrorLog<T>(
            string message,
            T parameters,
            int typeLog = 0,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0) where T : class
        {
            if (string.IsNullOrWhiteSpace(LogStoreNameError))
                return "Error: No LogStoreNameError @WriteErrorLog";

            string content = BuildLog(message, parameters, memberName, sourceFilePath, sourceLineNumber);
            if (content.Length > LogContentMaxLength)
                content = content.Substring(0, LogContentMaxLength);

            string logId = string.Empty;

            string erro = DBM.ExecStore(LogStoreNameError, new { LogContent = content, TypeLog = typeLog }, "ID", out logId);
            if (erro.Length > 0)
            {
                Serilog.Log.Error("[WriteErrorLog] Execute store " + LogStoreNameError + " Error Content: " + erro);
                return "0";
            }
            return logId;
        }

        /// <summary>
        /// Caller information is passed along explicitly so the stored location is the original
        /// caller, not this wrapper; ToResultError_User then wraps the returned log ID into a
        /// Result.
        /// </summary>
        public static Result WriteErrorLog_ToResult_User(
            string message,
            int typeLog = 0,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            return WriteErrorLog_ToResult_User(message, new { }, typeLog, memberName, sourceFilePath, sourceLineNumber);
        }

        public static Result WriteErrorLog_ToResult_User<T>(
            string message,
            T parameters,
            int typeLog = 0,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0) where T : class
        {
            return WriteErrorLog(message, parameters, typeLog, memberName, sourceFilePath, sourceLineNumber).ToResultError_User();
        }

        /// <summary>
        /// Same as the _User pair but wrapping through ToResultError_System.
        /// </summary>
        public static Result WriteErrorLog_ToResult_System(
            string message,
            int typeLog = 0,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            return WriteErrorLog_ToResult_System(message, new { }, typeLog, memberName, sourceFilePath, sourceLineNumber);
        }

        public static Result WriteErrorLog_ToResult_System<T>(
            string message,
            T parameters,
            int typeLog = 0,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0) where T : class
        {
            return WriteErrorLog(message, parameters, typeLog, memberName, sourceFilePath, sourceLineNumber).ToResultError_System();
        }

        /// <summary>
        /// Appends the log ID as a reference to the general English text, e.g. "42" gives "...
        /// reported to admin) [#42]".
        /// </summary>
        public static string ToGeneralSystemErrorMessage(this string content)
        {
            return MessageGeneralErrorEn + " [#" + content + "]";
        }
        /// <summary>
        /// content is the reference; an empty message falls back to the general English text.
        /// </summary>
        public static string ToMessage(this string content, string message)
        {
            if (message.Length == 0)
                return MessageGeneralErrorEn + " [#" + content + "]";

            return message + " [#" + content + "]";
        }
        /// <summary>
        /// Lets the caller derive the message from the reference itself before formatting.
        /// </summary>
        public static string ToMessage(this string content, Func<string, string> BuildMessage)
        {
            string message = BuildMessage(content);
            return content.ToMessage(message);
        }

        /// <summary>
        /// Prefixes the user marker so GetMessageForUser later returns msg.
        /// </summary>
        public static string ToMessageForUser(this string msg)
        {
            return MessageForUser + msg;
        }
        public static string ToUMMessage(this string msg, string prefixLog)
        {
            return msg.ToUMMessage(prefixLog, new { });
        }

        /// <summary>
        /// Marks the message for the user, then appends the detail section.
        /// </summary>
        public static string ToUMMessage<T>(this string msg, string prefixLog, T parameters) where T : class
        {
            return (MessageForUser + msg).ToMNFMessage(prefixLog, parameters);
        }
        public static string ToMNFMessage(this string msg, string prefixLog)
        {
            return msg.ToMNFMessage(prefixLog, new { });
        }
        /// <summary>
        /// Builds msg + MoreDetailLog + prefixLog and, when parameters yield text, ": " plus that
        /// text; e.g. "Bad", "Save", new { Id = 7 } gives "Bad[MoreDetailLog] Save: Id: 7".
        /// </summary>
        public static string ToMNFMessage<T>(this string msg, string prefixLog, T parameters) where T : class
        {
            string moreInfo = BuildParametersToString(parameters);
            if (!string.IsNullOrEmpty(moreInfo))
                moreInfo = ": " + moreInfo;

            return msg + MoreDetailLog + prefixLog + moreInfo;
        }

        /// <summary>
        /// These run the built message through ProcessAndToResultError, so it is logged and turned
        /// into a Result. Since that call gets no caller arguments, the stored location names this
        /// helper and Log.cs, and prefixLog carries the real context.
        /// </summary>
        public static Result ToMNFResultError(this string msg, string prefixLog)
        {
            return ProcessAndToResultError(msg.ToMNFMessage(prefixLog, new { }));
        }

        public static Result ToUMNFResultError(this string msg, string prefixLog)
        {
            return ProcessAndToResultError(msg.ToUMMessage(prefixLog, new { }));
        }

        public static Result ToMNFResultError<T>(this string msg, string prefixLog, T parameters) where T : class
        {
            return ProcessAndToResultError(msg.ToMNFMessage(prefixLog, parameters));
        }
        /// <summary>
        /// Returns null when the marker is absent. Otherwise it cuts at the first MoreDetailLog and
        /// removes every MessageForUser marker; e.g. "[MessageForUser] Bad date[MoreDetailLog]
        /// Save" gives "Bad date".
        /// </summary>
        public static string GetMessageForUser(this string msg)
        {
            if (IsMessageForUser(msg) == false)
                return null;

            if (msg.Contains(MoreDetailLog))
                msg = msg.Substring(0, msg.IndexOf(MoreDetailLog));

            return msg.Replace(MessageForUser, "");
        }
        /// <summary>
        /// Plain substring test, so the marker counts anywhere in msg, not only at the start.
        /// </summary>
        public static bool IsMessageForUser(this string msg)
        {
            if (msg.Contains(MessageForUser)) 
                return true;

            return false;
        }
        /// <summary>
        /// Page overload with no parameters; the page receives a popup with the user text.
        /// </summary>
        public static string ProcessError(
            string msg, 
            Page page, 
            string IP = null, 
            int typeLog = 0, 
            int width = 800, 
            bool IsPartner = false,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            return ProcessError(msg, new { }, page, IP, typeLog, width, IsPartner, memberName, sourceFilePath, sourceLineNumber);
        }

        /// <summary>
        /// No-page variant: logs and returns the user text without any popup.
        /// </summary>
        public static string ProcessError(
            string msg,
            string IP = null,
            int typeLog = 0,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            return ProcessError(msg, new { }, IP, false, typeLog, memberName, sourceFilePath, sourceLineNumber);
        }

        /// <summary>
        /// Same as ProcessError, with the resulting user text wrapped by ToResultError.
        /// </summary>
        public static Result ProcessAndToResultError(
            string msg,
            string IP = null,
            int typeLog = 0,
            bool IsPartner = false,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            return ProcessError(msg, new { }, IP, IsPartner, typeLog, memberName, sourceFilePath, sourceLineNumber).ToResultError();
        }

        public static Result ProcessAndToResultError(
            string msg,
            Page page,
            string IP = null,
            int typeLog = 0,
            int width = 800,
            bool IsPartner = false,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            return ProcessError(msg, new { }, page, IP, typeLog, width, IsPartner, memberName, sourceFilePath, sourceLineNumber).ToResultError();
        }

        /// <summary>
        /// A null or empty msg means no error: nothing is logged and empty is returned, so this can
        /// be called on the result of any operation that returns an error string.
        /// </summary>
        public static string ProcessError<T>(
            string msg,
            T parameters,
            string IP = null,
            bool IsPartner = false,
            int typeLog = 0,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0) where T : class
        {
            if (msg == null || msg.Length == 0)
                return "";

            return DoProcessError(msg, parameters, IP, typeLog, IsPartner, memberName, sourceFilePath, sourceLineNumber);
        }

        public static string ProcessError<T>(
            string msg,
            T parameters,
            Page page,
            string IP = null,
            int typeLog = 0,
            int width = 800,
            bool IsPartner = false,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0) where T : class
        {
            // Handles a Page given in the parameters slot: it is moved to page and parameters is
            // cleared, so its properties are not reflected into the log.
            if (msg == null || msg.Length == 0) return "";
            if (parameters is Page)
            {
                page = parameters as Page;
                parameters = null;
            }

            string result = DoProcessError(msg, parameters, IP, typeLog, IsPartner, memberName, sourceFilePath, sourceLineNumber);
            // The popup is shown only after logging, using the user text that already carries the
            // reference.
            if (page != null)
                Common.ShowErrorPopup(result, page, width);

            return result;
        }
        /// <summary>
        /// Shared error pipeline. The stored text has the user marker removed and MoreDetailLog
        /// turned into ", ", so "[MessageForUser] Bad date[MoreDetailLog] Save" is stored as "Bad
        /// date, Save" with the caller location appended. The user sees only the marked text, or
        /// the general text with the log ID when there is none. A non-blank IP is reported to
        /// BruteForceGuard together with that user text.
        /// </summary>
        public static string DoProcessError<T>(
            string msg,
            T parameters,
            string IP = null,
            int typeLog = 0,
            bool IsPartner = false,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0) where T : class
        {
            if (msg.IsMessageForUser() && typeLog == 0)
                typeLog = TypeLog_UserError;

            string logGUID = WriteErrorLog(msg.Replace(MessageForUser, "").Replace(MoreDetailLog, ", "),
                                parameters, typeLog, memberName, sourceFilePath, sourceLineNumber);
            string strMsgForUser = msg.GetMessageForUser();

            // Blank user text, including null from GetMessageForUser, falls back to the reference
            // message; if the write failed, the reference is 0.
            if (string.IsNullOrWhiteSpace(strMsgForUser))
                strMsgForUser = logGUID.ToGeneralSystemErrorMessage();

            if (!string.IsNullOrWhiteSpace(IP)) 
                BruteForceGuard.AddFailure(IP, strMsgForUser, IsPartner);

            return strMsgForUser;
        }

        /// <summary>
        /// Extension forms so a string can be processed directly, e.g. err.DoProcessError(page);
        /// both defer to ProcessError.
        /// </summary>
        public static string DoProcessError<T>(
            this string msg,
            T parameters,
            Page page = null,
            string IP = null,
            int typeLog = 0,
            int width = 800,
            bool IsPartner = false,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0) where T : class
        {
            return ProcessError(msg, parameters, page, IP, typeLog, width, IsPartner, memberName, sourceFilePath, sourceLineNumber);
        }

        public static string DoProcessError(
            this string msg,
            Page page = null,
            string IP = null,
            int typeLog = 0,
            int width = 800,
            bool IsPartner = false,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            return ProcessError(msg, new { }, page, IP, typeLog, width, IsPartner, memberName, sourceFilePath, sourceLineNumber);
        }

        /// <summary>
        /// Empty or whitespace means success under this class's string-result convention.
        /// </summary>
        public static bool HasError(this string msg)
        {
            return !string.IsNullOrWhiteSpace(msg);
        }

        /// <summary>
        /// Appends ": " and the parameter text even when that text is empty.
        /// </summary>
        public static string AddLog<T>(this string msg, T parameters) where T : class
        {
            return msg + ": " + BuildParametersToString(parameters);
        }
        /// <summary>
        /// Message-less form of the next overload.
        /// </summary>
        public static string BuildLog<T>(
            T parameters,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0) where T : class
        {
            return BuildLog("", parameters, memberName, sourceFilePath, sourceLineNumber);
        }

        /// <summary>
        /// Formats parameters as ". {…}" after the message and keeps only what follows the last
        /// backslash of the path. A path with no backslash is kept whole, since LastIndexOf gives
        /// -1 and Substring starts at 0.
        /// </summary>
        public static string BuildLog<T>(
            string message, 
            T parameters,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0) where T : class
        {
            string logContent = BuildParametersToString(parameters);
            if (logContent != "")
                logContent = ". {" + logContent + "}";

            int posSeparator = sourceFilePath.LastIndexOf('\\') + 1;
            return BuildLog(message + logContent, memberName, sourceFilePath.Substring(posSeparator), sourceLineNumber);
        }

        /// <summary>
        /// Final layout: message, " at ", member, and when LogFilename is set ", file: line"; e.g.
        /// "Bad date. {Id: 7} at Save, Orders.aspx.cs: 42".
        /// </summary>
        public static string BuildLog(
            string message,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            string filenameLine = "";
            if (LogFilename)
                filenameLine = ", " + sourceFilePath + ": " + sourceLineNumber.ToString();

            return message + " at " + memberName + filenameLine;
        }
        /// <summary>
        /// Reflects the public properties of the compile-time type T, so an anonymous object lists
        /// its members, new { } gives an empty string, and a value typed as object yields nothing.
        /// Each entry is "Name: value; " with null values shown empty, and the trailing separator
        /// is trimmed: new { Id = 7, Note = (string)null } gives "Id: 7; Note:".
        /// </summary>
        public static string BuildParametersToString<T>(T parameters) where T : class
        {
            if (parameters == null)
                return "";

            string logContent = "";
            foreach (PropertyInfo property in typeof(T).GetProperties())
            {
                logContent += property.Name + ": " + property.GetValue(parameters, null)?.ToString() + "; ";
            }
            return logContent.TrimEnd(' ', ';');
        }

    }

    /// <summary>
    /// History row: inherits the activity fields and adds FuncId, STT and UserName, filled from
    /// LogStoreNameReadHistory results.
    /// </summary>
    public class HistoryLog : ActivityLog
    {
        public int FuncId { get; set; }
        public int STT { get; set; }
        public string UserName { get; set; }
        /// <summary>
        /// Converts the text with Convertor.StringToGuid first; on a conversion error that text is
        /// returned and list stays null.
        /// </summary>
        public static string GetList(string ObjectGUID, out List<HistoryLog> list)
        {
            list = null;
            Guid guid; string errlog = Convertor.StringToGuid(ObjectGUID, out guid);
            if (errlog.Length > 0) return errlog;

            return GetList(guid, out list);
        }
        /// <summary>
        /// Reads the history rows for one object through DBM.GetList, passing ObjectGUID as the
        /// only parameter.
        /// </summary>
        public static string GetList(Guid ObjectGUID, out List<HistoryLog> list)
        {
            return DBM.GetList(Log.LogStoreNameReadHistory, new { ObjectGUID }, out list);
        }
    }
    /// <summary>
    /// Row shape for activity records; also the base of HistoryLog.
    /// </summary>
    public class ActivityLog
    {
        public long ID { get; set; }
        public DateTime CreateDate { get; set; }
        public string IP { get; set; }
        public int UserID { get; set; }
        public Guid ObjectGUID { get; set; }
        public string LogContent { get; set; }
    }
    /// <summary>
    /// Row shape for stored error records, including processing status fields.
    /// </summary>
    public class ErrorLog
    {
        public long ID { get; set; }
        public DateTime CreateDate { get; set; }
        public string LogContent { get; set; }
        public int StatusId { get; set; }
        public string ProcessContent { get; set; }
        public bool IsProcessed { get; set; }
    }
    public class Seaweed
    {
        public string fid { get; set; }
        public string url { get; set; }
        public string publicUrl { get; set; }
        public int count { get; set; }
    }
}

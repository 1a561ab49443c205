/*
 * Runs stored procedures and text queries through a connection whose type is chosen from a marker
 * at the front of the connection string. Every outcome is reported as a string that is empty on
 * success and holds an error message otherwise. Static overloads build a Hashtable of prefixed
 * parameters from an object's public properties, open a fresh connection, run one central executor
 * and dispose the connection. An instance instead keeps a connection, a procedure name, a
 * parameter table and an optional transaction across calls. Results travel back in an object list
 * that the overloads unpack, parse into typed outs, or hand to Convertor to become typed lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using System.Configuration.Provider;
using MySqlConnector;

namespace RALRAREX
{
    /// <summary>
    /// Static members share one connection string read when the type is first used. Each instance
    /// keeps its own connection, procedure name, parameter table, query text and transaction, so
    /// one instance should drive one sequence of calls. Dispose closes and disposes that
    /// connection.
    /// </summary>
    public class DBM : IDisposable
    {
        /// <summary>
        /// Codes for the central executor's switch. 1 runs a non-query. 2 collects output
        /// parameters, a rows-affected count or a scalar. 3 fills a DataTable. 5 collects outputs
        /// and then a table, with the table last in the list. Any other value, 4 included, yields
        /// the unknown query type error.
        /// </summary>
        public const int QueryTypeNoOutput = 1, QueryTypeWithOutputs = 2, QueryTypeGetDataTable = 3, QueryTypeGetDataTableAndOutputs = 5;

        #region STATIC INITIALIZATION
        private const string PREFIX_VARIABLE_SQL = "@", PREFIX_VARIABLE_MySQL = "p";
        /// <summary>
        /// Setting key read once by the static constructor. Static field initializers run before
        /// that constructor body, so the key is already set when it runs, and assigning a new key
        /// later does not reload ConnectionString.
        /// </summary>
        public static string AppSettingsDBKey = "MSSQL", AppSettingsDATA_MODE = "MODE_DB";
        /// <summary>
        /// Default connection string for every static overload that takes no strConnect. AddParams
        /// and GetListParam also read it to pick the parameter prefix. It may carry a [SQL] or
        /// [MYSQL] marker and can be reassigned at run time.
        /// </summary>
        public static string ConnectionString { get; set; }
        static DBM()
        {
            // The value comes from Common.GetSettingWithDefault with an empty default. The
            // overloads that test for a blank connection string then return their error text
            // instead of connecting.
            ConnectionString = Common.GetSettingWithDefault(AppSettingsDBKey, "", false);
        }
        #endregion STATIC INITIALIZATION

        /// <summary>
        /// Procedure name used by the instance ExecStore, GetOne and GetList overloads. It is set
        /// only through SetStoreNameAndParams.
        /// </summary>
        private string storeName = "";
        /// <summary>
        /// Inputs bound by the instance overloads, keyed by prefixed name. AddParams appends to it,
        /// and only SetStoreNameAndParams or ClearParams empty it, so values pile up across
        /// AddParams calls until then.
        /// </summary>
        private Hashtable htParams = new Hashtable();
        /// <summary>
        /// Command text run by the instance ExecQueryString. It is set by SetQueryString.
        /// </summary>
        private string queryString = "";

        /// <summary>
        /// Only the parameterless constructor sets this. The constructors that receive a connection
        /// leave it null.
        /// </summary>
        public string DbName { get; set; }
        /// <summary>
        /// Connection used by every instance call. The executors open it on demand and close it
        /// after each call unless transac is set.
        /// </summary>
        public DbConnection conn { get; set; }
        /// <summary>
        /// While set, every instance command joins this transaction and the connection stays open
        /// between calls. CommitTransac or RollBackTransac clear it.
        /// </summary>
        public DbTransaction transac { get; set; }

        /// <summary>
        /// Same signature as AsyncCallback, so a caller's handler can be wrapped in one when a
        /// non-query is started asynchronously.
        /// </summary>
        public delegate void HandleCallbackFunc(IAsyncResult result);

        #region CONSTRUCTOR
        /// <summary>
        /// Nếu ConnectionString đc đánh dấu [SQL] => SQL Server
        /// Nếu ConnectionString đc đánh dấu [MYSQL] => MySql
        /// Nếu ConnectionString không đc đánh dấu => mặc định là SQL Server
        /// </summary>
        public DBM()
        {
            // The connection is created from the static ConnectionString but not opened. Instance
            // calls open it when they first need it.
            conn = GetDbConnection(ConnectionString);
            // Read before any Open, so the value is taken from the connection string itself.
            DbName = conn.Database;
        }

        /// <summary>
        /// Nếu ConnectionString đc đánh dấu [SQL] => SQL Server
        /// Nếu ConnectionString đc đánh dấu [MYSQL] => MySql
        /// Nếu ConnectionString không đc đánh dấu => mặc định là SQL Server
        /// </summary>
        public static DbConnection GetDbConnection(string ConnStr)
        {
            DbConnection dbConnection;
            // Markers are matched without regard to case and stripped before the provider sees the
            // string. For example "[mysql]Server=x" gives a MySqlConnection for "Server=x". The
            // connection comes back closed, and the caller owns it and must dispose it.
            if (ConnStr.StartsWith("[SQL]", StringComparison.OrdinalIgnoreCase))
            {
                dbConnection = new SqlConnection(ConnStr.Substring("[SQL]".Length));
            }
            else if (ConnStr.StartsWith("[MYSQL]", StringComparison.OrdinalIgnoreCase))
            {
                dbConnection = new MySqlConnection(ConnStr.Substring("[MYSQL]".Length));
            }
            else
            {
                dbConnection = new SqlConnection(ConnStr);
            }
            return dbConnection;
        }

        /// <summary>
        /// Answers for the static ConnectionString only, so it says nothing about the provider
        /// behind an instance's conn.
        /// </summary>
        public static bool IsSql()
        {
            return IsSql(ConnectionString);
        }
        /// <summary>
        /// Nếu ConnectionString đc đánh dấu [MYSQL] => MySql
        /// Nếu ConnectionString đc đánh dấu [SQL] hoặc không đánh dấu => mặc định là SQL Server
        /// </summary>
        public static bool IsSql(string strConnect)
        {
            // ToUpper makes the test case-insensitive: "[MySql]Server=x" returns false, while
            // "[sql]Server=x" or an unmarked string returns true.
            if (strConnect.ToUpper().StartsWith("[MYSQL]"))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// These three constructors take a connection without opening it. The instance owns it from
        /// then on and disposes it in Dispose. DbName stays null for them.
        /// </summary>
        public DBM(SqlConnection SqlConn)
        {
            conn = SqlConn;
        }
        public DBM(MySqlConnection MySqlConn)
        {
            conn = MySqlConn;
        }
        public DBM(DbConnection Conn)
        {
            conn = Conn;
        }
        #endregion CONSTRUCTOR

        #region EXECSTORE STATIC

        /// <summary>
        /// Every overload below ends in the private generic ExecStore, which turns an object's
        /// properties into parameters. new Empty() stands in where the caller gives no parameters
        /// object, and outValues is discarded because query type 1 without output names leaves it
        /// null.
        /// </summary>
        public static string ExecStore(string storeName)
        {
            List<object> outValues = null;
            return ExecStore<Empty>(ConnectionString, storeName, new Empty(), QueryTypeNoOutput, null, out outValues);
        }
        public static string ExecStore(string strConnect, string storeName)
        {
            List<object> outValues;
            return ExecStore<Empty>(strConnect, storeName, new Empty(), QueryTypeNoOutput, null, out outValues);
        }
        public static string ExecStore(string strConnect, string storeName, Hashtable htParams)
        {
            List<object> outValues;
            return ExecStore(strConnect, storeName, htParams, QueryTypeNoOutput, null, out outValues);
        }

        // QueryTypeNoOutput
        public static string ExecStore<T>(string storeName, T parameters) where T : class
        {
            List<object> outValues = null;
            return ExecStore<T>(ConnectionString, storeName, parameters, QueryTypeNoOutput, null, out outValues);
        }
        public static string ExecStore<T>(string strConnect, string storeName, T parameters) where T : class
        {
            List<object> outValues = null;
            return ExecStore<T>(strConnect, storeName, parameters, QueryTypeNoOutput, null, out outValues);
        }

        // QueryTypeWithOutputs, return the scalar result
        public static string ExecStore(string storeName, out string v)
        {
            // With a null output name the executor calls ExecuteScalar. v is therefore the first
            // column of the first row as text. When the procedure returns no row, v stays null and
            // the result is still empty.
            return ExecStore<Empty>(ConnectionString, storeName, new Empty(), null, out v);
        }
        public static string ExecStore<T>(string storeName, T parameters, out string v) where T : class
        {
            return ExecStore<T>(ConnectionString, storeName, parameters, null, out v);
        }
        public static string ExecStore<T>(string strConnect, string storeName, T parameters, out string v) where T : class
        {
            return ExecStore<T>(strConnect, storeName, parameters, null, out v);
        }
        public static string ExecStore(string storeName, out int v)
        {
            // Also reads the scalar result, which must parse as an int through its text. A column
            // value of 5 works, but a decimal 5.0 prints with a decimal separator and returns the
            // conversion error.
            return ExecStore<Empty>(ConnectionString, storeName, new Empty(), null, out v);
        }
        public static string ExecStore<T>(string storeName, T parameters, out int v) where T : class
        {
            return ExecStore<T>(ConnectionString, storeName, parameters, null, out v);
        }
        public static string ExecStore<T>(string strConnect, string storeName, T parameters, out int v) where T : class
        {
            return ExecStore<T>(strConnect, storeName, parameters, null, out v);
        }
        public static string ExecStore(string storeName, out long v)
        {
            // Same as the int form but parsed with Int64.TryParse, so values beyond the int range
            // are accepted.
            return ExecStore<Empty>(ConnectionString, storeName, new Empty(), null, out v);
        }
        public static string ExecStore<T>(string storeName, T parameters, out long v) where T : class
        {
            return ExecStore<T>(ConnectionString, storeName, parameters, null, out v);
        }
        public static string ExecStore<T>(string strConnect, string storeName, T parameters, out long v) where T : class
        {
            return ExecStore<T>(strConnect, storeName, parameters, null, out v);
        }
        public static string ExecStore(string storeName, out bool v)
        {
            // bool.TryParse accepts only true or false text in any case. A bit column returned as
            // a bool parses, while an integer 1 gives the conversion error.
            return ExecStore<Empty>(ConnectionString, storeName, new Empty(), null, out v);
        }
        public static string ExecStore<T>(string storeName, T parameters, out bool v) where T : class
        {
            return ExecStore<T>(ConnectionString, storeName, parameters, null, out v);
        }
        public static string ExecStore<T>(string strConnect, string storeName, T parameters, out bool v) where T : class
        {
            return ExecStore<T>(strConnect, storeName, parameters, null, out v);
        }

        // QueryTypeGetDataTable, return the queried DataTable
        public static string ExecStore(string storeName, out DataTable dt)
        {
            // Resolves to the Hashtable overload with a null table, so the command is sent with no
            // input parameters.
            return ExecStore(ConnectionString, storeName, null, out dt);
        }
        public static string ExecStore(string strConnect, string storeName, out DataTable dt)
        {
            return ExecStore(strConnect, storeName, null, out dt);
        }
        public static string ExecStore<T>(string storeName, T parameters, out DataTable dt) where T : class
        {
            return ExecStore<T>(ConnectionString, storeName, parameters, out dt);
        }
        public static string ExecStore<T>(string strConnect, string storeName, T parameters, out DataTable dt) where T : class
        {
            Hashtable htParams = new Hashtable();
            // Keys get the prefix that matches strConnect's provider, so a property Id becomes
            // "@Id" for SQL Server.
            string s = AddParams(strConnect, ref htParams, parameters);
            if (s.Length > 0)
            {
                dt = null;
                return s;
            }
            return ExecStore(strConnect, storeName, htParams, out dt);
        }
        public static string ExecStore(string strConnect, string storeName, Hashtable htParams, out DataTable dt)
        {
            dt = null;
            List<object> outValues = null;
            // Query type 3 returns only the first result table of the procedure at index 0. Later
            // result sets are not returned.
            string s = ExecStore(strConnect, storeName, htParams, QueryTypeGetDataTable, null, out outValues);
            if (s.Length > 0)
            {
                return s;
            }
            if (outValues == null)
            {
                return "Error: outValue is null @ExecStore";
            }
            if (outValues.Count == 0)
            {
                return "Error: outValue has no value @ExecStore";
            }
            // The as cast leaves dt null instead of throwing if index 0 holds something other than
            // a table.
            dt = outValues[0] as DataTable;
            return s;
        }

        // One output param as return and has no output param
        public static string ExecStore(string storeName, out object v)
        {
            v = null;
            // The call resolves to the output-name overload with null, so v is the scalar from the
            // first row and column. It is null when no row comes back and DBNull.Value when that
            // cell is NULL.
            string s = ExecStore<Empty>(ConnectionString, storeName, new Empty(), null, out v);
            if (s.Length > 0)
            {
                return s;
            }
            return "";
        }
        public static string ExecStore<T>(string storeName, T parameters, out object v) where T : class
        {
            v = null;
            string s = ExecStore<T>(ConnectionString, storeName, parameters, out v);
            if (s.Length > 0)
            {
                return s;
            }
            return "";
        }
        public static string ExecStore<T>(string strConnect, string storeName, T parameters, out object v) where T : class
        {
            v = null;
            // The null name selects the scalar path described on the overload it reaches.
            string s = ExecStore<T>(strConnect, storeName, parameters, null, out v);
            if (s.Length > 0)
            {
                return s;
            }
            return "";
        }

        // One output param as return
        public static string ExecStore(string storeName, string outVarName, out Guid v)
        {
            // outVarName names an output parameter of the procedure. Its value is read after the
            // call and parsed with Guid.TryParse on its text, so either a uniqueidentifier or its
            // string form is accepted.
            return ExecStore<Empty>(ConnectionString, storeName, new Empty(), outVarName, out v);
        }
        public static string ExecStore<T>(string storeName, T parameters, string outVarName, out Guid v) where T : class
        {
            return ExecStore<T>(ConnectionString, storeName, parameters, outVarName, out v);
        }
        public static string ExecStore<T>(string strConnect, string storeName, T parameters, string outVarName, out Guid v) where T : class
        {

            // The converter fills only the out that matches the type name. These locals just
            // satisfy its signature.
            bool b; long l; int i;
            return ExecStore(strConnect, storeName, parameters, outVarName, "Guid", out b, out l, out i, out v);
        }


        public static string ExecStore(string storeName, string outVarName, out string v)
        {
            return ExecStore<Empty>(ConnectionString, storeName, new Empty(), outVarName, out v);
        }
        public static string ExecStore<T>(string storeName, T parameters, string outVarName, out string v) where T : class
        {
            return ExecStore<T>(ConnectionString, storeName, parameters, outVarName, out v);
        }
        public static string ExecStore<T>(string strConnect, string storeName, T parameters, string outVarName, out string v) where T : class
        {
            v = null;
            object value = null;
            // Goes through the object overload, which reads the named output parameter, or the
            // scalar when outVarName is blank.
            string s = ExecStore<T>(strConnect, storeName, parameters, outVarName, out value);
            if (s.Length > 0)
            {
                return s;
            }
            if (value == null)
            {
                return "";
            }
            // Convert.ToString turns a DBNull output into an empty string. DBNull is not null, so
            // it passes the check above.
            v = Convert.ToString(value);
            return s;
        }
        public static string ExecStore(string storeName, string outVarName, out int v)
        {
            return ExecStore<Empty>(ConnectionString, storeName, new Empty(), outVarName, out v);
        }

        /// <summary>
        /// The name RowsAffected is matched in any case by the executor and creates no parameter.
        /// Instead the count returned by ExecuteNonQuery comes back and is parsed into v. SQL
        /// Server reports -1 when the procedure sets NOCOUNT on.
        /// </summary>
        public static string ExecStoreOutRowsAffected<T>(string storeName, T parameters, out int v) where T : class
        {
           return ExecStore(ConnectionString, storeName, parameters, "RowsAffected", out v);
        }

        public static string ExecStore<T>(string storeName, T parameters, string outVarName, out int v) where T : class
        {
            return ExecStore<T>(ConnectionString, storeName, parameters, outVarName, out v);
        }
        public static string ExecStore<T>(string strConnect, string storeName, T parameters, string outVarName, out int v) where T : class
        {
            bool b; long l; Guid g;
            return ExecStore(strConnect, storeName, parameters, outVarName, "int", out b, out l, out v, out g);
        }
        public static string ExecStore(string storeName, string outVarName, out long v)
        {
            return ExecStore<Empty>(ConnectionString, storeName, new Empty(), outVarName, out v);
        }
        public static string ExecStore<T>(string storeName, T parameters, string outVarName, out long v) where T : class
        {
            return ExecStore<T>(ConnectionString, storeName, parameters, outVarName, out v);
        }
        public static string ExecStore<T>(string strConnect, string storeName, T parameters, string outVarName, out long v) where T : class
        {
            bool b; int i; Guid g;
            return ExecStore(strConnect, storeName, parameters, outVarName, "long", out b, out v, out i, out g);
        }
        public static string ExecStore(string storeName, string outVarName, out bool v)
        {
            return ExecStore<Empty>(ConnectionString, storeName, new Empty(), outVarName, out v);
        }
        public static string ExecStore<T>(string storeName, T parameters, string outVarName, out bool v) where T : class
        {
            return ExecStore<T>(ConnectionString, storeName, parameters, outVarName, out v);
        }
        public static string ExecStore<T>(string strConnect, string storeName, T parameters, string outVarName, out bool v) where T : class
        {
            long l; int i; Guid g;
            return ExecStore(strConnect, storeName, parameters, outVarName, "bool", out v, out l, out i, out g);
        }
        public static string ExecStore(string storeName, string outVarName, out object v)
        {
            return ExecStore<Empty>(ConnectionString, storeName, new Empty(), outVarName, out v);
        }
        public static string ExecStore<T>(string storeName, T parameters, string outVarName, out object v) where T : class
        {
            return ExecStore<T>(ConnectionString, storeName, parameters, outVarName, out v);
        }
        public static string ExecStore(string strConnect, string storeName, string outVarName, out object v)
        {
            return ExecStore<Empty>(strConnect, storeName, new Empty(), outVarName, out v);
        }

        // One output param as return
        public static string ExecStore<T>(string strConnect, string storeName, T parameters, string outVarName, string type, out bool b, out long l, out int i, out Guid g) where T : class
        {
            // Each out is given its default first, because the early error return must still
            // assign all of them.
            b = false; l = 0; i = 0; g = Guid.Empty;
            object v = null;
            string s = ExecStore(strConnect, storeName, parameters, outVarName, out v);
            if (s.Length > 0)
            {
                return s;
            }

            // The parameter text is rebuilt from the object only so that a conversion error can
            // name the inputs.
            return ExecStore(type, v, storeName, GetListParam(parameters), out b, out l, out i, out g);
        }
        public static string ExecStore<T>(string strConnect, string storeName, T parameters, string outVarName, out object v) where T : class
        {
            v = null;
            List<string> outVarNames = null;
            // A null or blank name leaves outVarNames null. The executor then calls ExecuteScalar
            // instead of binding an output parameter.
            if (!string.IsNullOrWhiteSpace(outVarName))
            {
                outVarNames = new List<string>() { outVarName };
            }
            List<object> outValues = null;
            string s = ExecStore<T>(strConnect, storeName, parameters, QueryTypeWithOutputs, outVarNames, out outValues);
            if (s.Length > 0)
            {
                return s;
            }
            if (outValues == null)
            {
                // Error texts name the procedure and its inputs as GetListParam prints them, for
                // example "@Id = 5;".
                return "Error: outValue is null @ExecStore with spName " + storeName + " and param " + GetListParam(parameters);
            }
            if (outValues.Count == 0)
            {
                return "Error: outValue has no value @ExecStore with spName " + storeName + " and param " + GetListParam(parameters);
            }
            // With a named output, index 0 is that parameter's value after execution. It is
            // DBNull.Value if the procedure never assigned it. With the RowsAffected name it is
            // the int count.
            v = outValues[0];
            return "";
        }

        // Many output params
        public static string ExecStore(string storeName, List<string> outVarNames, out List<object> vs)
        {
            // Values come back in outVarNames order, each read from its output parameter after
            // ExecuteNonQuery. A list holding only RowsAffected returns the count instead.
            return ExecStore<Empty>(ConnectionString, storeName, new Empty(), QueryTypeWithOutputs, outVarNames, out vs);
        }
        public static string ExecStore<T>(string storeName, T parameters, List<string> outVarNames, out List<object> vs) where T : class
        {
            return ExecStore<T>(ConnectionString, storeName, parameters, QueryTypeWithOutputs, outVarNames, out vs);
        }
        public static string ExecStore<T>(string strConnect, string storeName, T parameters, List<string> outVarNames, out List<object> vs) where T : class
        {
            return ExecStore<T>(strConnect, storeName, parameters, QueryTypeWithOutputs, outVarNames, out vs);
        }

        // Return one queried DataTable
        public static string ExecStore<T>(string storeName, T parameters, List<string> outVarNames, out List<object> outValues, out DataTable dt) where T : class
        {
            return ExecStore<T>(ConnectionString, storeName, parameters, outVarNames, out outValues, out dt);
        }
        public static string ExecStore<T>(string strConnect, string storeName, T parameters, List<string> outVarNames, out List<object> outValues, out DataTable dt) where T : class
        {
            Hashtable htParams = new Hashtable();
            string s = AddParams(strConnect, ref htParams, parameters);
            if (s.Length > 0)
            {
                outValues = null;
                dt = null;
                return s;
            }
            return ExecStore(strConnect, storeName, htParams, outVarNames, out outValues, out dt);
        }
        public static string ExecStore(string strConnect, string storeName, Hashtable htParams, List<string> outVarNames, out List<object> outValues, out DataTable dt)
        {
            dt = null;
            // Query type 5 runs the command once through a data adapter for the table and its
            // outputs.
            string s = ExecStore(strConnect, storeName, htParams, QueryTypeGetDataTableAndOutputs, outVarNames, out outValues);
            if (s.Length > 0)
            {
                return s;
            }
            if (outValues == null)
            {
                return "Error: outValue is null @ExecStore";
            }
            if (outValues.Count == 0)
            {
                return "Error: outValue has no value @ExecStore";
            }
            // DataTable is lastly returned, outs are firstly
            dt = outValues[outValues.Count - 1] as DataTable;
            return s;
        }

        #endregion EXECSTORE STATIC
 
        #region EXECSTORE
        private static string ExecStore<T>(string strConnect, string storeName, T parameters, int queryType, List<string> outVarNames, out List<object> outValues) where T : class
        {
            Hashtable htParams = new Hashtable();
            // Builds the prefixed parameter table from the declared type's properties before
            // forwarding.
            string s = AddParams(strConnect, ref htParams, parameters);
            if (s.Length > 0)
            {
                outValues = null;
                return s;
            }
            return ExecStore(strConnect, storeName, htParams, queryType, outVarNames, out outValues);
        }

        /// <summary>
        /// The connection is created here and disposed here after the executor has closed it. Every
        /// static call therefore runs on its own connection with no transaction.
        /// </summary>
        private static string ExecStore(string strConnect, string storeName, Hashtable htParams, int queryType, List<string> outVarNames, out List<object> outValues)
        {
            outValues = null;
            if (string.IsNullOrWhiteSpace(strConnect))
            {
                return "Error: Connection string is null or empty @ExecStore";
            }
            DbConnection conn = GetDbConnection(strConnect);
            string s = ExecStore(conn, null, storeName, htParams, queryType, false, null, outVarNames, out outValues);
            conn?.Dispose();
            return s;
        }

        /// <summary>
        /// Central executor for every stored procedure path. It builds a command for the
        /// connection's provider, binds inputs from htParams and outputs from outVarNames, and
        /// opens conn if needed. It then runs according to queryType and closes conn afterwards
        /// only when there is no transaction and the call is synchronous. Exceptions never escape;
        /// they become the returned text together with the bound inputs.
        /// </summary>
        private static string ExecStore(DbConnection conn, DbTransaction transac, string storeName, Hashtable htParams, int queryType, bool isAsync, HandleCallbackFunc HandleCallback, List<string> outVarNames, out List<object> outValues)
        {
            outValues = null;
            if (conn == null)
            {
                return "Error: conn is null @ExecStore";
            }
            string s = "";
            DbCommand command;
            // Any connection that is not a SqlConnection is handled as MySQL for the command,
            // adapter and parameters.
            if (conn is SqlConnection)
            {
                command = new SqlCommand(storeName, conn as SqlConnection);
            }
            else
            {
                command = new MySqlCommand(storeName, conn as MySqlConnection);
            }

            if (transac != null)
            {
                // A command must be enlisted in the transaction explicitly, and that transaction
                // must belong to conn.
                command.Transaction = transac;
            }
            command.CommandType = CommandType.StoredProcedure;
            // Collects "name = value," pairs only so that an exception message can show the
            // inputs.
            string sListParams = "";

            #region SET PARAMS
            if (htParams != null)
            {
                // Hashtable enumeration order is not defined, so inputs are added in no fixed
                // order and the procedure has to match them by name.
                foreach (DictionaryEntry entry in htParams)
                {
                    string sValue = "";
                    DbParameter paraDbParameter = null;

                    // A null property value is sent as DBNull.Value so the server receives NULL.
                    // The log text shows null.
                    if (entry.Value == null)
                    {
                        if (conn is SqlConnection)
                        {
                            paraDbParameter = new SqlParameter(entry.Key.ToString(), DBNull.Value);
                        }
                        else if (conn is MySqlConnection)
                        {
                            paraDbParameter = new MySqlParameter(entry.Key.ToString(), DBNull.Value);
                        }
                        sValue = "null";
                    }
                    else if (entry.Value.GetType().IsArray)
                    {
                        if (conn is SqlConnection)
                        {
                            paraDbParameter = new SqlParameter(entry.Key.ToString(), SqlDbType.Binary);
                        }
                        else if (conn is MySqlConnection)
                        {
                            paraDbParameter = new MySqlParameter(entry.Key.ToString(), MySqlDbType.Binary);
                        }
                        paraDbParameter.Value = entry.Value;
                        sValue = "Binary Type";
                    }
                    else
                    {
                        if (conn is SqlConnection)
                        {
                            // SQL Server infers the parameter type from the value. On MySQL a Guid
                            // is sent as its string form, and other values are passed through
                            // unchanged.
                            paraDbParameter = new SqlParameter(entry.Key.ToString(), entry.Value);
                        }
                        else
                        {
                            if (entry.Value.GetType() == typeof(System.Guid))
                            {
                                paraDbParameter = new MySqlParameter(entry.Key.ToString(), entry.Value.ToString());
                            }
                            else
                            {
                                paraDbParameter = new MySqlParameter(entry.Key.ToString(), entry.Value);
                            }
                        }
                        // A DateTime is shown in the log as yyyy-MM-dd HH:mm:ss between single
                        // quotes, and an empty string as two quotes, so blank values stay visible
                        // in error messages.
                        if (entry.Value.GetType() == typeof(System.DateTime))
                        {
                            sValue = "'" + DateTime.Parse(entry.Value.ToString()).ToString("yyyy-MM-dd HH:mm:ss") + "'";
                        }
                        else if (entry.Value.ToString() == "")
                        {
                            sValue = "''";
                        }
                        else
                        {
                            sValue = entry.Value.ToString();
                        }
                    }
                    command.Parameters.Add(paraDbParameter);
                    sListParams += entry.Key.ToString() + " = " + sValue + ",";
                }
            }
            #endregion SET PARAMS

            #region SET OUTS
            List<DbParameter> listDbPara = null;
            bool bRowsAffected = false;
            if (outVarNames != null)
            {
                // Only a list whose single name equals rowsaffected, in any case, requests the
                // ExecuteNonQuery count. In a longer list the same name is bound as an ordinary
                // output parameter.
                if (outVarNames.Count == 1 && outVarNames[0].ToLower() == "rowsaffected")
                {
                    bRowsAffected = true;
                }
                else
                {
                    // listDbPara keeps the output parameters in outVarNames order, so their values
                    // can be read back in that same order.
                    listDbPara = new List<DbParameter>();
                    foreach (string outVarName in outVarNames)
                    {
                        DbParameter parameter = null;
                        if (conn is SqlConnection)
                        {
                            parameter = new SqlParameter(outVarName, DBNull.Value);
                        }
                        else if (conn is MySqlConnection)
                        {
                            parameter = new MySqlParameter(outVarName, DBNull.Value);
                        }

                        parameter.Direction = ParameterDirection.Output;
                        // A size is set because variable-length outputs such as strings require
                        // one. Output values longer than 1000 come back cut to that size.
                        parameter.Size = 1000;
                        command.Parameters.Add(parameter);
                        listDbPara.Add(parameter);
                    }
                }
            }
            #endregion SET OUTS

            #region EXECUTE SQL
            // Stays -1 unless a synchronous path sets it. Only a rows-affected request passes it
            // back to the caller.
            int rowsAffected = -1;
            try
            {
                // Opening only when not already open lets an instance reuse a connection opened by
                // BeginTransac or OpenConnection.
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }
                switch (queryType)
                {
                    case QueryTypeNoOutput:
                        {
                            // For type 1 with isAsync on SQL Server, BeginExecuteNonQuery starts
                            // the call with the command as its async state. The callback reads the
                            // command back to end the call and close the connection. Without a
                            // handler, HandleCallback_Default is used.
                            if (isAsync)
                            {
                                if (HandleCallback == null)
                                {
                                    HandleCallback = HandleCallback_Default;
                                }
                                AsyncCallback asyncCallback = new AsyncCallback(HandleCallback);
                                if (conn is SqlConnection)
                                {
                                    ((SqlCommand)command).BeginExecuteNonQuery(asyncCallback, command);
                                }
                                else if (conn is MySqlConnection)
                                {
                                    ((MySqlCommand)command).ExecuteNonQuery();
                                }
                            }
                            else
                            {
                                rowsAffected = command.ExecuteNonQuery();
                            }
                        }
                        break;
                    case QueryTypeWithOutputs:
                        {
                            // For type 2, a rows-affected request runs ExecuteNonQuery alone.
                            // Named outputs are read from their parameters after ExecuteNonQuery.
                            // With no names, ExecuteScalar returns the first column of the first
                            // row, or null when there is no row.
                            if (bRowsAffected)
                            {
                                rowsAffected = command.ExecuteNonQuery();
                            }
                            else
                            {
                                outValues = new List<object>();
                                if (outVarNames != null)
                                {
                                    rowsAffected = command.ExecuteNonQuery();
                                    foreach (DbParameter parameter in listDbPara)
                                    {
                                        outValues.Add(parameter.Value);
                                    }
                                }
                                else
                                {
                                    outValues.Add(command.ExecuteScalar());
                                }
                            }
                        }
                        break;
                    case QueryTypeGetDataTable:
                        // The adapter runs the command on the already open connection. If the
                        // procedure returns no result set, Tables[0] throws, and that exception's
                        // text becomes the result.
                        using (DataSet ds = new DataSet())
                        {
                            DbDataAdapter da;
                            if (conn is SqlConnection)
                            {
                                da = new SqlDataAdapter((SqlCommand)command);
                            }
                            else
                            {
                                da = new MySqlDataAdapter((MySqlCommand)command);
                            }
                            rowsAffected = da.Fill(ds);
                            outValues = new List<object>();
                            outValues.Add(ds.Tables[0]);
                            da.Dispose();
                        }
                        break;
                    case QueryTypeGetDataTableAndOutputs:
                        {
                            // Type 5 fills a DataSet with one execution, then gathers outputs as
                            // type 2 does: named outputs from their parameters, else the first
                            // cell of the table. It appends the first table, and rowsAffected ends
                            // as the fill count.
                            outValues = new List<object>();
                            using (DataSet ds = new DataSet())
                            {
                                DbDataAdapter da;
                                if (conn is SqlConnection)
                                {
                                    da = new SqlDataAdapter((SqlCommand)command);
                                }
                                else
                                {
                                    da = new MySqlDataAdapter((MySqlCommand)command);
                                }
                                rowsAffected = da.Fill(ds);
                                if (!bRowsAffected)
                                {
                                    if (outVarNames != null)
                                    {
                                        foreach (DbParameter parameter in listDbPara)
                                        {
                                            outValues.Add(parameter.Value);
                                        }
                                    }
                                    else
                                    {
                                        outValues.Add(ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0][0] : null);
                                    }
                                }
                                outValues.Add(ds.Tables[0]);
                                da.Dispose();
                            }
                        }
                        break;
                    default:
                        s = "Error: QueryType is unknown @ExecStore";
                        break;
                }                
            }
            catch (Exception ex)
            {
                // The message holds the procedure name, each input as name = value, and the full
                // exception text, for example "StoreName EXEC spX @Id = 5, error: ...".
                s = "StoreName EXEC " + storeName + " " + sListParams + " error: " + ex.ToString();
                // Inside a transaction the connection is left open so the caller can still roll
                // back.
                if (transac == null)
                {
                    if (conn != null && conn.State != ConnectionState.Closed)
                    {
                        conn.Close();
                    }
                }
            }
            finally
            {
                // An asynchronous call needs its connection until the callback has run, so it is
                // not closed here.
                if (!isAsync)
                {
                    if (transac == null)
                    {
                        if (conn != null && conn.State != ConnectionState.Closed)
                        {
                            conn.Close();
                        }
                    }
                }
            }
            if (!(isAsync && conn is SqlConnection && s.Length == 0))
            {
                command?.Dispose();
            }

            // A rows-affected request always ends with a one-element list holding the count. That
            // list replaces anything gathered above, including a type 5 table.
            if (bRowsAffected)
            {
                outValues = new List<object>();
                outValues.Add(rowsAffected);
            }

            #endregion EXECUTE SQL
            return s;
        }

        /// <summary>
        /// Starts a non-query in the background on a new connection from ConnectionString. It
        /// returns only errors from building parameters or starting the call; later failures reach
        /// the callback. A null callback selects HandleCallback_Default.
        /// </summary>
        public static string ExecStoreAsync<T>(string storeName, T parameters, HandleCallbackFunc HandleCallback = null) where T : class
        {
            Hashtable htParams = new Hashtable();
            string s = AddParams(ConnectionString, ref htParams, parameters);
            if (s.Length > 0)
            {
                return s;
            }
            DbConnection conn = GetDbConnection(ConnectionString);
            List<object> outValues;
            s = ExecStore(conn, null, storeName, htParams, QueryTypeNoOutput, true, HandleCallback, null, out outValues);
            // A started SQL Server call is ended, and its connection disposed, by the callback.
            if (s.Length > 0 || !(conn is SqlConnection))
            {
                conn?.Dispose();
            }
            return s;
        }

        /// <summary>
        /// Completes an asynchronous non-query. The async state is the command, and its connection
        /// is taken so it can be closed afterwards. Failures are written to the error log together
        /// with the command text and parameters instead of being raised.
        /// </summary>
        private static void HandleCallback_Default(IAsyncResult result)
        {
            DbConnection conn = null;
            string s = "";
            try
            {
                bool isSql = true;
                DbCommand command = result.AsyncState as SqlCommand;
                if (command == null)
                {
                    command = result.AsyncState as MySqlCommand;
                    isSql = false;
                }
                conn = command.Connection;
                s = command.CommandText + " => ";
                foreach (SqlParameter para in command.Parameters)
                {
                    s += "[" + para.ParameterName + " = " + para.Value?.ToString() + "]";
                }
                if (isSql)
                {
                    ((SqlCommand)result.AsyncState).EndExecuteNonQuery(result);
                }
                else
                {
                    ((MySqlCommand)result.AsyncState).ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog(s + " lỗi: " + ex.ToString());
            }
            finally
            {
                // Close and Dispose run only while the connection is not already closed.
                if (conn != null)
                {
                    if (conn.State != ConnectionState.Closed)
                    {
                        conn.Close();
                        conn.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Runs the stored procedure once for each row whose state is Added, binding every column
        /// by SourceColumn to a parameter of the same name. The adapter opens and closes the
        /// connection itself. After Update the rows are accepted, so a second call does not send
        /// them again. Exceptions come back as message and stack trace.
        /// </summary>
        public static string ExecStoreWithMySqlUpdate(string strConnect, string storeName, DataTable dt)
        {
            try
            {
                // The marker is optional here. A string without it is passed as it stands.
                if (strConnect.ToUpper().StartsWith("[MYSQL]"))
                {
                    strConnect = strConnect.Substring("[MYSQL]".Length);
                }
                using (var connection = new MySqlConnection(strConnect))
                {
                    using (var command = new MySqlCommand(storeName, connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                    
                        foreach (DataColumn column in dt.Columns.Cast<DataColumn>())
                        {
                            // Parameter names are the plain column names, without the p prefix
                            // AddParams would use. The type comes from ConvertToMySqlDbType.
                            command.Parameters.Add(column.ColumnName, ConvertToMySqlDbType(column.DataType)).SourceColumn = column.ColumnName;
                        }

                        using (var adapter = new MySqlDataAdapter())
                        {
                            adapter.InsertCommand = command;
                            adapter.Update(dt);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return ex.Message + " Stacktrace: " + ex.StackTrace;
            }
            return string.Empty;
        }

        /// <summary>
        /// Maps a column's .NET type to a MySqlDbType. Nullable types are unwrapped first, so int?
        /// gives Int32. A Guid maps to VarChar, and null or unlisted types fall back to String.
        /// </summary>
        private static MySqlDbType ConvertToMySqlDbType(Type type)
        {
            if (type == null)
            {
                return MySqlDbType.String;
            }
            if (Nullable.GetUnderlyingType(type) != null)
            {
                type = Nullable.GetUnderlyingType(type);
            }

            if (type == typeof(Guid))
            {
                return MySqlDbType.VarChar;
            }
            else if (type == typeof(string))
            {
                return MySqlDbType.VarChar;
            }
            else if (type == typeof(bool))
            {
                return MySqlDbType.Bit;
            }
            else if (type == typeof(byte))
            {
                return MySqlDbType.UByte;
            }
            else if (type == typeof(short))
            {
                return MySqlDbType.Int16;
            }
            else if (type == typeof(int))
            {
                return MySqlDbType.Int32;
            }
            else if (type == typeof(long))
            {
                return MySqlDbType.Int64;
            }
            else if (type == typeof(float))
            {
                return MySqlDbType.Float;
            }
            else if (type == typeof(double))
            {
                return MySqlDbType.Double;
            }
            else if (type == typeof(decimal))
            {
                return MySqlDbType.Decimal;
            }
            else if (type == typeof(DateTime))
            {
                return MySqlDbType.DateTime;
            }
            else if (type == typeof(TimeSpan))
            {
                return MySqlDbType.Time;
            }
            else if (type == typeof(byte[]))
            {
                return MySqlDbType.Blob;
            }
            else
            {
                return MySqlDbType.String;
            }
        }


        /// <summary>
        /// Only an explicit [SQL] marker, in any case, selects the SQL Server path. Unmarked and
        /// [MYSQL] strings go to the MySQL path, unlike GetDbConnection, where an unmarked string
        /// means SQL Server.
        /// </summary>
        public static string ExecStoreUpdate(string strConnect, string storeName, DataTable dt)
        {
            if (strConnect.ToUpper().StartsWith("[SQL]"))
            {
                return ExecStoreWithSqlUpdate(strConnect, storeName, dt);
            }
            return ExecStoreWithMySqlUpdate(strConnect, storeName, dt);
        }

        /// <summary>
        /// SQL Server counterpart of the MySQL update. Each Added row runs the procedure once,
        /// columns whose names start with NonDB are left unbound, and exceptions return message and
        /// stack trace.
        /// </summary>
        public static string ExecStoreWithSqlUpdate(string strConnect, string storeName, DataTable dt)
        {
            try
            {
                if (strConnect.ToUpper().StartsWith("[SQL]"))
                {
                    strConnect = strConnect.Substring("[SQL]".Length);
                }
                using (var connection = new SqlConnection(strConnect))
                {
                    using (var command = new SqlCommand(storeName, connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        foreach (DataColumn column in dt.Columns.Cast<DataColumn>())
                        {
                            // The NonDB exclusion mirrors the one AddParams applies to property
                            // names.
                            if (!column.ColumnName.StartsWith("NonDB"))
                            {
                                command.Parameters.Add(column.ColumnName, ConvertToSqlDbType(column.DataType)).SourceColumn = column.ColumnName;
                            }
                        }

                        using (var adapter = new SqlDataAdapter())
                        {
                            adapter.InsertCommand = command;
                            adapter.Update(dt);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return ex.Message + " Stacktrace: " + ex.StackTrace;
            }
            return string.Empty;
        }

        /// <summary>
        /// Maps only the Boolean, DateTime and Int32 type codes. Every other type code gives
        /// NVarChar.
        /// </summary>
        private static SqlDbType ConvertToSqlDbType(Type type)
        {
            var m = SqlDbType.NVarChar;
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                    m = SqlDbType.Bit;
                    break;

                case TypeCode.DateTime:
                    m = SqlDbType.DateTime;
                    break;

                case TypeCode.Int32:
                    m = SqlDbType.Int;
                    break;
            }
            return m;
        }

        #endregion EXECSTORE

        #region BULK
        /// <summary>
        /// Uses the static ConnectionString. The temporary DBM owns the connection, opens it here,
        /// and its Dispose closes and disposes it once the copy returns.
        /// </summary>
        public static string BulkCopy(DataTable dt, string DestinationTableName)
        {
            if (string.IsNullOrWhiteSpace(ConnectionString))
            {
                return "Error: Connection string is null or empty @BulkCopy";
            }
            using (var dbm = new DBM())
            {
                dbm.conn.Open();
                return BulkCopy(dbm, dt, DestinationTableName);
            }
        }

        public static string BulkCopy(string strConnect, DataTable dt, string DestinationTableName)
        {
            if (string.IsNullOrWhiteSpace(strConnect))
            {
                return "Error: Connection string is null or empty @BulkCopy";
            }
            using (var dbm = new DBM(GetDbConnection(strConnect)))
            {
                dbm.conn.Open();
                return BulkCopy(dbm, dt, DestinationTableName);
            }
        }

        /// <summary>
        /// A null or empty table returns success without touching the server. A SqlConnection gets
        /// a SqlBulkCopy insert, a MySqlConnection goes to the merge helper, and any other provider
        /// is an error. The callers above open the connection first.
        /// </summary>
        public static string BulkCopy(DBM dbm, DataTable dt, string DestinationTableName)
        {
            string s = "";
            if (dt == null || dt.Rows.Count == 0)
            {
                return "";
            }
            if (dbm.conn is SqlConnection)
            {
                s = BulkCopy_SqlServer(dbm, dt, DestinationTableName);
            }
            else if (dbm.conn is MySqlConnection)
            {
                s = BulkMerge_MySql(dbm, dt, DestinationTableName);
            }
            else
            {
                return "Error: dbm.conn is not SqlConnection, MySqlConnection";
            }
            return s;
        }

        /// <summary>
        /// A three-argument call binds to the overload above, because C# prefers the candidate that
        /// needs no default value. This one is reached only when batchSize is passed, and it goes
        /// straight to BulkCopy_MySql.
        /// </summary>
        public static string BulkCopy(DBM dbm, DataTable dt, string DestinationTableName, int batchSize = 0)
        {
            return BulkCopy_MySql(dbm, dt, DestinationTableName, batchSize);
        }
        /// <summary>
        /// Opens the connection if needed and hands the table to DBM_Mysql.BulkDeleteMySql. An
        /// empty table returns success.
        /// </summary>
        public static string BulkDelete(DBM dbm, DataTable dt, string DestinationTableName, int batchSize = 0)
        {
            return BulkDelete_MySql(dbm, dt, DestinationTableName, batchSize);
        }
        /// <summary>
        /// Builds a DBM on the static ConnectionString, opens it, and disposes it after the merge.
        /// </summary>
        public static string BulkMerge(DataTable dt, string DestinationTableName)
        {
            if (string.IsNullOrWhiteSpace(ConnectionString))
            {
                return "Error: Connection string is null or empty @BulkCopy";
            }
            using (var dbm = new DBM())
            {
                dbm.conn.Open();
                return BulkMerge(dbm, dt, DestinationTableName);
            }
        }
        /// <summary>
        /// Builds a DBM on the static ConnectionString, opens it, and disposes it after the delete.
        /// </summary>
        public static string BulkDelete(DataTable dt, string DestinationTableName)
        {
            if (string.IsNullOrWhiteSpace(ConnectionString))
            {
                return "Error: Connection string is null or empty @BulkDelete";
            }
            using (var dbm = new DBM())
            {
                dbm.conn.Open();
                return BulkDelete(dbm, dt, DestinationTableName);
            }
        }

        /// <summary>
        /// Same as the ConnectionString form but on a caller-given connection string, which may
        /// carry a marker.
        /// </summary>
        public static string BulkMerge(string strConnect, DataTable dt, string DestinationTableName)
        {
            if (string.IsNullOrWhiteSpace(strConnect))
            {
                return "Error: Connection string is null or empty @BulkCopy";
            }
            using (var dbm = new DBM(GetDbConnection(strConnect)))
            {
                dbm.conn.Open();
                return BulkMerge(dbm, dt, DestinationTableName);
            }
        }

        /// <summary>
        /// Merging is accepted only on MySQL. A SQL Server connection gets an error rather than a
        /// bulk copy.
        /// </summary>
        public static string BulkMerge(DBM dbm, DataTable dt, string DestinationTableName)
        {
            string s = "";
            if (dbm.conn is MySqlConnection)
            {
                s = BulkMerge_MySql(dbm, dt, DestinationTableName);
            }
            else
            {
                return "Error: dbm.conn is not MySqlConnection";
            }
            return s;
        }

        /// <summary>
        /// Columns are mapped by identical name, so every table column must exist in the
        /// destination. Inside a transaction the copy joins it and keeps the source identity
        /// values. Outside one it uses default options, and the server assigns identity values.
        /// </summary>
        private static string BulkCopy_SqlServer(DBM dbm, DataTable dt, string DestinationTableName)
        {
            SqlBulkCopy sqlBulkCopy = null;
            try
            {
                if (dbm.transac == null)
                {
                    sqlBulkCopy = new SqlBulkCopy(dbm.conn as SqlConnection);
                }
                else
                {
                    sqlBulkCopy = new SqlBulkCopy(dbm.conn as SqlConnection, SqlBulkCopyOptions.KeepIdentity, dbm.transac as SqlTransaction);
                }
                foreach (DataColumn dc in dt.Columns)
                {
                    sqlBulkCopy.ColumnMappings.Add(dc.ColumnName, dc.ColumnName);
                }
                sqlBulkCopy.DestinationTableName = DestinationTableName;
                sqlBulkCopy.WriteToServer(dt);
            }
            catch (Exception ex)
            {
                return ex.Message + " Stacktrace: " + ex.StackTrace;
            }
            finally
            {
                if (sqlBulkCopy != null)
                {
                    // Close releases the bulk copy whether WriteToServer succeeded or threw.
                    sqlBulkCopy.Close();
                }
                sqlBulkCopy = null;
            }
            return "";
        }
        /// <summary>
        /// Opens the connection if needed, passes the table and batchSize to
        /// DBM_Mysql.BulkMergeMySql, and returns any exception as message and stack trace.
        /// </summary>
        private static string BulkCopy_MySql(DBM dbm, DataTable dt, string DestinationTableName, int batchSize = 0)
        {
            try
            {
                if (dt == null || dt.Rows.Count == 0)
                {
                    return "";
                }

                if (dbm.conn.State != ConnectionState.Open)
                {
                    dbm.conn.Open();
                }
                return DBM_Mysql.BulkMergeMySql(dbm, dt, DestinationTableName, batchSize);
            }
            catch (Exception ex)
            {
                return ex.Message + " Stacktrace: " + ex.StackTrace;
            }
        }
        private static string BulkDelete_MySql(DBM dbm, DataTable dt, string DestinationTableName, int batchSize = 0)
        {
            if (dt == null || dt.Rows.Count == 0)
            {
                return "";
            }
            try
            {
                if (dbm.conn.State != ConnectionState.Open)
                {
                    dbm.conn.Open();
                }
                return DBM_Mysql.BulkDeleteMySql(dbm, dt, DestinationTableName, batchSize);
            }
            catch (Exception ex)
            {
                return ex.Message + " Stacktrace: " + ex.StackTrace;
            }
        }
        /// <summary>
        /// Shared by BulkCopy and BulkMerge for MySQL connections. The table goes to
        /// DBM_Mysql.BulkMergeMySql with batch size 0.
        /// </summary>
        private static string BulkMerge_MySql(DBM dbm, DataTable dt, string DestinationTableName, int batchSize = 0)
        {
            if (dt == null || dt.Rows.Count == 0)
            {
                return "";
            }
            try
            {
                if (dbm.conn.State != ConnectionState.Open)
                {
                    dbm.conn.Open();
                }
                return DBM_Mysql.BulkMergeMySql(dbm, dt, DestinationTableName, 0);
            }
            catch (Exception ex)
            {
                return ex.Message + " Stacktrace: " + ex.StackTrace;
            }
        }
        #endregion BULK

        #region EXECSTORE NONSTATIC
        /// <summary>
        /// Runs storeName with htParams on this instance's connection and transaction and discards
        /// any result. SetStoreNameAndParams must be called first.
        /// </summary>
        public string ExecStore()
        {
            List<object> outValues = null;
            return ExecStore(conn, transac, storeName, htParams, QueryTypeNoOutput, false, null, null, out outValues);
        }

        /// <summary>
        /// Binds the named outputs and returns their values in outVarNames order, inside transac
        /// when one is open.
        /// </summary>
        public string ExecStore(List<string> outVarNames, out List<object> outValues)
        {
            outValues = null;
            return ExecStore(conn, transac, storeName, htParams, QueryTypeWithOutputs, false, null, outVarNames, out outValues);
        }

        /// <summary>
        /// Reads the scalar result of the procedure, not an output parameter, and parses it as a
        /// Guid.
        /// </summary>
        public string ExecStore(out Guid v)
        {
            bool b; Int64 l; int i;
            return ExecStore("Guid", out b, out l, out i, out v);
        }

        public string ExecStore(out bool v)
        {
            Int64 l; int i; Guid g;
            return ExecStore("bool", out v, out l, out i, out g);
        }
        public string ExecStore(out Int64 v)
        {
            bool b; int i; Guid g;
            return ExecStore("long", out b, out v, out i, out g);
        }
        public string ExecStore(out int v)
        {
            bool b; Int64 l; Guid g;
            return ExecStore("int", out b, out l, out v, out g);
        }

        /// <summary>
        /// A DBNull scalar becomes an empty string, and a missing row leaves v as ""; both return
        /// success.
        /// </summary>
        public string ExecStore(out string v)
        {
            v = "";
            string s;
            object outValue;
            s = ExecStore(out outValue);
            if (s.Length > 0)
            {
                return s;
            }
            if (outValue == null)
            {
                return "";
            }
            v = Convert.ToString(outValue);
            return s;
        }        
        /// <summary>
        /// Query type 2 with no output names, so outValue is ExecuteScalar's result: the first
        /// column of the first row, or null when there is no row.
        /// </summary>
        public string ExecStore(out object outValue)
        {
            outValue = null;
            List<object> outValues = null;
            string s = "";
            s = ExecStore(conn, transac, storeName, htParams, QueryTypeWithOutputs, false, null, null, out outValues);
            if (s.Length > 0)
            {
                return s;
            }
            if (outValues == null)
            {
                return "Error: outValue is null @ExecStore with spName " + storeName + " and param " + GetListParam(htParams);
            }
            if (outValues.Count == 0)
            {
                return "Error: outValue has no value @ExecStore with spName " + storeName + " and param " + GetListParam(htParams);
            }
            outValue = outValues[0];
            return "";
        }

        /// <summary>
        /// Returns the first result table of storeName, run inside transac when one is open.
        /// </summary>
        public string ExecStore(out DataTable dt)
        {
            dt = null;
            List<object> outValues = null;
            string s = ExecStore(conn, transac, storeName, htParams, QueryTypeGetDataTable, false, null, null, out outValues);
            if (s.Length > 0)
            {
                return s;
            }
            if (outValues == null)
            {
                return "Error: outValue is null @ExecStore";
            }
            if (outValues.Count == 0)
            {
                return "Error: outValue has no value @ExecStore";
            }
            dt = outValues[0] as DataTable;
            return s;
        }

        public string ExecStore(string type, out bool b, out Int64 l, out int i, out Guid g)
        {
            b = false; l = 0; i = 0; g = Guid.Empty;
            object outValue = null;
            string s = ExecStore(out outValue);
            if (s.Length > 0)
            {
                return s;
            }

            return ExecStore(type, outValue, storeName, GetListParam(htParams), out b, out l, out i, out g);
        }
        /// <summary>
        /// Shared converter. outValue is turned into text and parsed for the type name, which must
        /// be exactly bool, long, int or Guid. An int output 42 with type long gives l = 42. DBNull
        /// prints as "" and fails any parse. A null outValue has its own error.
        /// </summary>
        public static string ExecStore(string type, object outValue, string storeName, string strParams, out bool b, out Int64 l, out int i, out Guid g)
        {
            b = false; l = 0; i = 0; g = Guid.Empty;

            if (outValue == null)
            {
                return "Error: Out value is null @ExecStore with spName " + storeName + " and param " + strParams;
            }
            string strParseError = "Error: Cannot convert out value to " + type + " @ExecStore with spName " + storeName + " and param " + strParams;
            switch (type)
            {
                case "bool":
                    if (!bool.TryParse(outValue.ToString(), out b))
                    {
                        return strParseError;
                    }
                    break;
                case "long":
                    if (!Int64.TryParse(outValue.ToString(), out l))
                    {
                        return strParseError;
                    }
                    break;
                case "int":
                    if (!int.TryParse(outValue.ToString(), out i))
                    {
                        return strParseError;
                    }
                    break;
                case "Guid":
                    if (!Guid.TryParse(outValue.ToString(), out g))
                    {
                        return strParseError;
                    }
                    break;
                default:
                    return "ExecStore_BLI Error: Type " + type + " is unknown";
            }
            return "";
        }
        #endregion EXECSTORE NONSTATIC

        #region PARAMETERS
        /// <summary>
        /// Starts a fresh call on this instance. It replaces the procedure name and empties the
        /// parameter table, so earlier inputs are never carried over.
        /// </summary>
        public string SetStoreNameAndParams<T>(string storeName, T parameters) where T : class
        {
            this.storeName = storeName;
            htParams.Clear();
            return AddParams<T>(parameters);
        }
        /// <summary>
        /// Returns this so calls can be chained.
        /// </summary>
        public DBM ClearParams()
        {
            htParams.Clear();
            return this;
        }
        /// <summary>
        /// Adds to the existing table. The key prefix follows the static ConnectionString, not this
        /// instance's conn.
        /// </summary>
        public string AddParams<T>(T parameters) where T : class
        {
            return AddParams(ConnectionString, ref htParams, parameters);
        }
        public static string AddParams<T>(string strConnect, ref Hashtable htParams, T parameters) where T : class
        {
            if (parameters == null)
            {
                return "Error: parameters is null @DBM.AddParams";
            }
            string s = "";
            try
            {
                Type type = typeof(T);
                foreach (var p in type.GetProperties())
                {
                    if (!p.Name.StartsWith("NonDB"))
                    {
                        htParams.Add(GetPrefixVariable(strConnect) + p.Name, p.GetValue(parameters, null));
                    }
                }
            }
            catch (Exception ex)
            {
                s = ex.ToString();
            }
            return s;
        }

        /// <summary>
        /// An unmarked or [SQL] string gives "@"; a [MYSQL] string gives "p".
        /// </summary>
        private static string GetPrefixVariable(string strConnect)
        {
            if (DBM.IsSql(strConnect))
            {
                return PREFIX_VARIABLE_SQL;
            }
            return PREFIX_VARIABLE_MySQL;
        }
        #endregion PARAMETERS

        #region CONNECTION
        /// <summary>
        /// Opening early does not keep the connection open across calls. Each executor closes it
        /// again when no transaction is set.
        /// </summary>
        public void OpenConnection()
        {
            if (conn.State != System.Data.ConnectionState.Open)
            {
                conn.Open();
            }
        }
        /// <summary>
        /// Does nothing while a transaction is open, so the transaction keeps its connection.
        /// </summary>
        public void CloseConnection()
        {
            if (transac == null)
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
            }
        }
        /// <summary>
        /// Opens the connection and starts a transaction that every later instance call joins until
        /// CommitTransac or RollBackTransac. The isolation choice follows the static
        /// ConnectionString marker. On MySQL, 0 means Unspecified and any other value
        /// ReadUncommitted. Otherwise the provider default is used and isolation is ignored.
        /// </summary>
        public void BeginTransac(int isolation = 0)
        {
            if (conn.State != System.Data.ConnectionState.Open)
            {
                conn.Open();
            }
            if (ConnectionString.ToUpper().StartsWith("[MYSQL]"))
            {
                IsolationLevel l = isolation == 0 ? IsolationLevel.Unspecified : IsolationLevel.ReadUncommitted;
                transac = conn.BeginTransaction(l);
            }
            else
            {
                transac = conn.BeginTransaction();
            }
        }
        /// <summary>
        /// Commits, clears transac and closes the connection, so later calls return to opening and
        /// closing per call.
        /// </summary>
        public void CommitTransac()
        {
            if (transac != null)
            {
                transac.Commit();
                transac = null;
            }
            if (conn.State != System.Data.ConnectionState.Closed)
            {
                conn.Close();
            }
        }
        /// <summary>
        /// Rolls back, clears transac and closes the connection, restoring per-call opening and
        /// closing.
        /// </summary>
        public void RollBackTransac()
        {
            if (transac != null)
            {
                transac.Rollback();
                transac = null;
            }
            if (conn.State != System.Data.ConnectionState.Closed)
            {
                conn.Close();
            }
        }
        /// <summary>
        /// The connection is disposed even when a transaction is still pending, which ends it
        /// without a commit.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
            CloseConnection();
            conn?.Dispose();
        }
        #endregion CONNECTION

        #region EXECQUERYSTRING
        /// <summary>
        /// Runs queryString as a text non-query on this instance's connection and transaction.
        /// Nothing is read back.
        /// </summary>
        public string ExecQueryString()
        {
            if (conn is MySqlConnection)
            {
                return ExecQueryString(conn as MySqlConnection, transac as MySqlTransaction, queryString);
            }
            return ExecQueryString(conn as SqlConnection, transac as SqlTransaction, queryString);
        }

        public DBM SetQueryString(string queryString)
        {
            this.queryString = queryString;
            return this;
        }

        /// <summary>
        /// The text is sent as it stands with no parameters. Only success or the error text comes
        /// back.
        /// </summary>
        public static string ExecQueryString(string _QueryString)
        {
            return ExecQueryString(ConnectionString, _QueryString);
        }
        public static string ExecQueryString(string strConnect, string _QueryString)
        {
            using (DbConnection conn = GetDbConnection(strConnect))
            {
                return ExecQueryString(conn, null, _QueryString);
            }
        }

        /// <summary>
        /// Closes the connection afterwards only when no transaction is passed, the same rule the
        /// stored procedure executor follows.
        /// </summary>
        private static string ExecQueryString(DbConnection conn, DbTransaction transac, string _QueryString)
        {
            if (conn == null)
            {
                return "Error: SqlConn is null @DBM.ExecQueryString";
            }
            if (string.IsNullOrEmpty(_QueryString))
            {
                return "Error: QueryString is null @DBM.ExecQueryString";
            }
            string s = "";
            DbCommand command;
            if (conn is MySqlConnection)
            {
                command = new MySqlCommand(_QueryString, conn as MySqlConnection);
            }
            else {
                command = new SqlCommand(_QueryString, conn as SqlConnection);
            }
            if (transac != null)
            {
                command.Transaction = transac;
            }
            command.CommandType = CommandType.Text;
            try
            {
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }
                command.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                s = "SQL query error : " + ex.ToString();
            }
            finally
            {
                command?.Dispose();
                if (transac == null)
                {
                    if (conn.State != ConnectionState.Closed)
                    {
                        conn.Close();
                    }
                }
            }
            return s;
        }


        /// <summary>
        /// Parameterised text queries. Properties become prefixed parameters, and the first result
        /// table is returned. The plain variants build a SqlCommand; the MySQL variants build a
        /// MySqlCommand.
        /// </summary>
        public static string ExecQueryString<T>(string _QueryString, T parameters, out DataTable dt) where T : class
        {
            return ExecQueryString<T>(ConnectionString, _QueryString, parameters, out dt);
        }
        public static string ExecQueryStringMySQL<T>(string _QueryString, T parameters, out DataTable dt) where T : class
        {
            return ExecQueryStringMySQL<T>(ConnectionString, _QueryString, parameters, out dt);
        }
        public static string ExecQueryString<T>(string strConnect, string _QueryString, T parameters, out DataTable dt) where T : class
        {
            Hashtable htParams = new Hashtable();
            string s = AddParams(strConnect, ref htParams, parameters);
            if (s.Length > 0)
            {
                dt = null;
                return s;
            }
            return ExecQueryString(strConnect, _QueryString, htParams, out dt);
        }

        public static string ExecQueryStringMySQL<T>(string strConnect, string _QueryString, T parameters, out DataTable dt) where T : class
        {
            Hashtable htParams = new Hashtable();
            string s = AddParams(strConnect, ref htParams, parameters);
            if (s.Length > 0)
            {
                dt = null;
                return s;
            }
            return ExecQueryStringMySQL(strConnect, _QueryString, htParams, out dt);
        }
        public static string ExecQueryString(string strConnect, string _QueryString, Hashtable htParams, out DataTable dt)
        {
            dt = null;
            List<object> outValues = null;
            // Query type 3 is the only code the text query executors handle.
            string s = ExecQueryString(strConnect, _QueryString, htParams, QueryTypeGetDataTable, out outValues);
            if (s.Length > 0)
            {
                return s;
            }
            if (outValues == null)
            {
                return "Error: outValue is null @ExecQueryString";
            }
            if (outValues.Count == 0)
            {
                return "Error: outValue has no value @ExecQueryString";
            }
            dt = outValues[0] as DataTable;
            return s;
        }

        public static string ExecQueryStringMySQL(string strConnect, string _QueryString, Hashtable htParams, out DataTable dt)
        {
            dt = null;
            List<object> outValues = null;
            string s = ExecQueryStringMySQL(strConnect, _QueryString, htParams, QueryTypeGetDataTable, out outValues);
            if (s.Length > 0)
            {
                return s;
            }
            if (outValues == null)
            {
                return "Error: outValue is null @ExecQueryString";
            }
            if (outValues.Count == 0)
            {
                return "Error: outValue has no value @ExecQueryString";
            }
            dt = outValues[0] as DataTable;
            return s;
        }

        /// <summary>
        /// Creates the connection, lets the executor open and close it, and disposes it here.
        /// </summary>
        private static string ExecQueryString(string strConnect, string _QueryString, Hashtable htParams, int queryType, out List<object> outValues)
        {
            outValues = null;
            if (string.IsNullOrWhiteSpace(strConnect))
            {
                return "Error: Connection string is null or empty @ExecQueryString";
            }
            DbConnection conn = GetDbConnection(strConnect);
            string s = ExecQueryString(conn, null, _QueryString, htParams, queryType, out outValues);
            conn?.Dispose();
            return s;
        }

        private static string ExecQueryStringMySQL(string strConnect, string _QueryString, Hashtable htParams, int queryType, out List<object> outValues)
        {
            outValues = null;
            if (string.IsNullOrWhiteSpace(strConnect))
            {
                return "Error: Connection string is null or empty @ExecQueryString";
            }
            DbConnection conn = GetDbConnection(strConnect);
            string s = ExecQueryStringMySQL(conn, null, _QueryString, htParams, queryType, out outValues);
            conn?.Dispose();
            return s;
        }
        public static string ExecQueryString(DbConnection conn, DbTransaction transac, string _QueryString, Hashtable htParams, int queryType, out List<object> outValues)
        {
            outValues = null;
            if (conn == null)
            {
                return "Error: SqlConn is null @DBM.ExecQueryString";
            }
            if (string.IsNullOrEmpty(_QueryString))
            {
                return "Error: QueryString is null @DBM.ExecQueryString";
            }
            string s = "";
            DbCommand command = new SqlCommand(_QueryString, conn as SqlConnection);
            if (transac != null)
            {
                command.Transaction = transac;
            }
            command.CommandType = CommandType.Text;
            string sListParams = "";
            #region SET PARAMS
            if (htParams != null)
            {
                foreach (DictionaryEntry entry in htParams)
                {
                    string sValue = "";
                    DbParameter paraDbParameter = null;

                    if (entry.Value == null)
                    {
                        paraDbParameter = new SqlParameter(entry.Key.ToString(), DBNull.Value);
                        sValue = "null";
                    }
                    else if (entry.Value.GetType().IsArray)
                    {
                        paraDbParameter = new SqlParameter(entry.Key.ToString(), SqlDbType.Binary);
                        paraDbParameter.Value = entry.Value;
                        sValue = "Binary Type";
                    }
                    else
                    {
                        paraDbParameter = new SqlParameter(entry.Key.ToString(), entry.Value);
                        if (entry.Value.GetType() == typeof(System.DateTime))
                        {
                            sValue = "'" + DateTime.Parse(entry.Value.ToString()).ToString("yyyy-MM-dd HH:mm:ss") + "'";
                        }
                        else if (entry.Value.ToString() == "")
                        {
                            sValue = "''";
                        }
                        else
                        {
                            sValue = entry.Value.ToString();
                        }
                    }
                    command.Parameters.Add(paraDbParameter);
                    sListParams += entry.Key.ToString() + " = " + sValue + ",";

                }
            }
            #endregion SET PARAMS
            try
            {
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }
                switch (queryType)
                {
                    case QueryTypeGetDataTable:
                        using (DataSet ds = new DataSet())
                        {
                            SqlDataAdapter da = new SqlDataAdapter((SqlCommand)command);
                            da.Fill(ds);
                            outValues = new List<object>();
                            outValues.Add(ds.Tables[0]);
                            da.Dispose();
                        }
                        break;
                    default:
                        s = "Error: QueryType is unknown @ExecQueryString" ;
                        break;
                }
            }
            catch (Exception ex)
            {
                s = "SQL query error : " + ex.ToString();
                if (transac == null)
                {
                    if (conn != null && conn.State != ConnectionState.Closed)
                    {
                        conn.Close();
                    }
                }
            }
            finally
            {
                command?.Dispose();
                if (transac == null)
                {
                    if (conn.State != ConnectionState.Closed)
                    {
                        conn.Close();
                    }
                }
            }
            return s;
        }


        private static string ExecQueryStringMySQL(DbConnection conn, DbTransaction transac, string _QueryString, Hashtable htParams, int queryType, out List<object> outValues)
        {
            outValues = null;
            if (conn == null)
            {
                return "Error: SqlConn is null @DBM.ExecQueryString";
            }
            if (string.IsNullOrEmpty(_QueryString))
            {
                return "Error: QueryString is null @DBM.ExecQueryString";
            }
            string s = "";
            DbCommand command = new MySqlCommand(_QueryString, conn as MySqlConnection);
            if (transac != null)
            {
                command.Transaction = transac;
            }
            command.CommandType = CommandType.Text;
            string sListParams = "";
            #region SET PARAMS
            if (htParams != null)
            {
                foreach (DictionaryEntry entry in htParams)
                {
                    string sValue = "";
                    DbParameter paraDbParameter = null;

                    if (entry.Value == null)
                    {
                        paraDbParameter = new MySqlParameter(entry.Key.ToString(), DBNull.Value);
                        sValue = "null";
                    }
                    else if (entry.Value.GetType().IsArray)
                    {
                        paraDbParameter = new MySqlParameter(entry.Key.ToString(), MySqlDbType.Binary);
                        paraDbParameter.Value = entry.Value;
                        sValue = "Binary Type";
                    }
                    else
                    {
                        if (entry.Value.GetType() == typeof(System.Guid))
                        {
                            paraDbParameter = new MySqlParameter(entry.Key.ToString(), entry.Value.ToString());
                        }
                        else
                        {
                            paraDbParameter = new MySqlParameter(entry.Key.ToString(), entry.Value);
                        }
                        if (entry.Value.GetType() == typeof(System.DateTime))
                        {
                            sValue = "'" + DateTime.Parse(entry.Value.ToString()).ToString("yyyy-MM-dd HH:mm:ss") + "'";
                        }
                        else if (entry.Value.GetType() == typeof(string))
                        {
                            // Strings are shown quoted with backslashes and single quotes doubled.
                            sValue = "'" + entry.Value.ToString().Replace("\\", "\\\\").Replace("'", "''") + "'";
                        }
                        else if (entry.Value.ToString() == "")
                        {
                            sValue = "''";
                        }
                        else
                        {
                            sValue = entry.Value.ToString();
                        }
                    }
                    command.Parameters.Add(paraDbParameter);
                    // Rewrites each whole-word occurrence of the key that is not already marked.
                    command.CommandText = Regex.Replace(command.CommandText, @"(?<![@?\w])" + Regex.Escape(entry.Key.ToString()) + @"(?!\w)", GetMySqlPlaceholder(entry.Key.ToString()));
                    sListParams += entry.Key.ToString() + " = " + sValue + ",";

                }
            }
            #endregion SET PARAMS
            try
            {
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }
                switch (queryType)
                {
                    case QueryTypeGetDataTable:
                        using (DataSet ds = new DataSet())
                        {
                            MySqlDataAdapter da = new MySqlDataAdapter((MySqlCommand)command);
                            da.Fill(ds);
                            outValues = new List<object>();
                            outValues.Add(ds.Tables[0]);
                            da.Dispose();
                        }
                        break;
                    default:
                        s = "Error: QueryType is unknown @ExecQueryString";
                        break;
                }
            }
            catch (Exception ex)
            {
                s = "SQL query error : " + ex.ToString();
                if (transac == null)
                {
                    if (conn != null && conn.State != ConnectionState.Closed)
                    {
                        conn.Close();
                    }
                }
            }
            finally
            {
                command?.Dispose();
                if (transac == null)
                {
                    if (conn.State != ConnectionState.Closed)
                    {
                        conn.Close();
                    }
                }
            }
            return s;
        }
        #endregion EXECQUERYSTRING

        private static string GetMySqlPlaceholder(string key)
        {
            if (key.StartsWith("@") || key.StartsWith("?"))
            {
                return key;
            }
            return "@" + key;
        }
        #region GETS
        /// <summary>
        /// Builds "name = value;" text for error messages only, using the prefix of the static
        /// ConnectionString. Nulls print as null and arrays as Binary Type.
        /// </summary>
        private static string GetListParam<T>(T parameters) where T : class
        {
            // A table of parameters that is already built is listed as it is.
            Hashtable htParams = parameters as Hashtable ?? new Hashtable();
            if (!(parameters is Hashtable))
                AddParams(ConnectionString, ref htParams, parameters);
            string sParams = "";
            if (htParams != null)
            {
                foreach (DictionaryEntry entry in htParams)
                {
                    string sValue = "";
                    if (entry.Value == null)
                    {
                        sValue = "null";
                    }
                    else if (entry.Value.GetType().IsArray)
                    {
                        sValue = "Binary Type";
                    }
                    else
                    {
                        sValue = entry.Value.ToString();
                    }
                    sParams += entry.Key.ToString() + " = " + sValue + ";";
                }
            }
            return sParams;
        }
        /// <summary>
        /// Runs storeName with htParams on this instance, inside its transaction if one is open. It
        /// returns the first row mapped to T, or null when there is no row.
        /// </summary>
        public string GetOne<T>(out T oneItem) where T : class
        {
            return GetOne<T>(this, ConnectionString, storeName, htParams, out oneItem);
        }
        /// <summary>
        /// Maps every row of the instance call's first result table to T.
        /// </summary>
        public string GetList<T>(out List<T> list) where T : class
        {
            return GetList<T>(this, storeName, htParams, out list);
        }

        // EXECSTORE GETONE
        public static string GetOne<T>(string storeName, out T oneItem) where T : class
        {
            // Passes an Empty object as parameters, so only Empty's public properties are bound.
            return GetOne(ConnectionString, storeName, new Empty(), out oneItem);
        }
        public static string GetOne<T>(string strConnect, string storeName, out T oneItem) where T : class
        {
            return GetOne(strConnect, storeName, new Empty(), out oneItem);
        }
        public static string GetOne<T, TL>(string storeName, T parameters, out TL oneItem) where T : class
                                                                                     where TL : class
        {
            return GetOne<T, TL>(ConnectionString, storeName, parameters, out oneItem);
        }
        /// <summary>
        /// Builds prefixed parameters for strConnect's provider and reads on a new connection,
        /// since no DBM is given.
        /// </summary>
        public static string GetOne<T, TL>(string strConnect, string storeName, T parameters, out TL oneItem) where T : class
                                                                                                              where TL : class
        {
            Hashtable htParams = new Hashtable();
            string s = AddParams(strConnect, ref htParams, parameters);
            if (s.Length > 0)
            {
                oneItem = null;
                return s;
            }
            oneItem = null;
            return GetOne(null, strConnect, storeName, htParams, out oneItem);
        }

        // EXECSTORE GETLIST
        public static string GetList<T>(string storeName, out List<T> list) where T : class
        {
            return GetList(ConnectionString, storeName, new Empty(), out list);
        }
        public static string GetList<T>(string strConnect, string storeName, out List<T> list) where T : class
        {
            return GetList(strConnect, storeName, new Empty(), out list);
        }
        public static string GetList<T, TL>(string storeName, T parameters, out List<TL> list) where T : class
                                                                                               where TL : class
        {
            return GetList<T, TL>(ConnectionString, storeName, parameters, out list);
        }
        /// <summary>
        /// Runs query type 5 on a new connection from ConnectionString. It returns the output
        /// values in outValues and the last element, the table, converted to a list.
        /// </summary>
        public static string GetList<T, TL>(string storeName, T parameters, List<string> outVarNames, out List<object> outValues, out List<TL> list) where T : class
        {
            Hashtable htParams = new Hashtable();
            string s = AddParams(ConnectionString, ref htParams, parameters);
            if (s.Length > 0)
            {
                outValues = null;
                list = null;
                return s;
            }
            list = null;
            return GetList(null, storeName, htParams, outVarNames, out outValues, out list);
        }
        /// <summary>
        /// A null dbm runs query type 5 on a new connection. A given dbm runs its own stored
        /// procedure table read.
        /// </summary>
        private static string GetList<T>(DBM dbm, string storeName, Hashtable htParams, List<string> outVarNames, out List<object> outValues, out List<T> list)
        {
            list = null;
            outValues = null;
            string s;
            DataTable dt;
            if (dbm == null)
            {
                s = ExecStore(ConnectionString, storeName, htParams, outVarNames, out outValues, out dt);
            }
            else
            {
                s = dbm.ExecStore(out dt);
            }
            if (s.Length > 0)
            {
                return s;
            }
            // Convertor.DataTableToList fills list from the table, and its result text becomes
            // this method's result.
            s = Convertor.DataTableToList(dt, out list);
            return s;
        }
        public static string GetList<T, TL>(string strConnect, string storeName, T parameters, out List<TL> list) where T : class
                                                                                                              where TL : class
        {
            Hashtable htParams = new Hashtable();
            string s = AddParams(strConnect, ref htParams, parameters);
            if (s.Length > 0)
            {
                list = null;
                return s;
            }
            list = null;
            return GetList(null, strConnect, storeName, htParams, out list);
        }
        /// <summary>
        /// Returns the first element of the list. No rows is still success with oneItem left at its
        /// default, so a caller tells no row from an error by checking for null after an empty
        /// result.
        /// </summary>
        private static string GetOne<T>(DBM dbm, string strConnect, string storeName, Hashtable htParams, out T oneItem) {
            oneItem = default(T);
            List<T> list = null;
            string s = GetList(dbm, strConnect, storeName, htParams, out list);
            if (s.Length > 0)
            {
                return s;
            }
            if (list == null)
            {
                return "Error: list is null @DBM.GetOne";
            }
            if (list.Count == 0)
            {
                return "";
            }
            oneItem = list[0];
            return s;
        }
        /// <summary>
        /// Passes the static ConnectionString. It matters only when dbm is null.
        /// </summary>
        private static string GetList<T>(DBM dbm, string storeName, Hashtable htParams, out List<T> list)
        {
            return GetList(dbm, ConnectionString, storeName, htParams, out list);
        }
        private static string GetList<T>(string strConnect, string storeName, Hashtable htParams, out List<T> list)
        {
            return GetList(null, strConnect, storeName, htParams, out list);
        }
        /// <summary>
        /// A null dbm runs the procedure on a new connection from strConnect. Otherwise the
        /// instance ExecStore uses the instance's own storeName, parameters, connection and
        /// transaction, which are what its callers pass here.
        /// </summary>
        private static string GetList<T>(DBM dbm, string strConnect, string storeName, Hashtable htParams, out List<T> list)
        {
            string s = "";
            list = null;
            DataTable dt = null;
            if (dbm == null)
            {
                s = ExecStore(strConnect, storeName, htParams, out dt);
            }
            else
            {
                s = dbm.ExecStore(out dt);
            }
            if (s.Length > 0)
            {
                return s;
            }
            s = Convertor.DataTableToList(dt, out list);
            return s;
        }
        #endregion GETS

    }
}

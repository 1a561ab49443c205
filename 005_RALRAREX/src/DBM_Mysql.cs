/*
 * Writes a DataTable to a MySQL table as one SQL statement built from literal values.
 * BulkMergeMySql upserts all rows with INSERT ... ON DUPLICATE KEY UPDATE, and BulkDeleteMySql
 * deletes rows by primary-key tuples. Both ask stored procedures for the target's columns or key
 * columns and format each cell with colValue. They run the text on the caller's DBM connection and
 * transaction, and errors come back as text that includes the built command.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using MySqlConnector;

namespace RALRAREX
{
    public static class DBM_Mysql
    {
        

        /// <summary>
        /// Example: columns Id and Name with one row (1, 'a') give INSERT INTO `T` (`Id`,`Name`)
        /// VALUES (1,'a')  ON DUPLICATE KEY UPDATE `Id` = VALUES(`Id`),`Name` = VALUES(`Name`). An
        /// empty table leaves nothing after VALUES, which MySQL rejects, and that comes back as an
        /// error string.
        /// </summary>
        public static string BulkMergeMySql(DBM dbm, DataTable table, string tablename, int batchSize = 0)
        {
            StringBuilder command = new StringBuilder();
            try
            {
                var v = "";
                // Only DataTable columns that the target table reports are kept, and each row
                // string lists its values in that same column order.
                v = GetDtColumnName(table, tablename, out var colNames, out var LstData);
                if (v.Length > 0) return v;

                for (int i = 0; i < colNames.Count; i++)//assume you're using your own method here to validate the column names so it's safe for SQL
                    colNames[i] = "`" + colNames[i] + "`";

                command = new StringBuilder("INSERT INTO " + QuoteName(tablename) + " (" + string.Join(",", colNames) + ") VALUES " + string.Join(",", LstData) + " ");

                var updates = colNames.Select(r => r + " = VALUES(" + r + ")").ToList();
                command.Append("ON DUPLICATE KEY UPDATE " + string.Join(",", updates));

                command.Append(@";");
                // The connection is used as given and is not opened here; when dbm has a
                // transaction, the statement joins it.
                using (DbCommand cmd = new MySqlCommand(command.ToString(), dbm.conn as MySqlConnection))
                {
                    if (dbm.transac != null)
                    {
                        cmd.Transaction = dbm.transac;
                    }
                    cmd.CommandType = CommandType.Text;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                return (string.Format("BulkMergeMySql. Message: {0}. tablename: {1}. Command: {2} - StackTrace: {3} - InnerException: {4}", e.Message, tablename, command.ToString(),  e.StackTrace,e.InnerException));
            }

            return "";
        }

        /// <summary>
        /// Doubles any embedded backticks and wraps the name in backticks; null becomes an empty
        /// quoted name.
        /// </summary>
        private static string QuoteName(string name)
        {
            return "`" + (name ?? "").Replace("`", "``") + "`";
        }

        /// <summary>
        /// Without isKey, keeps only the DataTable column names whose lower-case form appears in
        /// the sp_columnname result, so the procedure is expected to return lower-case names. With
        /// isKey, the result is the sp_columnkey list itself, and an empty list is an error.
        /// </summary>
        private static string GetDtColumnName(DataTable table, string TableName, out List<string> colNames,bool isKey=false)
        {
            colNames = new List<string>();
            foreach (DataColumn c in table.Columns)
            {
                colNames.Add(c.ColumnName);
            }
            if (colNames.Count == 0)
                return "BulkMySql. Insert data error - Do not exist Column";
            

            List<string> column_name;
            var v = "";
            if (isKey)
            {
                // A new DBM is created only to read its DbName.
                v = DBM.GetList("sp_columnkey", new { DbName = new DBM().DbName, TableName = TableName }, out column_name);
            }
            else
            {
                v = DBM.GetList("sp_columnname", new { DbName = new DBM().DbName, TableName = TableName }, out column_name);
            }
           
            if (v.Length > 0)
                return v;

            if (isKey)
            {
                 if(column_name == null || column_name.Count == 0)
                    return TableName + ": Không set PK nên không delete được.";
            }
            colNames = colNames.Where(r => column_name.Contains(r.ToLower())).ToList();
            if (isKey)
            {
                colNames = column_name;
            }
                

            return "";
        }

        private static string GetDtColumnName(DataTable table, string TableName, out List<string> colNames, out List<Object> lstData)
        {
            colNames = new List<string>();
            lstData = new List<Object>();
            string v = GetDtColumnName(table, TableName, out colNames,false);
            if (v.Length > 0)
                return v;

            // Each row becomes '(value1,value2) ' in colNames order, with null cells written as the
            // literal null.
            foreach (DataRow r in table.Rows)
            {
                List<object> rowValues = new List<object>();
                foreach (var c in colNames)
                {
                    rowValues.Add(colValue(table.Columns[c].DataType, r[c]) ?? "null");
                }

                lstData.Add("(" + string.Join(",", rowValues) + ") ");


            }

            return "";
        }

        /// <summary>
        /// Turns one cell into SQL literal text by the column's type. Int32, Int64, Double and
        /// Boolean come back unquoted, and DateTime becomes a quoted 'yyyy-MM-dd HH:mm:ss' string.
        /// Every other type, decimals and GUIDs included, is escaped with MySqlHelper and
        /// single-quoted.
        /// </summary>
        private static object colValue(Type type, object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return (null);
            }
            else
            {
                switch (Type.GetTypeCode(type))
                {
                    case TypeCode.Int32:
                        return (Convertor.ToNumber(value, 0));
                    case TypeCode.Int64:
                        return (Convertor.ToLong(value, 0));
                    case TypeCode.Double:
                        return (Convertor.ToDouble(value, 0, null).ToString(System.Globalization.CultureInfo.InvariantCulture));
                    case TypeCode.DateTime:
                        return ("'" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss") + "'");
                    case TypeCode.Boolean:
                        return (Convertor.ToBoolean(value, false));
                }
            }
            return ("'" + MySqlHelper.EscapeString(ImageChecker.ObjToString(value)) + "'"); // thay thế ký tự đặc biệt để tránh SQL injection
        }

        /// <summary>
        /// Example with key columns A and B and two rows: DELETE FROM `T` WHERE (`A`,`B`) IN ((1,'x')
        /// ,(2,'y') ). A table with no rows deletes nothing. Key names come from sp_columnkey, so the DataTable must contain every key
        /// column for the lookup by name to succeed.
        /// </summary>
        public static string BulkDeleteMySql(DBM dbm, DataTable table, string tablename, int batchSize = 0)
        {
            StringBuilder command = new StringBuilder();
            try
            {
                var v = "";
                v = GetDtColumnName(table, tablename, out var colNames,true);
                if (v.Length > 0) return v;
                List<object> lstData = new List<object>();
                foreach (DataRow r in table.Rows)
                {
                    List<object> rowValues = new List<object>();
                    foreach (var c in colNames)
                    {
                        rowValues.Add(colValue(table.Columns[c].DataType, r[c]) ?? "null");
                    }
                    lstData.Add("(" + string.Join(",", rowValues) + ") ");

                }
                // No rows means nothing to delete.
                if (lstData.Count == 0) return "";
                command = new StringBuilder("DELETE FROM " + QuoteName(tablename) + " WHERE (" + string.Join(",", colNames.Select(QuoteName)) + ") IN (" + string.Join(",", lstData) + ")");
                using (DbCommand cmd = new MySqlCommand(command.ToString(), dbm.conn as MySqlConnection))
                {
                    if (dbm.transac != null)
                    {
                        cmd.Transaction = dbm.transac;
                    }
                    cmd.CommandType = CommandType.Text;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                return (string.Format("BulkDeleteMySql. Message: {0}. tablename: {1}. Command: {2} - StackTrace: {3} - InnerException: {4}", e.Message, tablename, command.ToString(), e.StackTrace, e.InnerException));
            }

            return "";
        }

      
    }
}

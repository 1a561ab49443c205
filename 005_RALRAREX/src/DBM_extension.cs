/*
 * Extension methods that run stored procedures through DBM. Every overload first calls
 * SetStoreNameAndParams to attach the procedure name and a parameter object, and returns early if
 * that fails. It then calls the matching DBM execute method, so the set-then-execute order is
 * built in. BulkCopy and BulkMerge forward a DataTable to DBM's static bulk methods.
 */
using System;
using System.Data;

namespace RALRAREX {
    public static class DBM_extension {
        public static string ExecStore<T>(this DBM dbm, string storeName, T parameters) where T : class {
            var v = dbm.SetStoreNameAndParams(storeName, parameters);
            if (v.Length > 0) {
                return v;
            }

            return dbm.ExecStore();
        }

        /// <summary>
        /// The typed overloads pass a type tag naming the wanted scalar and keep only that out
        /// value; the other out values are discarded.
        /// </summary>
        public static string ExecStore<T>(this DBM dbm, string storeName, T parameters, out Guid v) where T : class {
            v = default(Guid);
            var msg = dbm.SetStoreNameAndParams(storeName, parameters);
            if (msg.Length > 0) {
                return msg;
            }

            bool b;
            long l;
            int i;
            return dbm.ExecStore("Guid", out b, out l, out i, out v);
        }

        public static string ExecStore<T>(this DBM dbm, string storeName, T parameters, out bool v) where T : class {
            v = false;
            var msg = dbm.SetStoreNameAndParams(storeName, parameters);
            if (msg.Length > 0) {
                return msg;
            }

            long l;
            int i;
            Guid g;
            return dbm.ExecStore("bool", out v, out l, out i, out g);
        }

        public static string ExecStore<T>(this DBM dbm, string storeName, T parameters, out long v) where T : class {
            v = 0;
            var msg = dbm.SetStoreNameAndParams(storeName, parameters);
            if (msg.Length > 0) {
                return msg;
            }

            bool b;
            int i;
            Guid g;
            return dbm.ExecStore("long", out b, out v, out i, out g);
        }

        public static string ExecStore<T>(this DBM dbm, string storeName, T parameters, out int v) where T : class {
            v = 0;
            var msg = dbm.SetStoreNameAndParams(storeName, parameters);
            if (msg.Length > 0) {
                return msg;
            }

            bool b;
            long l;
            Guid g;
            return dbm.ExecStore("int", out b, out l, out v, out g);
        }

        /// <summary>
        /// A null scalar leaves v as an empty string and still counts as success; any other value
        /// is converted with Convert.ToString.
        /// </summary>
        public static string ExecStore<T>(this DBM dbm, string storeName, T parameters, out string v) where T : class {
            v = "";
            
            var msg = dbm.SetStoreNameAndParams(storeName, parameters);
            if (msg.Length > 0) {
                return msg;
            }

            object o;
            msg = dbm.ExecStore(out o);
            if (msg.Length > 0) {
                return msg;
            }

            if (o == null) {
                return "";
            }

            v = Convert.ToString(o);
            return msg;
        }

        /// <param name="v">Là 1 class</param>
        public static string GetOne<T, TL>(this DBM dbm, string storeName, T parameters, out TL v)
            where T : class
            where TL : class {

            // v stays null when parameter setup fails; otherwise DBM.GetOne fills it from the
            // procedure's result.
            v = default(TL);
            var msg = dbm.SetStoreNameAndParams(storeName, parameters);
            if (msg.Length > 0) {
                return msg;
            }

            return dbm.GetOne(out v);
        }

        /// <summary>
        /// Extension methods can be invoked on a null reference; a null dbm is replaced by a new
        /// DBM, which the caller never sees because the parameter is a local copy.
        /// </summary>
        public static string BulkCopy(this DBM dbm, DataTable dt, string DestinationTableName) {
            if (dbm == null) {
                dbm = new DBM();
            }

            return DBM.BulkCopy(dbm, dt, DestinationTableName);
        }
        
        /// <summary>
        /// Same null handling as BulkCopy, forwarding to DBM.BulkMerge.
        /// </summary>
        public static string BulkMerge(this DBM dbm, DataTable dt, string DestinationTableName) {
            if (dbm == null) {
                dbm = new DBM();
            }

            return DBM.BulkMerge(dbm, dt, DestinationTableName);
        }
    }
}

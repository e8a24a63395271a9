/*
 * Wraps SQLite access behind one shared instance whose methods each open their own connection from
 * a static connection string, which SetConnectionString must fill before any query. It serves
 * single statements, statement lists in a transaction, scalars, tables, readers and
 * reflection-mapped lists. On failure, ExecuteNonQuery, ExecuteScalar, ExecuteQuery and
 * ExecuteReader log the SQL, record it in WAErrorDataLog through InsertErrorLog and rethrow. The
 * transactional method reports failure through its return value, and the list mapper returns null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using ZB_WorkAttendedAPI.Helper;

namespace ZB_WorkAttendanceAPI.Helper
{
    /// <summary>
    /// SQLite数据库帮助类
    /// </summary>
    public class SQLiteHelper
    {
        /// <summary>
        /// 数据库连接字符串
        /// </summary>
        static String connectionString = string.Empty;

        /// <summary>
        /// Created on first read of the SQLite property and shared afterwards; it holds no instance
        /// state, so every call depends only on the static connection string.
        /// </summary>
        private static SQLiteHelper sQLite;

        /// <summary>
        /// For datasource wa.db and the default version 3, the string begins Data
        /// Source=wa.db;Version=3; connections are built per call, so a change applies to the next
        /// call.
        /// </summary>
        public static void SetConnectionString(string datasource, string password, int version = 3)
        {
            connectionString = string.Format("Data Source={0};Version={1};password={2}", datasource, version, password);
        }

        /// <summary>
        /// 初始化数据库文件
        /// </summary>
        public static void CreateDB(string dbName)
        {
            // A null or empty name does nothing, and a failure to create the file is only logged,
            // so the caller gets no exception.
            if (!string.IsNullOrEmpty(dbName))
            {
                try
                {
                    SQLiteConnection.CreateFile(dbName);
                }
                catch (Exception ex)
                {
                    LogHelper.Logger.Error(ex, "创建数据库异常");
                }
            }
        }

        public static SQLiteHelper SQLite
        {
            get
            {
                if (sQLite == null)
                    sQLite = new SQLiteHelper();
                return sQLite;
            }
        }

        /// <summary>
        /// 执行SQL，返回影响行数
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public int ExecuteNonQuery(string sql, params SQLiteParameter[] parameters)
        {
            // Holds the number of rows the statement changed, as reported by SQLite; it stays 0
            // only if no row was affected, since failures rethrow.
            int rValue = 0;
            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                using (SQLiteCommand command = new SQLiteCommand(conn))
                {
                    try
                    {
                        // Opening inside the try means a connection failure is also logged before
                        // the exception is rethrown.
                        conn.Open();
                        command.CommandText = sql;
                        // When no parameters are passed, params supplies an empty array, so this
                        // check just skips binding.
                        if (parameters.Length != 0)
                        {
                            command.Parameters.AddRange(parameters);
                        }
                        rValue = command.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Logger.Error(ex, sql);
                        // InsertErrorLog calls back into ExecuteNonQuery; a failure of that insert
                        // is not written to the table again.
                        InsertErrorLog(ex.ToString(), sql);
                        // A bare throw keeps the original stack trace for the caller.
                        throw;
                    }
                }
            }
            return rValue;
        }

        /// <summary>
        /// 带事务执行SQL
        /// </summary>
        /// <param name="sqls"></param>
        /// <param name="resultStr"></param>
        /// <returns></returns>
        public bool ExecuteNonQueryWithTransaction(List<string> sqls, out string resultStr)
        {
            // All statements run in list order on one connection and transaction. The first
            // failure rolls back every earlier statement, puts the exception text in resultStr and
            // returns false, while an empty list commits nothing and returns true. Statements take
            // no parameters, and nothing is logged here.
            resultStr = string.Empty;
            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                // Open is outside the try, so a connection failure throws instead of returning
                // false.
                conn.Open();
                using (SQLiteTransaction transaction = conn.BeginTransaction())
                {
                    using (SQLiteCommand command = new SQLiteCommand(conn))
                    {
                        try
                        {
                            command.Transaction = transaction;
                            foreach (var item in sqls)
                            {
                                command.CommandText = item;
                                command.ExecuteNonQuery();
                            }
                            transaction.Commit();
                            return true;
                        }
                        catch (Exception ex)
                        {
                            transaction.Rollback();
                            resultStr = ex.ToString();
                            return false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 执行批量SQL语句
        /// </summary>
        /// <param name="list"></param>
        public void ExecuteNonQueryBatch(List<KeyValuePair<string, SQLiteParameter[]>> list)
        {
            // Runs each statement with its own parameter array inside one transaction, all or
            // nothing; any failure rolls back, logs and rethrows, but nothing is written to
            // WAErrorDataLog.
            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                try
                {
                    conn.Open();
                }
                catch
                {
                    throw;
                }
                using (SQLiteTransaction sqliteTransaction = conn.BeginTransaction())
                {
                    using (SQLiteCommand command = new SQLiteCommand(conn))
                    {
                        try
                        {
                            foreach (var item in list)
                            {
                                command.CommandText = item.Key;
                                // Clearing for each statement stops the previous statement's
                                // parameters from being bound again; a null array runs the
                                // statement with none.
                                command.Parameters.Clear();
                                if (item.Value != null)
                                {
                                    command.Parameters.AddRange(item.Value);
                                }
                                command.ExecuteNonQuery();
                            }
                            sqliteTransaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            sqliteTransaction.Rollback();
                            LogHelper.Logger.Error(ex);
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 返回第一行第一列值
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public object ExecuteScalar(string sql, params SQLiteParameter[] parameters)
        {
            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                using (SQLiteCommand command = new SQLiteCommand(conn))
                {
                    try
                    {
                        conn.Open();
                        command.CommandText = sql;
                        if (parameters.Length != 0)
                        {
                            command.Parameters.AddRange(parameters);
                        }
                        // Returns the first column of the first row, or null when the query yields
                        // no rows, as ADO.NET defines for ExecuteScalar.
                        return command.ExecuteScalar();
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Logger.Error(ex, sql);
                        InsertErrorLog(ex.ToString(), sql);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// 查询SQL
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public DataTable ExecuteQuery(string sql, params SQLiteParameter[] parameters)
        {
            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                using (SQLiteCommand command = new SQLiteCommand(sql, conn))
                {
                    if (parameters.Length != 0)
                    {
                        command.Parameters.AddRange(parameters);
                    }
                    // The adapter opens the closed connection for Fill and closes it afterwards,
                    // so no explicit Open is needed here.
                    SQLiteDataAdapter da = new SQLiteDataAdapter(command);
                    DataTable table = new DataTable();
                    try
                    {
                        da.Fill(table);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Logger.Error(ex, sql);
                        InsertErrorLog(ex.ToString(), sql);
                        throw;
                    }
                    return table;
                }
            }
        }

        /// <summary>
        /// 查询数据数量
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public int DataCount(string sql, params SQLiteParameter[] parameters)
        {
            // Counts the rows the query returns by loading them all into a table; a select
            // count(*) query would therefore yield 1.
            var dt = ExecuteQuery(sql, parameters);
            if (dt != null)
                return dt.Rows.Count;
            else
                return 0;
        }

        /// <summary>
        /// 查询多行数据，返回相应对象集合
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sql"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public List<T> ExecuteQuery<T>(string sql, params SQLiteParameter[] parameters) where T : new()
        {
            // Maps every row to a new T by matching property names to column names. The outer
            // catch turns a query failure, already logged and recorded by ExecuteQuery, into a
            // null return after logging it again.
            try
            {
                List<T> list = new List<T>();
                DataTable dt = ExecuteQuery(sql, parameters);

                foreach (DataRow row in dt.Rows)
                {
                    T model = new T();
                    Type type = typeof(T);
                    // The property list is read again for each row.
                    System.Reflection.PropertyInfo[] infos = type.GetProperties();
                    if (infos != null && infos.Any())
                    {
                        foreach (var item in infos)
                        {
                            // Each property has its own try. A property with no column of the same
                            // name throws on row[item.Name] and keeps its default, as does a value
                            // that fails long.Parse, DateTime.Parse or SetValue.
                            try
                            {
                                object obj = null;
                                // Matches on the CLR type name (Int32, Int64, Boolean, Single), so
                                // "int" never matches and Int32 takes the "int32" case.
                                switch (item.PropertyType.Name.ToLower())
                                {
                                    case "string":
                                        // A DBNull column becomes an empty string here, not null.
                                        obj = row[item.Name].ToString();
                                        break;
                                    case "int":
                                        int i = 0;
                                        // A failed TryParse leaves 0; a column holding abc, or
                                        // DBNull (whose text is empty), gives 0.
                                        int.TryParse(row[item.Name].ToString(), out i);
                                        obj = i;
                                        break;
                                    case "int32":
                                        int i32 = 0;
                                        int.TryParse(row[item.Name].ToString(), out i32);
                                        obj = i32;
                                        break;
                                    case "double":
                                        double d = 0.0;
                                        double.TryParse(row[item.Name].ToString(), out d);
                                        obj = d;
                                        break;
                                    case "single":
                                        float f = 0;
                                        float.TryParse(row[item.Name].ToString(), out f);
                                        obj = f;
                                        break;
                                    case "decimal":
                                        decimal de = new decimal();
                                        decimal.TryParse(row[item.Name].ToString(), out de);
                                        obj = de;
                                        break;
                                    case "byte":
                                        byte b = 0;
                                        byte.TryParse(row[item.Name].ToString(), out b);
                                        obj = b;
                                        break;
                                    case "int64":
                                        long l = 0;
                                        long.TryParse(row[item.Name].ToString(), out l);
                                        obj = l;
                                        break;
                                    // Text such as true fails long.Parse, so the property keeps
                                    // false.
                                    case "boolean":
                                        // A non-zero number is true.
                                        obj = long.Parse(row[item.Name].ToString()) != 0;
                                        break;
                                    case "datetime":
                                        // Parsing uses the current culture; DBNull or unparsable
                                        // text leaves the property at its default.
                                        obj = DateTime.Parse(row[item.Name].ToString());
                                        break;
                                    default:
                                        // Other types get the raw column value; when that value
                                        // cannot be assigned, such as DBNull for a nullable int,
                                        // SetValue throws and the property keeps its default.
                                        obj = row[item.Name];
                                        break;
                                }
                                item.SetValue(model, obj);
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }

                    list.Add(model);
                }
                return list;
            }
            catch (Exception ex)
            {
                LogHelper.Logger.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// 查询，返回SQLiteDataReader对象
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public SQLiteDataReader ExecuteReader(string sql, params SQLiteParameter[] parameters)
        {
            // Neither object is disposed on success: CommandBehavior.CloseConnection ties the
            // connection to the returned reader, so disposing the reader is what closes it.
            SQLiteConnection conn = new SQLiteConnection(connectionString);
            SQLiteCommand command = new SQLiteCommand(sql, conn);
            try
            {
                if (parameters.Length != 0)
                {
                    command.Parameters.AddRange(parameters);
                }
                conn.Open();
                return command.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
            }
            catch (Exception ex)
            {
                LogHelper.Logger.Error(ex, sql);
                InsertErrorLog(ex.ToString(), sql);
                // On failure no reader was handed out, so both objects are released here before
                // rethrowing.
                command.Dispose();
                conn.Dispose();
                throw;
            }
        }

        public DataTable GetSchema()
        {
            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    // Returns one row per table in the database, with the columns the provider
                    // defines for the TABLES collection.
                    return conn.GetSchema("TABLES");
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Per-thread guard that is set only while InsertErrorLog runs, so a failure of its own
        /// insert on the same thread is not recorded again, while other threads still record their
        /// errors.
        /// </summary>
        [ThreadStatic]
        private static bool insertingErrorLog;

        /// <summary>
        /// Writes the failing SQL, the exception text and the local time to WAErrorDataLog. The
        /// insert names no columns, so the table must have exactly these three, in this order.
        /// </summary>
        public void InsertErrorLog(string error, string errorSql)
        {
            // When this insert fails, its own failure goes only to the log file, and the error
            // being recorded is the one the caller gets.
            if (insertingErrorLog)
                return;
            insertingErrorLog = true;
            try
            {
                SQLite.ExecuteNonQuery("insert into WAErrorDataLog values(@errorSql,@error,@logTime)",
                    new SQLiteParameter("@errorSql", errorSql),
                    new SQLiteParameter("@error", error),
                    new SQLiteParameter("@logTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
            }
            catch (Exception)
            {
            }
            finally
            {
                // Resetting in finally lets the thread record later errors even when this insert
                // failed.
                insertingErrorLog = false;
            }
        }
    }
}

/*
 * Supplies IDb's factory and the generic ADO.NET helpers that concrete back ends build on.
 * CreateInstance picks the back end from Constants.db_type, "mysql" or "access", and passes
 * Constants.db_string to its constructor; any other value throws NotSupportedException. The
 * helpers take the provider's command, reader or adapter types as type arguments, so each back end
 * reuses one query path with its own classes.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace ValtaVex
{
    public abstract partial class IDb : IDisposable
    {
        #region 基本方法

        public static IDb CreateInstance()
        {
            // == on strings compares ordinally and case-sensitively, so "MySQL" or a trailing
            // space falls through to the exception.
            if (Constants.db_type == "mysql")
            {
                return new DbMysql(Constants.db_string);
            }
            else if (Constants.db_type == "access")
            {
                return new DbAccess(Constants.db_string);
            }
            else
            {
                throw new NotSupportedException("db_type error");
            }
        }
        protected abstract int exec(string sql);
        protected abstract DataTable getRows(string sql);
        protected abstract DataRow getRow(string sql);
        protected abstract T getColumn<T>(string query);

        #endregion

        #region 通用的一些方法

        /// <summary>
        /// Sets the text on a command the caller supplies, connection included, and returns
        /// ExecuteNonQuery's affected-row count.
        /// </summary>
        protected virtual int exec(IDbCommand cmd, string sql)
        {
            cmd.CommandText = sql;
            return cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Builds a fresh command on getConnection(), maps the first row with funNewRecord, and
        /// returns default(T), null for reference types, when there is no row. The command and
        /// reader are disposed; the connection is not.
        /// </summary>
        protected virtual T getRecord<command, reader, T>(string sql, Func<reader, T> funNewRecord)
            where command : IDbCommand, IDisposable, new() where reader : IDataReader, IDisposable
        {
            using (command cmd = new command())
            {
                cmd.CommandText = sql;
                cmd.Connection = getConnection();
                using (reader dr = (reader)cmd.ExecuteReader())
                {
                    return dr.Read() ? funNewRecord(dr) : default(T);
                }
            }
        }
        /// <summary>
        /// Works like getRecord but maps every row, so no rows gives an empty list, never null.
        /// </summary>
        protected virtual List<T> getRecords<command, reader, T>(string sql, Func<reader, T> funNewRecord)
            where command : IDbCommand, IDisposable, new() where reader : IDataReader, IDisposable
        {
            List<T> list = new List<T>();
            using (command cmd = new command())
            {
                cmd.CommandText = sql;
                cmd.Connection = getConnection();
                using (reader dr = (reader)cmd.ExecuteReader())
                {
                    while (dr.Read())
                        list.Add(funNewRecord(dr));
                }
            }
            return list;
        }
        /// <summary>
        /// The adapter fills a new DataSet and the first table is returned; the caller keeps
        /// ownership of the command.
        /// </summary>
        protected virtual DataTable getRows<command, adapter>(command cmd, string sql) where command : IDbCommand where adapter : IDbDataAdapter, IDisposable, new()
        {
            cmd.CommandText = sql;
            using (adapter adp = new adapter())
            {
                adp.SelectCommand = cmd;
                DataSet ds = new DataSet();
                adp.Fill(ds);
                return ds.Tables[0];
            }
        }
        protected virtual DataRow getRow<command, adapter>(command cmd, string sql) where command : IDbCommand where adapter : IDbDataAdapter, IDisposable, new()
        {
            DataTable dt = getRows<command, adapter>(cmd, sql);
            // Returns null when the query yields no rows.
            return dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }
        /// <summary>
        /// Reads column 0 of the first row as text and parses it for int or long, or returns it as
        /// is for string. No row, DBNull or any other T gives default(T), so 0 for int. A value
        /// such as "2.5" makes int.Parse throw.
        /// </summary>
        protected virtual T getColumn<command, reader, T>(command cmd, string query) where command : IDbCommand where reader : IDataReader, IDisposable
        {
            cmd.CommandText = query;
            using (reader dr = (reader)cmd.ExecuteReader())
                if (dr.Read())
                {
                    Type type = typeof(T);
                    if (type == typeof(int))
                    {
                        if (!Convert.IsDBNull(dr[0]))
                            return (T)(object)int.Parse(dr[0].ToString());
                    }
                    else if (type == typeof(long))
                    {
                        if (!Convert.IsDBNull(dr[0]))
                            return (T)(object)long.Parse(dr[0].ToString());
                    }
                    else if (type == typeof(string))
                    {
                        if (!Convert.IsDBNull(dr[0]))
                            return (T)(object)dr[0].ToString();
                    }
                }
            return default(T);
        }

        #endregion
    }
}

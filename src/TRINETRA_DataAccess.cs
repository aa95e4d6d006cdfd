/*
 * Runs stored procedures by name against one SQL Server database whose connection string is read
 * from the Constring app setting. Every call goes through GetDataCommand, which gets a newly
 * opened connection from GetConnection and attaches it to a stored-procedure command with no
 * timeout and optional name/value parameters. The Execute, GetDataSet and GetDataTable methods run
 * that command and dispose its connection before they return. GetDataReader instead passes the
 * open connection to the caller inside the reader, and closing the reader releases it.
 * CheckDBConnection tests the database without throwing, and BulkLoad copies a DataTable into one
 * table over its own connection.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Collections.Generic;

namespace DataAccess
{
    /// <summary>
    /// Holds only static methods and keeps no state between calls, so each call opens and releases
    /// its own connection.
    /// </summary>
    public class TRINETRA_DataAccess
    {

        /// <summary>
        /// Builds a command but does not run it. The returned command already holds an open
        /// connection, so the caller owns that connection and must close or dispose it.
        /// </summary>
        public static SqlCommand GetDataCommand(string sql, Dictionary<string, string> param)
        {
            try
            {
                SqlCommand cmd = new SqlCommand();
                // In ADO.NET a timeout of 0 means the command waits with no limit, so a
                // long-running procedure blocks the caller until it finishes.
                cmd.CommandTimeout = 0;
                cmd.CommandText = sql;
                // Because of this setting, sql must be a stored procedure name, not a query text.
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Connection = GetConnection();
                // A null or empty dictionary adds no parameters, so the procedure is called with
                // none.
                if (param != null && param.Keys.Count > 0)
                {
                    foreach (KeyValuePair<string, string> p in param)
                    {
                        // Each entry becomes a parameter whose name is the key, so keys must match
                        // the procedure's parameter names. Every value is sent as a string.
                        cmd.Parameters.Add(new SqlParameter(p.Key, p.Value));
                    }
                }

                return cmd;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Works like the dictionary overload, but values are objects, so callers can pass typed
        /// values such as numbers or dates.
        /// </summary>
        public static SqlCommand GetDataCommand(string sql, Hashtable param)
        {
            try
            {
                SqlCommand cmd = new SqlCommand();
                cmd.CommandTimeout = 0;
                cmd.CommandText = sql;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Connection = GetConnection();
                if (param != null && param.Keys.Count > 0)
                {
                    // The foreach casts each key to string, so a Hashtable with a non-string key
                    // throws InvalidCastException before the command is returned.
                    foreach (string p in param.Keys)
                    {
                        cmd.Parameters.Add(new SqlParameter(p, param[p]));
                    }
                }

                return cmd;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Builds a command with no parameters, for procedures that take no arguments or rely only
        /// on their defaults.
        /// </summary>
        public static SqlCommand GetDataCommand(string sql)
        {
            try
            {
                SqlCommand cmd = new SqlCommand();
                cmd.CommandTimeout = 0;
                cmd.CommandText = sql;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Connection = GetConnection();
                return cmd;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Runs a procedure for its side effects. The affected-row count from ExecuteNonQuery is
        /// not returned to the caller.
        /// </summary>
        public static void ExecuteCommand(string sql, Dictionary<string, string> param)
        {
            try
            {
                SqlCommand cmd = GetDataCommand(sql, param);
                using SqlConnection con = cmd.Connection;
                // The using declaration above disposes the connection when the method exits, even
                // if ExecuteNonQuery throws and the explicit Close below is skipped.
                cmd.CommandTimeout = 0;
                cmd.ExecuteNonQuery();
                cmd.Connection.Close();
                cmd.Connection.Dispose();
                cmd.Dispose();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Works like the dictionary overload of ExecuteCommand, with parameters built from the
        /// Hashtable.
        /// </summary>
        public static void ExecuteCommand(string sql, Hashtable param)
        {
            try
            {
                SqlCommand cmd = GetDataCommand(sql, param);
                using SqlConnection con = cmd.Connection;
                cmd.CommandTimeout = 0;
                cmd.ExecuteNonQuery();
                cmd.Connection.Close();
                cmd.Connection.Dispose();
                cmd.Dispose();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Works like the other ExecuteCommand overloads, but calls the procedure with no
        /// parameters.
        /// </summary>
        public static void ExecuteCommand(string sql)
        {
            try
            {
                SqlCommand cmd = GetDataCommand(sql);
                using SqlConnection con = cmd.Connection;
                cmd.CommandTimeout = 0;
                cmd.ExecuteNonQuery();
                cmd.Connection.Close();
                cmd.Connection.Dispose();
                cmd.Dispose();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Runs the procedure through ExecuteScalar. The method returns void, so callers get no
        /// value back.
        /// </summary>
        public static void ExecuteScaler(string sql, Dictionary<string, string> param)
        {
            try
            {
                SqlCommand cmd = GetDataCommand(sql, param);
                using SqlConnection con = cmd.Connection;
                cmd.CommandTimeout = 0;
                cmd.ExecuteScalar();
                cmd.Connection.Close();
                cmd.Connection.Dispose();
                cmd.Dispose();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Because of CommandBehavior.CloseConnection, the connection stays open while the reader
        /// is in use and closes only when the reader is closed. The caller must close the reader,
        /// for example through CloseDataReader.
        /// </summary>
        public static SqlDataReader GetDataReader(string sql, Dictionary<string, string> param)
        {
            try
            {
                return GetDataCommand(sql, param).ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public static SqlDataReader GetDataReader(string sql, Hashtable param)
        {
            try
            {
                return GetDataCommand(sql, param).ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Works like the other GetDataReader overloads, but the procedure is called with no
        /// parameters.
        /// </summary>
        public static SqlDataReader GetDataReader(string sql)
        {
            try
            {
                return GetDataCommand(sql).ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Fills one DataSet with every result set the procedure returns. For example, a procedure
        /// with two SELECTs yields two tables.
        /// </summary>
        public static DataSet GetDataSet(string sql, Dictionary<string, string> param)
        {
            try
            {
                DataSet ds = new DataSet();
                SqlDataAdapter SqlDa = new SqlDataAdapter();
                SqlDa.SelectCommand = GetDataCommand(sql, param);
                using SqlConnection con = SqlDa.SelectCommand.Connection;
                // Fill receives a connection that GetDataCommand has already opened, and the
                // adapter leaves such a connection open. That is why the Close call below and the
                // using above are needed.
                SqlDa.Fill(ds);
                SqlDa.SelectCommand.Connection.Close();
                SqlDa.SelectCommand.Dispose();
                SqlDa.Dispose();
                return ds;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Works like the dictionary overload of GetDataSet, with parameters built from the
        /// Hashtable.
        /// </summary>
        public static DataSet GetDataSet(string sql, Hashtable param)
        {
            try
            {
                DataSet ds = new DataSet();
                SqlDataAdapter SqlDa = new SqlDataAdapter();
                SqlDa.SelectCommand = GetDataCommand(sql, param);
                using SqlConnection con = SqlDa.SelectCommand.Connection;
                SqlDa.Fill(ds);
                SqlDa.SelectCommand.Connection.Close();
                SqlDa.SelectCommand.Dispose();
                SqlDa.Dispose();
                return ds;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Works like the other GetDataSet overloads, but the procedure is called with no
        /// parameters.
        /// </summary>
        public static DataSet GetDataSet(string sql)
        {
            try
            {
                DataSet ds = new DataSet();
                SqlDataAdapter SqlDa = new SqlDataAdapter();
                SqlDa.SelectCommand = GetDataCommand(sql);
                using SqlConnection con = SqlDa.SelectCommand.Connection;
                SqlDa.Fill(ds);
                SqlDa.SelectCommand.Connection.Close();
                SqlDa.SelectCommand.Dispose();
                SqlDa.Dispose();
                return ds;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Works like GetDataSet, but fills a single DataTable, so only the first result set the
        /// procedure returns is loaded.
        /// </summary>
        public static DataTable GetDataTable(string sql, Dictionary<string, string> param)
        {
            try
            {
                DataTable dt = new DataTable();
                SqlDataAdapter SqlDa = new SqlDataAdapter();
                SqlDa.SelectCommand = GetDataCommand(sql, param);
                using SqlConnection con = SqlDa.SelectCommand.Connection;
                SqlDa.Fill(dt);
                SqlDa.SelectCommand.Connection.Close();
                SqlDa.SelectCommand.Dispose();
                SqlDa.Dispose();
                return dt;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Works like the dictionary overload of GetDataTable, with parameters built from the
        /// Hashtable.
        /// </summary>
        public static DataTable GetDataTable(string sql, Hashtable param)
        {
            try
            {
                DataTable dt = new DataTable();
                SqlDataAdapter SqlDa = new SqlDataAdapter();
                SqlDa.SelectCommand = GetDataCommand(sql, param);
                using SqlConnection con = SqlDa.SelectCommand.Connection;
                SqlDa.Fill(dt);
                SqlDa.SelectCommand.Connection.Close();
                SqlDa.SelectCommand.Dispose();
                SqlDa.Dispose();
                return dt;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Works like the other GetDataTable overloads, but the procedure is called with no
        /// parameters.
        /// </summary>
        public static DataTable GetDataTable(string sql)
        {
            try
            {
                DataTable dt = new DataTable();
                SqlDataAdapter SqlDa = new SqlDataAdapter();
                SqlDa.SelectCommand = GetDataCommand(sql);
                using SqlConnection con = SqlDa.SelectCommand.Connection;
                SqlDa.Fill(dt);
                SqlDa.SelectCommand.Connection.Close();
                SqlDa.SelectCommand.Dispose();
                SqlDa.Dispose();
                return dt;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Pairs with GetDataReader: closing a reader opened with CloseConnection also closes its
        /// connection. A null reader throws here.
        /// </summary>
        public static void CloseDataReader(SqlDataReader sqlDr)
        {
            try
            {
                sqlDr.Close();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Returns an open connection that the caller owns. A wrong connection string or an
        /// unreachable server throws from Open.
        /// </summary>
        public static SqlConnection GetConnection()
        {
            try
            {
                //build a sql connection object...
                SqlConnection sqlCon = new SqlConnection(GetString());

                // A newly constructed connection is always Closed, so in practice this check
                // always passes and the connection is always opened.
                if (sqlCon.State == ConnectionState.Closed)
                {
                    sqlCon.Open();
                }

                return sqlCon;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns true only if a connection can be opened and closed. Any failure, including a
        /// missing setting, returns false instead of throwing.
        /// </summary>
        public static bool CheckDBConnection()
        {
            try
            {
                SqlConnection con = new SqlConnection(GetString());

                // A new connection is never open, so this branch does not run. Only the
                // open-and-close step below does the test.
                if (con.State != ConnectionState.Closed)
                {
                    con.Close();
                }
                if (con.State == ConnectionState.Closed)
                {
                    con.Open();
                    con.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the connection string for every connection this class creates.
        /// </summary>
        public static string GetString()
        {
            try
            {
                // If the Constring key is missing, AppSettings returns null and ToString throws
                // NullReferenceException, which is rethrown to the caller.
                return ConfigurationManager.AppSettings["Constring"].ToString();
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Copies every row of the given DataTable into the table named below over one connection,
        /// which the using declaration disposes when the method ends.
        /// </summary>
        public static void BulkLoad(DataTable empdetails)
        {
            try
            {

                using SqlConnection con = GetConnection();
                SqlBulkCopy bulkCopy = new SqlBulkCopy(con);
                // Mappings use column ordinals. Source columns 0 to 25 move one place to the
                // right, so source column 3 is written to destination column 4. Destination column
                // 0 gets no value from the source.
                bulkCopy.ColumnMappings.Add(0, 1);
                bulkCopy.ColumnMappings.Add(1, 2);
                bulkCopy.ColumnMappings.Add(2, 3);
                bulkCopy.ColumnMappings.Add(3, 4);
                bulkCopy.ColumnMappings.Add(4, 5);
                bulkCopy.ColumnMappings.Add(5, 6);
                bulkCopy.ColumnMappings.Add(6, 7);
                bulkCopy.ColumnMappings.Add(7, 8);
                bulkCopy.ColumnMappings.Add(8, 9);
                bulkCopy.ColumnMappings.Add(9, 10);
                bulkCopy.ColumnMappings.Add(10, 11);
                bulkCopy.ColumnMappings.Add(11, 12);
                bulkCopy.ColumnMappings.Add(12, 13);
                bulkCopy.ColumnMappings.Add(13, 14);
                bulkCopy.ColumnMappings.Add(14, 15);
                bulkCopy.ColumnMappings.Add(15, 16);
                bulkCopy.ColumnMappings.Add(16, 17);
                bulkCopy.ColumnMappings.Add(17, 18);
                bulkCopy.ColumnMappings.Add(18, 19);
                bulkCopy.ColumnMappings.Add(19, 20);
                bulkCopy.ColumnMappings.Add(20, 21);
                bulkCopy.ColumnMappings.Add(21, 22);
                bulkCopy.ColumnMappings.Add(22, 23);
                bulkCopy.ColumnMappings.Add(23, 24);
                bulkCopy.ColumnMappings.Add(24, 25);
                bulkCopy.ColumnMappings.Add(25, 26);

                // Source columns 26 and 27 skip ahead to destination columns 29 and 30, so
                // destination columns 27 and 28 get no value from the source. The DataTable must
                // have at least 28 columns.
                bulkCopy.ColumnMappings.Add(26, 29);
                bulkCopy.ColumnMappings.Add(27, 30);

                bulkCopy.DestinationTableName = "rvlfEmployee";
                // Because explicit mappings are set, only the 28 mapped source columns are sent,
                // and any extra columns in the DataTable are ignored.
                bulkCopy.WriteToServer(empdetails);
                bulkCopy.Close();

            }
            catch(Exception ex)
            {
                throw ex;
            }
        }

    }
}

/*
 * Runs SQLite statements against the file named in the connection string, opening and disposing a
 * new connection for every call. Each method sets the command text, attaches any parameters, then
 * executes it or fills a table. Exceptions are not rethrown: each one is logged through
 * Gen_Error_Rpt.Write_Error and returned as status false with the exception message. The
 * connection string is the only state the methods share, so calls need no particular order.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace WpfDscListnerApp.Classfiles
{
    class DbConnection
    {
        /// <summary>
        /// The path is relative, so which file is opened depends on the process working directory.
        /// </summary>
        readonly string con_str = "Data Source=EDS.log";
        /// <summary>
        /// Executes the query text as given, with no parameters, and reports only success or
        /// failure.
        /// </summary>
        public ReturnClass.ReturnBool ExecuteInitializationQuery(string _query)
        {
            ReturnClass.ReturnBool ret = new ReturnClass.ReturnBool();
            using (SQLiteConnection con = new SQLiteConnection(con_str))
            {
                // The try sits inside the using, so only failures from Open onward are caught
                // here, and the connection is disposed after the catch runs.
                try
                {
                    con.Open();
                    using (SQLiteCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = _query;
                        cmd.ExecuteNonQuery();
                        ret.status = true;
                    }
                }
                catch (Exception e)
                {
                    Gen_Error_Rpt.Write_Error("executeInsertQuery - Query: " + _query + "\n   error - ", e);
                    ret.status = false;
                    ret.message = e.Message;
                }
            }
            return ret;
        }

        /// <summary>
        /// Every exception is caught and logged, including one raised while adding the parameters,
        /// and the call then returns status false.
        /// </summary>
        public ReturnClass.ReturnBool ExecuteInsertQuery(string _query, SQLiteParameter[] sqlParameter)
        {
            ReturnClass.ReturnBool ret = new ReturnClass.ReturnBool();
            try
            {
                using (SQLiteConnection con = new SQLiteConnection(con_str))
                {
                    con.Open();
                    using (SQLiteCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = _query;
                        cmd.Parameters.AddRange(sqlParameter);
                        cmd.ExecuteNonQuery();
                        // The affected-row count from ExecuteNonQuery is discarded, so a statement
                        // that changes zero rows still reports true.
                        ret.status = true;
                    }
                }
            }
            catch (Exception e)
            {
                Gen_Error_Rpt.Write_Error("executeInsertQuery - Query: " + _query + "\n   error - ", e);
                ret.status = false;
                ret.message = e.Message;
            }
            return ret;
        }

        /// <summary>
        /// Fill writes into ret.table, so ReturnDataTable must already hold a non-null table; a
        /// query that matches no rows still returns status true.
        /// </summary>
        public ReturnClass.ReturnDataTable ExecuteSelectQuery(string _query, SQLiteParameter[] sqlParameter)
        {
            ReturnClass.ReturnDataTable ret = new ReturnClass.ReturnDataTable();
            using (SQLiteConnection con = new SQLiteConnection(con_str))
            {
                try
                {
                    con.Open();
                    using (SQLiteCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = _query;
                        cmd.Parameters.AddRange(sqlParameter);
                        using (SQLiteDataAdapter da = new SQLiteDataAdapter())
                        {
                            da.SelectCommand = cmd;
                            da.Fill(ret.table);
                            ret.status = true;
                            // value is cleared only on success; on failure it keeps whatever
                            // ReturnDataTable set by default.
                            ret.value = "";
                        }
                        ret.status = true;
                    }
                }
                catch (Exception e)
                {
                    Gen_Error_Rpt.Write_Error("ExecuteSelectQuery - Query: " + _query + "\n   error - ", e);
                    ret.status = false;
                    ret.message = e.Message;
                }
            }

            return ret;
        }

        /// <summary>
        /// Same flow as the parameterized overload, but here the using sits inside the try, so a
        /// failure while constructing the connection is also caught and reported.
        /// </summary>
        public ReturnClass.ReturnDataTable ExecuteSelectQuery(string _query)
        {
            ReturnClass.ReturnDataTable ret = new ReturnClass.ReturnDataTable();
            try
            {
                using (SQLiteConnection con = new SQLiteConnection(con_str))
                {
                    con.Open();
                    using (SQLiteCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = _query;
                        using (SQLiteDataAdapter da = new SQLiteDataAdapter())
                        {
                            da.SelectCommand = cmd;
                            da.Fill(ret.table);
                            ret.status = true;
                            ret.value = "";
                        }
                        ret.status = true;
                    }
                }
            }
            catch (Exception e)
            {
                Gen_Error_Rpt.Write_Error("ExecuteSelectQuery - Query: " + _query + "\n   error - ", e);
                ret.status = false;
                ret.message = e.Message;
            }
            return ret;

        }

        /// <summary>
        /// Same steps as ExecuteInsertQuery; only the log label differs, and zero affected rows
        /// still count as success.
        /// </summary>
        public ReturnClass.ReturnBool ExecuteUpdateQuery(string _query, SQLiteParameter[] sqlParameter)
        {
            ReturnClass.ReturnBool ret = new ReturnClass.ReturnBool();
            try
            {
                using (SQLiteConnection con = new SQLiteConnection(con_str))
                {
                    con.Open();
                    using (SQLiteCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = _query;
                        cmd.Parameters.AddRange(sqlParameter);
                        cmd.ExecuteNonQuery();
                        ret.status = true;
                    }
                }
            }
            catch (Exception e)
            {
                Gen_Error_Rpt.Write_Error("ExecuteUpdateQuery - Query: " + _query + "\n   error - ", e);
                ret.status = false;
                ret.message = e.Message;
            }
            return ret;
        }

    }
}

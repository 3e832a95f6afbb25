/*
 * Stores which project URLs were confirmed as registered, in a SQLite table with one row per URL,
 * through a DbConnection helper using parameterised queries.
 */
using System.Data.SQLite;

namespace WpfDscListnerApp.Classfiles
{
    class DaLayer
    {
        DbConnection db = new DbConnection();
        public ReturnClass.ReturnBool InitializeDB()
        {
            // Idempotent, so it can run at every server start; projectUrl as the primary key
            // allows one row per URL.
            string query = "CREATE TABLE IF NOT EXISTS projectstatus(projectUrl TEXT PRIMARY KEY, isActive INT, isLocal INT)";
            return db.ExecuteInitializationQuery(query);
        }
        public bool IsDbExists()
        {
            bool isExists = false;
            string query = "SELECT name FROM sqlite_master WHERE type='table' AND name=@table_name";
            SQLiteParameter[] parameters = new SQLiteParameter[]
            {
                new SQLiteParameter("table_name", "projectstatus")
            };
            ReturnClass.ReturnDataTable dt = db.ExecuteSelectQuery(query, parameters);
            if (dt.table.Rows.Count > 0)
                isExists = true;
            return isExists;
        }
        /// <summary>
        /// True for any row with this URL whatever its isActive value. False when the table is
        /// missing or any query error occurs.
        /// </summary>
        public bool CheckProjectLocal(string url)
        {
            bool isFound = false;
            try
            {
                if (IsDbExists())
                {
                    string query = "SELECT isActive FROM projectstatus WHERE projectUrl=@projectUrl";
                    SQLiteParameter[] parameters = new SQLiteParameter[]
                    {
                        new SQLiteParameter("projectUrl", url)
                    };
                    ReturnClass.ReturnDataTable dt = db.ExecuteSelectQuery(query, parameters);
                    if (dt.table.Rows.Count > 0)
                        isFound = true;
                }
            }
            catch
            { }
            return isFound;
        }
        /// <summary>
        /// A plain INSERT, so saving the same URL a second time violates the primary key instead of
        /// updating the row; the outcome comes back as result.status.
        /// </summary>
        public bool SaveProject(string projectUrl, int isActive, int isLocal)
        {
            string query = "INSERT INTO projectstatus(projectUrl, isActive, isLocal) VALUES(@projectUrl, @isActive, @isLocal)";
            SQLiteParameter[] parameters = new SQLiteParameter[]
            {
                new SQLiteParameter("projectUrl", projectUrl),
                new SQLiteParameter("isActive", isActive),
                new SQLiteParameter("isLocal", isLocal)
            };
            ReturnClass.ReturnBool result = db.ExecuteInsertQuery(query, parameters);
            return result.status;
        }
    }
}

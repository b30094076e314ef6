/*
 * Opens MySQL connections from the POSConnection entry in the application configuration and fills
 * DataTables from SQL text.
 */
using System.Configuration;
using System.Data;
using MySql.Data.MySqlClient;

namespace POSMySQL.POSControl
{
    public class CDBUtil
    {
        public const string CONNECTION_STRING_NAME = "POSConnection";

        public MySqlConnection EstablishConnection()
        {
            MySqlConnection conn = new MySqlConnection(ConfigurationManager.ConnectionStrings[CONNECTION_STRING_NAME].ConnectionString);
            // The connection comes back already open, and the caller must close it.
            conn.Open();
            return conn;
        }

        public DataTable List(string sql, MySqlConnection conn)
        {
            DataTable dt = new DataTable();
            // Fill opens conn itself when it is closed and closes it again afterwards.
            new MySqlDataAdapter(sql, conn).Fill(dt);
            return dt;
        }
    }
}

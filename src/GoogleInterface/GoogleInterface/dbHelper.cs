/*
 * Runs command text of the given type on an open connection and returns the live reader, which the
 * caller must close.
 */
using System.Data;
using System.Data.SqlClient;

namespace melralin.solutions.swdbhelper
{
    public class dbHelper
    {
        public static SqlDataReader ExecuteReader(SqlConnection connection, CommandType commandType, string commandText)
        {
            SqlCommand cmd = new SqlCommand(commandText, connection);
            cmd.CommandType = commandType;
            return cmd.ExecuteReader();
        }
    }
}

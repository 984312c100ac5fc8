/*
 * Runs one SQL Server command per call, on a connection opened and disposed within that call.
 */
using System.Data;
using System.Data.SqlClient;

namespace ntpta.Database
{
    /// <summary>
    /// SQL Server 数据库操作
    /// </summary>
    public class SqlHelper
    {
        public static int ExecuteNonQuery(string connectionString, CommandType commandType, string commandText)
        {
            // Short form with a 30-second timeout and an empty parameter array.
            return ExecuteNonQuery(connectionString, commandType, commandText, 30);
        }
        /// <param name="timeout">命令超时秒数</param>
        public static int ExecuteNonQuery(string connectionString, CommandType commandType, string commandText, int timeout, params SqlParameter[] commandParameters)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            using (SqlCommand cmd = new SqlCommand(commandText, conn))
            {
                cmd.CommandType = commandType;
                cmd.CommandTimeout = timeout;
                cmd.Parameters.AddRange(commandParameters);
                conn.Open();
                // For statements such as BACKUP the returned count is -1, because only INSERT,
                // UPDATE and DELETE report affected rows.
                return cmd.ExecuteNonQuery();
            }
        }
    }
}

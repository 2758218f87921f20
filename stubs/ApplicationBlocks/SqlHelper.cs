// Stand-in for Microsoft.ApplicationBlocks.Data.SqlHelper, which no package registry serves:
// the overloads the two modules call, over the real System.Data.SqlClient.
using System.Data;
using System.Data.SqlClient;

namespace Microsoft.ApplicationBlocks.Data
{
    public sealed class SqlHelper
    {
        private SqlHelper() { }

        private static SqlCommand CreateCommand(SqlConnection connection, CommandType commandType, string commandText, SqlParameter[] commandParameters)
        {
            SqlCommand command = new SqlCommand(commandText, connection);
            command.CommandType = commandType;
            if (commandParameters != null)
            {
                foreach (SqlParameter p in commandParameters)
                {
                    // Callers hand in arrays with empty slots; those are skipped.
                    if (p != null)
                    {
                        if (p.Value == null && p.Direction != ParameterDirection.ReturnValue && p.Direction != ParameterDirection.Output)
                            p.Value = System.DBNull.Value;
                        command.Parameters.Add(p);
                    }
                }
            }
            return command;
        }

        public static SqlDataReader ExecuteReader(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            SqlConnection connection = new SqlConnection(connectionString);
            connection.Open();
            try
            {
                return CreateCommand(connection, commandType, commandText, commandParameters).ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                connection.Close();
                throw;
            }
        }

        /// <summary>Calls the stored procedure with the values as its parameters, in order.</summary>
        public static SqlDataReader ExecuteReader(string connectionString, string spName, params object[] parameterValues)
        {
            // Values go in by position as unnamed parameters. The Application Blocks SqlHelper
            // instead looks up the procedure's parameters and assigns each value to them by name.
            SqlParameter[] parms = new SqlParameter[parameterValues == null ? 0 : parameterValues.Length];
            for (int i = 0; i < parms.Length; i++)
            {
                parms[i] = new SqlParameter();
                parms[i].Value = parameterValues[i] ?? System.DBNull.Value;
            }
            return ExecuteReader(connectionString, CommandType.StoredProcedure, spName, parms);
        }

        public static int ExecuteNonQuery(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                return ExecuteNonQuery(connection, commandType, commandText, commandParameters);
            }
        }

        /// <summary>
        /// This stub runs the command on the connection as given and never opens it. The library's
        /// version opens a closed connection itself and closes it again afterwards.
        /// </summary>
        public static int ExecuteNonQuery(SqlConnection connection, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            using (SqlCommand command = CreateCommand(connection, commandType, commandText, commandParameters))
            {
                int rows = command.ExecuteNonQuery();
                command.Parameters.Clear();
                return rows;
            }
        }

        public static DataSet ExecuteDataset(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                SqlCommand command = CreateCommand(connection, commandType, commandText, commandParameters);
                DataSet ds = new DataSet();
                new SqlDataAdapter(command).Fill(ds);
                command.Parameters.Clear();
                return ds;
            }
        }

        public static object ExecuteScalar(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                SqlCommand command = CreateCommand(connection, commandType, commandText, commandParameters);
                object result = command.ExecuteScalar();
                command.Parameters.Clear();
                return result;
            }
        }
    }
}

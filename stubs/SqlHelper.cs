// Stand-in for Microsoft.ApplicationBlocks.Data.SqlHelper. The code's SQL Server cannot run here,
// so the commands run on PostgreSQL through Npgsql; the connection string is Npgsql's.
using System.Data;
using Npgsql;

namespace Microsoft.ApplicationBlocks.Data
{
    public static class SqlHelper
    {
        /// <summary>
        /// Each result set of the command becomes one table.
        /// </summary>
        public static DataSet ExecuteDataset(string connectionString, CommandType commandType, string commandText, int commandTimeout)
        {
            using (NpgsqlConnection connection = CreateConnection(connectionString))
            using (NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(CreateCommand(connection, commandType, commandText, commandTimeout)))
            {
                DataSet dataSet = new DataSet();
                adapter.Fill(dataSet);
                return dataSet;
            }
        }

        public static int ExecuteNonQuery(string connectionString, CommandType commandType, string commandText, int commandTimeout)
        {
            using (NpgsqlConnection connection = CreateConnection(connectionString))
            {
                connection.Open();
                return CreateCommand(connection, commandType, commandText, commandTimeout).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The code opens no transaction, but Mono's WCF leaves one as Transaction.Current on the threads that
        /// open its channels; a command enlisted in it would make a failed command break the next one.
        /// </summary>
        private static NpgsqlConnection CreateConnection(string connectionString)
        {
            return new NpgsqlConnection(new NpgsqlConnectionStringBuilder(connectionString) { Enlist = false }.ConnectionString);
        }

        private static NpgsqlCommand CreateCommand(NpgsqlConnection connection, CommandType commandType, string commandText, int commandTimeout)
        {
            return new NpgsqlCommand(commandText, connection) { CommandType = commandType, CommandTimeout = commandTimeout };
        }
    }
}

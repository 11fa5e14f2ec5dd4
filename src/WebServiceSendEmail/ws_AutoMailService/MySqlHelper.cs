/*
 * Each of the three helpers builds a MySqlCommand of the given type on a connection or transaction
 * the caller supplies, runs it and disposes the command. Opening, closing and committing stay with
 * the caller.
 */
using System.Data;
using MySql.Data.MySqlClient;

/// <summary>
/// Runs DBmanager's queries on its open connection or inside its transaction
/// </summary>
public class MySqlHelper
{
    public static DataSet ExecuteDataset(MySqlConnection conn, CommandType commandType, string commandText)
    {
        DataSet ds = new DataSet();
        using (MySqlCommand cmd = new MySqlCommand(commandText, conn) { CommandType = commandType })
        using (MySqlDataAdapter da = new MySqlDataAdapter(cmd))
        {
            // Fill opens a closed connection itself and puts it back as it was. Each result set of
            // the command becomes one table in the DataSet.
            da.Fill(ds);
        }
        return ds;
    }

    public static object ExecuteScalar(MySqlConnection conn, CommandType commandType, string commandText)
    {
        using (MySqlCommand cmd = new MySqlCommand(commandText, conn) { CommandType = commandType })
        {
            return cmd.ExecuteScalar();
        }
    }

    public static int ExecuteNonQuery(MySqlTransaction tnx, CommandType commandType, string commandText)
    {
        // The command takes the transaction's own connection, so it runs inside that transaction.
        using (MySqlCommand cmd = new MySqlCommand(commandText, tnx.Connection, tnx) { CommandType = commandType })
        {
            return cmd.ExecuteNonQuery();
        }
    }
}

/*
 * Gives static access to app settings and a MySQL connection string, plus instance helpers that
 * run raw SQL text to get a table, a scalar or a transactional write. Each call opens its own
 * connection and closes it before returning, so no connection is shared between calls.
 */
using System;
using System.Configuration;
using System.Data;
using MySql.Data.MySqlClient;


/// <summary>
/// Summary description for DBmanager
/// </summary>
public class DBmanager
{
    public DBmanager()
    {
    }

    public static string getConString()
    {
        // The connection string comes from the ConnectionString_local app setting. exeScalar and
        // GetMySqlCon use it, while the instance methods get their connection from
        // Util.GetMySqlCon.
        return getApp("ConnectionString_local");
    }

    public static string getApp(string str)
    {
        return ConfigurationManager.AppSettings[str];
    }

    public static void setApp(string strKey, string strValue)
    {
        ConfigurationManager.AppSettings.Set(strKey, strValue);
    }

    public static string getHash()
    {
        // Returns the text of a fresh GUID with its hyphens removed, giving a new value on every
        // call.
        return Util.GetString(Guid.NewGuid()).Replace("-", "");
    }

    public static MySqlConnection GetMySqlCon()
    {
        return new MySqlConnection(getConString());
    }

    public static string exeScalar(string qstr)
    {       
        MySqlConnection conn = new MySqlConnection(getConString());

        MySqlCommand cmd = new MySqlCommand();
        cmd.CommandText = qstr;
        cmd.CommandType = CommandType.Text;
        cmd.Connection = conn;
        // The connection is opened before the try, so an open failure throws straight to the
        // caller.
        conn.Open();
        string retResult = "";

        try
        {
            retResult = Util.GetString(cmd.ExecuteScalar());
        }
        finally
        {
            if (conn.State == ConnectionState.Open)
            {
                conn.Close();
                conn.Dispose();
            }
        }
        return retResult;
    }

    public DataTable GetDataTable(string strQuery)
    {
        MySqlConnection conn = Util.GetMySqlCon();
        if (conn.State == ConnectionState.Closed)
            conn.Open();

        // Only the first result table is returned; tables from any later SELECT in strQuery are
        // dropped.
        DataTable dt = MySqlHelper.ExecuteDataset(conn, CommandType.Text, strQuery).Tables[0];
        if (conn.State == ConnectionState.Open)
            conn.Close();
        if (conn != null)
        {
            conn.Dispose();
            conn = null;
        }
        return dt;
    }

    public string ExecuteScalar(string strQuery)
    {
        MySqlConnection conn = Util.GetMySqlCon();
        if (conn.State == ConnectionState.Closed)
            conn.Open();

        string str = Util.GetString(MySqlHelper.ExecuteScalar(conn, CommandType.Text, strQuery));
        if (conn.State == ConnectionState.Open)
            conn.Close();
        if (conn != null)
        {
            conn.Dispose();
            conn = null;
        }
        return str;
    }

    public bool ExecuteDML(string strQuery)
    {
        MySqlConnection conn = Util.GetMySqlCon();
        if (conn.State == ConnectionState.Closed)
        {
            conn.Open();
        }

        MySqlTransaction tnx = conn.BeginTransaction();

        // Commits only when at least one row was affected. An UPDATE that matches no rows rolls
        // back and returns false, so false means zero rows; errors throw instead.
        int result = MySqlHelper.ExecuteNonQuery(tnx, CommandType.Text, strQuery);
        if (result > 0)
        {
            tnx.Commit();
            tnx.Dispose();

            if (conn.State == ConnectionState.Open)
            {
                conn.Close();
                conn.Dispose();
            }
            return true;
        }
        else
        {
            tnx.Rollback();
            tnx.Dispose();

            if (conn.State == ConnectionState.Open)
            {
                conn.Close();
                conn.Dispose();
            }
            return false;
        }
    }
}

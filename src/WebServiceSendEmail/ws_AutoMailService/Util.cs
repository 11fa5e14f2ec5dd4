/*
 * Loose value conversions, plus pass-throughs to DBmanager for settings and the connection.
 */
using System;
using MySql.Data.MySqlClient;

/// <summary>
/// Summary description for Util
/// </summary>
public class Util
{
    public static string GetString(object value)
    {
        return Convert.ToString(value);
    }

    public static int GetInt(object value)
    {
        int result;
        // The parse result is ignored, so null, empty or non-numeric input such as "12a" gives 0.
        int.TryParse(GetString(value), out result);
        return result;
    }

    public static string getApp(string str)
    {
        return DBmanager.getApp(str);
    }

    public static MySqlConnection GetMySqlCon()
    {
        return DBmanager.GetMySqlCon();
    }
}

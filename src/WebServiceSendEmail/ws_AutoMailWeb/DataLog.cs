/*
 * Writes and reads dated text files under the application's base directory. GeneralLog appends
 * free text to DataLog/<yyyyMMdd>_<prefix>.txt when the CreateLog setting is 1. Write_ResultLog,
 * Read_ResultLog and Sync_Log store DataTable rows under Result as lines of Column:Value pairs
 * joined by commas, and ReadParam parses a file named by the MachineParam setting in the same
 * format. strPrefix is the shared state that picks the file name, so it must be set before a call,
 * and the result readers see only the current day's file. Errors are caught inside each method and
 * not passed on.
 */
using System;
using System.Data;
using System.IO;

/// <summary>
/// Summary description for DataLog
/// </summary>
public class DataLog
{
	public DataLog()
	{        
    }

    /// <summary>
    /// Empty by default, which gives file names like &lt;yyyyMMdd&gt;_.txt.
    /// </summary>
    private String _strPrefix = "";
    public string strPrefix
    {
        get { return _strPrefix; }
        set { _strPrefix = value; }
    }

    public void GeneralLog(string exp)
    {
        try
        {

            // Any other value, or a missing setting, makes the call do nothing.
            if (Util.getApp("CreateLog") == "1")
            {

                if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/DataLog"))
                    Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/DataLog");

                // One file per day and prefix; with the prefix Error, every entry that day goes to
                // DataLog/<yyyyMMdd>_Error.txt.
                string txtFile = AppDomain.CurrentDomain.BaseDirectory + "/DataLog/" + DateTime.Now.ToString("yyyyMMdd") + "_" + _strPrefix + ".txt";
                if (File.Exists(txtFile))
                {
                    using (StreamWriter sw = File.AppendText(txtFile))
                    {
                        sw.WriteLine(exp);
                        sw.Close();
                        sw.Dispose();
                    }
                }
                else
                {
                    FileStream fs = File.Create(txtFile);
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        sw.WriteLine(exp);
                        sw.Close();
                        sw.Dispose();
                    }
                    fs.Close();
                }

            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Writes the datatable rows to the result log
    /// </summary>
    public void Write_ResultLog(DataTable dt)
    {
        try
        {
            if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/Result"))
                Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/Result");

            string txtFile = AppDomain.CurrentDomain.BaseDirectory + "/Result/" + DateTime.Now.ToString("yyyyMMdd") + "_" + _strPrefix + ".txt";
            // Deleting first makes each call replace the day's result file instead of appending to
            // it. An empty table therefore leaves no file at all.
            if (File.Exists(txtFile))
                File.Delete(txtFile);

            if (dt.Rows.Count == 0)
            {
                return;
            }

            foreach (DataRow dr in dt.Rows)
            {
                string strLine = "";
                // Each row becomes one line: columns Id and Name holding 5 and Ann give
                // Id:5,Name:Ann.
                foreach (DataColumn dc in dt.Columns)
                {
                    if (strLine == "")
                        strLine = dc.ColumnName + ":" + dr[dc].ToString();
                    else
                        strLine = strLine + "," + dc.ColumnName + ":" + dr[dc].ToString();
                }


                if (File.Exists(txtFile))
                {
                    using (StreamWriter sw = File.AppendText(txtFile))
                    {
                        sw.WriteLine(strLine);
                        sw.Close();
                        sw.Dispose();
                    }
                }
                else
                {
                    FileStream fs = File.Create(txtFile);
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        sw.WriteLine(strLine);
                        sw.Close();
                        sw.Dispose();
                    }
                    fs.Close();
                }
            }
        }
        catch (Exception ex)
        {
            // Errors here are written through a separate logger under the Exception prefix, so
            // this instance's prefix is left unchanged.
            DataLog dataLog = new DataLog();
            dataLog.strPrefix = "Exception";
            dataLog.GeneralLog(ex.Message);
        }
    }

    /// <summary>
    /// Fets the  data result log as per the date  
    /// </summary>
    public DataTable Read_ResultLog(DataTable dt)
    {
        try
        {
            if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/Result"))
                Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/Result");

            // Only today's file is read. Its rows are appended to the caller's table, which must
            // already have the columns named in the file.
            string txtFile = AppDomain.CurrentDomain.BaseDirectory + "/Result/" + DateTime.Now.ToString("yyyyMMdd") + "_" + _strPrefix + ".txt";

            if (File.Exists(txtFile))
            {
                String[] mainRows = File.ReadAllLines(txtFile);

                for (int i = 0; i < mainRows.Length; i++)
                {
                    if (mainRows[i].Trim() != "")
                    {
                        string[] subCol = mainRows[i].Split(',');

                        DataRow drNew = dt.NewRow();
                        string colName = "";
                        for (int j = 0; j < subCol.Length; j++)
                        {
                            // Column:Value, where the value may hold colons; a part that names no column is the value's own comma
                            string[] colValue = subCol[j].Split(new char[] { ':' }, 2);
                            // For the line Id:5,Name:Smith, Ann the part ' Ann' names no column,
                            // so it is joined back onto Name as 'Smith, Ann'. If the first part
                            // names no column, colName is still empty and the row indexer throws.
                            // The catch below then stops reading, keeping the earlier rows.
                            if (colValue.Length == 2 && dt.Columns.Contains(colValue[0]))
                            {
                                colName = colValue[0];
                                drNew[colName] = colValue[1];
                            }
                            else
                                drNew[colName] = drNew[colName] + "," + subCol[j];
                        }
                        dt.Rows.Add(drNew);
                        // AcceptChanges after each add marks the new row Unchanged, so the
                        // caller's table shows no pending additions.
                        dt.AcceptChanges();
                    }
                }


            }
        }
        catch
        {
        }

        return dt;
    }

    /// <summary>
    /// Sync the log when data retrieved to save the record every time after being read
    /// </summary>
    public void Sync_Log(DataRow dr)
    {
        try
        {
            if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/Result"))
                Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/Result");

            // Appends one line per call to a separate _Synced file in the same Column:Value
            // format, so the day's file grows with each synced row instead of being replaced.
            string txtFile = AppDomain.CurrentDomain.BaseDirectory + "/Result/" + DateTime.Now.ToString("yyyyMMdd") + "_Synced" + _strPrefix + ".txt";

            string strLine = "";
            foreach (DataColumn dc in dr.Table.Columns)
            {
                if (strLine == "")
                    strLine = dc.ColumnName + ":" + dr[dc].ToString();
                else
                    strLine = strLine + "," + dc.ColumnName + ":" + dr[dc].ToString();
            }


            if (File.Exists(txtFile))
            {
                using (StreamWriter sw = File.AppendText(txtFile))
                {
                    sw.WriteLine(strLine);
                    sw.Close();
                    sw.Dispose();
                }
            }
            else
            {
                FileStream fs = File.Create(txtFile);
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    sw.WriteLine(strLine);
                    sw.Close();
                    sw.Dispose();
                }
                fs.Close();
            }
        }
        catch
        {
        }
    }

    public DataTable ReadParam(DataTable dt)
    {
        try
        {
            if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/Result"))
            {
                Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/Result");
            }
            try
            {
                // The path is the base directory with the MachineParam setting appended as is,
                // with no separator added.
                string txtFile = AppDomain.CurrentDomain.BaseDirectory + Util.getApp("MachineParam");

                if (File.Exists(txtFile))
                {
                    // Lines are parsed exactly as in Read_ResultLog. Any failure ends reading
                    // silently, and the rows added so far are returned.
                    String[] mainRows = File.ReadAllLines(txtFile);

                    for (int i = 0; i < mainRows.Length; i++)
                    {
                        if (mainRows[i].Trim() != "")
                        {
                            string[] subCol = mainRows[i].Split(',');

                            DataRow drNew = dt.NewRow();
                            string colName = "";
                            for (int j = 0; j < subCol.Length; j++)
                            {
                                // Column:Value, where the value may hold colons; a part that names no column is the value's own comma
                                string[] colValue = subCol[j].Split(new char[] { ':' }, 2);
                                if (colValue.Length == 2 && dt.Columns.Contains(colValue[0]))
                                {
                                    colName = colValue[0];
                                    drNew[colName] = colValue[1];
                                }
                                else
                                    drNew[colName] = drNew[colName] + "," + subCol[j];
                            }
                            dt.Rows.Add(drNew);
                            dt.AcceptChanges();
                        }
                    }


                }
            }
            catch
            {
            }
        }
        catch
        {
        }

        return dt;
    }



}

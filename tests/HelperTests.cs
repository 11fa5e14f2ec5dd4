/*
 * Tests of DBmanager's queries, the Encryption_Decryption round trip and DataLog's log, result and
 * parameter files. Parallel runs are turned off for the whole assembly because the tests share the
 * database, the settings changed through setApp and files under the base directory. Each test uses
 * a hash-based key or prefix so that data left by earlier runs does not match.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class HelperTests
{
    [Fact]
    public void DBmanager_reads_rows_and_commits_only_when_rows_change()
    {
        DBmanager db = new DBmanager();
        string labNo = "DB" + DBmanager.getHash().Substring(0, 12);

        Assert.True(db.ExecuteDML("insert into patient_labinvestigation_opd (LedgerTransactionNo, BarcodeNo) values ('" + labNo + "', 'B1')"));
        Assert.Equal("B1", db.ExecuteScalar("select BarcodeNo from patient_labinvestigation_opd where LedgerTransactionNo='" + labNo + "'"));
        DataTable dt = db.GetDataTable("select BarcodeNo from patient_labinvestigation_opd where LedgerTransactionNo='" + labNo + "'");
        Assert.Equal("B1", Assert.Single(dt.Rows.Cast<DataRow>())["BarcodeNo"]);
        // A delete that matches no row returns false, while the insert above returned true.
        Assert.False(db.ExecuteDML("delete from patient_labinvestigation_opd where LedgerTransactionNo='" + labNo + "X'"));
    }

    [Fact]
    public void Decrypt_gives_back_what_Encrypt_was_given()
    {
        // The ü checks that non-ASCII characters survive the round trip.
        Assert.Equal("Pwd: lab@123 ü", Encryption_Decryption.Decrypt(Encryption_Decryption.Encrypt("Pwd: lab@123 ü")));
    }

    [Fact]
    public void GeneralLog_writes_the_days_file_of_its_prefix_only_when_CreateLog_is_1()
    {
        DataLog dLog = new DataLog { strPrefix = "LogTest" + DBmanager.getHash() };
        string txtFile = AppDomain.CurrentDomain.BaseDirectory + "/DataLog/" + DateTime.Now.ToString("yyyyMMdd") + "_" + dLog.strPrefix + ".txt";

        DBmanager.setApp("CreateLog", "0");
        dLog.GeneralLog("not written");
        // CreateLog is set back to 1 before the assertion, so a failure cannot leave logging off
        // for later tests.
        DBmanager.setApp("CreateLog", "1");
        Assert.False(File.Exists(txtFile));

        dLog.GeneralLog("first");
        dLog.GeneralLog("second");
        // Each call appends one line, in call order.
        Assert.Equal(new[] { "first", "second" }, File.ReadAllLines(txtFile));
    }

    [Fact]
    public void Read_ResultLog_gives_back_the_rows_that_Write_ResultLog_wrote_and_Sync_Log_adds_a_synced_row()
    {
        DataTable dt = new DataTable();
        dt.Columns.Add("Test_ID");
        dt.Columns.Add("Value");
        dt.Rows.Add("T1", "5.2");
        dt.Rows.Add("T2", "7");
        // A value holding a colon and a comma checks that reading back does not split it.
        dt.Rows.Add("T3", "10:30, repeated");
        DataLog dLog = new DataLog { strPrefix = "Analyzer" + DBmanager.getHash() };

        dLog.Write_ResultLog(dt);
        // Clone copies only the columns, so every row read back comes from the file.
        DataTable read = dLog.Read_ResultLog(dt.Clone());

        Assert.Equal(new[] { "T1=5.2", "T2=7", "T3=10:30, repeated" }, read.Rows.Cast<DataRow>().Select(dr => dr["Test_ID"] + "=" + dr["Value"]));

        dLog.Sync_Log(dt.Rows[1]);
        string syncedFile = AppDomain.CurrentDomain.BaseDirectory + "/Result/" + DateTime.Now.ToString("yyyyMMdd") + "_Synced" + dLog.strPrefix + ".txt";
        // The synced file sits under Result, named by day with "Synced" before the prefix. The row
        // is written as Column:Value pairs joined by commas.
        Assert.Equal(new[] { "Test_ID:T2,Value:7" }, File.ReadAllLines(syncedFile));
    }

    [Fact]
    public void ReadParam_reads_the_MachineParam_file_into_the_callers_table()
    {
        // The empty line must give no row. The value with a colon and comma must be kept whole.
        File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + Util.getApp("MachineParam"), "Param:Temperature,Value:37\n\nParam:Speed,Value:2\nParam:Calibrated,Value:10:30, 11 Dec\n");
        DataTable dt = new DataTable();
        dt.Columns.Add("Param");
        dt.Columns.Add("Value");

        new DataLog().ReadParam(dt);

        Assert.Equal(new[] { "Temperature=37", "Speed=2", "Calibrated=10:30, 11 Dec" }, dt.Rows.Cast<DataRow>().Select(dr => dr["Param"] + "=" + dr["Value"]));
    }
}

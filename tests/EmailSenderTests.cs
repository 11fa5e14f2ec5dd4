/*
 * Integration tests that insert email_record rows under a fresh lab number and run EmailSender.
 * They then check the isSent flag in the database, the mail files the SMTP server drops in
 * MailDir, and the day's log files. Rows and mails from other runs are told apart by labNo.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

// Needs start-services.sh: MariaDB, the SMTP server keeping mails in MailDir, and the report page stand-in.
public class EmailSenderTests
{
    const string MailDir = "/tmp/ws_AutoMailService/mail/new";
    DBmanager db = new DBmanager();
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets a different lab number.
    /// </summary>
    string labNo = "LAB" + DBmanager.getHash().Substring(0, 12);

    void AddRecord(string emailAddress, string testId)
    {
        db.ExecuteDML("insert into email_record (LedgerTransactionNo, EmailAddress, Test_ID, PName, TestName, isHeader, Mailing_Type) values ('"
            + labNo + "', '" + emailAddress + "', '" + testId + "', 'Asha Rao', 'CBC', 1, 'Patient')");
    }

    string IsSent(string ledgerTransactionNo)
    {
        // group_concat(distinct) folds all rows of the number into one value. "1" means every row
        // is 1, while mixed states give a list such as "0,1".
        return db.ExecuteScalar("select group_concat(distinct isSent) from email_record where LedgerTransactionNo='" + ledgerTransactionNo + "'");
    }

    string[] Mails()
    {
        // MailDir is shared by all tests, so only mails mentioning this labNo count.
        return Directory.GetFiles(MailDir).Select(File.ReadAllText).Where(mail => mail.Contains(labNo)).ToArray();
    }

    static string[] TodaysLog(string prefix)
    {
        // Logs are named yyyyMMdd_prefix.txt under DataLog. A missing file counts as no lines.
        string txtFile = AppDomain.CurrentDomain.BaseDirectory + "/DataLog/" + DateTime.Now.ToString("yyyyMMdd") + "_" + prefix + ".txt";
        return File.Exists(txtFile) ? File.ReadAllLines(txtFile) : new string[0];
    }

    [Fact]
    public void Load_mails_a_lab_numbers_rows_of_today_as_one_mail_with_report_and_attachment_until_stop_App()
    {
        AddRecord("patient@example.com", labNo + "-1");
        AddRecord("patient@example.com", labNo + "-2");
        db.ExecuteDML("insert into patient_labinvestigation_opd (LedgerTransactionNo, BarcodeNo) values ('" + labNo + "', 'BC" + labNo + "')");
        db.ExecuteDML("insert into patient_labinvestigation_attachment (Test_ID, FileUrl) values ('" + labNo + "-1', 'scan" + labNo + ".txt')");
        string uploadDir = Util.getApp("UploadDocPath") + "/" + DateTime.Now.ToString("yyyyMMdd");
        Directory.CreateDirectory(uploadDir);
        File.WriteAllText(uploadDir + "/scan" + labNo + ".txt", "uploaded scan");

        DBmanager.setApp("SyncInterval", "300");
        EmailSender emailSender = new EmailSender();
        emailSender.load();
        // Polls up to 100 times at 200 ms each, about 20 seconds, for the background run to mark
        // the rows.
        for (int i = 0; i < 100 && IsSent(labNo) != "1"; i++)
            Thread.Sleep(200);
        emailSender.stop_App();

        Assert.Equal("1", IsSent(labNo));
        string mail = Assert.Single(Mails());
        Assert.Contains("To: patient@example.com", mail);
        Assert.Contains("Subject: Lab Report of Asha Rao, Lab No " + labNo, mail);
        Assert.Contains("name=scan" + labNo + ".txt", mail);
        // Cuts out the LabReport.pdf part. Its body starts after the blank line that ends the part
        // headers and stops at the next boundary line.
        string report = mail.Substring(mail.IndexOf("name=LabReport.pdf"));
        report = report.Substring(report.IndexOf("\n\n") + 2);
        // Latin1 maps each decoded byte to one char, so the PDF bytes can be searched as text.
        report = Encoding.Latin1.GetString(Convert.FromBase64String(report.Substring(0, report.IndexOf("\n--"))));
        Assert.StartsWith("%PDF", report);
        // Both rows' Test_IDs go out in one request, so a single PDF covers the lab number.
        Assert.Contains("TestID=" + labNo + "-1," + labNo + "-2, Phead=1", report);
        Assert.Contains(TodaysLog("Success"), line => line.EndsWith(labNo));
        // the mailed upload is let go: nothing holds it open any more
        new FileStream(uploadDir + "/scan" + labNo + ".txt", FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();

        // After stop_App, a row added later must stay at isSent 0, which shows that no further run
        // happens.
        Thread.Sleep(1000);
        string laterLabNo = labNo + "L";
        db.ExecuteDML("insert into email_record (LedgerTransactionNo, EmailAddress, Test_ID) values ('" + laterLabNo + "', 'patient@example.com', '1')");
        Thread.Sleep(1500);
        Assert.Equal("0", IsSent(laterLabNo));
        db.ExecuteDML("delete from email_record where LedgerTransactionNo='" + laterLabNo + "'");
    }

    [Fact]
    public void An_address_that_IsValidEmail_refuses_gets_isSent_minus_2_and_no_mail()
    {
        // The one-letter top-level domain is what the validation check is expected to reject.
        AddRecord("patient@example.c", labNo + "-1");

        new EmailSender().sendmailnow();

        Assert.Equal("-2", IsSent(labNo));
        Assert.Empty(Mails());
    }

    [Fact]
    public void A_send_that_fails_gets_isSent_minus_1_and_an_error_line_and_is_retried()
    {
        AddRecord("patient@example.com", labNo + "-1");
        int errorLines = TodaysLog("Error").Length;
        string webPath = Util.getApp("WebPath");

        // Nothing normally listens on port 1, so fetching the report fails. WebPath is put back
        // before any assertion, so a failure cannot leave it changed.
        DBmanager.setApp("WebPath", "http://127.0.0.1:1/labreport?print=1");
        new EmailSender().sendmailnow();
        DBmanager.setApp("WebPath", webPath);

        Assert.Equal("-1", IsSent(labNo));
        Assert.Empty(Mails());
        Assert.True(TodaysLog("Error").Length > errorLines);

        // A row left at -1 is picked up again by the next run and then sent.
        new EmailSender().sendmailnow();
        Assert.Equal("1", IsSent(labNo));
    }
}

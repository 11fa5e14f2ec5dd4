/*
 * Polls the email_record table on a timer and mails lab reports. load starts a System.Timers.Timer
 * and runs one pass at once; each tick starts the BackgroundWorker only when it is idle, and its
 * work is sendmailnow. That pass reads today's pending records grouped by transaction number and
 * mailing type, checks each address, and hands every group with a valid address to sendnow.
 * sendnow builds the message with stored attachments and a PDF fetched over HTTP, sends it over
 * SMTP and records the outcome in isSent: 1 for sent, -1 for failed and retried by later passes
 * that day, -2 for an invalid address.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Timers;
using MySql.Data.MySqlClient;

/// <summary>
/// Summary description for EmailSender
/// </summary>
public class EmailSender
{
    DBmanager db = new DBmanager();
    /// <summary>
    /// Its IsBusy flag is what keeps timer-started passes from overlapping.
    /// </summary>
    BackgroundWorker bwWork = new BackgroundWorker();
    private Timer timer1 = new Timer();
    public EmailSender()
    {
        
    }

    public void load()
    {
        // SyncInterval is in milliseconds and must be positive, since Timer.Interval rejects zero
        // or negative values; 60000 polls once a minute.
        timer1.Interval = Util.GetInt(Util.getApp("SyncInterval")); 
        timer1.Elapsed += new System.Timers.ElapsedEventHandler(time_Elapsed);
        timer1.Enabled = true;
        timer1.Start();
        bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
        // Starts the first pass right away instead of waiting one full interval.
        bwWork.RunWorkerAsync();
    }

    private bool IsValidEmail(string strIn)
    {
        return System.Text.RegularExpressions.Regex.IsMatch(strIn, @"^([\w-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([\w-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$");
    }

    public bool checkInternetConnection()
    {
        try
        {
            string pingurl = "google.com";
            System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping();
            // The timeout is 10 milliseconds, so a slower reply counts as no connection.
            System.Net.NetworkInformation.PingReply pingresult = ping.Send(pingurl, 10);
            return pingresult.Status == System.Net.NetworkInformation.IPStatus.Success;
        }
        catch (Exception wx)
        {
            DataLog dLog1 = new DataLog();
            dLog1.strPrefix = "Internet";
            dLog1.GeneralLog(DateTime.Now + "  " + wx.ToString());
            return false;
        }
    }

    private void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {
        sendmailnow();
    }

    private void time_Elapsed(object sender, ElapsedEventArgs e)
    {
        //Check whether the BackgroundWorker is doing anything.
        if (!bwWork.IsBusy)
        {
            // RunWorkerAsync throws while a pass is still running, so ticks that arrive during a
            // pass are skipped rather than queued.
            bwWork.RunWorkerAsync();
        }
    }


    public void stop_App()
    {
        // Only the timer stops; a pass already running in the worker still runs to its end.
        timer1.Stop();
    }

    private bool ExecuteDMLParam(string strQuery, params MySqlParameter[] parameters)
    {
        using (MySqlConnection conn = Util.GetMySqlCon())
        {
            if (conn.State == ConnectionState.Closed)
                conn.Open();

            using (MySqlTransaction tnx = conn.BeginTransaction())
            using (MySqlCommand cmd = new MySqlCommand(strQuery, conn, tnx))
            {
                cmd.Parameters.AddRange(parameters);
                // The using blocks dispose the transaction and the connection on every path,
                // including exceptions.
                if (cmd.ExecuteNonQuery() > 0)
                {
                    tnx.Commit();
                    return true;
                }
                tnx.Rollback();
                return false;
            }
        }
    }

    private DataTable GetDataTableParam(string strQuery, params MySqlParameter[] parameters)
    {
        DataTable dt = new DataTable();
        using (MySqlConnection conn = Util.GetMySqlCon())
        using (MySqlCommand cmd = new MySqlCommand(strQuery, conn))
        using (MySqlDataAdapter da = new MySqlDataAdapter(cmd))
        {
            cmd.Parameters.AddRange(parameters);
            // Fill opens the closed connection itself and closes it again afterwards.
            da.Fill(dt);
        }
        return dt;
    }

    /// <summary>
    /// Sends Email 
    /// </summary>
    public void sendmailnow()
    {
        DataLog dLog = new DataLog();
        try
        {
            // Selects rows entered today with isSent 0 or -1 whose address contains an @ and a
            // dot. It returns one row per transaction number and mailing type, with the group's
            // test IDs and test names joined by commas. isDoctor is a constant empty string and
            // sendnow a constant '1', and the barcode is the first non-empty one found for the
            // transaction.
            string strSQlemail = "SELECT er.LedgerTransactionNo,LOWER(er.EmailAddress) EmailAddress,GROUP_CONCAT(er.Test_ID) TestID, er.PName,GROUP_CONCAT(er.TestName) TestName , er.isHeader, er.isPanel,'' isDoctor,'1' sendnow ,(select BarcodeNo from patient_labinvestigation_opd where LedgerTransactionNo=er.LedgerTransactionNo and IFNULL(BarcodeNo,'')<>'' Group by BarcodeNo limit 1) BarcodeNo,er.Mailing_Type FROM email_record er WHERE er.isSent in (0, -1) and DATE(er.dtEntry)=CURRENT_DATE() AND er.EmailAddress LIKE '%@%.%' GROUP BY er.LedgerTransactionNo,er.Mailing_Type";
            DataTable dt = db.GetDataTable(strSQlemail);

            foreach (DataRow dr in dt.Rows)
            {
                if (Util.GetString(dr["SendNow"]).Trim() != "1")
                    continue;

                string cc = Util.GetString(dr["isPanel"]).Trim() != "0" ? "Panel" : Util.GetString(dr["isDoctor"]).Trim() != "0" ? "Doctor" : "Patient";
                // A group may hold several comma-separated addresses; each is checked after
                // trimming.
                string[] TOEmailList = Util.GetString(dr["EmailAddress"]).Split(',');
                string strGood = "";
                for (int i = 0; i < TOEmailList.Length; i++)
                {
                    if (IsValidEmail(TOEmailList[i].Trim()))
                    {
                        strGood += TOEmailList[i] + ",";
                    }
                    else
                    {
                        dLog.strPrefix = "InvalidEmail";
                        dLog.GeneralLog(DateTime.Now + "  LabNo: " + Util.GetString(dr["LedgerTransactionNo"]) + ", " + TOEmailList[i]);
                        ExecuteDMLParam("update email_record set isSent=-2,dtSent=now() where LedgerTransactionNo=@LedgerTransactionNo and Mailing_Type=@Mailing_Type",
                            new MySqlParameter("@LedgerTransactionNo", Util.GetString(dr["LedgerTransactionNo"])),
                            new MySqlParameter("@Mailing_Type", Util.GetString(dr["Mailing_Type"])));
                        strGood = "";
                    }                    
                }
                // Drops the trailing comma; an empty result means no address survived, and the
                // group is skipped.
                strGood = strGood.TrimEnd(',');
                if (strGood != "")
                {
                    sendnow(strGood, Util.GetString(dr["TestID"]), Util.GetString(dr["LedgerTransactionNo"]), Util.GetString(dr["PName"]), Util.GetString(dr["TestName"]), Util.GetString(dr["isHeader"]), cc, Util.GetString(dr["BarcodeNo"]),Util.GetString(dr["Mailing_Type"]));
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure in the query or the loop is logged and ends this pass. Groups not yet
            // handled still hold isSent 0 and are read again on the next tick.
            dLog.strPrefix = "Error";
            dLog.GeneralLog(ex.ToString());

        }
    }

    private void sendnow(string EmailAddress, string TestID, string LedgerTransactionNo, string PName, string TestName, string Header, String typeOfCC,string BarcodeNo,string Mailing_Type)
    {
        DataLog dLog = new DataLog();

        DataTable dt = new DataTable();
        string[] testIds = TestID.Split(',');
        // Builds one named parameter per test ID for the IN list, after the upload path at index
        // 0. For TestID 12,15 the list text is @TestID0,@TestID1, and the array holds the path, 12
        // and 15.
        MySqlParameter[] attachmentParams = new MySqlParameter[testIds.Length + 1];
        attachmentParams[0] = new MySqlParameter("@UploadDocPath", Util.GetString(Util.getApp("UploadDocPath")));
        string testIdParams = "";
        for (int t = 0; t < testIds.Length; t++)
        {
            testIdParams += (t > 0 ? "," : "") + "@TestID" + t;
            attachmentParams[t + 1] = new MySqlParameter("@TestID" + t, testIds[t]);
        }

        // The report address is WebPath with the test IDs and header flag appended. For TestID
        // 12,15 and Header 1 it ends in &TestID=12,15,&Phead=1.
        string strFilePath = Util.getApp("WebPath") + "&TestID=" + TestID + ",&Phead=" + Header;
        if (EmailAddress.Trim() != "")
        {
            string subject = Util.getApp("EmailSubject").Replace("{PNAME}", PName).Replace("{BarcodeNo}", BarcodeNo).Replace("{LedgerTransactionNo}", LedgerTransactionNo).Replace("{BarcodeNo}", BarcodeNo).Replace("{TESTNAME}", TestName);
            string body = "Your Lab Report for ID:" + BarcodeNo + ", Patient Name: " + PName + " for Test Name:" + TestName;
            // When the file named by EmailBody exists, its text replaces the default body, and
            // both {ID} and {LedgerTransactionNo} take the transaction number.
            if (System.IO.File.Exists(Util.getApp("EmailBody")))
            {
                body = System.IO.File.ReadAllText(Util.getApp("EmailBody"));
                body = body.Replace("{PNAME}", PName);
                body = body.Replace("{ID}", LedgerTransactionNo);
                body = body.Replace("{LedgerTransactionNo}", LedgerTransactionNo);
                body = body.Replace("{BarcodeNo}", BarcodeNo);
                body = body.Replace("{TESTNAME}", TestName);
            }
            try
            {
                // With both flags Y, each path takes a yyyyMMdd folder from the attachment's entry
                // date. Otherwise the flat-path query runs, even with attachments off, and its
                // rows are then ignored.
                if (Util.getApp("AllowAttachments") == "Y" && Util.getApp("UploadDocPathWithDatePath") == "Y")
                    dt = GetDataTableParam(" SELECT CONCAT(@UploadDocPath,'/',DATE_FORMAT(dtentry,'%Y%m%d'),'/',FileUrl)FileUrl FROM `patient_labinvestigation_attachment` WHERE test_id in (" + testIdParams + ") ", attachmentParams);
                else
                    dt = GetDataTableParam(" SELECT CONCAT(@UploadDocPath,'/',FileUrl)FileUrl FROM `patient_labinvestigation_attachment` WHERE test_id in (" + testIdParams + ") ", attachmentParams);

                String strFromUserName = Util.getApp("from_Username");
                String strFrom = Util.getApp("strFrom");
                using MailMessage msg = new MailMessage(strFrom, EmailAddress, subject, body);

                msg.IsBodyHtml = true;
                if (Util.getApp("AllowAttachments") == "Y")
                {
                    foreach (DataRow drAttachment in dt.Rows)
                    {
                        // Each stored path is opened as a file; a missing one throws into the
                        // catch below, and the group is marked -1.
                        System.Net.Mail.Attachment file = new System.Net.Mail.Attachment(Util.GetString(drAttachment["FileUrl"]));
                        msg.Attachments.Add(file);
                    }
                }
                
                MemoryStream fsSource = ConvertToStream(strFilePath);
                // CopyStream leaves the position at the end of the data, so this rewind is what
                // lets the attachment read the PDF bytes.
                fsSource.Seek(0, System.IO.SeekOrigin.Begin);

                // Create the message attachment.
                System.Net.Mail.Attachment data = new System.Net.Mail.Attachment(fsSource, "LabReport.pdf", "application/pdf");

                // Add time stamp information for the file.
                ContentDisposition disposition = data.ContentDisposition;
                disposition.CreationDate = System.DateTime.Now;
                disposition.ModificationDate = System.DateTime.Now;
                disposition.DispositionType = System.Net.Mime.DispositionTypeNames.Attachment;

                // Add the file attachment to this e-mail message.
                msg.Attachments.Add(data);
         
                using SmtpClient smtp = new SmtpClient();
                smtp.Host = Util.getApp("smtp_Host");
                smtp.Port = Util.GetInt(Util.getApp("smtpPort"));
                // Only the value 1 turns SSL on; any other value, or a missing setting, leaves it
                // off.
                if (Util.getApp("sslEnable") == "1")
                {
                    smtp.EnableSsl = true;
                }
                else
                {
                    smtp.EnableSsl = false;
                }
                smtp.Credentials = new NetworkCredential(strFromUserName, Util.getApp("from_Password"));


                smtp.Send(msg);
                // Marks the group sent only while it is still 0 or -1, so a group marked -2
                // earlier in this pass keeps that status.
                ExecuteDMLParam("update email_record set isSent=1,dtSent=now() where LedgerTransactionNo=@LedgerTransactionNo and isSent IN (0,-1) and Mailing_Type=@Mailing_Type;",
                    new MySqlParameter("@LedgerTransactionNo", LedgerTransactionNo),
                    new MySqlParameter("@Mailing_Type", Mailing_Type));
                dLog.strPrefix = "Success";
                dLog.GeneralLog(System.DateTime.Now.ToString() + " Email Sent for " + EmailAddress + "," + TestID + "," + LedgerTransactionNo);
            }
            catch (Exception ex)
            {
                dLog.strPrefix = "Error";
                dLog.GeneralLog(DateTime.Now + "  " + ex.Message);


                // Any failure from the attachment lookup through Send sets -1. Today's query
                // selects -1 again, so the group is retried on each later pass that day.
                ExecuteDMLParam("update email_record set isSent=-1,dtSent=now() where LedgerTransactionNo=@LedgerTransactionNo and Mailing_Type=@Mailing_Type",
                    new MySqlParameter("@LedgerTransactionNo", LedgerTransactionNo),
                    new MySqlParameter("@Mailing_Type", Mailing_Type));
            }
        }
        else
            dLog.GeneralLog(System.DateTime.Now.ToString() + " Email Not Created for: " + EmailAddress);
    }
    public MemoryStream ConvertToStream(string fileUrl)
    {
        // Retrieve the file from the server.
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(fileUrl);
        // GetResponse throws for error statuses and unreachable hosts, and the exception reaches
        // sendnow's catch.
        HttpWebResponse response = (HttpWebResponse)request.GetResponse();
        try
        {
            return CopyStream(response.GetResponseStream());
        }
        finally
        {
            response.Close();
        }
    }

    public MemoryStream CopyStream(Stream input)
    {
        MemoryStream outStream = new MemoryStream();
        // Copies in 16 KB chunks until Read returns 0, then returns the stream still positioned at
        // its end.
        byte[] buffer = new byte[16 * 1024];
        int bytesRead;
        while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            outStream.Write(buffer, 0, bytesRead);
        }
        return outStream;
    }
}

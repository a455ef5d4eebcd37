/*
 * Covers the report paths. Workers turn a verified sample into an email queue row, a spool file
 * for a printer or a fax row. A connector mails a DSQueue row over SMTP. A review setting holds
 * reports back, and a record keeps a report from going out twice. Seed builds a single patient,
 * sample, order, result and output device, and each test runs a worker's callback through
 * TestDb.RunUntil until its output appears. The mail path overwrites the shared settings file to
 * point at a local listener and puts back what was there afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommonDSLib;
using xEngine.Framework;
using xLabShared;
using Xunit;

namespace Tests
{
   [Collection("db")]
   public class ReportTests : IProvideLoggerContext
   {
      public string CallerName => "ReportTests";
      public string LogDirectory => "xDataServer";
      public LL MaxLogLevel => LL.Max;

      /// <summary>
      /// The connector's settings file under the common application data folder; Mail writes it and
      /// then restores it.
      /// </summary>
      static readonly string Settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor", "xDataServer", "xDataServer.xml");

      /// <summary>A patient with sample 1 (status s), a verified order and result, and output device 1 of type t listed for it.</summary>
      static void Seed(kvDeviceType t, string address, string s = "V", bool interim = false)
      {
         TestDb.Reset();
         TestDb.Exec("INSERT INTO patients (pt_id, pt_lname, pt_fname, pt_mrn) VALUES (1,'DOE','JANE','M1')");
         TestDb.Exec("INSERT INTO visits (v_idx, v_pid) VALUES (1,1)");
         // s becomes s_status; the tests pass V, and U for the interim cases.
         TestDb.Exec("INSERT INTO samples (s_id, s_pid, s_vid, s_accno, s_status, s_dtcollected) VALUES (1,1,1,'A1',@p0,NOW())", s);
         TestDb.Exec("INSERT INTO orders (o_id, o_sid, o_status) VALUES (1,1,'V')");
         TestDb.Exec("INSERT INTO resultstatic (rs_id, rs_code, rs_name) VALUES (1,'K','Potassium')");
         TestDb.Exec("INSERT INTO results (r_sid, r_oid, r_rsid, r_raw, r_status, r_units, r_range, r_refflag) VALUES (1,1,1,'5.2','V','mmol/L','3.5-5.1','H')");
         TestDb.Exec("INSERT INTO devices (dev_id, dev_guid, dev_name, dev_type) VALUES (1,@p0,'out',@p1)", Guid.NewGuid().ToString("B"), (int)t);
         // interim lists the device for order 1 in ooutlist instead of for sample 1 in soutlist.
         TestDb.Exec(interim ? "INSERT INTO ooutlist (oo_oid, oo_devid, oo_address) VALUES (1,1,@p0)" : "INSERT INTO soutlist (so_sid, so_devid, so_address) VALUES (1,1,@p0)", address);
      }

      /// <summary>
      /// Takes column 0 of row 0, as a COUNT(*) query returns; a query with no rows would throw on
      /// Rows[0].
      /// </summary>
      static int Count(string sql) => Convert.ToInt32(TestDb.Query(sql).Rows[0][0]);

      /// <summary>Sends one row through a connector whose settings name port; returns the row once the connector is done with it.</summary>
      DSQueue Mail(DSQueue q, int port)
      {
         // Keeps any existing settings so the finally block can write them back, or delete the
         // file when there was none before.
         var old = File.Exists(Settings) ? File.ReadAllText(Settings) : null;
         Directory.CreateDirectory(Path.GetDirectoryName(Settings));
         File.WriteAllText(Settings, $"<xDataServer><ds><smtp_server>127.0.0.1</smtp_server><smtp_port>{port}</smtp_port></ds></xDataServer>");
         try { new eMailConnector(new Logger(this)).Add(q); }
         finally { if (old == null) File.Delete(Settings); else File.WriteAllText(Settings, old); }
         // Polls instead of reading at once. The count must be exactly one row off hold, so
         // dsqueue must hold just this row.
         TestDb.WaitFor(() => Count("SELECT COUNT(*) FROM dsqueue WHERE dsq_status<>" + (int)DSQStatus.hold) == 1);
         return new DSQueueHelper().readDSQueue(Guid.Parse(q.dsq_uid.Get()));
      }

      /// <summary>A one-message SMTP server on 127.0.0.1; the task gives the DATA it received.</summary>
      static Task<string> Smtp(TcpListener l) => Task.Run(() =>
      {
         using (var c = l.AcceptTcpClient())
         {
            var r = new StreamReader(c.GetStream());
            var w = new StreamWriter(c.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
            var mail = new StringBuilder();
            bool data = false;
            // Greets first, since an SMTP client waits for a 220 reply before sending any command.
            w.WriteLine("220 test");
            for (string line; (line = r.ReadLine()) != null;)
            {
               // Inside DATA, a lone dot ends the message and every other line is kept as body.
               // Outside it, QUIT ends the session and any other command gets 250.
               if (data && line == ".") { data = false; w.WriteLine("250 ok"); }
               else if (data) mail.AppendLine(line);
               else if (line.StartsWith("DATA")) { data = true; w.WriteLine("354 go"); }
               else if (line.StartsWith("QUIT")) { w.WriteLine("221 bye"); break; }
               else w.WriteLine("250 ok");
            }
            // Returns the kept body lines once the client quits or closes the stream.
            return mail.ToString();
         }
      });

      [Fact]
      public async Task EmailWorker_QueuesTheReport_AndTheMailerSendsIt()
      {
         Seed(kvDeviceType.unknown, "doc@lab.test");
         TestDb.Exec("INSERT INTO email (email_devid, email_auto, email_attributes, email_dt) VALUES (1,1,3,'2000-01-01')");
         // The email row for device 1 is dated long past; the worker must queue one Email row for
         // the seeded sample.
         TestDb.RunUntil(new EmailWorker(new xParamDictionary(), 50)._EmailWorker, () => Count("SELECT COUNT(*) FROM dsqueue") > 0);
         var q = DbMap.QueryOne<DSQueue>("SELECT * FROM dsqueue");
         Assert.Equal(DSQMessageType.Email, q.dsq_messagetype);

         // Port 0 makes the system choose a free port, read back from LocalEndpoint and passed to
         // Mail.
         var l = new TcpListener(IPAddress.Loopback, 0);
         l.Start();
         var got = Smtp(l);
         var sent = Mail(q, ((IPEndPoint)l.LocalEndpoint).Port);
         l.Stop();
         Assert.Equal(DSQStatus.completed, sent.dsq_status);
         // The mail body must name the recipient, the value and its units.
         var text = await got;
         Assert.Contains("doc@lab.test", text);
         Assert.Contains("5.2", text);
         Assert.Contains("mmol/L", text);
      }

      [Fact]
      public void EmailWorker_SendsTheInterimReportAsAnEmail()
      {
         Seed(kvDeviceType.unknown, "doc@lab.test", "U", true);
         TestDb.Exec("INSERT INTO email (email_devid, email_auto, email_attributes, email_dt) VALUES (1,1,2,'2000-01-01')");
         TestDb.RunUntil(new EmailWorker(new xParamDictionary(), 50)._EmailWorker, () => Count("SELECT COUNT(*) FROM dsqueue") > 0);
         var q = DbMap.QueryOne<DSQueue>("SELECT * FROM dsqueue");
         Assert.Contains("INTERIM REPORT (EMAIL)", Encoding.UTF8.GetString(q.dsq_data));
      }

      [Fact]
      public void Mailer_ServerDown_LeavesRowRequiresAction()
      {
         TestDb.Reset();
         var q = new DSQueue { dsq_status = DSQStatus.hold, dsq_messagetype = DSQMessageType.Email, status = eStatus.add };
         q.dsq_uid.Set(Guid.NewGuid().ToString("B"));
         q.dsq_data = Encoding.UTF8.GetBytes("To: a@b.test\nSubject: x\n\nbody");
         new DSQueueHelper().writeDSQueue(q);
         // Starts and stops a listener only to learn a free port, so nothing accepts when the
         // connector connects.
         var l = new TcpListener(IPAddress.Loopback, 0);
         l.Start();
         int port = ((IPEndPoint)l.LocalEndpoint).Port;
         l.Stop();
         var row = Mail(q, port);
         // A failed send leaves RequiresAction with some exception text instead of completed.
         Assert.Equal(DSQStatus.RequiresAction, row.dsq_status);
         Assert.False(string.IsNullOrEmpty(row.dsq_exceptions.Get()));
      }

      [Fact]
      public void ReportWorker_PrintsToThePrintersSpoolFolder()
      {
         Seed(kvDeviceType.unknown, "");
         TestDb.Exec("INSERT INTO reportprinters (rpd_devid, rpd_regname) VALUES (1,'TestPrinter')");
         var spool = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor", "xDataServer", "spool", "TestPrinter");
         // Clearing the spool folder first means any file found was written by this run; Single
         // below then requires exactly one.
         if (Directory.Exists(spool))
            Directory.Delete(spool, true);
         TestDb.RunUntil(new ReportWorker(new xParamDictionary(), 50)._ReportWorker, () => Directory.Exists(spool) && Directory.GetFiles(spool).Length > 0);
         var text = File.ReadAllText(Directory.GetFiles(spool).Single());
         Assert.Contains("FINAL REPORT (PRINT)", text);
         Assert.Contains("DOE", text);
      }

      [Fact]
      public void FaxWorker_InterimReportBecomesNewFax()
      {
         Seed(kvDeviceType.hl7_notify, "5551234", "U", true);
         // An interim report for a hl7_notify device becomes a faxque row with status new, the
         // listed number as fax_phone and the report text as data.
         TestDb.RunUntil(new FaxWorker(new xParamDictionary(), 50)._FaxWorker, () => Count("SELECT COUNT(*) FROM faxque") > 0);
         var fax = TestDb.Query("SELECT * FROM faxque").Rows[0];
         Assert.Equal("new", fax["fax_status"]);
         Assert.Equal("5551234", fax["fax_phone"]);
         Assert.Contains("INTERIM REPORT (FAX)", Encoding.UTF8.GetString((byte[])fax["fax_data"]));
      }

      [Fact]
      public void ReviewRequired_HoldsBackUnreviewedSample()
      {
         Seed(kvDeviceType.unknown, "doc@lab.test");
         TestDb.Exec("INSERT INTO email (email_devid, email_auto, email_attributes, email_dt) VALUES (1,1,1,'2000-01-01')");
         // With SysReportReview on, the run of 400 must queue nothing while sample and order are
         // unreviewed. Once both are marked reviewed, the same worker queues exactly one row.
         TestDb.Exec("INSERT INTO sysparms (sys_name, sys_bool) VALUES ('SysReportReview',1)");
         var worker = new EmailWorker(new xParamDictionary(), 50);
         TestDb.RunUntil(worker._EmailWorker, () => false, 400);
         Assert.Equal(0, Count("SELECT COUNT(*) FROM dsqueue"));
         TestDb.Exec("UPDATE samples SET s_reviewed=1");
         TestDb.Exec("UPDATE orders SET o_reviewed=1");
         TestDb.RunUntil(worker._EmailWorker, () => Count("SELECT COUNT(*) FROM dsqueue") > 0);
         Assert.Equal(1, Count("SELECT COUNT(*) FROM dsqueue"));
      }

      [Fact]
      public void Report_GoesOutOnce()
      {
         Seed(kvDeviceType.unknown, "doc@lab.test");
         var em = new eMail { device = DbMap.QueryOne<xDevice>("SELECT * FROM devices") };
         var print = new PrintReportOut(new Logger(this));
         // The first call returns one report and a repeat for the same sample and device none.
         // After ResetOutput, the report is returned once more.
         Assert.Single(print.outputReportFinal(1, em, RReportType.EMAIL, null));
         Assert.Empty(print.outputReportFinal(1, em, RReportType.EMAIL, null));
         print.ResetOutput(1, 1, RReportType.Final);
         Assert.Single(print.outputReportFinal(1, em, RReportType.EMAIL, null));
      }
   }
}

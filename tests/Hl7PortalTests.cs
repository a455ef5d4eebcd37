/*
 * Integration tests that run against a shared test database: HL7 ORM and ADT messages are fed in
 * and the stored patients, samples and orders are checked, then the host and portal workers run
 * over seeded data and their queued ORU or their TCP frames are checked. Each test starts from
 * TestDb.Reset, and Seed builds the host, portal client and samples that the outbound tests share.
 * The portal tests point GlobalData.Instance.xWpDsClient at a local TcpListener and read back what
 * the worker sends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CommonDSLib;
using xEngine.Framework;
using xEngine.Types;
using xLabShared;
using Xunit;

namespace Tests
{
   /// <summary>
   /// xUnit runs tests of one collection one at a time; these tests share the database and the
   /// GlobalData singleton, so they must not run in parallel.
   /// </summary>
   [Collection("db")]
   public class Hl7PortalTests : IProvideLoggerContext
   {
      public string CallerName => "Hl7PortalTests";
      public string LogDirectory => "xDataServer";
      public LL MaxLogLevel => LL.Max;

      /// <summary>
      /// Joined links each order to its sample, visit and patient, so that one CONCAT_WS row can
      /// check every stored column at once.
      /// </summary>
      const string Msh = "MSH|^~\\&|LAB||DS||20240101||", Orm = Msh + "ORM^O01|1|P|2.3";
      const string Joined = "FROM patients JOIN samples ON s_pid=pt_id JOIN visits ON v_idx=s_vid JOIN orders ON o_sid=s_id";
      readonly xDevice m_dev = new xDevice();
      Logger Log => new Logger(this);

      /// <summary>
      /// Segments are joined with a carriage return, the HL7 segment separator.
      /// </summary>
      static byte[] Hl7(params string[] segs) => Encoding.UTF8.GetBytes(string.Join("\r", segs));
      /// <summary>
      /// Reads the first column of the first row, so it throws when the query returns no row.
      /// </summary>
      static string Cell(string sql) => TestDb.Query(sql).Rows[0][0].ToString();

      [Fact]
      public void OrmCreatesPatientSampleAndOrdersSkippingUnknownTest()
      {
         TestDb.Reset();
         TestDb.Exec("INSERT INTO teststatic (ts_id, ts_code) VALUES (1,'CBC'),(2,'BMP')");
         // "PV1|1|O" followed by 17 more separators puts V9 in field 19, the visit number. XYZ has
         // no teststatic row, so that OBR adds no order.
         new HL7Orders(Log).doHL7Orders(new xwmOrder { BinaryBlob = Hl7(Orm, "PID|1||M7||DOE^JOHN^Q||19800102|M",
            "PV1|1|O" + new string('|', 17) + "V9", "ORC|NW|A100", "OBR|1|A100||CBC^Blood count", "OBR|2|A100||XYZ") }, m_dev);
         // GROUP_CONCAT gives "1" only: CBC matched ts_id 1 and XYZ was skipped. The accession
         // comes from ORC-2.
         Assert.Equal("DOE JOHN Q 1980-01-02 M V9 A100 1", Cell("SELECT CONCAT_WS(' ', pt_lname, pt_fname, pt_mi, DATE(pt_dob), pt_sex, v_id, s_accno, GROUP_CONCAT(o_tsid)) " + Joined));
      }

      [Fact]
      public void SplittingReadsComponentsRepeatsAndEmptyFields()
      {
         TestDb.Reset();
         TestDb.Exec("INSERT INTO teststatic (ts_id, ts_code) VALUES (2,'BMP')");
         // Empty ORC-2 (accession from OBR-2), PID-7 and PID-8; PID-3 repeated.
         new HL7Orders(Log).doHL7PortalOrders(new xwmPortalOrder { BinaryBlob = Hl7(Orm, "PID|1||M8~X||ROE^ANN||",
            "ORC|NW||", "OBR|1|P55||BMP^Basic^L") }, m_dev);
         // Only the first repeat of PID-3 is used as the MRN. Empty PID-7 stores 0001-01-01, empty
         // PID-8 stores U, and the test code is read from the first component of OBR-4.
         Assert.Equal("M8 ROE ANN 0001-01-01 U P55 2", Cell("SELECT CONCAT_WS(' ', pt_mrn, pt_lname, pt_fname, DATE(pt_dob), pt_sex, s_accno, o_tsid) " + Joined));
      }

      [Fact]
      public void AdtCreatesThenUpdatesByMrn()
      {
         TestDb.Reset();
         var adt = new HL7ADT(Log);
         adt.DoHL7ADT(new xwmADT { BinaryBlob = Hl7(Msh + "ADT^A04|1|P|2.3", "PID|1||M9||SMITH^AL||19700101|M") }, m_dev);
         adt.DoHL7ADT(new xwmADT { BinaryBlob = Hl7(Msh + "ADT^A08|2|P|2.3", "PID|1||M9||SMITH^ALAN||19700203|F") }, m_dev);
         // A count of 1 shows that the A08 updated the M9 patient and did not add another; every
         // other column comes from the second message.
         Assert.Equal("1 SMITH ALAN 1970-02-03 F", Cell("SELECT CONCAT_WS(' ', COUNT(*), MAX(pt_lname), MAX(pt_fname), DATE(MAX(pt_dob)), MAX(pt_sex)) FROM patients"));
      }

      /// <summary>Automatic host device 5 (final, interim), portal client, location 7; sample 1 verified (soutlist), sample 2's order verified (ooutlist).</summary>
      static string Seed()
      {
         TestDb.Reset();
         // A fresh data-server GUID for each seeded test.
         GlobalData.Instance.xDSGuid = Guid.NewGuid();
         var g = Guid.NewGuid().ToString("B");
         // The same braced GUID g is the host device, the portal client and location 7's client,
         // which ties samples 1 and 2 to device 5 and client C1.
         TestDb.Exec("INSERT INTO devices (dev_id, dev_guid, dev_name, dev_type) VALUES (5,@p0,'host',@p1)", g, (int)kvDeviceType.DT_Host);
         TestDb.Exec("INSERT INTO hosts (host_devid, host_Auto, host_attributes, host_dt) VALUES (5,1,3,'2000-01-01')");
         TestDb.Exec("INSERT INTO xportalclients VALUES (@p0,'C1')", g);
         TestDb.Exec("INSERT INTO locations (loc_id, loc_clientuid) VALUES (7,@p0)", g);
         TestDb.Exec("INSERT INTO patients (pt_id, pt_lname, pt_mrn) VALUES (1,'DOE','M1')");
         // Sample 1 is verified ('V'), while sample 2 is 'I' and is reached only through its
         // verified order on ooutlist.
         TestDb.Exec("INSERT INTO samples (s_id, s_pid, s_accno, s_status, s_dtcollected, s_orderlocation) VALUES (1,1,'A1','V',NOW(),7),(2,1,'A2','I',NOW(),7)");
         TestDb.Exec("INSERT INTO orders (o_id, o_sid, o_status) VALUES (1,1,'V'),(2,2,'V')");
         TestDb.Exec("INSERT INTO resultstatic (rs_id, rs_code) VALUES (1,'K'),(2,'NA')");
         TestDb.Exec("INSERT INTO results (r_sid, r_oid, r_rsid, r_raw, r_status, r_units) VALUES (1,1,1,'5.2','V','mmol/L'),(1,1,2,'140','V',''),(2,2,1,'4','V','')");
         TestDb.Exec("INSERT INTO soutlist (so_sid, so_devid) VALUES (1,5)");
         TestDb.Exec("INSERT INTO ooutlist (oo_oid, oo_devid) VALUES (2,5)");
         return g;
      }

      [Fact]
      public void HostWorkerQueuesOruAndStampsOutput()
      {
         var g = Seed();
         TestDb.Exec("UPDATE hosts SET host_attributes=0");
         TestDb.RunUntil(new HostWorker(new xParamDictionary(), 50)._HostWorker, () => Cell("SELECT COUNT(*) FROM dsqueue") != "0");
         var q = DbMap.QueryOne<DSQueue>("SELECT * FROM dsqueue");
         var msg = xWireMessageBase.Deserialize(kvMessageType.HL7Message, new PacketBuffer(q.dsq_data, 8, false));
         var oru = Encoding.UTF8.GetString(msg.BinaryBlob);
         Assert.Equal(new object[] { g, DSQMessageType.hl7, DSQDataType.xWire, DSQStatus.hold, msg.MessageUid.ToString("B") },
                      new object[] { q.dsq_destdevice.Get(), q.dsq_messagetype, q.dsq_datatype, q.dsq_status, q.dsq_uid.Get() });
         Assert.Contains("\rOBX|1|NM|K||5.2|mmol/L|", oru);
         Assert.Contains("\rOBX|2|NM|NA||140|", oru);
         // No soutlist row keeps an so_dt before 2000-01-01 once the ORU is queued, i.e. the
         // output was stamped.
         Assert.Equal("0", Cell("SELECT COUNT(*) FROM soutlist WHERE so_dt < '2000-01-01'"));
      }

      /// <summary>The first count frames the WPDS gets: type and blob text.</summary>
      static List<string> Frames(TcpListener wpds, int count)
      {
         var accept = wpds.AcceptTcpClientAsync();
         Assert.True(accept.Wait(10000), "no connection");
         accept.Result.ReceiveTimeout = 10000;
         var (stream, ps, buf, frames) = (accept.Result.GetStream(), new xParseState(), new byte[8192], new List<string>());
         // n starts at 1 to enter the loop; it stops when enough frames are read or Read returns 0
         // because the peer closed, so fewer than count frames may come back.
         for (int n = 1; frames.Count < count && n > 0; )
         {
            // A message split across reads stays in ps until the rest arrives; the inner loop then
            // takes every complete message buffered so far.
            ps.AppendData(buf, n = stream.Read(buf, 0, buf.Length));
            for (var m = xWireMessageBase.Deserialize(ps); m != null; m = xWireMessageBase.Deserialize(ps))
               frames.Add(m.GetType().Name + ":" + Encoding.UTF8.GetString(m.BinaryBlob ?? new byte[0]));
         }
         return frames;
      }

      WpDsClient Client(int port)
      {
         TestDb.Exec("INSERT INTO xdataservers VALUES ('WPDS','127.0.0.1',@p0)", port);
         // The inserted row is the only data server, so it is at index 0.
         return new WpDsClient(Log, new xDataServerHelper().readxDataServers().ListOfDataServers[0]);
      }

      [Fact]
      public void PortalWorkerSendsFinalAndInterimReports()
      {
         Seed();
         // An automatic host read first that has no portal client is passed over.
         TestDb.Exec("INSERT INTO devices (dev_id, dev_guid, dev_name, dev_type) VALUES (4,@p0,'other',@p1)", Guid.NewGuid().ToString("B"), (int)kvDeviceType.DT_Host);
         TestDb.Exec("INSERT INTO hosts (host_devid, host_Auto, host_attributes, host_dt) VALUES (4,1,3,'2000-01-01')");
         var wpds = new TcpListener(IPAddress.Loopback, 0);
         wpds.Start();
         GlobalData.Instance.xWpDsClient = Client(((IPEndPoint)wpds.LocalEndpoint).Port);
         List<string> frames = null;
         // Frames never returns null, so the wait ends when its first call returns; that call
         // waits up to 10 seconds for the connection and each read.
         TestDb.RunUntil(new xPortalWorker(new xParamDictionary(), 50)._xPortalWorker, () => (frames = Frames(wpds, 3)) != null);
         wpds.Stop();
         Assert.StartsWith("xwmLogin:", frames[0]);
         // Sample 1 (soutlist) gives the final report, then sample 2 (ooutlist) the interim one;
         // the order of the frames is checked.
         Assert.StartsWith("xwmWebPortalReport:FINAL", frames[1]);
         Assert.StartsWith("xwmWebPortalReport:INTERIM", frames[2]);
      }

      [Fact]
      public void ReportStatusesExcludeNoPatientInvoicedAndDeleted()
      {
         Seed();
         TestDb.Exec("UPDATE samples SET s_pid=99 WHERE s_id=1");
         TestDb.Exec("INSERT INTO samples (s_id, s_pid, s_status, s_invoiced) VALUES (3,1,'V',1),(4,1,'D',0)");
         var rpo = new PrintReportOut(Log);
         // Sample 1 now points at missing patient 99, sample 3 is invoiced and sample 4 has status
         // 'D'. No portal client is passed.
         Assert.Equal(new[] { WebPortalReportStatus.WPRS_NoPatient, WebPortalReportStatus.WPRS_Invoiced, WebPortalReportStatus.WPRS_Deleted },
                      new[] { 1, 3, 4 }.Select(s => rpo.WebPortalFinalReport(s, null, RReportType.Final).status).ToArray());
      }

      [Fact]
      public void FailedSendResetsOutputSoTheReportGoesLater()
      {
         Seed();
         // Attribute 1 alone leaves only the final report, so the second run expects login plus
         // one report.
         TestDb.Exec("UPDATE hosts SET host_attributes=1");
         var wpds = new TcpListener(IPAddress.Loopback, 0);
         wpds.Start();
         int port = ((IPEndPoint)wpds.LocalEndpoint).Port;
         // The port is freed so that every connection in the first run is refused.
         wpds.Stop();
         GlobalData.Instance.xWpDsClient = Client(port);
         var worker = new xPortalWorker(new xParamDictionary(), 50);
         var until = DateTime.Now.AddSeconds(1);
         TestDb.RunUntil(worker._xPortalWorker, () => DateTime.Now > until);
         // After the failed sends, sample 1's soutlist row still has an so_dt before 2000-01-01,
         // so it stays pending.
         Assert.Equal("1", Cell("SELECT COUNT(*) FROM soutlist WHERE so_dt < '2000-01-01'"));
         // A listener on the same port, with the same worker instance, now receives the report.
         wpds = new TcpListener(IPAddress.Loopback, port);
         wpds.Start();
         List<string> frames = null;
         TestDb.RunUntil(worker._xPortalWorker, () => (frames = Frames(wpds, 2)) != null);
         wpds.Stop();
         Assert.StartsWith("xwmWebPortalReport:FINAL", frames[1]);
      }
   }
}

/*
 * Drives the outbound side against the test database. DSQueue and fax rows are written, a handler
 * or worker callback is run by TestDb.RunUntil until a condition holds, and the tests then read
 * back status and exception text or drain xClientDS.m_wireMsgOutQue to see what each engine would
 * receive. An engine is a client opened through xClientDS. A device is routed to it when the
 * device's dev_parent names the client's gGuid, and, for queue rows, when that client holds the
 * device. xClientDS is static, so the constructor takes every earlier client offline and empties
 * the outbound queue before each test.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using CommonDSLib;
using xEngine.Framework;
using xEngine.Types;
using xLabShared;
using Xunit;

namespace Tests
{
   /// <summary>Outbound DSQueue, faxes, the order download and the DSQueue housekeeping.</summary>
   [Collection("db")]
   public class OutboundTests : IProvideLoggerContext
   {
      public string CallerName => "OutboundTests";
      public string LogDirectory => "xDataServerTests";
      public LL MaxLogLevel => LL.Error;
      private readonly Logger m_log;
      /// <summary>
      /// The engine identity LogIn gives this test's client; devices created with it as parent are
      /// expected to be routed to that client.
      /// </summary>
      private readonly Guid m_engine = Guid.NewGuid();
      private xClientInfo m_client;

      public OutboundTests()
      {
         TestDb.Reset();
         m_log = new Logger(this);
         // Clients opened by earlier tests stay in the static list. Marking them offline keeps
         // them from receiving this test's rows and lets WithNoClientOnlineRowsStay run with no
         // client online.
         foreach (var c in xClientDS.xClientList)
            c.offLine = true;
         // Removes the head found by Peek each time until isEmpty, so no message from an earlier
         // test is left to be read by the assertions.
         while (!xClientDS.m_wireMsgOutQue.isEmpty)
            xClientDS.m_wireMsgOutQue.Remove(xClientDS.m_wireMsgOutQue.Peek());
      }

      /// <summary>
      /// Opens a client under a fresh resource id, gives it m_engine and brings it online. Only
      /// devices created after this call with registered true are added to its device list.
      /// </summary>
      private void LogIn()
      {
         var res = Guid.NewGuid();
         xClientDS.Open(res, m_log);
         m_client = xClientDS.GetClientInfoByResource(res);
         m_client.gGuid = m_engine;
         m_client.offLine = false;
      }

      /// <summary>A stored device under parent; held by the logged-in client when registered.</summary>
      private xDevice Device(kvDeviceType type, Guid parent, bool registered = true)
      {
         var d = new xDevice { dev_type = type, gGuid = Guid.NewGuid() };
         // dev_guid holds the braced ("B") form of gGuid; queue rows and the routing assertions
         // compare these strings.
         d.dev_guid.Set(d.gGuid.ToString("B"));
         d.dev_parent.Set(parent.ToString("B"));
         d.dev_name.Set(type.ToString());
         Assert.True(new xDeviceHelper().registerDevice(d));
         // Before LogIn the device is only stored, as in the tests that never log in.
         if (registered && m_client != null)
            m_client.devices.Add(d);
         return d;
      }

      /// <summary>
      /// Builds a one-message xwmOrder whose uid becomes dsq_uid, converts it to bytes for dsq_data
      /// and stores an outbound row for d. dstryDays offsets dsq_dtdstry from now, so -1 gives a
      /// date already past and 1 one still ahead.
      /// </summary>
      private static DSQueue Row(xDevice d, DSQMessageType type, DSQStatus status = DSQStatus.hold, int dstryDays = 0, DSQDataType data = DSQDataType.xWire)
      {
         var xwm = new xwmOrder { MessageUid = Guid.NewGuid(), BinaryBlob = Encoding.UTF8.GetBytes("H|\\^&") };
         var q = new DSQueue { dsq_status = status, dsq_type = DSQDirection.out_, dsq_messagetype = type, dsq_datatype = data, dsq_data = (byte[])xwm };
         q.dsq_uid.Set(xwm.MessageUid.ToString("B"));
         q.dsq_destdevice.Set(d.dev_guid.Get());
         q.dsq_dtdstry.Set(DateTime.Now.AddDays(dstryDays));
         new DSQueueHelper().writeDSQueue(q);
         return q;
      }

      /// <summary>
      /// Reloads by the dsq_id the row got when it was written; a deleted row yields null, which
      /// QueWorkerRemovesOldCompletedRows waits for.
      /// </summary>
      private static DSQueue Read(DSQueue q) => DbMap.QueryOne<DSQueue>("SELECT * FROM dsqueue WHERE dsq_id=@p0", q.dsq_id);

      private static DSQueueHandler Handler() => new DSQueueHandler(new xParamDictionary(), 20);

      [Fact]
      public void DSQueueRowGoesToTheEngineOfItsDevice()
      {
         LogIn();
         var q = Row(Device(kvDeviceType.astm, m_engine), DSQMessageType.Cup);
         // The row's device has the logged-in engine as parent and is held by that client, so the
         // handler marks the row QueuedWaiting and puts the same order, addressed to m_engine, at
         // the head of the outbound queue.
         TestDb.RunUntil(Handler().callBack, () => Read(q).dsq_status == DSQStatus.QueuedWaiting);
         Assert.Equal("Queued Waiting for xEngine", Read(q).dsq_exceptions.Get());
         var item = xClientDS.m_wireMsgOutQue.Peek();
         Assert.IsType<xwmOrder>(item.xwm);
         Assert.Equal(q.dsq_uid.Get(), item.xwm.MessageUid.ToString("B"));
         Assert.Equal(m_engine, item.m_xEngine);
      }

      [Fact]
      public void NewAndValidationFaxesAreSentAndQueued()
      {
         LogIn();
         var other = Guid.NewGuid();
         var res = Guid.NewGuid();
         xClientDS.Open(res, m_log);
         // A second client gives the other engine, so theirs also has a logged-in parent.
         xClientDS.GetClientInfoByResource(res).gGuid = other;
         // Each fax goes to the engine of its own device; one whose engine is not logged in waits.
         var away = Device(kvDeviceType.hl7_notify, Guid.NewGuid());
         var d = Device(kvDeviceType.hl7_notify, m_engine);
         var theirs = Device(kvDeviceType.hl7_notify, other);
         foreach (var (dev, status) in new[] { (away, "new"), (d, "new"), (theirs, "new"), (away, "Validation"), (d, "Validation") })
            DbMap.Insert(new faxque { fax_destdevice = dev.dev_guid.Get(), fax_messageUid = Guid.NewGuid().ToString("B"), fax_phone = "5551234", fax_status = status, fax_data = new byte[] { 1 } }, "faxque", "fax_id");
         // Five faxes are written, and three can go: d new, theirs new and d Validation. The two
         // for away, whose parent engine has no client, keep their statuses, leaving exactly one
         // new and one Validation row.
         TestDb.RunUntil(Handler().callBack, () => new faxque().ReadAll("Queued", new DSQueueLimit { limit = 9 }, true).Count == 3);
         Assert.Equal(3, new faxque().ReadAll("Queued", new DSQueueLimit { limit = 9 }, true).Count(f => f.fax_message == "Queued"));
         Assert.Single(new faxque().ReadAll("new", new DSQueueLimit { limit = 9 }, true));
         Assert.Single(new faxque().ReadAll("Validation", new DSQueueLimit { limit = 9 }, true));
         var fax = Assert.IsType<xwmFax>(xClientDS.m_wireMsgOutQue.Peek().xwm);
         Assert.Equal("5551234", fax.PhoneNumber.PhoneNumber);
         var sent = new System.Collections.Generic.List<string>();
         // Drains the queue head by head, recording engine and source device; the expected list
         // follows the insert order of the three faxes that went.
         for (WireMessageOut item; (item = xClientDS.m_wireMsgOutQue.Peek()) != null; xClientDS.m_wireMsgOutQue.Remove(item))
            sent.Add($"{item.m_xEngine:B} {item.xwm.SourceDeviceUid:B}");
         Assert.Equal(new[] { $"{m_engine:B} {d.dev_guid}", $"{other:B} {theirs.dev_guid}", $"{m_engine:B} {d.dev_guid}" }, sent);
      }

      [Fact]
      public void WithNoClientOnlineRowsStay()
      {
         var q = Row(Device(kvDeviceType.astm, m_engine), DSQMessageType.Cup);
         // With no LogIn, only offline clients exist. The condition never holds, so the handler
         // runs until the limit of 300 given to RunUntil, and the row must come back untouched.
         TestDb.RunUntil(Handler().callBack, () => false, 300);
         Assert.Equal(DSQStatus.hold, Read(q).dsq_status);
         Assert.Null(Read(q).dsq_exceptions.Get());
         Assert.True(xClientDS.m_wireMsgOutQue.isEmpty);
      }

      [Fact]
      public void RowsThatCannotGoAreNotedAndSteppedPast()
      {
         LogIn();
         var notWire = Row(Device(kvDeviceType.astm, m_engine), DSQMessageType.Cup, data: DSQDataType.HL7_Next);
         // ghost is never registered, so its row names a device guid that no device row has.
         var ghost = new xDevice();
         ghost.dev_guid.Set(Guid.NewGuid().ToString("B"));
         var noDevice = Row(ghost, DSQMessageType.Cup);
         var parentOut = Row(Device(kvDeviceType.astm, Guid.NewGuid()), DSQMessageType.Cup);
         var notRegistered = Row(Device(kvDeviceType.astm, m_engine, registered: false), DSQMessageType.Cup);
         var unknown = Row(Device(kvDeviceType.astm, m_engine), DSQMessageType.resultsin);
         // Waits only on unknown, the last row written; the other rows are read after it, on the
         // expectation that the handler has already stepped past each one. notRegistered and
         // notWire stay on hold.
         TestDb.RunUntil(Handler().callBack, () => Read(unknown).dsq_status == DSQStatus.EightBitFlag1);
         Assert.Equal("Unknown Message Type: resultsin", Read(unknown).dsq_exceptions.Get());
         Assert.Equal("Device Parent not logged in", Read(parentOut).dsq_exceptions.Get());
         Assert.Equal("Device not registered", Read(notRegistered).dsq_exceptions.Get());
         Assert.Equal(DSQStatus.hold, Read(notRegistered).dsq_status);
         Assert.Equal(DSQStatus.hold, Read(notWire).dsq_status);
         Assert.Equal("Device not found", Read(noDevice).dsq_exceptions.Get());
         Assert.True(xClientDS.m_wireMsgOutQue.isEmpty);
      }

      [Fact]
      public void DownloadWorkerQueuesAPendingCupOnce()
      {
         var d = Device(kvDeviceType.astm, m_engine);
         // Instrument 1 carries the device's guid in inst_guid and owns cup C1. Its two lines are
         // rsid 7, which is equated to code GLU, and rsid 8, with different statuses.
         TestDb.Exec("INSERT INTO instruments (inst_id, inst_guid) VALUES (1, @p0); INSERT INTO workstations (w_id, w_name, w_type, w_instid) VALUES (1, 'bs', @p1, 1);"
            + "INSERT INTO patients (pt_id, pt_lname, pt_fname, pt_sex) VALUES (1, 'Doe', 'Jane', 'F'); INSERT INTO visits (v_idx, v_id, v_pid) VALUES (1, 'V1', 1); INSERT INTO samples (s_id, s_pid, s_vid, s_accno) VALUES (1, 1, 1, 'A1');"
            + "INSERT INTO cups (cup_idx, cup_id, cup_sid, cup_wid, cup_instrument) VALUES (1, 'C1', 1, 1, 1); INSERT INTO resultequates (re_instid, icode, rsid) VALUES (1, 'GLU', 7);"
            + "INSERT INTO cresults (cr_cup, cr_rsid, cr_rstatus) VALUES (1, 7, 'C'), (1, 8, 'F');", d.dev_guid.Get(), (int)SystemType.Bs1200);
         TestDb.RunUntil(new DownloadWorker(new xParamDictionary(), 20)._DownloadWorker, () => TestDb.Query("SELECT * FROM dsqueue").Rows.Count > 0);
         // A fresh worker runs on after the first row exists; Assert.Single below then shows the
         // cup was not queued a second time.
         TestDb.RunUntil(new DownloadWorker(new xParamDictionary(), 20)._DownloadWorker, () => false, 300);
         var q = Assert.Single(DbMap.Query<DSQueue>("SELECT * FROM dsqueue"));
         Assert.Equal((DSQMessageType.Cup, DSQDataType.xWire, DSQStatus.hold, d.dev_guid.Get()), (q.dsq_messagetype, q.dsq_datatype, q.dsq_status, q.dsq_destdevice.Get()));
         // The payload is read back as a Cup message starting at cupOffset.off_xml, and its uid
         // must match dsq_uid.
         var order = Assert.IsType<xwmOrder>(xWireMessageBase.Deserialize(kvMessageType.Cup, new PacketBuffer(q.dsq_data, (int)cupOffset.off_xml, false)));
         Assert.Equal(q.dsq_uid.Get(), order.MessageUid.ToString("B"));
         var astm = Encoding.UTF8.GetString(order.BinaryBlob);
         Assert.StartsWith("H|", astm);
         Assert.Contains("Doe^Jane", astm);
         Assert.Contains("GLU", astm);
         // Only one of the cup's two lines may carry a download time after the run.
         Assert.Equal(1, TestDb.Query("SELECT * FROM cresults WHERE cr_dtdwn > '2000-01-01'").Rows.Count);
      }

      [Fact]
      public void QueWorkerRemovesOldCompletedRows()
      {
         var d = Device(kvDeviceType.astm, m_engine);
         var old = Row(d, DSQMessageType.Cup, DSQStatus.completed, -1);
         Row(d, DSQMessageType.Cup, DSQStatus.completed, 1);
         Row(d, DSQMessageType.Cup, DSQStatus.hold, -1);
         // Of the three rows, only old is both completed and past its dsq_dtdstry. The completed
         // row dated ahead and the held row dated past remain, which gives the count of 2.
         TestDb.RunUntil(new queWorker(m_log, 20)._queWorker, () => Read(old) == null);
         Assert.Equal(2, TestDb.Query("SELECT * FROM dsqueue").Rows.Count);
      }
   }
}

/*
 * Drives xDataServer sessions end to end over a real loopback socket. Each test starts from a
 * reset database, an emptied static client list and emptied wire queues, a ServerSocket on a free
 * port, and running in-queue and out-queue handler threads. Frame builds raw message bytes, a
 * plain TcpClient sends them, and Receive reads replies back. Handling is asynchronous, so effects
 * on the database and client list are checked with Until, which polls for them. Because xClientDS
 * is static and shared by every test, the constructor clears it first, and Dispose stops both
 * threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using CommonDSLib;
using DataServer;
using xEngine.Connector.ServerSocket;
using xEngine.Framework;
using xEngine.Types;
using xLabShared;
using Xunit;

namespace Tests
{
   /// <summary>xEngine sessions through a real ServerSocket, xDataServer's callbacks and the in/out queue threads.</summary>
   [Collection("db")]
   public class SessionTests : IDisposable
   {
      /// <summary>
      /// Sender uid stamped on every frame in this class; ack recipients and client lookups are
      /// checked against it.
      /// </summary>
      private readonly Guid m_engine = Guid.NewGuid();
      /// <summary>
      /// The in-queue and out-queue handler threads, which Dispose stops.
      /// </summary>
      private readonly ThreadProcImpl[] m_threads;
      /// <summary>
      /// Port chosen by binding a throwaway listener to port 0.
      /// </summary>
      private readonly int m_port;

      public SessionTests()
      {
         // Runs first so each test starts with empty tables; the row counts asserted later depend
         // on it.
         TestDb.Reset();
         // xClientDS is static, so its client list and both queues would carry over from earlier
         // tests unless cleared here.
         xClientDS.xClientList = new List<xClientInfo>();
         // The queues are emptied in place, removing the peeked head on each pass until isEmpty,
         // rather than replaced.
         while (!xClientDS.m_wireMsgInQue.isEmpty)
            xClientDS.m_wireMsgInQue.Remove(xClientDS.m_wireMsgInQue.Peek());
         while (!xClientDS.m_wireMsgOutQue.isEmpty)
            xClientDS.m_wireMsgOutQue.Remove(xClientDS.m_wireMsgOutQue.Peek());
         // OnStart is never called, so only the socket and the two handler threads wired below run
         // for these tests.
         var ds = new xDataServer(new string[0], new CommandLineOptions(), true);
         var mutex = new VarMutex<WireMessageOut>();
         // The private vmMutex is set by reflection so this xDataServer and the out-queue handler
         // share one mutex instance.
         typeof(xDataServer).GetField("vmMutex", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ds, mutex);
         // Port 0 makes the OS pick a free port; the listener is stopped at once so ServerSocket
         // can bind that same port.
         var probe = new TcpListener(IPAddress.Loopback, 0);
         probe.Start();
         m_port = ((IPEndPoint)probe.LocalEndpoint).Port;
         probe.Stop();
         var socket = new ServerSocket(ds, new Logger(ds));
         socket.BindAndListen(new ServerSocketParams(new xParamDictionary { { "port_number", m_port.ToString() } }));
         xClientDS.m_connector = socket;
         var prm = new xParamDictionary();
         // One thread runs the in-queue handler and one the out-queue handler, the second sending
         // through this socket and the shared mutex.
         m_threads = new[]
         {
            ThreadProcImpl.CreateThread(new xwm_QueHandler(prm, 10).callBack),
            ThreadProcImpl.CreateThread(new xwm_OutQueHandler(prm, socket, mutex, 10).callBack),
         };
      }

      public void Dispose()
      {
         // Each thread is asked to stop, then given up to five seconds to exit before the next one
         // is stopped.
         foreach (var thread in m_threads)
         {
            thread.Stop();
            thread.WaitForExit(5000);
         }
      }

      /// <summary>
      /// Changes the message in place, giving it a fresh MessageUid and the given sender, then
      /// serializes it.
      /// </summary>
      private static byte[] Frame(xWireMessageBase msg, Guid engine)
      {
         msg.MessageUid = Guid.NewGuid();
         msg.SendingEntityUid = engine;
         return msg.Serialize();
      }

      /// <summary>
      /// Appends 4096-byte reads to the parse state until TryParseHeader succeeds, then
      /// deserializes one message; the 10-second read timeout turns a missing reply into a failure
      /// rather than a hang.
      /// </summary>
      private static xWireMessageBase Receive(NetworkStream stream)
      {
         stream.ReadTimeout = 10000;
         var state = new xParseState();
         var buf = new byte[4096];
         while (!state.TryParseHeader())
            state.AppendData(buf, stream.Read(buf, 0, buf.Length));
         return xWireMessageBase.Deserialize(state);
      }

      /// <summary>
      /// Polls every 50 ms for at most 200 tries, about ten seconds, then asserts one final
      /// evaluation, so a condition met on the last wait still passes.
      /// </summary>
      private static void Until(Func<bool> done)
      {
         for (var i = 0; i < 200 && !done(); i++)
            Thread.Sleep(50);
         Assert.True(done());
      }

      /// <summary>Connects, logs in with want-ack (and the given devices, in the same write) and reads the ack.</summary>
      private NetworkStream LogIn(params DeviceInfo[] devices)
      {
         // The login and the device info go out in a single Write, so the devices arrive right
         // behind the login; the caller owns the returned stream.
         var stream = new TcpClient("127.0.0.1", m_port).GetStream();
         var bytes = Frame(new xwmLogin { SendingEntityName = "Eng1", HeartbeatInterval = 5, fWantAck = true }, m_engine)
            .Concat(Frame(new xwmDeviceInfo { Devices = devices.ToList() }, m_engine)).ToArray();
         stream.Write(bytes, 0, bytes.Length);
         // Only an xwmStatus addressed back to m_engine counts as the login ack.
         var ack = Assert.IsType<xwmStatus>(Receive(stream));
         Assert.Equal(m_engine, ack.RecipientEntityUid);
         return stream;
      }

      /// <summary>
      /// Every call makes a new DeviceUid, and the name is the type plus "1", e.g. "astm1".
      /// </summary>
      private static DeviceInfo Device(kvDeviceType type) => new DeviceInfo { DeviceUid = Guid.NewGuid(), DeviceType = type, DeviceName = type + "1", DeviceDesc = "d" };

      [Fact]
      public void Login_in_two_pieces_gets_its_ack()
      {
         using (var tcp = new TcpClient("127.0.0.1", m_port))
         {
            var frame = Frame(new xwmLogin { SendingEntityName = "Eng1", HeartbeatInterval = 5, fWantAck = true }, m_engine);
            // Writing 5 bytes, pausing 300 ms, then writing the rest makes the server see a
            // partial frame first and join it with the remainder.
            tcp.GetStream().Write(frame, 0, 5);
            Thread.Sleep(300);
            tcp.GetStream().Write(frame, 5, frame.Length - 5);
            var ack = Assert.IsType<xwmStatus>(Receive(tcp.GetStream()));
            Assert.Equal(kvStatusCode.Info, ack.StatusCode);
            Assert.Equal("Eng1", xClientDS.GetClientInfo(m_engine).name);
         }
         // Runs after the using block has closed the client, and waits for the server to drop
         // m_engine from the client list.
         Until(() => xClientDS.GetClientInfo(m_engine) == null);
      }

      [Fact]
      public void Device_info_writes_the_stored_device_rows()
      {
         var astm = Device(kvDeviceType.astm);
         // Three devices are sent. The devices table is expected to reach two rows while the
         // client's in-memory list holds all three.
         using (LogIn(astm, Device(kvDeviceType.hl7_notify), Device(kvDeviceType.unknown)))
         {
            Until(() => TestDb.Query("SELECT * FROM devices").Rows.Count == 2);
            // dev_guid is stored in the braced "B" format, so the lookup formats the uid the same
            // way.
            var row = TestDb.Query("SELECT * FROM devices WHERE dev_guid=@p0", astm.DeviceUid.ToString("B")).Rows[0];
            // dev_parent holds the uid of the engine that reported the device.
            Assert.Equal(m_engine.ToString("B"), row["dev_parent"]);
            Assert.Equal((int)kvDeviceType.astm, Convert.ToInt32(row["dev_type"]));
            Assert.Equal(3, xClientDS.GetClientInfo(m_engine).devices.Count);
         }
      }

      [Fact]
      public void Unmapped_message_type_is_dropped()
      {
         var state = new xParseState();
         // A hand-built frame whose header parses but whose message type maps to no message class.
         var bogus = new byte[] { 231, 3, 0, 0, 1, 0, 0, 0, 120 };
         state.AppendData(bogus, bogus.Length);
         Assert.True(state.TryParseHeader());
         // Deserialize returns null, and the second TryParseHeader fails, showing the dropped
         // frame's bytes were consumed rather than left at the head of the buffer.
         Assert.Null(xWireMessageBase.Deserialize(state));
         Assert.False(state.TryParseHeader());
         using (var tcp = new TcpClient("127.0.0.1", m_port))
         {
            // Over the socket the same bytes precede a login, and the ack shows that parsing
            // carried on past them.
            var bytes = bogus.Concat(Frame(new xwmLogin { SendingEntityName = "Eng1", fWantAck = true }, m_engine)).ToArray();
            tcp.GetStream().Write(bytes, 0, bytes.Length);
            Assert.IsType<xwmStatus>(Receive(tcp.GetStream()));
         }
      }

      [Fact]
      public void A_message_for_an_engine_not_logged_in_does_not_hold_up_the_others()
      {
         // Queues a status for a random engine that never connected, ahead of the ack the login
         // below produces.
         xClientDS.m_wireMsgOutQue.Add(new WireMessageOut(new xClientInfo { gGuid = Guid.NewGuid() }, new xwmStatus()));
         using (var tcp = new TcpClient("127.0.0.1", m_port))
         {
            var frame = Frame(new xwmLogin { SendingEntityName = "Eng1", fWantAck = true }, m_engine);
            tcp.GetStream().Write(frame, 0, frame.Length);
            // Waiting on Available bounds the wait with Until before the blocking read starts.
            Until(() => tcp.Available > 0);
            Assert.IsType<xwmStatus>(Receive(tcp.GetStream()));
         }
      }

      [Fact]
      public void A_message_the_in_queue_cannot_handle_is_dropped_and_later_ones_still_run()
      {
         var uid = Guid.NewGuid();
         // A dsqueue row in QueuedWaiting with empty exceptions for the status report to settle.
         TestDb.Exec("INSERT INTO dsqueue (dsq_uid, dsq_status, dsq_exceptions) VALUES (@p0, @p1, '')", uid.ToString("B"), (int)DSQStatus.QueuedWaiting);
         var astm = Device(kvDeviceType.astm);
         using (var stream = LogIn(astm))
         {
            // One write carries a bare status, an empty web portal report and then a status report
            // for the queued row; the row reaching completed shows the last message still ran.
            var bytes = Frame(new xwmStatus(), m_engine).Concat(Frame(new xwmWebPortalReport(), m_engine))
               .Concat(Frame(new xwmStatusReport { RefMessageUid = uid, StatusCode = kvStatusCode.Info, SourceDeviceUid = astm.DeviceUid }, m_engine)).ToArray();
            stream.Write(bytes, 0, bytes.Length);
            Until(() => Convert.ToInt32(TestDb.Query("SELECT dsq_status FROM dsqueue").Rows[0][0]) == (int)DSQStatus.completed);
         }
         // The in-queue handler's log is opened with ReadWrite sharing because the handler may
         // still hold it open.
         var log = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor", "xDataServer", "QueueHandler.log");
         using (var s = new System.IO.FileStream(log, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            Assert.Contains("Processing WebPortal Report: " + m_engine, new System.IO.StreamReader(s).ReadToEnd());
      }

      [Fact]
      public void Silent_client_goes_offline()
      {
         // Heartbeat 500: the reset at 300 ms restarts the timer, so the client is still online at
         // 600 ms, and it is offline by 1400 ms, 1100 ms after the reset.
         var client = new xClientInfo { heartBeat = 500 };
         client.createTimer();
         client.startTimer();
         Thread.Sleep(300);
         xClientDS.Heartbeat(xClientDS.TimerAction.reset, client);
         Thread.Sleep(300);
         Assert.False(client.offLine);
         Thread.Sleep(800);
         Assert.True(client.offLine);
      }

      [Theory]
      [InlineData(kvStatusCode.Info, DSQStatus.completed)]
      [InlineData(kvStatusCode.Error, DSQStatus.RequiresAction)]
      public void Status_report_settles_its_DSQueue_row(kvStatusCode code, DSQStatus expected)
      {
         // Info settles the row as completed and Error as RequiresAction, and in both cases the
         // StatusMessage ends up in dsq_exceptions.
         var uid = Guid.NewGuid();
         TestDb.Exec("INSERT INTO dsqueue (dsq_uid, dsq_status, dsq_exceptions) VALUES (@p0, @p1, '')", uid.ToString("B"), (int)DSQStatus.QueuedWaiting);
         var astm = Device(kvDeviceType.astm);
         using (var stream = LogIn(astm))
         {
            var report = Frame(new xwmStatusReport { RefMessageUid = uid, StatusCode = code, StatusMessage = "note", SourceDeviceUid = astm.DeviceUid }, m_engine);
            stream.Write(report, 0, report.Length);
            Until(() => Convert.ToInt32(TestDb.Query("SELECT dsq_status FROM dsqueue").Rows[0][0]) == (int)expected);
            Assert.Contains("note", TestDb.Query("SELECT dsq_exceptions FROM dsqueue").Rows[0][0].ToString());
         }
      }

      [Theory]
      [InlineData(kvStatusCode.Info, "Sent")]
      [InlineData(kvStatusCode.Error, "Failed")]
      public void Status_report_settles_its_fax(kvStatusCode code, string expected)
      {
         var uid = Guid.NewGuid();
         // A faxque row in Queued status whose fax_messageUid is the report's RefMessageUid.
         TestDb.Exec("INSERT INTO faxque (fax_messageUid, fax_phone, fax_message, fax_status) VALUES (@p0, '5551234', 'Queued', 'Queued')", uid.ToString("B"));
         var fax = Device(kvDeviceType.hl7_notify);
         using (var stream = LogIn(fax))
         {
            var msg = new xwmStatusReport { RefMessageUid = uid, StatusCode = code, SourceDeviceUid = fax.DeviceUid };
            // The phone number travels in Params and matches the row's fax_phone.
            msg.Params.Add("phone_number", "5551234");
            var report = Frame(msg, m_engine);
            stream.Write(report, 0, report.Length);
            Until(() => TestDb.Query("SELECT fax_status FROM faxque").Rows[0][0].ToString() == expected);
         }
      }
   }
}

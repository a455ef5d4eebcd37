// Stand-in for the xEngine program: a small console client that speaks the xDataServer wire protocol.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using xEngine.Framework;

namespace xEngineClient
{
   /// <summary>
   /// Logs in as an engine, registers its devices, sends what it is asked, keeps a heartbeat and prints each frame it receives.
   /// xEngineClient --host H --port P --engine {guid} --name N --heartbeat S [--ack] --device {guid}:type:Alias:Desc ...
   ///   [--device-uid {guid}] [--results f.astm] [--order f.hl7] [--adt f.hl7] [--portal-order f.hl7] [--webportal f]
   ///   [--status {msguid} [--phone N]] [--code Info|Warning|Error] [--message text] [--auto-status] [--wait S] [--no-heartbeat]
   /// </summary>
   public static class Program
   {
      private static readonly Dictionary<string, List<string>> s_args = new Dictionary<string, List<string>>();
      private static readonly object s_lock = new object();
      private static NetworkStream s_stream;
      private static Guid s_engine;

      private static string Arg(string name, string def = null) => s_args.TryGetValue(name, out var v) && v.Count > 0 ? v.Last() : def;

      private static bool Has(string name) => s_args.ContainsKey(name);

      public static int Main(string[] args)
      {
         string key = null;
         foreach (var arg in args)
         {
            if (arg.StartsWith("--"))
            {
               key = arg.Substring(2);
               if (!Has(key))
                  s_args[key] = new List<string>();
            }
            else if (key != null)
            {
               s_args[key].Add(arg);
               key = null;
            }
         }
         s_engine = Guid.Parse(Arg("engine", Guid.NewGuid().ToString()));
         var heartbeat = double.Parse(Arg("heartbeat", "5"));
         var tcp = new TcpClient(Arg("host", "127.0.0.1"), int.Parse(Arg("port", "10000")));
         s_stream = tcp.GetStream();
         new Thread(Receive) { IsBackground = true }.Start();

         Send(new xwmLogin { SendingEntityName = Arg("name", "xEngineClient"), HeartbeatInterval = heartbeat, fWantAck = Has("ack") });
         var devices = (Has("device") ? s_args["device"] : new List<string>()).Select(d => d.Split(new[] { ':' }, 4)).Select(p => new DeviceInfo
         {
            DeviceUid = Guid.Parse(p[0]),
            DeviceType = (kvDeviceType)Enum.Parse(typeof(kvDeviceType), p[1]),
            DeviceName = p.Length > 2 ? p[2] : p[0],
            DeviceDesc = p.Length > 3 ? p[3] : string.Empty,
         }).ToList();
         Send(new xwmDeviceInfo { Devices = devices });

         var device = Guid.Parse(Arg("device-uid", devices.Select(d => d.DeviceUid).FirstOrDefault().ToString()));
         SendFile<xwmResults>("results", device);
         SendFile<xwmOrder>("order", device);
         SendFile<xwmADT>("adt", device);
         SendFile<xwmPortalOrder>("portal-order", device);
         SendFile<xwmWebPortalReport>("webportal", device);
         if (Has("status"))
         {
            var report = Report(Guid.Parse(Arg("status")), device);
            if (Has("phone"))
               report.Params.Add("phone_number", Arg("phone"));
            Send(report);
         }

         var end = DateTime.Now.AddSeconds(double.Parse(Arg("wait", "10")));
         while (DateTime.Now < end)
         {
            Thread.Sleep((int)Math.Max(1, Math.Min(heartbeat * 1000, (end - DateTime.Now).TotalMilliseconds)));
            if (!Has("no-heartbeat") && DateTime.Now < end)
               Send(new xwmHeartbeat());
         }
         tcp.Close();
         return 0;
      }

      /// <summary>Sends a message of type T with the named file's text as its blob, if the switch is given.</summary>
      private static void SendFile<T>(string name, Guid device) where T : xWireMessageBase, new()
      {
         if (Has(name))
            Send(new T { SourceDeviceUid = device, BinaryBlob = File.ReadAllBytes(Arg(name)) });
      }

      /// <summary>A status report of message uid from device, with --code and --message.</summary>
      private static xwmStatusReport Report(Guid uid, Guid device) => new xwmStatusReport
      {
         RefMessageUid = uid,
         StatusCode = (kvStatusCode)Enum.Parse(typeof(kvStatusCode), Arg("code", "Info")),
         StatusMessage = Arg("message", string.Empty),
         SourceDeviceUid = device,
      };

      private static void Send(xWireMessageBase msg)
      {
         msg.MessageUid = msg.MessageUid == Guid.Empty ? Guid.NewGuid() : msg.MessageUid;
         msg.SendingEntityUidType = kvKey.GUID;
         msg.SendingEntityUid = s_engine;
         var frame = msg.Serialize();
         lock (s_lock)
            s_stream.Write(frame, 0, frame.Length);
         Console.WriteLine($">> {msg.GetType().Name} MessageUid={msg.MessageUid}");
      }

      private static void Receive()
      {
         var state = new xParseState();
         var buf = new byte[65536];
         try
         {
            int n;
            while ((n = s_stream.Read(buf, 0, buf.Length)) > 0)
            {
               state.AppendData(buf, n);
               while (state.TryParseHeader())
               {
                  var type = state.MessageType;
                  var msg = xWireMessageBase.Deserialize(state);
                  if (msg == null)
                     Console.WriteLine($"<< {type}: unmapped, dropped");
                  else
                     Print(type.ToString(), msg);
               }
            }
         }
         catch (Exception except_)
         {
            Console.WriteLine("<< connection: " + except_.Message);
         }
         Console.WriteLine("<< closed");
      }

      private static void Print(string type, xWireMessageBase msg)
      {
         var text = new StringBuilder($"<< {type} ({msg.GetType().Name}) MessageUid={msg.MessageUid} Recipient={msg.RecipientEntityUid} SourceDevice={msg.SourceDeviceUid}");
         var refUid = msg.GetType().GetProperty("RefMessageUid")?.GetValue(msg);
         if (refUid != null)
            text.Append($" RefMessageUid={refUid}");
         if (msg is xwmStatus status)
            text.Append($" StatusCode={status.StatusCode}");
         if (msg is xwmFax fax)
            text.Append($" Phone={fax.PhoneNumber?.PhoneNumber}");
         if (msg.BinaryBlob != null)
            text.Append(Environment.NewLine + Encoding.UTF8.GetString(msg.BinaryBlob).Replace("\r", Environment.NewLine));
         Console.WriteLine(text);
         if (Has("auto-status") && (msg is xwmOrder || msg is xwmResults || msg is xwmFax))
         {
            var report = Report(msg.MessageUid, msg.RecipientEntityUid);
            if (msg is xwmFax sent)
               report.Params.Add("phone_number", sent.PhoneNumber?.PhoneNumber);
            Send(report);
         }
      }
   }
}

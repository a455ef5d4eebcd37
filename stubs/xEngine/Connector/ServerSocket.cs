// Stand-in for the maker's xEngine framework library: the TCP server connector.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using xEngine.Framework;

namespace xEngine.Connector.ServerSocket
{
   public enum eTransportError { None, AcceptFailed, ReadFailed, WriteFailed, NotConnected }

   /// <summary>Send-complete callback.</summary>
   public interface IxSendSocketCallback
   {
      void OnPacketSent(Guid resourceUid, Guid packetUid);
   }

   /// <summary>Connection events of a ServerSocket.</summary>
   public interface IServerSocketCallback : IxSendSocketCallback
   {
      void OnSocketError(Guid resourceUid, eTransportError error, string message);
      void OnClientConnected(Guid resourceUid);
      void OnSocketClosed(Guid resourceUid);
      void OnDataReceived(Guid resourceUid, byte[] data, int length);
   }

   /// <summary>Socket settings: port_number and connection_limit (-1 = no limit).</summary>
   public class ServerSocketParams
   {
      internal readonly int m_port;
      internal readonly int m_limit;

      public ServerSocketParams(xParamDictionary parameters)
      {
         m_port = parameters.ParamInt("port_number", "10000");
         m_limit = parameters.ParamInt("connection_limit", "-1");
      }
   }

   /// <summary>
   /// TCP server: each accepted client gets a resource Guid and a reader thread. A read never goes past
   /// the end of the frame it is in (8-byte header: type, body length), so one OnDataReceived holds bytes of one frame.
   /// </summary>
   public class ServerSocket
   {
      private readonly IServerSocketCallback m_callback;
      private readonly Logger m_log;
      private readonly ConcurrentDictionary<Guid, TcpClient> m_clients = new ConcurrentDictionary<Guid, TcpClient>();
      private TcpListener m_listener;

      public ServerSocket(IServerSocketCallback callback, Logger log)
      {
         m_callback = callback;
         m_log = log;
      }

      /// <summary>Binds port_number on all addresses and accepts clients on a background thread.</summary>
      public void BindAndListen(ServerSocketParams parameters)
      {
         m_listener = new TcpListener(IPAddress.Any, parameters.m_port);
         m_listener.Start();
         m_log?.Info("Listening on port {0}", parameters.m_port);
         new Thread(() =>
         {
            while (true)
            {
               TcpClient client;
               try { client = m_listener.AcceptTcpClient(); }
               catch (ThreadAbortException) { return; }
               catch (Exception except_) { m_log?.Error("Accept ended: " + except_.Message); return; }
               if (parameters.m_limit >= 0 && m_clients.Count >= parameters.m_limit)
               {
                  client.Close();
                  continue;
               }
               var resource = Guid.NewGuid();
               m_clients[resource] = client;
               new Thread(() => Receive(resource, client)) { IsBackground = true, Name = "socket " + resource }.Start();
            }
         }) { IsBackground = true, Name = "accept" }.Start();
      }

      /// <summary>Closes the connection of a resource; its reader then reports OnSocketClosed.</summary>
      public void Close(Guid resourceUid)
      {
         if (m_clients.TryRemove(resourceUid, out var client))
            client.Close();
      }

      /// <summary>Sends the buffer's Data on a pool thread, then reports OnPacketSent (or OnSocketError).</summary>
      public void AsyncWrite(Guid resourceUid, Guid packetUid, PacketBuffer packet)
      {
         ThreadPool.QueueUserWorkItem(_ =>
         {
            try
            {
               if (!m_clients.TryGetValue(resourceUid, out var client))
               {
                  m_callback.OnSocketError(resourceUid, eTransportError.NotConnected, "Unknown resource");
                  return;
               }
               lock (client)
                  client.GetStream().Write(packet.Data, 0, packet.Data.Length);
            }
            catch (Exception except_)
            {
               m_callback.OnSocketError(resourceUid, eTransportError.WriteFailed, except_.Message);
               return;
            }
            m_callback.OnPacketSent(resourceUid, packetUid);
         });
      }

      private void Receive(Guid resource, TcpClient client)
      {
         m_callback.OnClientConnected(resource);
         var buf = new byte[65536];
         var head = new byte[8];
         int got = 0, frame = 8;
         string error = null;
         try
         {
            var stream = client.GetStream();
            int n;
            while ((n = stream.Read(buf, 0, Math.Min(buf.Length, frame - got))) > 0)
            {
               if (got < 8)
                  Buffer.BlockCopy(buf, 0, head, got, n);
               got += n;
               if (got == 8)
                  frame = 8 + BitConverter.ToInt32(head, 4);
               if (got >= frame)
               {
                  got = 0;
                  frame = 8;
               }
               try { m_callback.OnDataReceived(resource, buf, n); }
               catch (Exception except_) { m_log?.Error("OnDataReceived: " + except_.Message); }
            }
         }
         catch (Exception except_)
         {
            error = except_.Message;
         }
         var mine = m_clients.TryRemove(resource, out _);
         client.Close();
         if (mine && error != null)
            m_callback.OnSocketError(resource, eTransportError.ReadFailed, error);
         else
            m_callback.OnSocketClosed(resource);
      }
   }
}

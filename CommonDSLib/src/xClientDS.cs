using System;
using System.Collections.Generic;
using xEngine.Connector.ServerSocket;
using xEngine.Framework;

namespace CommonDSLib
{
   /// <summary>The connected engines (by socket resource id and by engine id) and the in/out wire message queues.</summary>
   public static class xClientDS
   {
      public enum TimerAction { reset }

      public static ServerSocket m_connector;
      public static readonly object SyncRoot = new object();
      /// <summary>Replaced (not changed) by Open and Close, so an enumeration in progress is safe.</summary>
      public static List<xClientInfo> xClientList = new List<xClientInfo>();
      public static xMsgQueue<WireMesssageIn> m_wireMsgInQue = new xMsgQueue<WireMesssageIn>();
      public static xMsgQueue<WireMessageOut> m_wireMsgOutQue = new xMsgQueue<WireMessageOut>();

      /// <summary>The client logged in as this engine id (gGuid); null for none or Guid.Empty.</summary>
      public static xClientInfo GetClientInfo(Guid engineUid)
      {
         if (engineUid == Guid.Empty)
            return null;
         return xClientList.Find(c => c.gGuid == engineUid);
      }

      /// <summary>The client on this socket resource id.</summary>
      public static xClientInfo GetClientInfoByResource(Guid resourceUid) => xClientList.Find(c => c.m_clientGuid == resourceUid);

      /// <summary>Adds a client for a new connection.</summary>
      public static void Open(Guid resourceUid, Logger log)
      {
         lock (SyncRoot)
         {
            xClientList = new List<xClientInfo>(xClientList) { new xClientInfo { m_clientGuid = resourceUid, m_log = log } };
         }
         log?.Debug("Client opened, ResourceID: " + resourceUid);
      }

      /// <summary>Stops the client's timer and removes it.</summary>
      public static void Close(Guid resourceUid)
      {
         lock (SyncRoot)
         {
            var client = GetClientInfoByResource(resourceUid);
            if (client == null)
               return;
            client.stopTimer();
            var list = new List<xClientInfo>(xClientList);
            list.Remove(client);
            xClientList = list;
         }
      }

      /// <summary>Closes the connection of a resource and removes its client.</summary>
      public static void Disconnect(Guid resourceUid)
      {
         Close(resourceUid);
         m_connector?.Close(resourceUid);
      }

      /// <summary>reset restarts the client's heartbeat timer.</summary>
      public static void Heartbeat(TimerAction action, xClientInfo client)
      {
         if (action == TimerAction.reset)
            client?.startTimer();
      }
   }
}

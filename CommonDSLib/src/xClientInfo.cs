using System;
using System.Collections.Generic;
using System.Threading;
using xEngine.Framework;
using xLabShared;

namespace CommonDSLib
{
   /// <summary>One connection: socket resource id, engine id once logged in, devices, heartbeat timer and parse state.</summary>
   public class xClientInfo
   {
      public Guid m_clientGuid;
      public Guid gGuid;
      public string name = string.Empty;
      /// <summary>Milliseconds of silence after which the client is offLine.</summary>
      public int heartBeat;
      public bool offLine;
      public List<xDevice> devices = new List<xDevice>();
      public xParseState m_ps = new xParseState();
      internal Logger m_log;
      private Timer m_timer;

      public void createTimer()
      {
         stopTimer();
         m_timer = new Timer(_ => { offLine = true; m_log?.Info("Client offline (no heartbeat): " + name); }, null, Timeout.Infinite, Timeout.Infinite);
      }

      /// <summary>(Re)starts the countdown of heartBeat ms.</summary>
      public void startTimer()
      {
         if (m_timer == null)
            createTimer();
         m_timer.Change(Math.Max(heartBeat, 1), Timeout.Infinite);
      }

      public void stopTimer() => m_timer?.Change(Timeout.Infinite, Timeout.Infinite);
   }
}

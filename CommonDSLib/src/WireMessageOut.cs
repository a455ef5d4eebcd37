using System;
using xEngine.Framework;

namespace CommonDSLib
{
   /// <summary>Outbound queue item: the message and the engine id (gGuid) of the client it goes to.</summary>
   public class WireMessageOut
   {
      public xWireMessageBase xwm;
      public Guid m_xEngine;

      public WireMessageOut(xClientInfo client, xWireMessageBase xwm)
      {
         this.xwm = xwm;
         m_xEngine = client.gGuid;
      }
   }
}

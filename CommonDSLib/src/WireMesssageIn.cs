using System;
using xEngine.Framework;

namespace CommonDSLib
{
   /// <summary>Inbound queue item: the message and the socket resource id it came from.</summary>
   public class WireMesssageIn
   {
      public xWireMessageBase xwm;
      public Guid m_clientGuid;

      public WireMesssageIn(Guid clientResourceUid, xWireMessageBase xwm)
      {
         this.xwm = xwm;
         m_clientGuid = clientResourceUid;
      }
   }
}

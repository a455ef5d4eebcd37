/*
 * Purges spent queue rows. Every m_period ms, until exitEvent_ is set, the worker deletes the
 * DSQueue rows marked completed whose destroy time has passed and logs how many were removed. Rows
 * in any other status are left, whatever their destroy time.
 */
using System;
using System.Threading;
using xEngine.Framework;
using xLabShared;

namespace CommonDSLib
{
   /// <summary>
   /// DSQueue housekeeping: each pass deletes the completed rows whose dsq_dtdstry has passed.
   /// </summary>
   public class queWorker
   {
      private Logger m_log;
      private int m_period;

      public queWorker(Logger log, int period)
      {
         m_log = log;
         m_period = period;
      }

      public void _queWorker(ManualResetEvent exitEvent_)
      {
         while (!exitEvent_.WaitOne(m_period))
         {
            try
            {
               int removed = DbMap.Execute("DELETE FROM dsqueue WHERE dsq_status=@p0 AND dsq_dtdstry<@p1", DSQStatus.completed, DateTime.Now);
               if (removed > 0)
                  m_log.Info("queWorker: {0} completed DSQueue rows removed", removed);
               else
                  m_log.Debug4("queWorker: no completed DSQueue rows to remove");
            }
            catch (Exception e)
            {
               // Only the message is logged, and the loop goes on to the next period.
               m_log.Error("queWorker: " + e.Message);
            }
         }
      }
   }
}

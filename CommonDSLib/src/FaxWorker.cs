using System.Threading;
using xEngine.Framework;
using xLabShared;

namespace CommonDSLib
{
   /// <summary>Faxes final and interim reports for each fax (hl7_notify) device: each report becomes a faxque row "new" that DSQueueHandler sends.</summary>
   public class FaxWorker
   {
      private readonly ReportPass m_pass;

      public FaxWorker(xParamDictionary m_params_, int timeout_ = 5000)
      {
         m_pass = new ReportPass("FaxWorker", eDsLogTypeLevels.Fax, m_params_, timeout_, RReportType.FAX,
            () => new xDeviceHelper().readDevicesByType(kvDeviceType.hl7_notify));
      }

      public void _FaxWorker(ManualResetEvent exitEvent_) => m_pass.Run(exitEvent_);
   }
}

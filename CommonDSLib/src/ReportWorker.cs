/*
 * Runs periodic report output for a list of devices. ReportWorker and FaxWorker each wrap a
 * ReportPass, passing a report type and a function that lists the target devices. The list is
 * re-read on every pass, so devices added later are picked up. For each device, final reports are
 * handled before interim ones: samples with unsent output rows are found and each is handed to
 * PrintReportOut, which renders, sends and stamps the report.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using xEngine.Framework;
using xLabShared;

namespace CommonDSLib
{
   /// <summary>Prints final and interim reports for each report printer: one spool file per report, in a folder per printer.</summary>
   public class ReportWorker
   {
      private readonly ReportPass m_pass;

      public ReportWorker(xParamDictionary m_params_, int timeout_ = 5000)
      {
         m_pass = new ReportPass("ReportWorker", eDsLogTypeLevels.Report, m_params_, timeout_, RReportType.PRINT,
            () => new xDeviceHelper().readReportPrinterAll(xDeviceHelper.ePrinterLocation.ALL).Where(r => r.device != null).Select(r => r.device).ToList());
      }

      public void _ReportWorker(ManualResetEvent exitEvent_) => m_pass.Run(exitEvent_);
   }

   /// <summary>
   /// The loop that EmailWorker runs, for a list of output devices: each pass reads the review flag,
   /// then sends up to six final and six interim reports per device through PrintReportOut.
   /// </summary>
   internal class ReportPass : IProvideLoggerContext
   {
      private readonly Logger m_log;
      private readonly xParamDictionary m_params;
      private readonly string m_loglevel;
      private readonly int m_timeout;
      private readonly RReportType m_type;
      private readonly Func<List<xDevice>> m_devices;
      private bool reviewRequired = false;

      public ReportPass(string name_, string loglevel_, xParamDictionary params_, int timeout_, RReportType type_, Func<List<xDevice>> devices_)
      {
         CallerName = name_;
         m_loglevel = loglevel_;
         m_params = params_;
         m_timeout = timeout_;
         m_type = type_;
         m_devices = devices_;
         m_log = new Logger(this);
         // The timeout is shown in whole seconds by integer division, so 1500 ms logs as 1.
         m_log.Info($"{name_} Started, log_level = {m_params.ParamString(m_loglevel, "Max")} Timeout (Sec) {m_timeout / 1000}");
      }

      public void Run(ManualResetEvent exitEvent_)
      {
         while (!exitEvent_.WaitOne(m_timeout))
         {
            try
            {
               var RR = SysParms.Instance.getParms(SysParms.Instance.SysReportReview);
               // A missing review setting keeps the previous value, which is false before the
               // first read.
               if (RR != null)
                  reviewRequired = RR.sys_bool.Get();
               foreach (xDevice dev in m_devices())
               {
                  reports(dev, false);
                  reports(dev, true);
               }
            }
            catch (Exception ex)
            {
               m_log.Error(CallerName + " Thread Error:\n" + ex.Message + "\n" + ex.StackTrace);
            }
         }
      }

      private void reports(xDevice dev, bool interim)
      {
         // Interim rows are verified orders of samples that are neither verified nor deleted;
         // final rows are verified samples. Both need an unsent (MinValue) output row for this
         // device, and reviewed orders or samples when review is on.
         string query = interim
            ? "SELECT o_sid AS sid FROM orders LEFT JOIN samples ON s_id=o_sid LEFT JOIN ooutlist ON oo_oid=o_id " +
              "WHERE o_status='V' AND s_status NOT IN ('V','D') AND oo_dt=@p0 AND oo_devid=@p1" + (reviewRequired ? " AND o_reviewed = TRUE" : "")
            : "SELECT s_id AS sid FROM samples LEFT JOIN soutlist ON so_sid=s_id " +
              "WHERE s_status='V' AND so_dt=@p0 AND so_devid=@p1" + (reviewRequired ? " AND s_reviewed = TRUE" : "");
         var print = new PrintReportOut(m_log);
         var em = new eMail { device = dev };
         int count = 0;
         // GROUP BY sid collapses the several output rows one sample can have into one.
         foreach (DataRow dr in DbMap.Table(query + " GROUP BY sid", DateTime.MinValue, dev.dev_id.Get()).Rows)
         {
            int sid = Convert.ToInt32(dr["sid"]);
            // With review on, a final report waits until every verified order of the sample is
            // reviewed. A sample skipped this way does not count towards the limit below.
            if (interim)
               print.outputReportIntrim(sid, em, m_type, null);
            else if (!reviewRequired || print.AllOrdersReviewed(sid))
               print.outputReportFinal(sid, em, m_type, null);
            else
               continue;
            // At most six reports of each kind go out per device per pass. With ten eligible
            // samples, six go now and the rest on later passes, after the sent ones are stamped.
            if (++count == 6)
               break;
         }
      }

      public string CallerName { get; }

      public string LogDirectory => "xDataServer";

      LL IProvideLoggerContext.MaxLogLevel => m_params.GetLogLevel(m_loglevel);
   }
}

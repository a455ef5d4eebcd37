using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using xEngine.Framework;
using xLabShared;

namespace CommonDSLib
{
   /// <summary>
   /// Renders a sample's report and sends it to the output device: a printer's spool folder, a
   /// faxque row for a fax (hl7_notify) device, or a DSQueue Email row for any other device.
   /// Final reports follow soutlist, interim ones ooutlist (verified orders); the rows for the
   /// device are stamped once sent, and their so_address/oo_address is the recipient.
   /// </summary>
   public class PrintReportOut
   {
      private readonly Logger m_log;

      public PrintReportOut(Logger log_)
      {
         m_log = log_;
      }

      public List<DSQueue> outputReportFinal(int sid_, eMail email_, RReportType type_, object extra_) => output(sid_, email_.device, type_, false);

      public List<DSQueue> outputReportIntrim(int sid_, eMail email_, RReportType type_, object extra_) => output(sid_, email_.device, type_, true);

      /// <summary>True when no verified order of the sample waits for review (unverified ones cannot be reviewed yet).</summary>
      public bool AllOrdersReviewed(int sid_) =>
         Convert.ToInt32(DbMap.Table("SELECT COUNT(*) FROM orders WHERE o_sid=@p0 AND o_status='V' AND NOT o_reviewed", sid_).Rows[0][0]) == 0;

      public bool getReviewRequired() => SysParms.Instance.getParms(SysParms.Instance.SysReportReview)?.sys_bool.Get() ?? false;

      /// <summary>Puts the sample's final (soutlist) or interim (ooutlist) output for the device back to not sent.</summary>
      public void ResetOutput(int devId_, int sid_, RReportType type_) => stamp(sid_, devId_, type_ == RReportType.Interim, DateTime.MinValue);

      public ApiObj WebPortalFinalReport(int sid_, Host host_, RReportType type_) => webPortal(sid_, host_, type_, false);

      public ApiObj WebPortalInterimReport(int sid_, Host host_, RReportType type_) => webPortal(sid_, host_, type_, true);

      private ApiObj webPortal(int sid, Host host, RReportType type, bool interim)
      {
         var obj = new ApiObj { sid = sid };
         DataTable dt = DbMap.Table("SELECT s_status, s_invoiced FROM samples JOIN patients ON pt_id=s_pid WHERE s_id=@p0", sid);
         if (dt.Rows.Count == 0)
            obj.status = WebPortalReportStatus.WPRS_NoPatient;
         else if (dt.Rows[0]["s_status"].ToString() == "D")
            obj.status = WebPortalReportStatus.WPRS_Deleted;
         else if (Convert.ToBoolean(dt.Rows[0]["s_invoiced"]))
            obj.status = WebPortalReportStatus.WPRS_Invoiced;
         else
         {
            obj.report = new RenderReport().Render(new PatientHelper().readBySample(sid), type, interim);
            obj.status = obj.report == string.Empty ? WebPortalReportStatus.WPRS_NoTest : WebPortalReportStatus.WPRS_Add;
            if (obj.status == WebPortalReportStatus.WPRS_Add)
               stamp(sid, host.host_devid.Get() ?? 0, interim, DateTime.Now);
         }
         return obj;
      }

      private List<DSQueue> output(int sid, xDevice dev, RReportType type, bool interim)
      {
         var made = new List<DSQueue>();
         int devid = dev.dev_id.Get() ?? 0;
         var addresses = DbMap.Table(outSql(interim, "SELECT DISTINCT {0}_address FROM {1} WHERE {2}"), sid, devid, DateTime.MinValue)
                              .Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToList();
         if (addresses.Count == 0)
            return made;
         string text = new RenderReport().Render(new PatientHelper().readBySample(sid), type, interim);
         if (text == string.Empty)
            return made;
         byte[] data = Encoding.UTF8.GetBytes(text);
         var printer = new xDeviceHelper().readReportPrinterAll(xDeviceHelper.ePrinterLocation.ALL).Find(r => r.device?.dev_id.Get() == devid);
         foreach (string address in addresses)
         {
            if (printer != null)
            {
               string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor", "xDataServer", "spool", printer.rpd_regname.Get());
               Directory.CreateDirectory(folder);
               File.WriteAllBytes(Path.Combine(folder, $"{sid}_{(interim ? "interim" : "final")}_{DateTime.Now:yyyyMMddHHmmssfff}.txt"), data);
            }
            else if (dev.dev_type == kvDeviceType.hl7_notify)
            {
               var fax = new faxque { fax_destdevice = dev.dev_guid.Get(), fax_messageUid = Guid.NewGuid().ToString("B"), fax_data = data, fax_phone = address, fax_status = "new", fax_message = string.Empty };
               DbMap.Insert(fax, "faxque", "fax_id");
            }
            else
            {
               var q = new DSQueue { dsq_status = DSQStatus.hold, dsq_type = DSQDirection.out_, dsq_messagetype = DSQMessageType.Email, status = eStatus.add };
               q.dsq_uid.Set(Guid.NewGuid().ToString("B"));
               q.dsq_destdevice.Set(dev.dev_guid.Get());
               q.dsq_dtadd.Set(DateTime.Now);
               q.dsq_dtdstry.Set(DateTime.Now.AddDays(30));
               q.dsq_data = Encoding.UTF8.GetBytes($"To: {address}\nSubject: {(interim ? "Interim" : "Final")} report {sid}\n\n{text}");
               new DSQueueHelper().writeDSQueue(q);
               made.Add(q);
            }
         }
         stamp(sid, devid, interim, DateTime.Now);
         m_log.Debug4($"Report for sample {sid} sent to device {dev.dev_name}");
         return made;
      }

      /// <summary>Sets the output time of the sample's rows for the device (not-yet-sent ones unless resetting).</summary>
      private void stamp(int sid, int devid, bool interim, DateTime when) =>
         DbMap.Execute(outSql(interim, "UPDATE {1} SET {0}_dt=@p3 WHERE {2}", when == DateTime.MinValue), sid, devid, DateTime.MinValue, when);

      /// <summary>Fills a statement over the output list: {0} column prefix, {1} tables, {2} filter on @p0 sid, @p1 device, @p2 unsent.</summary>
      private static string outSql(bool interim, string sql, bool all = false) =>
         string.Format(sql, interim ? "oo" : "so", interim ? "ooutlist JOIN orders ON o_id=oo_oid" : "soutlist",
            (interim ? "o_sid=@p0 AND oo_devid=@p1 AND o_status='V'" : "so_sid=@p0 AND so_devid=@p1") + (all ? "" : interim ? " AND oo_dt=@p2" : " AND so_dt=@p2"));
   }
}

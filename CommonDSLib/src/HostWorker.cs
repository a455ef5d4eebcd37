/*
 * Turns verified samples into HL7 result messages for automatic host devices. On each period the
 * worker lists DT_Host devices and keeps those whose host record is automatic and has neither
 * web-portal flag. For each kept device it reads the unsent soutlist rows of verified samples.
 * Each row becomes an ORU^R01 built from the sample's patient, sample and results, is wrapped in a
 * wire results message and queued as a held outbound hl7 DSQueue row, and is then marked sent by
 * stamping so_dt.
 */
using System;
using System.Data;
using System.Text;
using System.Threading;
using xEngine.Framework;
using xLabShared;

namespace CommonDSLib
{
   /// <summary>
   /// Sends verified samples to automatic hosts: each sample with an unsent soutlist row for a
   /// host device becomes an HL7 ORU^R01 in a DSQueue hl7 row for that device, and so_dt is stamped.
   /// </summary>
   public class HostWorker : IProvideLoggerContext
   {
      private readonly Logger m_log;
      private readonly xParamDictionary m_params;
      private readonly int m_timeout;
      private const string loglevel = "host_loglevel";

      public HostWorker(xParamDictionary m_params_, int timeout_ = 5000)
      {
         m_params = m_params_;
         m_timeout = timeout_;
         m_log = new Logger(this);
         m_log.Info($"Host Worker Started, Timeout (ms) {m_timeout}");
      }

      /// <summary>Each pass waits the period on exitEvent_ first, and returns once it is set.</summary>
      public void _HostWorker(ManualResetEvent exitEvent_)
      {
         // WaitOne returns true once exitEvent_ is set, which ends the loop; otherwise it times
         // out after m_timeout ms and a pass runs, so the first pass comes one period after start.
         while (!exitEvent_.WaitOne(m_timeout))
         {
            try
            {
               var hh = new HostHelper();
               foreach (xDevice device in new xDeviceHelper().readDevicesByType(kvDeviceType.DT_Host))
               {
                  // Hosts with web-portal output (WIA) are sent by xPortalWorker.
                  Host host = hh.readHostByGUID(device.dev_guid.Get());
                  if (host != null && host.host_Auto && (host.host_attributes.Get() & (int)(HostAttributes.WIAFinal | HostAttributes.WIAInterim)) == 0)
                     sendHost(device);
               }
            }
            catch (Exception ex)
            {
               // An exception ends only the current pass, skipping the remaining devices until the
               // next period.
               m_log.Error("Host Worker Error: " + ex.Message + "\n" + ex.StackTrace);
            }
         }
      }

      private void sendHost(xDevice device)
      {
         // An so_dt of DateTime.MinValue marks a row as not yet sent.
         var rows = DbMap.Table("SELECT so_id, so_sid FROM soutlist JOIN samples ON s_id = so_sid WHERE s_status = 'V' AND so_devid = @p0 AND so_dt = @p1",
                                device.dev_id.Get(), DateTime.MinValue);
         foreach (DataRow row in rows.Rows)
         {
            int sid = (int)row.ToInt("so_sid");
            var msg = new xwmResults
            {
               MessageUid = Guid.NewGuid(), SendingEntityUidType = kvKey.GUID, SendingEntityUid = GlobalData.Instance.xDSGuid,
               SourceDeviceUid = Guid.Parse(device.dev_guid.Get())
            };
            msg.BinaryBlob = Encoding.UTF8.GetBytes(oru(sid, device, msg.MessageUid));
            var q = new DSQueue { dsq_status = DSQStatus.hold, dsq_type = DSQDirection.out_, dsq_messagetype = DSQMessageType.hl7, dsq_datatype = DSQDataType.xWire, dsq_data = msg.Serialize() };
            q.dsq_uid.Set(msg.MessageUid.ToString("B"));
            q.dsq_destdevice.Set(device.dev_guid.Get());
            q.dsq_sourceUID.Set(GlobalData.Instance.xDSGuid.ToString("B"));
            q.dsq_dtadd.Set(DateTime.Now);
            // The destroy time equals the add time, so queWorker may delete the row as soon as it
            // is marked completed.
            q.dsq_dtdstry.Set(q.dsq_dtadd.Get());
            new DSQueueHelper().writeDSQueue(q);
            // The stamp follows the queue write; if the write throws, the row stays unsent and is
            // queued again on the next pass.
            DbMap.Execute("UPDATE soutlist SET so_dt = @p0 WHERE so_id = @p1", DateTime.Now, row.ToInt("so_id"));
            m_log.Info($"Sample {sid} queued as HL7 ORU for host {device.dev_name.Get()}");
         }
      }

      /// <summary>The ORU^R01 text of a sample: MSH, PID, OBR and an OBX per result, CR after each segment.</summary>
      private string oru(int sid, xDevice device, Guid uid)
      {
         Patient pat = new PatientHelper().readBySample(sid);
         Sample s = pat.samplist[0];
         var th = new TestHelper();
         // seg joins its fields with | and ends the segment with CR, one of the separators Hl7Text
         // splits on.
         string seg(params object[] f) => string.Join("|", f) + "\r";
         string ts(DateTime d, string format = "yyyyMMddHHmmss") => d == DateTime.MinValue ? string.Empty : d.ToString(format);
         // In MSH the first joined | is MSH-1 itself, so the device name lands in MSH-5 and
         // ORU^R01 in MSH-9. PID-3, 5, 7 and 8 carry the MRN, name, birth date and sex, and OBR-2
         // and OBR-7 carry the accession and collection time: the same positions Hl7Text reads. A
         // MinValue date gives an empty field.
         var text = new StringBuilder()
            .Append(seg("MSH", "^~\\&", "xDataServer", "", device.dev_name.Get(), "", ts(DateTime.Now), "", "ORU^R01", uid.ToString("N"), "P", "2.3"))
            .Append(seg("PID", "1", "", pat.pt_mrn.Get(), "", $"{pat.pt_lname.Get()}^{pat.pt_fname.Get()}^{pat.pt_mi.Get()}", "", ts(pat.pt_dob.Get(), "yyyyMMdd"), pat.pt_sex.Get()))
            .Append(seg("OBR", "1", s.s_accno.Get(), "", "", "", "", ts(s.s_dtcollected.Get())));
         int n = 0;
         // Each result gives one OBX numbered from 1: NM for numeric results and ST otherwise. The
         // result code goes in OBX-3, the raw value in OBX-5, units, range and flag in OBX-6 to 8,
         // and F in OBX-11.
         foreach (DResult r in s.resultList)
            text.Append(seg("OBX", ++n, r.r_type == ResultTypes.Numeric ? "NM" : "ST", th.returnResultCodeById(r.r_rsid.Get()), "",
                            r.r_raw.Get(), r.r_units.Get(), r.r_range.Get(), r.r_refflag.Get(), "", "", "F"));
         return text.ToString();
      }

      #region xEngine.Framework.IProvideLoggerContext

      public string CallerName { get { return ("Host Worker"); } }
      public string LogDirectory { get { return ("xDataServer"); } }
      LL IProvideLoggerContext.MaxLogLevel
      {
         // The level comes from the host_loglevel parameter, with LL.Max when it is absent.
         get { return (m_params.GetLogLevel(loglevel, LL.Max)); }
      }
      #endregion
   }
}

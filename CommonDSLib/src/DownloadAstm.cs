/*
 * Builds an ASTM download for one cup and hands it to the data-server queue. DownloadCup finds the
 * cup's instrument device and reads the cup's completed results that have never been downloaded.
 * It turns each result into an ASTM order under one patient record and wraps the serialized text
 * in a wire order addressed to that device. The order is written as a held outbound DSQueue row,
 * and then cr_dtdwn is stamped on exactly the results that were read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using xEngine.Framework;
using xLabShared;

namespace CommonDSLib
{
   /// <summary>
   /// Downloads a cup's pending orders to its ASTM instrument: the ASTM text goes in an xwmOrder,
   /// queued as a DSQueue Cup row for the instrument's device.
   /// </summary>
   public class DownloadAstm
   {
      private Logger m_log;
      private const string pendingSql = "SELECT cr_id, icode FROM cresults LEFT JOIN resultequates ON re_instid=@p1 AND rsid=cr_rsid "
         + "WHERE cr_cup=@p0 AND cr_rstatus='C' AND cr_dtdwn='0001-01-01 00:00:00' ORDER BY cr_id";

      public DownloadAstm(Logger log)
      {
         m_log = log;
      }

      /// <summary>Queues the cup's pending results as one order download and stamps their cr_dtdwn.</summary>
      public void DownloadCup(Cup cup)
      {
         int cupIdx = cup.cup_idx.Get() ?? 0;
         xDevice device = DbMap.QueryOne<xDevice>("SELECT devices.* FROM instruments JOIN devices ON dev_guid=inst_guid WHERE inst_id=@p0", cup.cup_instrument.Get());
         if (device == null)
         {
            m_log.Error("DownloadAstm: no instrument device for cup " + cup.cup_id.Get());
            return;
         }
         var pending = DbMap.Table(pendingSql, cupIdx, cup.cup_instrument.Get()).Rows.Cast<DataRow>().ToList();
         if (pending.Count == 0)
            return;

         // A null cup_sid reads sample 0.
         Patient patient = new PatientHelper().readBySample(cup.cup_sid.Get() ?? 0);
         var pat = new xAstmPatient
         {
            f04_LabId = patient.pt_mrn.Get(),
            f06_Patient = new xAstmPatientName { c01_LastName = patient.pt_lname.Get(), c02_FirstName = patient.pt_fname.Get(), c03_Initial = patient.pt_mi.Get() },
            f08_DOB = patient.pt_dob.Get(),
            f09_Sex = patient.pt_sex.Get(),
            Orders = new List<xAstmOrder>()
         };
         // Each pending result becomes one ASTM order, and every order carries the cup id as its
         // specimen id, so a cup with three pending results yields three orders in the same
         // patient record.
         foreach (DataRow row in pending)
         {
            pat.Orders.Add(new xAstmOrder
            {
               f03_SpecimenIds = new List<string> { cup.cup_id.Get() },
               f05_TestIds = new xAstmSerializableList<xAstmTestInfo> { new xAstmTestInfo { c04_TestCode = row["icode"] as string ?? string.Empty } }
            });
         }
         var astm = new xAstmStorage { Header = new xAstmHeader { Patients = new List<xAstmPatient> { pat } } };

         Guid devGuid = Guid.Parse(device.dev_guid.Get());
         var order = new xwmOrder
         {
            MessageUid = Guid.NewGuid(),
            SendingEntityUidType = kvKey.DataServerRemote,
            SendingEntityUid = GlobalData.Instance.xDSGuid,
            RecipientEntityUidType = kvKey.Client,
            RecipientEntityUid = devGuid,
            SourceDeviceUid = devGuid,
            BinaryBlob = Encoding.UTF8.GetBytes(astm.Serialize())
         };
         var entry = new DSQueue { dsq_status = DSQStatus.hold, dsq_type = DSQDirection.out_, dsq_messagetype = DSQMessageType.Cup, dsq_datatype = DSQDataType.xWire, dsq_data = (byte[])order };
         entry.dsq_uid.Set(order.MessageUid.ToString("B"));
         entry.dsq_destdevice.Set(device.dev_guid.Get());
         entry.dsq_sourceUID.Set(GlobalData.Instance.xDSGuid.ToString("B"));
         entry.dsq_dtadd.Set(DateTime.Now);
         entry.dsq_dtdstry.Set(entry.dsq_dtadd.Get().AddDays(1));   // kept a day for the engine's status report
         new DSQueueHelper().writeDSQueue(entry);

         // The parameters are numbered after the timestamp: with three pending rows the clause is
         // IN (@p1,@p2,@p3), and the arguments are the current time followed by the three cr_id
         // values. The stamp runs after the queue write, so if the write throws, the results stay
         // pending and are picked up again on the next call.
         DbMap.Execute("UPDATE cresults SET cr_dtdwn=@p0 WHERE cr_id IN (" + string.Join(",", pending.Select((r, n) => "@p" + (n + 1))) + ")",
                       new object[] { DateTime.Now }.Concat(pending.Select(r => r["cr_id"])).ToArray());
         m_log.Info("DownloadAstm: cup {0} queued for {1} with {2} orders", cup.cup_id.Get(), device.dev_name.Get(), pending.Count);
      }
   }
}

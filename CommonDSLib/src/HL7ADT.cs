/*
 * Applies an HL7 ADT message to the patient table. The event type is read from MSH-9 component 2,
 * and events other than A01, A04 and A08 are logged and dropped. Otherwise the PID fields create
 * or overwrite the patient matched by the MRN in PID-3, which is then saved.
 */
using System;
using xEngine.Framework;
using xLabShared;

namespace CommonDSLib
{
   /// <summary>Stores HL7 ADT A01, A04 and A08: the patient is created, or updated by MRN.</summary>
   public class HL7ADT
   {
      private readonly Logger m_log;

      public HL7ADT(Logger log)
      {
         m_log = log;
      }

      public void DoHL7ADT(xwmADT msg, xDevice device)
      {
         var hl7 = new Hl7Text(msg.BinaryBlob);
         var evt = Hl7Text.Get(hl7.First("MSH"), 9, 2);
         var pid = hl7.First("PID");
         if (evt != "A01" && evt != "A04" && evt != "A08")
         {
            m_log.Info($"ADT {evt} from {device.dev_name.Get()} ignored");
            return;
         }
         // A message with no PID segment also ends here, because Get returns empty for a null
         // segment.
         if (Hl7Text.Get(pid, 3) == string.Empty)
         {
            m_log.Error($"ADT {evt} from {device.dev_name.Get()} has no MRN (PID-3)");
            return;
         }
         Patient pat = Hl7Text.PatientFromPid(pid, out bool isNew);
         new PatientHelper().savePatient(pat);
         m_log.Info($"ADT {evt}: patient MRN {pat.pt_mrn.Get()} {(isNew ? "created" : "updated")}");
      }
   }
}

/*
 * Parses HL7 v2 order messages and stores them as lab records. Hl7Text splits the raw bytes into
 * segments and fields and offers readers for fields, dates and PID-to-patient conversion.
 * HL7Orders takes the PID, PV1, ORC and OBR segments and rejects the message when a required part
 * is missing or the accession already exists. Otherwise it builds a patient, visit and sample with
 * one order per known OBR test code, and saves them parent first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using xEngine.Framework;
using xLabShared;

namespace CommonDSLib
{
   /// <summary>
   /// HL7 v2 text: segments split by CR (or LF), fields by |, components by ^. Only the first
   /// repetition (~) of a field is read.
   /// </summary>
   internal class Hl7Text
   {
      private readonly List<string[]> m_segments;

      public Hl7Text(byte[] blob)
      {
         m_segments = Encoding.UTF8.GetString(blob ?? new byte[0])
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Split('|')).ToList();
      }

      /// <summary>The segments named name, in order.</summary>
      public List<string[]> All(string name) => m_segments.Where(s => s[0] == name).ToList();

      public string[] First(string name) => m_segments.FirstOrDefault(s => s[0] == name);

      /// <summary>Field (HL7 number; MSH counts its separator as field 1) and component (from 1); empty when absent.</summary>
      public static string Get(string[] seg, int field, int comp = 1)
      {
         // Splitting on | leaves the segment name at index 0, so for most segments HL7 field n
         // sits at index n. In MSH the first | is itself field 1, so MSH-9 sits at index 8.
         int i = seg?[0] == "MSH" ? field - 1 : field;
         if (seg == null || i >= seg.Length)
            return string.Empty;
         // For example, a field of A^B~C^D read with comp 2 gives B, because only the first
         // repetition counts.
         var parts = seg[i].Split('~')[0].Split('^');
         return comp <= parts.Length ? parts[comp - 1].Trim() : string.Empty;
      }

      /// <summary>An HL7 timestamp (yyyyMMdd[HHmm[ss]]); DateTime.MinValue when empty or not a date.</summary>
      public static DateTime Date(string value)
      {
         // Only the leading digits count, so a timestamp with a timezone suffix still parses. Ten
         // digits (yyyyMMddHH) match no format and give DateTime.MinValue, as does an empty value.
         var digits = new string(value.TakeWhile(char.IsDigit).ToArray());
         return DateTime.TryParseExact(digits, new[] { "yyyyMMddHHmmss", "yyyyMMddHHmm", "yyyyMMdd" }, CultureInfo.InvariantCulture,
                                       DateTimeStyles.None, out var dt) ? dt : DateTime.MinValue;
      }

      /// <summary>The patient of the PID's MRN (PID-3), or a new one; name (PID-5), dob (PID-7) and sex (PID-8) set from the PID.</summary>
      public static Patient PatientFromPid(string[] pid, out bool isNew)
      {
         var mrn = Get(pid, 3);
         // An empty MRN skips the lookup, so each such PID makes a new patient.
         var pat = mrn == string.Empty ? null : DbMap.QueryOne<Patient>("SELECT * FROM patients WHERE pt_mrn = @p0", mrn);
         isNew = pat == null;
         if (isNew)
         {
            pat = new Patient();
            Defaults.Instance.setDefaultsPatient(pat);
            pat.pt_mrn.Set(mrn);
            pat.pt_dtcreate.Set(DateTime.Now);
         }
         // Name, birth date and sex are overwritten even for an existing patient, with empty
         // values when the PID leaves them out.
         pat.pt_lname.Set(Get(pid, 5, 1));
         pat.pt_fname.Set(Get(pid, 5, 2));
         pat.pt_mi.Set(Get(pid, 5, 3));
         pat.pt_dob.Set(Date(Get(pid, 7)));
         // Only the first character of PID-8 is kept, so Male becomes M; an empty field gives U.
         pat.pt_sex.Set(Get(pid, 8) == string.Empty ? "U" : Get(pid, 8).Substring(0, 1));
         return pat;
      }
   }

   /// <summary>Stores HL7 ORM^O01 orders (reference lab or portal) as a patient, visit, sample and orders.</summary>
   public class HL7Orders
   {
      private readonly Logger m_log;

      public HL7Orders(Logger log)
      {
         m_log = log;
      }

      public void doHL7Orders(xwmOrder msg, xDevice device) => storeOrder(msg.BinaryBlob, "HL7 order", device);

      public void doHL7PortalOrders(xwmPortalOrder msg, xDevice device) => storeOrder(msg.BinaryBlob, "Portal order", device);

      private void storeOrder(byte[] blob, string what, xDevice device)
      {
         var hl7 = new Hl7Text(blob);
         string[] pid = hl7.First("PID"), pv1 = hl7.First("PV1"), orc = hl7.First("ORC");
         var obrs = hl7.All("OBR");
         // The accession is ORC-2 when present, otherwise OBR-2 of the first OBR.
         var accno = Hl7Text.Get(orc, 2) != string.Empty ? Hl7Text.Get(orc, 2) : Hl7Text.Get(obrs.FirstOrDefault(), 2);
         if (pid == null || obrs.Count == 0 || accno == string.Empty)
         {
            m_log.Error($"{what} from {device.dev_name.Get()}: no PID, OBR or order number");
            return;
         }
         var ph = new PatientHelper();
         if (ph.accnoExists(accno))
         {
            m_log.Error($"{what}: accession {accno} already exists, not saved");
            return;
         }
         Patient pat = Hl7Text.PatientFromPid(pid, out bool isNew);

         var visit = new Visit();
         Defaults.Instance.setDefaultsVisit(visit);
         visit.v_id.Set(Hl7Text.Get(pv1, 19) == string.Empty ? "<AUTO>" : Hl7Text.Get(pv1, 19));
         pat.visits.Add(visit);

         var sample = new Sample();
         Defaults.Instance.setDefaultsSample(sample);
         // The collection time comes from OBR-7 of the first OBR only. A missing or unparsable
         // collection or order time falls back to now.
         var collected = Hl7Text.Date(Hl7Text.Get(obrs[0], 7));
         var ordered = Hl7Text.Date(Hl7Text.Get(orc, 9));
         sample.s_accno.Set(accno);
         sample.s_dtcollected.Set(collected == DateTime.MinValue ? DateTime.Now : collected);
         sample.s_dtordered.Set(ordered == DateTime.MinValue ? DateTime.Now : ordered);
         sample.s_dtreceived.Set(DateTime.Now);
         sample.s_dtcreate.Set(DateTime.Now);
         visit.samples.Add(sample);

         foreach (var obr in obrs)
         {
            // OBR-4 component 1 is matched against teststatic.ts_code.
            var code = Hl7Text.Get(obr, 4);
            var ts = DbMap.Table("SELECT ts_id FROM teststatic WHERE ts_code = @p0", code);
            if (ts.Rows.Count == 0)
            {
               m_log.Error($"{what}: accession {accno}: unknown test code {code}, skipped");
               continue;
            }
            ph.addSampleOrder(sample, (int)ts.Rows[0].ToInt("ts_id"), null);
         }
         // The saves below run only when at least one test code was known, so a message made only
         // of unknown tests saves neither its patient nor its visit.
         if (sample.orders.Count == 0)
         {
            m_log.Error($"{what}: accession {accno} has no known tests, not saved");
            return;
         }
         ph.savePatient(pat);
         ph.saveVisit(visit);
         ph.saveSample(sample);
         ph.saveOrders(sample);
         ph.updateSample(sample, false);
         m_log.Info($"{what}: accession {accno} saved with {sample.orders.Count} order(s) for MRN {pat.pt_mrn.Get()}{(isNew ? " (new patient)" : "")}");
      }
   }
}

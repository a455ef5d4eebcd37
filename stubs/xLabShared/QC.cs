// Stand-in for the maker's shared lab-data library: QC materials, QC cups and their results, Westgard rules.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace xLabShared
{
   /// <summary>The list type QAHelper returns.</summary>
   public class ABList<T> : List<T>
   {
   }

   /// <summary>Which QC materials readAllQCM gives, by their expiry date.</summary>
   public enum eQcmExpiredState { Active, Expired, All }

   /// <summary>A QC material (lot), qcm row.</summary>
   public class QCM
   {
      public xField<int?> qcm_id = new xField<int?>();
      public xField<string> qcm_lotno = new xField<string>();
   }

   /// <summary>An instrument's QC sample id mapped to a material, qcmap row.</summary>
   public class QCMAP
   {
      public xField<int?> qcmap_qcmid = new xField<int?>();
   }

   /// <summary>The target of a material on an instrument for one result, qcdef row.</summary>
   public class QCDEF
   {
      public xField<double> qcdef_mean = new xField<double>();
      public xField<double> qcdef_sd = new xField<double>();
   }

   /// <summary>One QC result, qccresults row. qccr_sd is its distance from the mean in SDs, as text.</summary>
   public class QCCRESULTS
   {
      public xField<int?> qccr_id = new xField<int?>();
      public xField<int?> qccr_qccid = new xField<int?>();
      public xField<int?> qccr_rsid = new xField<int?>();
      public xField<string> qccr_status = new xField<string>();
      public xField<string> qccr_result = new xField<string>();
      public xField<DateTime> qccr_dtrun = new xField<DateTime>();
      public xFieldObj<string> qccr_sd = new xFieldObj<string>();
      public xField<string> qccr_wg = new xField<string>();
   }

   /// <summary>A QC cup, qccup row, with its results.</summary>
   public class QCCUP
   {
      public xField<int?> qcc_id = new xField<int?>();
      public xField<int?> qcc_qcmid = new xField<int?>();
      public xField<int?> qcc_instid = new xField<int?>();
      public xField<string> qcc_cup = new xField<string>();
      public xField<int?> qcc_wid = new xField<int?>();
      public WorkstationRefBy qcc_referenceby;
      public xField<string> qcc_status = new xField<string>();
      public xField<DateTime> qcc_dtcreated = new xField<DateTime>();
      public List<QCCRESULTS> qcrlist = new List<QCCRESULTS>();
      public eStatus status;
   }

   /// <summary>QC data access and the Westgard rules.</summary>
   public class QAHelper
   {
      /// <summary>The mapping of an instrument's QC sample id to an existing material, or null.</summary>
      public QCMAP readQCM(string cupid, int instid) =>
         DbMap.QueryOne<QCMAP>("SELECT qcmap.* FROM qcmap JOIN qcm ON qcm_id=qcmap_qcmid WHERE qcmap_cupid=@p0 AND qcmap_instid=@p1", cupid, instid);

      public QCM readQCM(int qcmid) => DbMap.QueryOne<QCM>("SELECT * FROM qcm WHERE qcm_id=@p0", qcmid);

      /// <summary>The materials with targets (qcdef) on the instrument, filtered by their expiry date.</summary>
      public ABList<QCM> readAllQCM(int instid, eQcmExpiredState state)
      {
         var when = state == eQcmExpiredState.Active ? " AND qcm_dtexpire>=NOW()" : state == eQcmExpiredState.Expired ? " AND qcm_dtexpire<NOW()" : string.Empty;
         var list = new ABList<QCM>();
         list.AddRange(DbMap.Query<QCM>($"SELECT * FROM qcm WHERE qcm_id IN (SELECT qcdef_qcmid FROM qcdef WHERE qcdef_instid=@p0){when} ORDER BY qcm_id", instid));
         return list;
      }

      /// <summary>The instrument's QC cup with its results, or null.</summary>
      public QCCUP readQCCup(string cup, int instid)
      {
         var qc = DbMap.QueryOne<QCCUP>("SELECT * FROM qccup WHERE qcc_cup=@p0 AND qcc_instid=@p1 ORDER BY qcc_id DESC", cup, instid);
         qc?.qcrlist.AddRange(DbMap.Query<QCCRESULTS>("SELECT * FROM qccresults WHERE qccr_qccid=@p0 ORDER BY qccr_id", qc.qcc_id.Get()));
         return qc;
      }

      /// <summary>Saves the cup by its status (an add of a stored cup updates it), then inserts its new results; false on failure.</summary>
      public bool saveQCCup(QCCUP cup)
      {
         try
         {
            if (cup.status == eStatus.add && cup.qcc_id.Get() > 0)
               cup.status = eStatus.edit;
            DbMap.Save(cup, "qccup", "qcc_id");
            foreach (var r in cup.qcrlist.Where(r => !(r.qccr_id.Get() > 0)))
            {
               r.qccr_qccid.Set(cup.qcc_id.Get());
               DbMap.Insert(r, "qccresults", "qccr_id");
            }
            return true;
         }
         catch (Exception)
         {
            return false;
         }
      }

      /// <summary>sd = (result - mean) / sd of the material's target; NaN when there is no target or the result is not numeric.</summary>
      public void getQCSD(int? qcmid, int? instid, int rsid, string result, out double sd, out QCDEF def)
      {
         def = DbMap.QueryOne<QCDEF>("SELECT * FROM qcdef WHERE qcdef_qcmid=@p0 AND qcdef_instid=@p1 AND qcdef_rsid=@p2", qcmid, instid, rsid);
         sd = double.NaN;
         if (def != null && def.qcdef_sd.Get() > 0 && double.TryParse(result, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            sd = (value - def.qcdef_mean.Get()) / def.qcdef_sd.Get();
      }

      /// <summary>
      /// The Westgard rules broken by this result and the earlier ones of the same material, instrument and result,
      /// in SD units: sd is this result's distance in SDs from mean (callers pass 0), earlier ones are their stored qccr_sd.
      /// </summary>
      public List<string> getViolationWG(int? qcmid, int? instid, int rsid, double mean, double sd)
      {
         var z = new List<double> { sd - mean };
         var rows = DbMap.Table("SELECT qccr_sd FROM qccresults JOIN qccup ON qcc_id=qccr_qccid WHERE qcc_qcmid=@p0 AND qcc_instid=@p1 AND qccr_rsid=@p2 ORDER BY qccr_dtrun DESC, qccr_id DESC LIMIT 9",
                                qcmid, instid, rsid).Rows.Cast<DataRow>();
         foreach (var row in rows)
            if (double.TryParse(row[0].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && !double.IsNaN(d))
               z.Add(d - mean);
         bool run(int n, Func<double, bool> f) => z.Count >= n && z.Take(n).All(f);
         var broken = new List<string>();
         if (double.IsNaN(sd))
            return broken;
         if (Math.Abs(z[0]) > 2) broken.Add("1-2s");
         if (Math.Abs(z[0]) > 3) broken.Add("1-3s");
         if (run(2, x => x > 2) || run(2, x => x < -2)) broken.Add("2-2s");
         if (z.Count > 1 && z[0] * z[1] < 0 && Math.Abs(z[0]) > 2 && Math.Abs(z[1]) > 2) broken.Add("R-4s");
         if (run(4, x => x > 1) || run(4, x => x < -1)) broken.Add("4-1s");
         if (run(10, x => x > 0) || run(10, x => x < 0)) broken.Add("10x");
         return broken;
      }
   }
}

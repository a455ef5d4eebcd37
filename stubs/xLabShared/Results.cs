// Stand-in for the maker's shared lab-data library: the result dictionary, calculated results and sample locking.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace xLabShared
{
   /// <summary>A result definition (resultstatic row).</summary>
   public class Result
   {
      public string rs_name;
      public int? rs_type;
   }

   /// <summary>An allowed value of an alphabetic result (alpharesults row).</summary>
   public class AlphaResults
   {
      public object ars_id;
      public string ars_desc = string.Empty;
   }

   /// <summary>Lookups in the result dictionary.</summary>
   public class TestHelper
   {
      private static readonly Dictionary<ResultTypes, string> s_codes = new Dictionary<ResultTypes, string>
      {
         { ResultTypes.Numeric, "N" }, { ResultTypes.Calculated, "C" }, { ResultTypes.Alphabetical, "A" }, { ResultTypes.BU, "B" },
         { ResultTypes.NL, "L" }, { ResultTypes.BMP, "M" }, { ResultTypes.Dicom, "D" }, { ResultTypes.Jpg, "J" },
         { ResultTypes.PDF, "P" }, { ResultTypes.Test, "T" }, { ResultTypes.Tiff, "F" }
      };

      public Result resurnResultName(int rsid) => DbMap.QueryOne<Result>("SELECT * FROM resultstatic WHERE rs_id=@p0", rsid);

      /// <summary>The code letter of a ResultTypes value: N numeric, C calculated, A alphabetical ...; empty when unknown.</summary>
      public string returnResultType(int rs_type) => s_codes.TryGetValue((ResultTypes)rs_type, out var code) ? code : string.Empty;

      public List<AlphaResults> returnAlphaResults(int rsid) => DbMap.Query<AlphaResults>("SELECT * FROM alpharesults WHERE ars_rsid=@p0 ORDER BY ars_id", rsid);

      public string returnResultCodeById(int? rsid)
      {
         var table = DbMap.Table("SELECT rs_code FROM resultstatic WHERE rs_id=@p0", rsid);
         return table.Rows.Count > 0 ? table.Rows[0]["rs_code"].ToString() : string.Empty;
      }
   }

   /// <summary>One calculated result: the value, or the error when it could not be computed.</summary>
   public class CALCRESULTS
   {
      public bool isCalculated;
      public int? rsid;
      public string result = string.Empty;
      public string error = string.Empty;
   }

   /// <summary>
   /// Calculated results. A calculations row gives the result id and a formula over other results' codes in
   /// brackets, e.g. "[NA]-[CL]-[CO2]"; the arithmetic is that of DataTable.Compute.
   /// </summary>
   public class Functions
   {
      private class Setup
      {
         public List<KeyValuePair<int, string>> calcs;
         public Dictionary<string, int> codes;
      }

      /// <summary>The calculations whose result the sample holds, and the result codes.</summary>
      public object setupCalculation(Sample s)
      {
         var codes = DbMap.Table("SELECT rs_id, rs_code FROM resultstatic").Rows.Cast<DataRow>()
                          .GroupBy(r => r["rs_code"].ToString().ToUpper()).ToDictionary(g => g.Key, g => (int)g.First().ToInt("rs_id"));
         var calcs = DbMap.Table("SELECT calc_rsid, calc_formula FROM calculations").Rows.Cast<DataRow>()
                          .Select(r => new KeyValuePair<int, string>((int)r.ToInt("calc_rsid"), r["calc_formula"].ToString()))
                          .Where(c => s.resultList.Exists(r => r.r_rsid.Get() == c.Key)).ToList();
         return new Setup { calcs = calcs, codes = codes };
      }

      /// <summary>Computes each calculation of setup whose formula uses result rsid, with the sample's current values.</summary>
      public List<CALCRESULTS> doCalculation(Patient p, Visit v, Sample s, object setup, int rsid)
      {
         var st = (Setup)setup;
         var code = st.codes.FirstOrDefault(c => c.Value == rsid).Key;
         var list = new List<CALCRESULTS>();
         if (code == null)
            return list;
         foreach (var calc in st.calcs.Where(c => c.Value.ToUpper().Contains("[" + code + "]")))
         {
            var cr = new CALCRESULTS { rsid = calc.Key, isCalculated = true };
            try
            {
               var expr = Regex.Replace(calc.Value, @"\[([^\]]+)\]", m => "(" + Operand(st, s, m.Groups[1].Value).ToString("R", CultureInfo.InvariantCulture) + ")");
               var value = Convert.ToDouble(new DataTable().Compute(expr, string.Empty), CultureInfo.InvariantCulture);
               if (double.IsInfinity(value) || double.IsNaN(value))
                  throw new DivideByZeroException();
               cr.result = Math.Round(value, 6).ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
               cr.result = "CNC";
               cr.error = e is DivideByZeroException ? $"{calc.Value}: division by zero" : e.Message;
            }
            list.Add(cr);
         }
         return list;
      }

      /// <summary>The numeric value the sample holds for a result code; throws with the reason when there is none.</summary>
      private static double Operand(Setup st, Sample s, string code)
      {
         var raw = st.codes.TryGetValue(code.ToUpper(), out var id) ? s.resultList.Find(r => r.r_rsid.Get() == id)?.r_raw.Get() : null;
         if (string.IsNullOrEmpty(raw))
            throw new InvalidOperationException($"[{code}] has no value");
         if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
            throw new InvalidOperationException($"[{code}] is not numeric: {raw}");
         return d;
      }
   }

   /// <summary>Who holds a sample lock: yes, this data server while it stores results; LIS, the LIS while a user edits the sample.</summary>
   public enum LockType { yes, LIS }

   /// <summary>active: the lock is held; denied: another holder has the sample; released: given back.</summary>
   public enum LockStatus { denied, active, released }

   /// <summary>A sample lock (locking row; one per sample).</summary>
   public class Locking
   {
      public xField<int?> lock_id = new xField<int?>();
      public xField<int?> lock_sid = new xField<int?>();
      public LockType lock_type;
      public LockStatus lockstatus;
   }

   /// <summary>Sample locks: a sample is held by one lock at a time.</summary>
   public class LockingHelper
   {
      /// <summary>Takes the sample's lock; lockstatus is active when it got it, denied when another holder has it.</summary>
      public Locking lockRecord(int? sid, LockType type)
      {
         var l = new Locking { lock_type = type, lockstatus = LockStatus.denied };
         l.lock_sid.Set(sid);
         if (sid == null)
            return l;
         var db = new MySQLHelper();
         try
         {
            if (db.Execute("INSERT IGNORE INTO locking (lock_sid, lock_type) VALUES (@p0, @p1)", sid, type) == 1)
            {
               l.lock_id.Set((int)db.LastInsertId);
               l.lockstatus = LockStatus.active;
            }
         }
         finally { db.Disconnect(); }
         return l;
      }

      public void releaseLock(Locking l)
      {
         if (l?.lockstatus != LockStatus.active)
            return;
         DbMap.Delete(l, "locking", "lock_id");
         l.lockstatus = LockStatus.released;
      }

      /// <summary>True when the sample is held by a lock of that type.</summary>
      public bool IsLocked(int? sid, LockType type) =>
         DbMap.Table("SELECT lock_id FROM locking WHERE lock_sid=@p0 AND lock_type=@p1", sid, type).Rows.Count > 0;
   }
}

// Stand-in for the maker's lab-data library: reads and saves patients, samples, cups and results.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace xLabShared
{
   /// <summary>Patient, sample, cup and result data access.</summary>
   public class PatientHelper
   {
      private const string ResultsSql = "SELECT results.*, rs_type AS r_type FROM results LEFT JOIN resultstatic ON rs_id = r_rsid ";

      /// <summary>Runs a query; null when it fails.</summary>
      public DataTable genericDtQuery(string query)
      {
         try
         {
            return DbMap.Table(query);
         }
         catch (Exception e)
         {
            xLogger.Instance.logEvnt(xLogger.ErrorType.error, "genericDtQuery", e.Message);
            return null;
         }
      }

      /// <summary>The cup with its result lines, each with its result; null when there is none.</summary>
      public Cup readCup(int cupIdx)
      {
         var cup = DbMap.QueryOne<Cup>("SELECT * FROM cups WHERE cup_idx=@p0", cupIdx);
         if (cup != null)
            LoadLines(cup, DbMap.Query<DResult>(ResultsSql + "WHERE r_sid=@p0 ORDER BY r_id", cup.cup_sid.Get()));
         return cup;
      }

      /// <summary>
      /// The instrument's cup that containerId names (by the instrument's inst_referenceby) and that
      /// still has a pending (C or O) result line; null when there is none.
      /// </summary>
      public Cup readCupByContainer(string containerId, Instrument inst)
      {
         string column = inst.inst_referenceby == WorkstationRefBy.accession ? "s_accno"
                        : inst.inst_referenceby == WorkstationRefBy.worklistid ? "cup_idx" : "cup_id";
         var row = DbMap.Table("SELECT cup_idx FROM cups JOIN samples ON s_id = cup_sid WHERE " + column + "=@p0 AND cup_instrument=@p1 "
                               + "AND EXISTS (SELECT 1 FROM cresults WHERE cr_cup = cup_idx AND cr_rstatus IN ('C','O')) ORDER BY cup_idx LIMIT 1",
                               containerId, inst.inst_id.Get()).Rows.Cast<DataRow>().FirstOrDefault();
         return row == null ? null : readCup(Convert.ToInt32(row["cup_idx"]));
      }

      /// <summary>
      /// The patient of the sample, with that sample in samplist[0] (cups, result lines, results, orders)
      /// and its visit in visits[0]; null when the sample does not exist.
      /// </summary>
      public Patient readBySample(int sid)
      {
         var sample = DbMap.QueryOne<Sample>("SELECT * FROM samples WHERE s_id=@p0", sid);
         if (sample == null)
            return null;
         var patient = DbMap.QueryOne<Patient>("SELECT * FROM patients WHERE pt_id=@p0", sample.s_pid.Get()) ?? new Patient();
         var visit = DbMap.QueryOne<Visit>("SELECT * FROM visits WHERE v_idx=@p0", sample.s_vid.Get()) ?? new Visit();
         visit.samples.Add(sample);
         patient.visits.Add(visit);
         patient.samplist.Add(sample);
         sample.resultList = DbMap.Query<DResult>(ResultsSql + "WHERE r_sid=@p0 ORDER BY r_id", sid);
         foreach (var order in DbMap.Query<Order>("SELECT * FROM orders WHERE o_sid=@p0 ORDER BY o_id", sid))
         {
            order.results = sample.resultList.FindAll(r => r.r_oid.Get() == order.o_id.Get());
            sample.orders.Add(order);
         }
         sample.cuplist = DbMap.Query<Cup>("SELECT * FROM cups WHERE cup_sid=@p0 ORDER BY cup_idx", sid);
         foreach (var cup in sample.cuplist)
            LoadLines(cup, sample.resultList);
         return patient;
      }

      /// <summary>
      /// Loads the cup's lines. A line's result is its cr_rid row, else the sample's result of that
      /// rsid, else a new empty one (added to results), so a line and the sample share one DResult.
      /// </summary>
      private static void LoadLines(Cup cup, List<DResult> results)
      {
         cup.crlist = DbMap.Query<cresults>("SELECT cresults.*, rs_type FROM cresults LEFT JOIN resultstatic ON rs_id = cr_rsid WHERE cr_cup=@p0 ORDER BY cr_id", cup.cup_idx.Get());
         foreach (var cr in cup.crlist)
         {
            cr.resultdata = results.Find(r => cr.cr_rid.Get() != null && r.r_id.Get() == cr.cr_rid.Get())
                            ?? results.Find(r => r.r_rsid.Get() == cr.cr_rsid.Get());
            if (cr.resultdata != null)
               continue;
            cr.resultdata = new DResult { r_type = (ResultTypes)(cr.rs_type.Get() ?? 0) };
            cr.resultdata.r_rsid.Set(cr.cr_rsid.Get());
            cr.resultdata.r_sid.Set(cup.cup_sid.Get());
            results.Add(cr.resultdata);
         }
      }

      /// <summary>
      /// Saves the sample's rows by their eStatus: orders, results, cups and result lines (a deleted
      /// cup takes its lines with it). sampleRow: the samples row is written too.
      /// </summary>
      public void updateSample(Sample s, bool sampleRow)
      {
         if (sampleRow && s.s_id.Get() != null)
            DbMap.Update(s, "samples", "s_id");
         foreach (Order o in s.orders)
            LabRows.Save(o, "orders", "o_id");
         var lines = s.cuplist.SelectMany(c => c.crlist).ToList();
         foreach (var r in s.resultList.Concat(lines.Select(cr => cr.resultdata)).Where(r => r != null).Distinct())
         {
            if (r.r_sid.Get() == null)
               r.r_sid.Set(s.s_id.Get());
            LabRows.Save(r, "results", "r_id");
         }
         foreach (var cup in s.cuplist)
         {
            cup.cup_sid.Set(s.s_id.Get());
            bool deleted = cup.status == eStatus.delete;
            LabRows.Save(cup, "cups", "cup_idx");
            foreach (var cr in cup.crlist)
            {
               cr.cr_cup.Set(cup.cup_idx.Get());
               if (cr.resultdata?.r_id.Get() != null)
                  cr.cr_rid.Set(cr.resultdata.r_id.Get());
               if (deleted)
                  cr.status = eStatus.delete;
               LabRows.Save(cr, "cresults", "cr_id");
            }
         }
      }

      /// <summary>Adds an order for test tsid and a new result (status add) for each result the test orders (testresults).</summary>
      public void addSampleOrder(Sample s, int testId, Instrument inst)
      {
         var order = new Order { status = eStatus.add };
         order.o_sid.Set(s.s_id.Get());
         order.o_tsid.Set(testId);
         order.o_status.Set("C");
         foreach (var r in DbMap.Query<DResult>("SELECT tr_rsid AS r_rsid, rs_type AS r_type FROM testresults LEFT JOIN resultstatic ON rs_id = tr_rsid WHERE tr_tsid=@p0 ORDER BY tr_id", testId))
         {
            if (s.resultList.Exists(x => x.r_rsid.Get() == r.r_rsid.Get()))
               continue;
            r.r_sid.Set(s.s_id.Get());
            r.r_status.Set("C");
            r.r_instid.Set(inst?.inst_id.Get());
            r.status = eStatus.add;
            s.resultList.Add(r);
            order.results.Add(r);
         }
         s.orders.Add(order);
      }

      /// <summary>The next unmatched number: the 'unmatchedno' row of defaults, counted up.</summary>
      public string getNextUnmatchedno()
      {
         var db = new MySQLHelper();
         try
         {
            db.Execute("INSERT INTO defaults (def_name, def_value) VALUES ('unmatchedno', LAST_INSERT_ID(1)) "
                       + "ON DUPLICATE KEY UPDATE def_value = LAST_INSERT_ID(def_value + 1)");
            return db.LastInsertId.ToString();
         }
         finally { db.Disconnect(); }
      }

      public bool accnoExists(string accno) =>
         Convert.ToInt32(DbMap.Table("SELECT COUNT(*) AS n FROM samples WHERE s_accno=@p0", accno).Rows[0]["n"]) > 0;

      /// <summary>Inserts (or updates) the patient; its visits and samples get its pt_id.</summary>
      public void savePatient(Patient p)
      {
         LabRows.Put(p, "patients", "pt_id");
         foreach (var v in p.visits)
            v.v_pid.Set(p.pt_id.Get());
         foreach (var s in p.samplist.Concat(p.visits.SelectMany(v => v.samples)))
            s.s_pid.Set(p.pt_id.Get());
      }

      /// <summary>Inserts (or updates) the visit; its samples get its v_idx and v_pid.</summary>
      public void saveVisit(Visit v)
      {
         LabRows.Put(v, "visits", "v_idx");
         foreach (var s in v.samples)
         {
            s.s_vid.Set(v.v_idx.Get());
            s.s_pid.Set(v.v_pid.Get());
         }
      }

      /// <summary>Inserts (or updates) the sample; its orders, results and cups get its s_id.</summary>
      public void saveSample(Sample s)
      {
         LabRows.Put(s, "samples", "s_id");
         foreach (Order o in s.orders)
            o.o_sid.Set(s.s_id.Get());
         foreach (var r in s.resultList)
            r.r_sid.Set(s.s_id.Get());
         foreach (var c in s.cuplist)
            c.cup_sid.Set(s.s_id.Get());
      }

      /// <summary>Inserts (or updates) the sample's orders; each order's results get its o_id.</summary>
      public void saveOrders(Sample s)
      {
         foreach (Order o in s.orders)
         {
            o.o_sid.Set(s.s_id.Get());
            LabRows.Put(o, "orders", "o_id");
            o.status = eStatus.Unprocessed;
            foreach (var r in o.results)
               r.r_oid.Set(o.o_id.Get());
         }
      }

      /// <summary>
      /// Sets r_range "lo to hi" and r_refflag H, L or "" from the refranges row for the result, the
      /// patient's sex (a row for that sex before one for either) and age in days at collection.
      /// Nothing changes when no row fits; the flag is "" when the value is not a number.
      /// </summary>
      public void updateReferenceRanges(Patient p, Sample s, DResult r)
      {
         var at = s == null || s.s_dtcollected.Get() == DateTime.MinValue ? DateTime.Now : s.s_dtcollected.Get();
         int days = (int)(at - p.pt_dob.Get()).TotalDays;
         var row = DbMap.Table("SELECT rr_lo, rr_hi FROM refranges WHERE rr_rsid=@p0 AND (rr_sex='' OR rr_sex=@p1) AND @p2 BETWEEN rr_agelo AND rr_agehi "
                               + "ORDER BY rr_sex DESC LIMIT 1", r.r_rsid.Get(), p.pt_sex.Get() ?? string.Empty, days).Rows.Cast<DataRow>().FirstOrDefault();
         if (row == null)
            return;
         double lo = Convert.ToDouble(row["rr_lo"]), hi = Convert.ToDouble(row["rr_hi"]);
         r.r_range.Set(lo.ToString(CultureInfo.InvariantCulture) + " to " + hi.ToString(CultureInfo.InvariantCulture));
         string flag = string.Empty;
         if (double.TryParse(r.r_raw.Get(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
            flag = v > hi ? "H" : v < lo ? "L" : string.Empty;
         r.r_refflag.Set(flag);
      }
   }
}

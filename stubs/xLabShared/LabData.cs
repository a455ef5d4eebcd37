// Stand-in for the maker's lab-data library: patients, visits, samples, cups and their results.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace xLabShared
{
   /// <summary>Data type of a result; the ints are resultstatic.rs_type (3 = Calculated, as xwm_QueHandler tests).</summary>
   public enum ResultTypes { Numeric = 0, Alphabetical = 1, Test = 2, Calculated = 3, BU, NL, BMP, Dicom, Jpg, PDF, Tiff }

   /// <summary>Status codes; LabErrException is returned as a negative count.</summary>
   public enum ResultStatus { LabErrException = -1 }

   /// <summary>Workstation system type (workstations.w_type).</summary>
   public enum SystemType { Other = 0, Bs1200 = 1, Coag = 2 }

   /// <summary>Visit type (visits.v_type).</summary>
   public enum VisitType { Normal = 0, Unmatched = 1 }

   /// <summary>A patient row with its visits and samples.</summary>
   public class Patient
   {
      public xField<int?> pt_id = new xField<int?>();
      public xField<string> pt_mrn = new xField<string>();
      public xField<string> pt_lname = new xField<string>();
      public xField<string> pt_fname = new xField<string>();
      public xField<string> pt_mi = new xField<string>();
      public xField<string> pt_sex = new xField<string>();
      public xField<DateTime> pt_dob = new xField<DateTime>();
      public xField<string> pt_ssn = new xField<string>();
      public xField<DateTime> pt_dtcreate = new xField<DateTime>();
      public List<Visit> visits = new List<Visit>();
      public List<Sample> samplist = new List<Sample>();
   }

   /// <summary>A visit row (key v_idx) with its samples.</summary>
   public class Visit
   {
      public xField<int?> v_idx = new xField<int?>();
      public xField<string> v_id = new xField<string>();
      public xField<int?> v_pid = new xField<int?>();
      public xField<int?> v_type = new xField<int?>();
      public List<Sample> samples = new List<Sample>();
   }

   /// <summary>A sample (accession) row with its cups, results and orders.</summary>
   public class Sample
   {
      public xField<int?> s_id = new xField<int?>();
      public xField<int?> s_pid = new xField<int?>();
      public xField<int?> s_vid = new xField<int?>();
      public xField<string> s_accno = new xField<string>();
      public xField<string> s_status = new xField<string>();
      public xField<DateTime> s_dtcollected = new xField<DateTime>();
      public xField<DateTime> s_dtreceived = new xField<DateTime>();
      public xField<DateTime> s_dtordered = new xField<DateTime>();
      public xField<DateTime> s_dtcreate = new xField<DateTime>();
      public xField<bool> s_reviewed = new xField<bool>();
      public xField<int?> s_orderlocation = new xField<int?>();
      public List<Cup> cuplist = new List<Cup>();
      public List<DResult> resultList = new List<DResult>();
      /// <summary>The sample's order rows.</summary>
      public List<object> orders = new List<object>();
   }

   /// <summary>An order row; its results are the DResults addSampleOrder made for it.</summary>
   internal class Order
   {
      public xField<int?> o_id = new xField<int?>();
      public xField<int?> o_sid = new xField<int?>();
      public xField<int?> o_tsid = new xField<int?>();
      public xField<string> o_status = new xField<string>();
      public xField<bool> o_reviewed = new xField<bool>();
      public eStatus status;
      public List<DResult> results = new List<DResult>();
   }

   /// <summary>A cup (container) of a sample on an instrument, with its result lines.</summary>
   public class Cup
   {
      public xField<int?> cup_idx = new xField<int?>();
      public xField<string> cup_id = new xField<string>();
      public xField<int?> cup_sid = new xField<int?>();
      public xField<int?> cup_wid = new xField<int?>();
      public xField<int?> cup_instrument = new xField<int?>();
      public xField<string> cup_status = new xField<string>();
      public List<cresults> crlist = new List<cresults>();
      public eStatus status;
   }

   /// <summary>A result line of a cup, linked to its results row (resultdata); rs_type comes from resultstatic.</summary>
   public class cresults
   {
      public xField<int?> cr_id = new xField<int?>();
      public xField<int?> cr_cup = new xField<int?>();
      public xField<int?> cr_rid = new xField<int?>();
      public xField<int?> cr_rsid = new xField<int?>();
      public xField<string> cr_rstatus = new xField<string>();
      public xField<DateTime> cr_dtdwn = new xField<DateTime>();
      public xField<string> cr_raw = new xField<string>();
      public xField<string> cr_comment = new xField<string>();
      public xField<string> cr_resflag = new xField<string>();
      public xField<string> cr_refrng = new xField<string>();
      public xField<string> cr_units = new xField<string>();
      public xField<int?> rs_type = new xField<int?>();
      public DResult resultdata = new DResult();
      public eStatus status;

      public cresults()
      {
      }

      /// <summary>A new row with copyFrom's values but no ids, and a new copy of its result; both to be added.</summary>
      public cresults(cresults copyFrom)
      {
         LabRows.CopyColumns(copyFrom, this, "cr_id", "cr_rid");
         resultdata = new DResult();
         if (copyFrom.resultdata != null)
         {
            LabRows.CopyColumns(copyFrom.resultdata, resultdata, "r_id");
            resultdata.r_type = copyFrom.resultdata.r_type;
         }
         resultdata.status = eStatus.add;
         status = eStatus.add;
      }
   }

   /// <summary>A results row: one value of one result (r_rsid) of a sample.</summary>
   public class DResult
   {
      public xField<int?> r_id = new xField<int?>();
      public xField<int?> r_sid = new xField<int?>();
      public xField<int?> r_oid = new xField<int?>();
      public xField<int?> r_rsid = new xField<int?>();
      public xFieldObj<string> r_raw = new xFieldObj<string>();
      public xField<string> r_status = new xField<string>();
      public xField<DateTime> r_dtresultin = new xField<DateTime>();
      public xField<string> r_resultinfrom = new xField<string>();
      public xField<int?> r_instid = new xField<int?>();
      public xField<int?> r_resultinby = new xField<int?>();
      public xField<string> r_comment = new xField<string>();
      public xField<string> r_refflag = new xField<string>();
      public xField<string> r_range = new xField<string>();
      public xField<string> r_units = new xField<string>();
      public ResultTypes r_type;
      public eStatus status;
   }

   /// <summary>Reflection helpers over the xField columns of an entity.</summary>
   internal static class LabRows
   {
      private static IEnumerable<FieldInfo> Columns(Type t)
      {
         foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Instance))
            if (f.FieldType.IsGenericType && typeof(xField<>).MakeGenericType(f.FieldType.GetGenericArguments()).IsAssignableFrom(f.FieldType))
               yield return f;
      }

      private static object Get(FieldInfo f, object o) => f.FieldType.GetMethod("Get").Invoke(f.GetValue(o), null);

      /// <summary>Sets column name of entity to value (converted); false when there is no such column.</summary>
      public static bool SetColumn(object entity, string name, object value)
      {
         var f = entity.GetType().GetField(name);
         if (f == null || !f.FieldType.IsGenericType)
            return false;
         var t = f.FieldType.GetGenericArguments()[0];
         f.FieldType.GetMethod("Set", new[] { t }).Invoke(f.GetValue(entity), new[] { DbMap.Convert(value, t) });
         return true;
      }

      /// <summary>Copies every column value from one entity to another of its type, except skip.</summary>
      public static void CopyColumns(object from, object to, params string[] skip)
      {
         foreach (var f in Columns(from.GetType()))
            if (Array.IndexOf(skip, f.Name) < 0)
               SetColumn(to, f.Name, Get(f, from));
      }

      /// <summary>Every string column still null becomes empty.</summary>
      public static void EmptyStrings(object entity)
      {
         foreach (var f in Columns(entity.GetType()))
            if (f.FieldType.GetGenericArguments()[0] == typeof(string) && Get(f, entity) == null)
               SetColumn(entity, f.Name, string.Empty);
      }

      /// <summary>The key column's value, or null when it is empty or 0.</summary>
      public static object Key(object entity, string key)
      {
         var v = Get(entity.GetType().GetField(key), entity);
         return v == null || (v is int i && i == 0) ? null : v;
      }

      /// <summary>Saves by status, where an add of a row that already has its key updates that row.</summary>
      public static void Save(object entity, string table, string key)
      {
         var st = entity.GetType().GetField("status");
         if ((eStatus)st.GetValue(entity) == eStatus.add && Key(entity, key) != null)
            st.SetValue(entity, eStatus.edit);
         DbMap.Save(entity, table, key);
      }

      /// <summary>Inserts the row when its key is empty (the key is read back), else updates it.</summary>
      public static void Put(object entity, string table, string key)
      {
         if (Key(entity, key) == null)
            DbMap.Insert(entity, table, key);
         else
            DbMap.Update(entity, table, key);
      }
   }
}

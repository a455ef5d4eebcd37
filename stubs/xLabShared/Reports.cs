// Stand-in for the maker's shared lab-data library: e-mail settings, system parameters and the plain-text report renderer.
using System;
using System.Linq;
using System.Text;

namespace xLabShared
{
   /// <summary>Bit flags of eMail.email_attributes.</summary>
   [Flags]
   public enum email_attributes { EA_FINAL = 1, EA_INTERIM = 2 }

   /// <summary>The e-mail settings row (table email) with its output device.</summary>
   public class eMail
   {
      public xField<int?> email_devid = new xField<int?>();
      public xField<bool> email_auto = new xField<bool>();
      public xField<int?> email_attributes = new xField<int?>();
      public xField<DateTime> email_dt = new xField<DateTime>();
      public xDevice device;
   }

   public class eMailHelper
   {
      /// <summary>The e-mail settings row with its device; null when there is none.</summary>
      public eMail readEmail()
      {
         var em = DbMap.QueryOne<eMail>("SELECT * FROM email LIMIT 1");
         if (em != null)
            em.device = DbMap.QueryOne<xDevice>("SELECT * FROM devices WHERE dev_id=@p0", em.email_devid.Get());
         return em;
      }
   }

   /// <summary>One system parameter row (table sysparms).</summary>
   public class Parms
   {
      public xField<string> sys_name = new xField<string>();
      public xField<bool> sys_bool = new xField<bool>();
   }

   /// <summary>Reads the system parameters.</summary>
   public class SysParms
   {
      public static SysParms Instance { get; } = new SysParms();
      public string SysReportReview = "SysReportReview";

      /// <summary>The parameter named name, or null.</summary>
      public Parms getParms(string name) => DbMap.QueryOne<Parms>("SELECT * FROM sysparms WHERE sys_name=@p0", name);
   }

   public class DateTimeHandler
   {
      public string ReturnCurrentDataTime() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
   }

   /// <summary>Report kind or channel.</summary>
   public enum RReportType { EMAIL, PRINT, FAX, Final, Interim }

   /// <summary>What building a web-portal report found.</summary>
   public enum WebPortalReportStatus { WPRS_Add, WPRS_NoPatient, WPRS_Invoiced, WPRS_Deleted, WPRS_NoTest }

   /// <summary>A web-portal report: the sample, its status and the report text.</summary>
   public class ApiObj
   {
      public WebPortalReportStatus status;
      public int sid;
      public xPortalClient webClient;
      public string report;
   }

   /// <summary>Renderer stand-in: a plain-text report of the patient, the sample and its verified results.</summary>
   public class RenderReport
   {
      /// <summary>The report text; empty when the sample has no verified result.</summary>
      public string Render(Patient p, RReportType type, bool interim)
      {
         var s = p.samplist[0];
         var results = s.resultList.Where(r => r.r_status.Get() == "V").ToList();
         if (results.Count == 0)
            return string.Empty;
         var th = new TestHelper();
         var sb = new StringBuilder();
         sb.AppendLine($"{(interim ? "INTERIM" : "FINAL")} REPORT ({type})");
         sb.AppendLine($"Patient: {p.pt_lname}, {p.pt_fname}  MRN: {p.pt_mrn}  DOB: {p.pt_dob.Get():yyyy-MM-dd}  Sex: {p.pt_sex}");
         sb.AppendLine($"Sample: {s.s_accno}  Collected: {s.s_dtcollected.Get():yyyy-MM-dd HH:mm}  Status: {s.s_status}");
         foreach (var r in results)
            sb.AppendLine($"{th.returnResultCodeById(r.r_rsid.Get()),-12}{r.r_raw,-12}{r.r_units,-10}{r.r_range,-14}{r.r_refflag}");
         return sb.ToString();
      }
   }
}

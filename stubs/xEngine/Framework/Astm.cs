// Stand-in for the maker's xEngine framework: the ASTM E1394 record model, its parser and its writer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace xEngine.Framework
{
   /// <summary>A repeat list of the ASTM model.</summary>
   public class xAstmSerializableList<T> : List<T>
   {
   }

   /// <summary>Universal test id (^^^code): the 4th component is the local test code.</summary>
   public class xAstmTestInfo
   {
      public string c04_TestCode = string.Empty;
   }

   /// <summary>P field 6, the patient name.</summary>
   public class xAstmPatientName
   {
      public string c01_LastName = string.Empty;
      public string c02_FirstName = string.Empty;
      public string c03_Initial = string.Empty;
   }

   /// <summary>One reference range, written "lo-hi" (E1394 R field 6).</summary>
   public class xAstmRange
   {
      public string c01_Lo = string.Empty;
      public string c01_Hi = string.Empty;
   }

   /// <summary>C record: field 4 is code^text.</summary>
   public class xAstmComment
   {
      public string f04c2_CommentText = string.Empty;
   }

   /// <summary>R record with the C records that follow it.</summary>
   public class xAstmResult
   {
      public xAstmSerializableList<xAstmTestInfo> f03_TestIds = new xAstmSerializableList<xAstmTestInfo>();
      public List<string> f04_ResulValues = new List<string>();
      public string f05_Units = string.Empty;
      public List<xAstmRange> f06_ReferenceRanges = new List<xAstmRange>();
      public List<string> f07_ResultAbnormal = new List<string>();
      public string f09_ResultStatus = string.Empty;
      public DateTime f12_StartedTimestamp = DateTime.MinValue;
      public DateTime f13_CompletedTimestamp = DateTime.MinValue;
      public List<xAstmComment> Comments = new List<xAstmComment>();
   }

   /// <summary>O record with its results.</summary>
   public class xAstmOrder
   {
      public List<string> f03_SpecimenIds = new List<string>();
      public xAstmSerializableList<xAstmTestInfo> f05_TestIds = new xAstmSerializableList<xAstmTestInfo>();
      public DateTime f08_SpecimenCollectionTimestamp = DateTime.MinValue;
      public DateTime f23_ResultsReportTimestamp = DateTime.MinValue;
      public List<xAstmResult> Results = new List<xAstmResult>();
   }

   /// <summary>P record with its orders.</summary>
   public class xAstmPatient
   {
      public string f04_LabId = string.Empty;
      public string f05_SSN = string.Empty;
      public xAstmPatientName f06_Patient = new xAstmPatientName();
      public DateTime f08_DOB = DateTime.MinValue;
      public string f09_Sex = string.Empty;
      /// <summary>Field 36: the first field past E1394's 35 P fields, a vendor extension (QC types 10/11/12, patient 00).</summary>
      public string f36x_PatientType = string.Empty;
      public List<xAstmOrder> Orders = new List<xAstmOrder>();
   }

   /// <summary>H record: the patients of the message.</summary>
   public class xAstmHeader
   {
      public List<xAstmPatient> Patients = new List<xAstmPatient>();
   }

   /// <summary>Parses ASTM E1394 text (records split by CR/LF, fields |, repeats \, components ^, escape &amp;) and writes it.</summary>
   public class xAstmStorage
   {
      private static readonly string[] s_formats = { "yyyyMMddHHmmss", "yyyyMMddHHmm", "yyyyMMdd" };
      private char m_field = '|', m_repeat = '\\', m_comp = '^', m_esc = '&';

      public xAstmHeader Header = new xAstmHeader();

      /// <summary>Parses the buffer's payload (UTF-8, from Offset); clear starts from an empty Header, else the patients are added.
      /// False when it is empty, does not start with an H record or holds a record type other than H, P, O, R, C, L.</summary>
      public bool Deserialize(PacketBuffer buffer, bool clear)
      {
         var text = Encoding.UTF8.GetString(buffer.Data, buffer.Offset, buffer.Data.Length - buffer.Offset);
         var records = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(r => r.Trim('\x02', '\x03', '\x04', '\x05', ' ')).Where(r => r.Length > 0).ToList();
         if (records.Count == 0 || records[0][0] != 'H' || records[0].Length < 5)
            return false;
         m_field = records[0][1]; m_repeat = records[0][2]; m_comp = records[0][3]; m_esc = records[0][4];
         var header = new xAstmHeader();
         xAstmPatient pat = null; xAstmOrder ord = null; xAstmResult res = null;
         foreach (var f in records.Skip(1).Select(r => r.Split(m_field)))
         {
            switch (f[0])
            {
               case "P":
                  pat = new xAstmPatient { f04_LabId = F(f, 4), f05_SSN = F(f, 5), f08_DOB = Date(F(f, 8)), f09_Sex = F(f, 9), f36x_PatientType = F(f, 36) };
                  pat.f06_Patient = new xAstmPatientName { c01_LastName = C(F(f, 6), 1), c02_FirstName = C(F(f, 6), 2), c03_Initial = C(F(f, 6), 3) };
                  header.Patients.Add(pat);
                  ord = null; res = null;
                  break;
               case "O":
                  if (pat == null)
                     return false;
                  ord = new xAstmOrder { f03_SpecimenIds = Rep(F(f, 3), true), f05_TestIds = Tests(F(f, 5)), f08_SpecimenCollectionTimestamp = Date(F(f, 8)), f23_ResultsReportTimestamp = Date(F(f, 23)) };
                  pat.Orders.Add(ord);
                  res = null;
                  break;
               case "R":
                  if (ord == null)
                     return false;
                  res = new xAstmResult
                  {
                     f03_TestIds = Tests(F(f, 3)), f04_ResulValues = Rep(F(f, 4), true), f05_Units = Esc(F(f, 5), false),
                     f06_ReferenceRanges = Rep(F(f, 6), false).Select(Range).ToList(), f07_ResultAbnormal = Rep(F(f, 7), false),
                     f09_ResultStatus = F(f, 9), f12_StartedTimestamp = Date(F(f, 12)), f13_CompletedTimestamp = Date(F(f, 13))
                  };
                  ord.Results.Add(res);
                  break;
               case "C":
                  res?.Comments.Add(new xAstmComment { f04c2_CommentText = C(F(f, 4), 2) });
                  break;
               case "H":
               case "L":
                  break;
               default:
                  return false;
            }
         }
         if (clear)
            Header = header;
         else
            Header.Patients.AddRange(header.Patients);
         return true;
      }

      /// <summary>The model as ASTM text: H, then P per patient, O per order, R per result, C per comment, and L; CR ends each record.</summary>
      public string Serialize()
      {
         m_field = '|'; m_repeat = '\\'; m_comp = '^'; m_esc = '&';
         var sb = new StringBuilder("H|\\^&\r");
         int np = 0;
         foreach (var p in Header.Patients)
         {
            var name = string.Join("^", Esc(p.f06_Patient.c01_LastName, true), Esc(p.f06_Patient.c02_FirstName, true), Esc(p.f06_Patient.c03_Initial, true)).TrimEnd('^');
            Rec(sb, "P", ++np, (4, Esc(p.f04_LabId, true)), (5, Esc(p.f05_SSN, true)), (6, name), (8, Date(p.f08_DOB, "yyyyMMdd")), (9, p.f09_Sex), (36, p.f36x_PatientType));
            int no = 0;
            foreach (var o in p.Orders)
            {
               Rec(sb, "O", ++no, (3, Join(o.f03_SpecimenIds)), (5, Tests(o.f05_TestIds)), (8, Date(o.f08_SpecimenCollectionTimestamp)), (23, Date(o.f23_ResultsReportTimestamp)));
               int nr = 0;
               foreach (var r in o.Results)
               {
                  Rec(sb, "R", ++nr, (3, Tests(r.f03_TestIds)), (4, Join(r.f04_ResulValues)), (5, Esc(r.f05_Units, true)),
                      (6, Join(r.f06_ReferenceRanges.Select(g => g.c01_Lo + "-" + g.c01_Hi))), (7, Join(r.f07_ResultAbnormal)), (9, r.f09_ResultStatus),
                      (12, Date(r.f12_StartedTimestamp)), (13, Date(r.f13_CompletedTimestamp)));
                  int nc = 0;
                  foreach (var c in r.Comments)
                     Rec(sb, "C", ++nc, (4, "^" + Esc(c.f04c2_CommentText, true)));
               }
            }
         }
         return sb.Append("L|1|N\r").ToString();
      }

      /// <summary>Field n (1-based, the record type being field 1), or empty.</summary>
      private static string F(string[] f, int n) => n <= f.Length ? f[n - 1] : string.Empty;

      private string C(string field, int n)
      {
         var c = field.Split(m_comp);
         return n <= c.Length ? Esc(c[n - 1], false) : string.Empty;
      }

      /// <summary>The repeats of a field; an empty field gives one "" when keepEmpty, else none.</summary>
      private List<string> Rep(string field, bool keepEmpty) =>
         field.Length == 0 && !keepEmpty ? new List<string>() : field.Split(m_repeat).Select(r => Esc(r, false)).ToList();

      private xAstmSerializableList<xAstmTestInfo> Tests(string field)
      {
         var list = new xAstmSerializableList<xAstmTestInfo>();
         list.AddRange(field.Split(m_repeat).Select(t => new xAstmTestInfo { c04_TestCode = C(t, 4) }));
         return list;
      }

      /// <summary>"lo-hi"; a leading minus belongs to lo.</summary>
      private static xAstmRange Range(string r)
      {
         int dash = r.IndexOf('-', Math.Min(1, r.Length));
         return dash < 0 ? new xAstmRange { c01_Lo = r } : new xAstmRange { c01_Lo = r.Substring(0, dash).Trim(), c01_Hi = r.Substring(dash + 1).Trim() };
      }

      private static DateTime Date(string v) =>
         DateTime.TryParseExact(v, s_formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.MinValue;

      private static string Date(DateTime d, string format = "yyyyMMddHHmmss") => d == DateTime.MinValue ? string.Empty : d.ToString(format, CultureInfo.InvariantCulture);

      /// <summary>Escapes (write) or unescapes (read) the delimiters: &amp;F&amp; field, &amp;S&amp; component, &amp;R&amp; repeat, &amp;E&amp; escape.</summary>
      private string Esc(string v, bool write)
      {
         var pairs = new[] { (m_field, 'F'), (m_comp, 'S'), (m_repeat, 'R') };
         if (write)
            return pairs.Aggregate((v ?? string.Empty).Replace(m_esc.ToString(), $"{m_esc}E{m_esc}"), (s, p) => s.Replace(p.Item1.ToString(), $"{m_esc}{p.Item2}{m_esc}"));
         return pairs.Aggregate(v, (s, p) => s.Replace($"{m_esc}{p.Item2}{m_esc}", p.Item1.ToString())).Replace($"{m_esc}E{m_esc}", m_esc.ToString());
      }

      private string Join(IEnumerable<string> values) => string.Join(m_repeat.ToString(), values.Select(v => Esc(v, true)));

      private string Tests(IEnumerable<xAstmTestInfo> tests) => string.Join(m_repeat.ToString(), tests.Select(t => "^^^" + Esc(t.c04_TestCode, true)));

      private static void Rec(StringBuilder sb, string type, int seq, params (int n, string v)[] fields)
      {
         var f = new string[fields.Max(x => x.n)];
         f[0] = type; f[1] = seq.ToString();
         foreach (var x in fields)
            f[x.n - 1] = x.v;
         sb.Append(string.Join("|", f).TrimEnd('|')).Append('\r');
      }
   }
}

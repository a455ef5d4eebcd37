// Stand-in for the maker's lab-data library: the event logger and the defaults for new records.
using System;
using System.Collections.Generic;
using System.IO;

namespace xLabShared
{
   /// <summary>Event/error log, written to a file or to the eventlog table as logTo says.</summary>
   public class xLogger
   {
      public enum logOutput { file, database }

      public enum ErrorType { error, warning, info }

      public static xLogger Instance { get; } = new xLogger();

      public logOutput logTo = logOutput.file;

      private readonly object m_lock = new object();

      private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor", "xDataServer", "xLogger.log");

      public void logEvnt(ErrorType type, string source, string message) => Write(type, source, string.Empty, message);

      public void logerror(string category, ErrorType type, string title, string message) => Write(type, category, title, message);

      /// <summary>A failure to log is swallowed: logging never stops the caller.</summary>
      private void Write(ErrorType type, string source, string title, string message)
      {
         try
         {
            if (logTo == logOutput.database)
            {
               DbMap.Execute("INSERT INTO eventlog (ev_dt, ev_type, ev_source, ev_title, ev_message) VALUES (@p0,@p1,@p2,@p3,@p4)",
                             DateTime.Now, type, source, title, message);
               return;
            }
            lock (m_lock)
            {
               Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
               File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {type} {source} {title}: {message}{Environment.NewLine}");
            }
         }
         catch (Exception)
         {
         }
      }
   }

   /// <summary>
   /// Defaults for new patients, visits and samples: string columns start empty, then each defaults
   /// row whose def_name is a column of the record sets that column to def_value.
   /// </summary>
   public class Defaults
   {
      public static Defaults Instance { get; } = new Defaults();

      private Dictionary<string, string> m_values;

      public void refreshDefaults()
      {
         var values = new Dictionary<string, string>();
         try
         {
            foreach (System.Data.DataRow row in DbMap.Table("SELECT def_name, def_value FROM defaults").Rows)
               values[row["def_name"].ToString()] = row["def_value"] as string;
         }
         catch (Exception)
         {
            // no table or no database: the plain values only
         }
         m_values = values;
      }

      public void setDefaultsPatient(Patient p) => Apply(p);

      public void setDefaultsVisit(Visit v) => Apply(v);

      public void setDefaultsSample(Sample s) => Apply(s);

      private void Apply(object entity)
      {
         if (m_values == null)
            refreshDefaults();
         LabRows.EmptyStrings(entity);
         foreach (var kv in m_values)
            LabRows.SetColumn(entity, kv.Key, kv.Value);
      }
   }
}

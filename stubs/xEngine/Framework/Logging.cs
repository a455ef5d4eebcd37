// Stand-in for the maker's xEngine framework library: logging, settings and worker threads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace xEngine.Framework
{
   /// <summary>Log levels, from the most to the least important.</summary>
   public enum LL { None, Error, Warning, Info, Debug, Debug1, Debug2, Debug3, Debug4, Max }

   /// <summary>What a Logger asks of its owner: the log file's name, its folder and the highest level written.</summary>
   public interface IProvideLoggerContext
   {
      string CallerName { get; }
      string LogDirectory { get; }
      LL MaxLogLevel { get; }
   }

   /// <summary>
   /// Writes to CommonApplicationData\TorsaLor\LogDirectory\CallerName.log. A line is written when its
   /// level is at or below the context's MaxLogLevel; the optional callback gets each written line.
   /// </summary>
   public class Logger
   {
      private static readonly object s_lock = new object();
      private readonly IProvideLoggerContext m_context;
      private readonly Action<string> m_logged;

      public Logger(IProvideLoggerContext context, Action<string> logged = null)
      {
         m_context = context;
         m_logged = logged;
      }

      public void Error(string msg, params object[] args) => Write(LL.Error, msg, args);
      public void Warning(string msg, params object[] args) => Write(LL.Warning, msg, args);
      public void Info(string msg, params object[] args) => Write(LL.Info, msg, args);
      public void Debug(string msg, params object[] args) => Write(LL.Debug, msg, args);
      public void Debug1(string msg, params object[] args) => Write(LL.Debug1, msg, args);
      public void Debug2(string msg, params object[] args) => Write(LL.Debug2, msg, args);
      public void Debug3(string msg, params object[] args) => Write(LL.Debug3, msg, args);
      public void Debug4(string msg, params object[] args) => Write(LL.Debug4, msg, args);

      private void Write(LL level, string msg, object[] args)
      {
         if (level > m_context.MaxLogLevel)
            return;
         if (args != null && args.Length > 0)
         {
            try { msg = string.Format(msg, args); }
            catch (FormatException) { }
         }
         var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {msg}";
         var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor", m_context.LogDirectory);
         lock (s_lock)
         {
            try
            {
               Directory.CreateDirectory(folder);
               File.AppendAllText(Path.Combine(folder, m_context.CallerName + ".log"), line + Environment.NewLine);
            }
            catch (Exception except_)
            {
               Console.Error.WriteLine(line + " (log file: " + except_.Message + ")");
            }
         }
         m_logged?.Invoke(line);
      }
   }

   /// <summary>Settings by name. Add replaces the value of a key that is already there.</summary>
   public class xParamDictionary : Dictionary<string, string>
   {
      public new void Add(string key, string value) => this[key] = value;

      public string ParamString(string key, string defaultValue) =>
         TryGetValue(key, out var value) && value != null ? value : defaultValue;

      public int ParamInt(string key, string defaultValue) =>
         int.TryParse(ParamString(key, defaultValue), out var value) ? value : int.Parse(defaultValue);

      public bool ParamBool(string key, string defaultValue)
      {
         var value = ParamString(key, defaultValue).Trim();
         return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("yes", StringComparison.OrdinalIgnoreCase);
      }

      public LL GetLogLevel(string key, LL defaultLevel = LL.Max) =>
         Enum.TryParse(ParamString(key, string.Empty), out LL level) ? level : defaultLevel;
   }

   /// <summary>A worker thread: its proc gets an exit event that Stop sets.</summary>
   public class ThreadProcImpl
   {
      private readonly ManualResetEvent m_exit = new ManualResetEvent(false);
      private Thread m_thread;

      public static ThreadProcImpl CreateThread(Action<ManualResetEvent> threadProc)
      {
         var impl = new ThreadProcImpl();
         impl.m_thread = new Thread(() =>
         {
            try { threadProc(impl.m_exit); }
            catch (Exception except_) { Console.Error.WriteLine($"Thread {threadProc.Method.Name} ended: {except_}"); }
         }) { IsBackground = true, Name = threadProc.Method.Name };
         impl.m_thread.Start();
         return impl;
      }

      public void Stop() => m_exit.Set();

      public void WaitForExit(int timeoutMs)
      {
         if (timeoutMs < 0) m_thread.Join();
         else m_thread.Join(timeoutMs);
      }
   }

   /// <summary>One value shared between threads under a lock.</summary>
   public class VarMutex<T>
   {
      private readonly object m_lock = new object();
      private T m_value;

      public T Value
      {
         get { lock (m_lock) return m_value; }
         set { lock (m_lock) m_value = value; }
      }
   }

   public enum kvDeviceType { unknown, astm, reflab, hl7_adt, hl7_reflab, hl7_notify, DT_Host }

   public enum kvKey { GUID, UID, Client, DataServerRemote, FaxNumber, DictKey_WebPortalClients }

   public enum kvStatusCode { Info, Warning, Error }

   public enum kvDictOperation { ADD_UPDATE }
}

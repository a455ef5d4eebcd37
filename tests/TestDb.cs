/*
 * Test helpers for database tests. Reset rebuilds the test database from the solution's schema
 * script, then points readXML at it, so later DbMap calls through Exec and Query reach the fresh
 * tables. WaitFor polls a condition with a time limit, and RunUntil uses it to run a worker loop
 * on a thread and then stop it.
 */
using System;
using System.Data;
using System.IO;
using System.Threading;
using xEngine.Framework;
using xLabShared;
using Xunit;

namespace Tests
{
   /// <summary>
   /// Tests in the "db" collection run one at a time because each Reset drops and recreates the
   /// same database.
   /// </summary>
   [CollectionDefinition("db", DisableParallelization = true)]
   public class DbCollection { }

   /// <summary>Points readXML at the test database (XDS_TEST_DB, default xdstest) and loads the schema afresh.</summary>
   public static class TestDb
   {
      public static string Root
      {
         get
         {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "xDataServer.sln")))
               dir = Path.GetDirectoryName(dir);
            return dir;
         }
      }

      public static void Reset()
      {
         var x = readXML.Instance;
         x.server = "localhost"; x.port = "3306"; x.user = "xds"; x.password = "xds"; x.database = "";
         var name = Environment.GetEnvironmentVariable("XDS_TEST_DB") ?? "xdstest";
         var schema = File.ReadAllText(Path.Combine(Root, "DataServer", "xDataServer.sql"));
         var db = new MySQLHelper();
         try
         {
            db.Execute($"DROP DATABASE IF EXISTS {name}; CREATE DATABASE {name}; USE {name};");
            db.Execute(schema);
         }
         finally { db.Disconnect(); }
         // The database name is set only after the schema loads; until then it stays empty.
         x.database = name;
      }

      public static int Exec(string sql, params object[] args) => DbMap.Execute(sql, args);

      public static DataTable Query(string sql, params object[] args) => DbMap.Table(sql, args);

      /// <summary>Waits until done() or ms have passed.</summary>
      public static void WaitFor(Func<bool> done, int ms = 10000)
      {
         // Polls every 20 ms and returns quietly on timeout, so callers must check the outcome
         // themselves.
         for (var until = DateTime.Now.AddMilliseconds(ms); !done() && DateTime.Now < until;)
            Thread.Sleep(20);
      }

      /// <summary>Runs a worker loop on its own thread until done() or ms have passed, then stops it.</summary>
      public static void RunUntil(Action<ManualResetEvent> loop, Func<bool> done, int ms = 10000)
      {
         var t = ThreadProcImpl.CreateThread(loop);
         WaitFor(done, ms);
         // The thread is stopped whether or not done() became true.
         t.Stop();
         t.WaitForExit(-1);
      }
   }
}

/*
 * Exercises the service's start, stop and error paths against real settings and Application.id
 * files in the program's data directory. It calls the non-public OnStart, OnStop and Main by
 * reflection, or runs the assembly under mono-service to observe its exit code. The constructor
 * saves the text of both files and Dispose restores it, deleting any file that was absent before,
 * so each test may rewrite them freely. Outcomes are read from DataServer.log and from whether the
 * configured port accepts connections.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using DataServer;
using xEngine.Framework;
using Xunit;

namespace Tests
{
   /// <summary>The service's start and its error paths, with the settings where the program reads them.</summary>
   [Collection("db")]
   public class StartupTests : IDisposable
   {
      static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor", "xDataServer");
      static readonly string Settings = Path.Combine(Dir, "xDataServer.xml"), AppId = Path.Combine(Dir, "Application.id");
      /// <summary>
      /// A null value marks a file that did not exist before the test, which Restore then deletes.
      /// </summary>
      readonly string m_savedSettings, m_savedAppId;

      public StartupTests()
      {
         Directory.CreateDirectory(Dir);
         m_savedSettings = File.Exists(Settings) ? File.ReadAllText(Settings) : null;
         m_savedAppId = File.Exists(AppId) ? File.ReadAllText(AppId) : null;
      }

      public void Dispose()
      {
         Restore(Settings, m_savedSettings);
         Restore(AppId, m_savedAppId);
      }

      static void Restore(string path, string text)
      {
         if (text == null) File.Delete(path); else File.WriteAllText(path, text);
      }

      static int FreePort()
      {
         var l = new TcpListener(IPAddress.Loopback, 0);
         l.Start();
         var port = ((IPEndPoint)l.LocalEndpoint).Port;
         l.Stop();
         return port;
      }

      /// <summary>
      /// Sets every worker period to 200 and the database to a local xdstest instance; dbPort lets
      /// a test aim the database at a port where nothing listens.
      /// </summary>
      static void WriteSettings(int dsport, string dbPort = "3306") =>
         File.WriteAllText(Settings, $@"<xDataServer><ds><dsport>{dsport}</dsport><loglevel>Max</loglevel><dsqueue_period>200</dsqueue_period>
<download_period>200</download_period><email_period>200</email_period><report_period>200</report_period><fax_period>200</fax_period>
<que_period>200</que_period></ds><db><server>localhost</server><port>{dbPort}</port><database>xdstest</database><user>xds</user><password>xds</password></db></xDataServer>");

      static xDataServer Start(bool fService = true)
      {
         // OnStart is found with NonPublic binding and invoked with an empty argument array; the
         // error-path tests expect it to return normally and check the log and port instead.
         var ds = new xDataServer(new string[0], new CommandLineOptions(), fService);
         typeof(xDataServer).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ds, new object[] { new string[0] });
         return ds;
      }

      static string Log()
      {
         // ReadWrite sharing lets the log be read while the service's logger still holds it open.
         using (var s = new FileStream(Path.Combine(Dir, "DataServer.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            return new StreamReader(s).ReadToEnd();
      }

      static bool Accepts(int port)
      {
         // A refused connection throws SocketException, which counts as not listening.
         try { using (var c = new TcpClient()) { c.Connect(IPAddress.Loopback, port); return c.Connected; } }
         catch (SocketException) { return false; }
      }

      [Fact]
      public void StartBindsThePortResetsProcessingRowsAndStopsEveryWorker()
      {
         TestDb.Reset();
         // A row left in Processing, which the start is expected to reset to completed.
         TestDb.Exec("INSERT INTO dsqueue (dsq_uid, dsq_status) VALUES (@p0, @p1)", Guid.NewGuid().ToString("B"), (int)xLabShared.DSQStatus.Processing);
         var port = FreePort();
         WriteSettings(port);
         // The host worker has a period of its own: no fax period stops it.
         File.WriteAllText(Settings, File.ReadAllText(Settings).Replace("<fax_period>200", "<fax_period>0"));
         File.WriteAllText(AppId, Guid.NewGuid().ToString("B"));
         // The log is emptied so the Contains checks see only this start's lines.
         File.WriteAllText(Path.Combine(Dir, "DataServer.log"), string.Empty);

         var ds = Start();
         Assert.True(Accepts(port));
         Assert.Contains("Faxing Thread skipped.", Log());
         Assert.Contains("Starting Host Thread, Period: 5000", Log());
         Assert.Equal((int)xLabShared.DSQStatus.completed, Convert.ToInt32(TestDb.Query("SELECT dsq_status FROM dsqueue").Rows[0][0]));
         Assert.Contains("dsport - " + port, Log());

         // OnStop is invoked directly, and the log must show that the out-queue handler stopped
         // and the queue worker was waited for.
         typeof(xDataServer).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ds, null);
         Assert.Contains("xwm_OutQueHandler Thread Stopped", Log());
         Assert.Contains("Waiting for queWorker thread to stop", Log());
      }

      [Fact]
      public void TheInteractiveWindowShowsTheStartsLinesAndTakesNoLineOnceClosed()
      {
         TestDb.Reset();
         var port = FreePort();
         WriteSettings(port);
         File.WriteAllText(AppId, Guid.NewGuid().ToString("B"));
         var ds = Start(false);
         // With fService false the start builds the interactive form, read here from its private
         // field.
         var form = (Form)typeof(xDataServer).GetField("InteractiveMainForm", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ds);
         var shown = string.Empty;
         // On Shown the first control's text is captured and the form closed, so ShowDialog
         // returns without any user input.
         form.Shown += (s, e) => { shown = form.Controls[0].Text; form.Close(); };
         form.ShowDialog();
         typeof(xDataServer).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ds, null);
         Assert.Contains("dsport - " + port, shown);

         var log = (Logger)typeof(xDataServer).GetField("m_log", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ds);
         Exception thrown = null;
         // Logs from another thread after the window has closed; thrown stays null only if no
         // exception escaped the call.
         var other = new System.Threading.Thread(() => { try { log.Error("after the window"); } catch (Exception except_) { thrown = except_; } });
         other.Start();
         other.Join();
         Assert.Null(thrown);
      }

      [Fact]
      public void AnApplicationIdThatIsNotAGuidEndsTheStartBeforeTheSocket()
      {
         TestDb.Reset();
         var port = FreePort();
         WriteSettings(port);
         // An id that does not parse ends the start before the socket binds, so the port refuses
         // and the log records the exception.
         File.WriteAllText(AppId, "not a guid");
         Start();
         Assert.False(Accepts(port));
         Assert.Contains("Execption: ", Log());
      }

      [Fact]
      public void WithoutTheSettingsFileTheStartStopsBeforeTheDatabase()
      {
         var port = FreePort();
         File.Delete(Settings);
         File.WriteAllText(Path.Combine(Dir, "DataServer.log"), string.Empty);
         // Under Xvfb the start's message box shows and waits: close it once it is up.
         EventHandler close = (s, e) => Application.OpenForms.Cast<Form>().ToList().ForEach(f => f.Close());
         Application.Idle += close;
         // The idle handler is removed in finally so forms opened by later tests are not closed by
         // it.
         try { Start(); }
         finally { Application.Idle -= close; }
         Assert.False(Accepts(port));
         // Shows that the start stopped before it reached the database check.
         Assert.DoesNotContain("Checking access to Database", Log());
      }

      [Fact]
      public void LogDSWritesThroughTheLastDsLoggerBuilt()
      {
         WriteSettings(FreePort());
         var first = new System.Collections.Generic.List<string>();
         var last = new System.Collections.Generic.List<string>();
         // Two loggers are built, and of the Info and Warning lines only the Info one reaches the
         // last logger, while none reach the first.
         new CommonDSLib.DsLogger(first.Add);
         new CommonDSLib.DsLogger(last.Add);
         CommonDSLib.DsLogger.LogDS(CommonDSLib.eDsLogTypeLevels.Report, LL.Info, "a report line");
         CommonDSLib.DsLogger.LogDS(CommonDSLib.eDsLogTypeLevels.Report, LL.Warning, "a dropped warning");
         Assert.Empty(first);
         Assert.Single(last);
         Assert.Contains("a report line", last[0]);
      }

      [Fact]
      public void AWrongSwitchPrintsTheUsage()
      {
         var error = new StringWriter();
         var saved = Console.Error;
         Console.SetError(error);
         // Standard error is captured around the call and restored in finally, even if Main
         // throws.
         try { typeof(xDataServer).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "--bogus" } }); }
         finally { Console.SetError(saved); }
         Assert.Contains("Usage:", error.ToString());
         Assert.Contains("interactive", error.ToString());
      }

      /// <summary>Runs the service under mono-service in the foreground and returns its exit code.</summary>
      static int RunService()
      {
         var exe = typeof(xDataServer).Assembly.Location;
         // A fresh temp name for the lock file keeps runs from colliding; MONO_IOMAP=all makes
         // Mono map file paths case-insensitively.
         var psi = new ProcessStartInfo("mono-service", $"--debug -l:{Path.GetTempFileName()}.lock \"{exe}\"") { UseShellExecute = false };
         psi.EnvironmentVariables["MONO_IOMAP"] = "all";
         using (var p = Process.Start(psi))
         {
            // A run longer than 60 seconds is killed and reported as -1, which no test accepts.
            if (!p.WaitForExit(60000)) { p.Kill(); return -1; }
            return p.ExitCode;
         }
      }

      [Fact]
      public void TheDatabaseProbeExitsWithOneWhenItsRetriesRunOut()
      {
         // The database port is a second free port, so nothing answers and the probe's retries run
         // out.
         WriteSettings(FreePort(), FreePort().ToString());
         File.WriteAllText(AppId, Guid.NewGuid().ToString("B"));
         Assert.Equal(1, RunService());
         Assert.Contains("Error Reading DataBase", Log());
      }

      [Fact]
      public void AMissingApplicationIdExitsWithOne()
      {
         TestDb.Reset();
         WriteSettings(FreePort());
         File.Delete(AppId);
         Assert.Equal(1, RunService());
         Assert.Contains("Application.id file missing", Log());
      }

      /// <summary>
      /// Caps logging at Info and names the log file after CallerName, giving LevelTest.log in the
      /// data directory.
      /// </summary>
      class Context : IProvideLoggerContext
      {
         public string CallerName => "LevelTest";
         public string LogDirectory => "xDataServer";
         public LL MaxLogLevel => LL.Info;
      }

      [Fact]
      public void TheLoggerWritesOnlyLevelsAtOrBelowTheContextsMaximum()
      {
         var file = Path.Combine(Dir, "LevelTest.log");
         File.Delete(file);
         var lines = new System.Collections.Generic.List<string>();
         // With the maximum at Info, the Error and Info calls pass and Debug is filtered out, so
         // two lines reach the callback and the file holds the formatted "an error 1".
         var log = new Logger(new Context(), lines.Add);
         log.Error("an error {0}", 1);
         log.Info("some info");
         log.Debug("a debug line");
         Assert.Equal(2, lines.Count);
         var text = File.ReadAllText(file);
         Assert.Contains("an error 1", text);
         Assert.DoesNotContain("a debug line", text);
      }
   }
}

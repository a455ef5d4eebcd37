/*
 * Hosts the data server either as a Windows service or, with the interactive switch, as a desktop
 * process whose log also goes to a form. Main parses the command line and picks the mode, and
 * OnStart calls run. run loads settings from the XML file under CommonApplicationData, waits for
 * the database, reads the server GUID and optionally connects the web portal. It then opens the
 * listening socket and creates each periodic worker thread whose period setting is positive.
 * Socket callbacks queue received wire messages on xClientDS, and vmMutex, shared with the
 * outbound queue handler, holds the message in flight.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;

using xEngine.Framework;
using xEngine.Framework.CommandLine;
using xEngine.Framework.UI;

using CommonDSLib;

using xLabShared;

using xEngine.Connector.ServerSocket;

using System.Diagnostics;

namespace DataServer
{
   /// <summary>
   /// Holds the command-line switches parsed in Main. The interactive switch matters only when the
   /// process runs in a user session; otherwise the service path is taken.
   /// </summary>
   public class CommandLineOptions
   {
      [OptionAttribute("interactive", HelpText = "Run xEngine as an interactive process (vs windows service)")]
      public bool IsInteractive { get; set; }
   }

public partial class xDataServer : ServiceBase, IProvideLoggerContext, IServerSocketCallback
{
   /// <summary>
   /// Shared singletons: readxml loads the database XML and supplies dsPort for the socket, and
   /// globalData receives the server GUIDs and the web-portal client during run.
   /// </summary>
   private readXML readxml = readXML.Instance;
   private GlobalData globalData = GlobalData.Instance;

   #region Properties
   /// <summary>
   /// Set from xdsGUID only after the GUID text has parsed, so it stays null if run stops before
   /// that point.
   /// </summary>
   public string xDSGUID { get; set; }
   /// <summary>
   /// Holds the raw first line of Application.id, which run later parses into globalData.xDSGuid.
   /// </summary>
   public string xdsGUID { get; set; }
   private string xLabBinPath
   {
      get { return m_xLabBinPath; }
      set { m_xLabBinPath = value; }
   }
   #endregion

   #region Fields
   /// <summary>
   /// Together these name the folder under CommonApplicationData that holds xDataServer.xml and
   /// Application.id; PRODUCTNAME also names the log directory.
   /// </summary>
   public const string COMPANYNAME = "TorsaLor";
   public const string PRODUCTNAME = "xDataServer";

   private Logger m_log = null;

   /// <summary>
   /// Number of database connection attempts run makes before exiting; it is decremented in place
   /// and not reset.
   /// </summary>
   private int m_MySqlRetry = 10;

   /// <summary>
   /// Each worker handle stays null when its period setting is zero or negative, and OnStop skips
   /// null handles.
   /// </summary>
   private ThreadProcImpl m_ThreadDownload = null;
   private ThreadProcImpl m_ThreadReports = null;
   private ThreadProcImpl m_ThreadHosts = null;
   private ThreadProcImpl m_ThreadQueHandler = null;
   private ThreadProcImpl m_ThreadxwmQueHandler = null;
   private ThreadProcImpl m_ThreadxwmOutQueHandler = null;
   private ThreadProcImpl m_ThreadFax = null;
   private ThreadProcImpl m_ThreadEmail = null;
   private ThreadProcImpl m_ThreadxPortal = null;
   private ThreadProcImpl m_ThreadQueWorker = null;
   private ThreadProcImpl m_ThreadWebWorker = null;

   /// <summary>
   /// Holds the outbound wire message in flight. It is shared with xwm_OutQueHandler and cleared by
   /// the socket error and close callbacks, and OnPacketSent removes the held message from the
   /// outbound queue.
   /// </summary>
   private VarMutex<WireMessageOut> vmMutex;

   /// <summary>
   /// Filled once by readParameters; lookups made before that, such as MaxLogLevel during early
   /// logging, get their defaults.
   /// </summary>
   private xParamDictionary m_params = new xParamDictionary();

   /// <summary>
   /// Replaced in run by the web_portal system parameters; until then the web_portal flag reads as
   /// false.
   /// </summary>
   private xParamDictionary m_WebParams =  new xParamDictionary();

   /// <summary>
   /// Only isStarting and isStopped are reset in run; isStopped starts signalled.
   /// </summary>
   public System.Threading.ManualResetEvent isStopping = new System.Threading.ManualResetEvent(false);
   public System.Threading.ManualResetEvent isStopped = new System.Threading.ManualResetEvent(true);
   public System.Threading.ManualResetEvent isStarting = new System.Threading.ManualResetEvent(false);

   private ServerSocket m_connector;

   private frmInteractiveMain InteractiveMainForm = null;

   private CommandLineOptions m_opts;

   /// <summary>
   /// Default socket settings. run overwrites port_number before BindAndListen and passes
   /// connection_limit through unchanged.
   /// </summary>
   private xParamDictionary paramDic_ = new xParamDictionary
                                            {
                                               { "port_number", "1000" },
                                               { "connection_limit", "-1" }
                                            };
   
   private string m_xLabBinPath = string.Empty;


   #endregion


   #region Construction
   /// <summary>
   /// fService_ chooses the logger. In service mode it has no extra sink; otherwise an interactive
   /// form is created first so its OnMessageLogged can receive each logged message.
   /// </summary>
   public xDataServer(string[] args_, CommandLineOptions opts_, bool fService_)
   {
      m_opts = opts_;
      InitializeComponent();
      if (fService_)
      {
         m_log = new Logger(this);
      }
      else
      {
         var dsParams = new xParamDictionary { { "db-path", "none" } };
         InteractiveMainForm = new frmInteractiveMain(dsParams);
         m_log = new Logger(this, InteractiveMainForm.OnMessageLogged);
      }
   }
   #endregion

   #region ServiceEvents
   /// <summary>
   /// All of startup runs synchronously on the calling thread; in interactive mode Main calls this
   /// directly before showing the form.
   /// </summary>
   protected override void OnStart(string[] args_)
   {
      run();
   }

   protected override void OnStop()
   {
      // Workers are stopped one at a time in the order below, each asked to stop and then waited
      // on before the next begins.
      m_log.Info("Service Stop detected, Stopping Workers:");

      try
      {
         if (m_ThreadDownload != null)
         {
            m_log.Info("Stopping Download Thread");
            m_ThreadDownload.Stop();
            m_log.Info("Waiting for Download Thread to Stop");
            m_ThreadDownload.WaitForExit(-1);
            m_log.Info("Download Thread Stopped");
         }

         if (m_ThreadReports != null)
         {
            m_log.Info("Stopping Reporter Thread");
            m_ThreadReports.Stop();
            m_log.Info("Waiting for Reporter Thread to Stop");
            m_ThreadReports.WaitForExit(-1);
            m_log.Info("Report Thread Stopped");
         }

         if (m_ThreadHosts != null)
         {
            m_log.Info("Stopping Host Thread");
            m_ThreadHosts.Stop();
            m_log.Info("Waiting for Host Thread to Stop");
            m_ThreadHosts.WaitForExit(-1);
         }

         if (m_ThreadFax != null)
         {
            m_log.Info("Stopping Fax Thread");
            m_ThreadFax.Stop();
            m_log.Info("Waiting for Fax Thread to Stop");
            m_ThreadFax.WaitForExit(-1);
         }

         if (m_ThreadQueHandler != null)
         {
            m_log.Info("Stopping Que Handler Thread");
            m_ThreadQueHandler.Stop();
            m_log.Info("Waiting for Que Handler Thread to Stop");
            m_ThreadQueHandler.WaitForExit(-1);
            m_log.Info("Que Handler Thread Stopped");
         }

         if (m_ThreadxwmQueHandler != null)
         {
            m_log.Info("Stopping xwm_QueHandler Thread");
            m_ThreadxwmQueHandler.Stop();
            m_log.Info("Waiting for xwm_QueHandler Thread to Stop");
            m_ThreadxwmQueHandler.WaitForExit(-1);
            m_log.Info("xwm_QueHandler Thread Stopped");
         }

         if (m_ThreadxwmOutQueHandler != null)
         {
            m_log.Info("Stopping xwm_OutQueHandler Thread");
            m_ThreadxwmOutQueHandler.Stop();
            m_log.Info("Waiting for xwm_OutQueHandler Thread to Stop");
            m_ThreadxwmOutQueHandler.WaitForExit(-1);
            m_log.Info("xwm_OutQueHandler Thread Stopped");
         }

         if (m_ThreadEmail != null)
         {
            m_log.Info("Stopping eMail Thread");
            m_ThreadEmail.Stop();
            m_log.Info("Waiting for eMail thread to stop");
            m_ThreadEmail.WaitForExit(-1);
         }
         if (m_ThreadxPortal != null)
         {
            m_log.Info("Stopping xPortal Thread");
            m_ThreadxPortal.Stop();
            m_log.Info("Waiting for xPotal thread to stop");
            m_ThreadxPortal.WaitForExit(-1);
         }

         if (m_ThreadQueWorker != null)
         {
            m_log.Info("Stopping queWorker Thread");
            m_ThreadQueWorker.Stop();
            m_log.Info("Waiting for queWorker thread to stop");
            m_ThreadQueWorker.WaitForExit(-1);
         }

         if (m_WebParams.ParamBool("web_portal", "false") && m_ThreadWebWorker != null)
         {
            m_log.Info("Stopping Web Worker");
            m_ThreadWebWorker.Stop();
            m_log.Info("Waiting for Web Worker thread to stop");
            m_ThreadWebWorker.WaitForExit(-1);
         }
      }
      catch (Exception except_)
      {
         // A throw from any stop or wait ends the sequence here, and the workers after it in the
         // order get no stop call.
         m_log.Error(string.Format("Fault: Stopping Worker Thread. {0}", except_.Message));
      }
   }
   #endregion 

   #region Methods
   private void run()
   {
      // Created before the socket opens, so the socket callbacks and xwm_OutQueHandler find it
      // non-null.
      vmMutex = new VarMutex<WireMessageOut>();
      vmMutex.Value = null;

      // Clears both events at the start of startup; nothing in this method sets them again.
      isStarting.Reset();
      isStopped.Reset();

      try
      {
         m_log.Info("Reading xDataServer.xml");
         // When the XML can't be read, a message box is shown and run returns with no socket and
         // no workers, while OnStart still returns normally.
         if (!readxml.readDBxml(COMPANYNAME, PRODUCTNAME, "xDataServer.xml"))
         {
            System.Windows.Forms.MessageBox.Show("Cannot Read xDataServer.xml.  Contact TorsaLor support");
            m_log.Error("Cannot Locate xDataServer.xml");
            return;
         }

         m_log.Info("Reading Parameters");
         // readParameters throws if the file is missing or malformed; the outer catch then logs it
         // and no later step runs.
         readParameters();
         // Takes dsport from the XML, defaulting to 10000; this is the port shown in the log
         // before the socket opens.
         paramDic_["port_number"] = m_params.ParamString("dsport", "10000");

         m_log.Info("XML File successfully read");
         m_log.Info("Parameters from xDataServer.xml");
         foreach (var par in m_params)
         {
            m_log.Info("          " + par.Key + " - " + par.Value);
         }

         m_log.Info("Checking access to Database");
         var error = string.Empty;
         // Example: with m_MySqlRetry at 10, each failed attempt decrements it. Attempts one to
         // nine are followed by a one-second sleep, and the tenth failure brings it to 0 and
         // breaks without sleeping, so there are at most ten tries over about nine seconds.
         while (!openMySql(out error))
         {
            m_log.Info("Waiting for MySql Server");
            if (--m_MySqlRetry <= 0)
            {
               break;
            }
            Thread.Sleep(1000);
         }

         // Only the exhausted-retry case reaches 0 here; success on the last try leaves the count
         // at 1 and startup continues.
         if (m_MySqlRetry == 0)
         {
            m_log.Error(string.Format("Exception: Error Reading DataBase: {0}", error));
            // Exit code 1 ends the whole process, in service or interactive mode.
            System.Environment.Exit(1);
         }

         m_log.Info("Database access successful");

         // Read the DataServer GUID
         string appdata = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);

         // Example: with CommonApplicationData at C:\ProgramData, the file read is
         // C:\ProgramData\TorsaLor\xDataServer\Application.id.
         appdata = string.Format("{0}\\{1}", appdata, COMPANYNAME);
         appdata = string.Format("{0}\\{1}", appdata, PRODUCTNAME);
         // A missing identity file ends the process. An empty file yields a null GUID string,
         // which makes Guid.Parse further down throw into the outer catch.
         if (!File.Exists(string.Format("{0}\\Application.id", appdata)))
         {
            m_log.Error("Application.id file missing from {0}", appdata);
            System.Environment.Exit(1);
         }

         m_log.Info(string.Format("Reading DataServer GUID from {0}\\Application.id", appdata));
         try
         {
            using (var sr = new StreamReader(string.Format("{0}\\Application.id", appdata)))
            {
               // Only the first line is read, and it must be GUID text that Guid.Parse accepts.
               xdsGUID = sr.ReadLine();
            }
         }
         catch (Exception except_)
         {
            m_log.Error("I/O Exception: {0}", except_.Message);
            System.Environment.Exit(1);
         }

         var paramSysHelper = new ParamSysHelper();
         // Fresh dictionary of web portal settings. Its web_portal flag gates the portal
         // connection, the xPortal worker and stopping the web worker.
         m_WebParams = paramSysHelper.readParamSys("web_portal");
         if (m_WebParams.ParamBool("web_portal", "false"))
         {
            var xdsHelper = new xDataServerHelper();
            var xds       = xdsHelper.readxDataServers();
            // Matches the server whose xds_name is WPDS in any letter case. With no match, no
            // client is created, but the web portal initialization below still runs.
            var foundWpDs = xds.ListOfDataServers.Find(d => d.xds_name.Get().ToUpper() == "WPDS");

            if (foundWpDs != null)
            {
               globalData.xWpDsClient = new WpDsClient(m_log, foundWpDs);

               m_log.Info("Connecting to Web Portal DataServer");
               // A failed connection is only logged, and startup carries on without it.
               var apiResult = globalData.xWpDsClient.Connect(1);

               if( !apiResult.Success )
               {
                  m_log.Error($"Unable to connect to Web Portal DataServer { apiResult.Error }");
               }
            }

            var web = new WebStartup(m_log);
            m_log.Info("Initializing WebPortal");
            // Initialize is called on the type after a WebStartup has been constructed with the
            // logger, and the database XML is read after it.
            WebStartup.Initialize();
            DatabaseXML.Read();
         }

         // Guid.Parse throws on text that isn't a GUID, which lands in the outer catch before the
         // socket and workers are created. The same value serves as both GUIDs.
         globalData.xDSGuid = Guid.Parse(xdsGUID);
         globalData.xLabGuid = globalData.xDSGuid;

         xDSGUID = xdsGUID;
         m_log.Info("GUID: {0}", xDSGUID);

         m_log.Info("Starting Connector for Listening on Port " + paramDic_["port_number"]);

         // The socket binds to readxml.dsPort, which replaces the dsport value set earlier and
         // logged just above.
         paramDic_["port_number"] = readxml.dsPort;

         try
         {
            m_connector = new ServerSocket(this, m_log);
            // BindAndListen gets a params object built from paramDic_, so port_number and
            // connection_limit are what it sees.
            m_connector.BindAndListen(new ServerSocketParams(paramDic_));
         }
         catch (Exception except_)
         {
            // A bind failure ends the process, as the other fatal start errors do.
            m_log.Error("Error opening Server Socket on port " + readxml.dsPort + "\\" + except_.Message);
            System.Environment.Exit(1);
         }

         // Initialize DataServer Client
         xClientDS.m_connector = m_connector;

         // On Startup, each DSQueue record still Processing is set to Complete
         var dsQueHelp = new DSQueueHelper();
         // Runs before any worker thread below is created.
         dsQueHelp.resetDSQueue(DSQStatus.Processing, DSQStatus.completed);

         m_log.Info("Checking Registry for Printers and creating where required");
         
         // Stays true only when every report printer has a registry name and each registry write
         // attempted succeeds; it decides whether the reporter thread starts.
         bool allOkay = true;
         var deviceHelper = new xDeviceHelper();
         var RPdevices = deviceHelper.readReportPrinterAll(xDeviceHelper.ePrinterLocation.ALL);
         foreach (var dev in RPdevices)
         {
            // A printer with no registry name is skipped and keeps the reporter thread from
            // starting.
            if (String.IsNullOrEmpty(dev.rpd_regname.Get()))
            {
               m_log.Info("Printer " + dev.device.dev_name + " has not been initialized");
               allOkay = false;
               continue;
            }

            string regKey = "HKEY_USERS";
            string regSubKey = @".DEFAULT\Software\Microsoft\Windows NT\CurrentVersion\Devices";

            // The registry value is written only when both value and name are set and rpd_regset
            // is false; printers already marked as set are left alone.
            if (!String.IsNullOrEmpty(dev.rpd_regvalue.Get()) && !String.IsNullOrEmpty(dev.rpd_regname.Get()) && dev.rpd_regset.Get() == false)
            {
               if (!xEngine.Framework.ServiceInstaller.CreateRegistryValue(regKey, regSubKey, dev.rpd_regname.Get(), dev.rpd_regvalue.Get()))
               {
                  m_log.Error(String.Format("Failed to initialize Registry {0}\\{1} for {2}", regKey, regSubKey, dev.rpd_regname));
                  allOkay = false;
               }
            }
         }

         // Each worker follows this pattern: its period comes from m_params with a default of
         // 5000, and a value of zero or less skips creating that thread. Example: download_period
         // 0 skips the downloader, while a missing entry gives 5000.
         int period = this.m_params.ParamInt("download_period", "5000");
         if (period > 0)
         {
            // start the download thread
            m_log.Info("Starting Instrument Downloader Thread, Period: " + period.ToString());
            var worker = new DownloadWorker(m_params, period);
            m_ThreadDownload = ThreadProcImpl.CreateThread(worker._DownloadWorker);
         }
         else
         {
            m_log.Info("Instrument Downloader Thread skipped.");
         }

         // start the queHandler thread
         period = this.m_params.ParamInt("dsqueue_period", "5000");
         if (period > 0)
         {
            m_log.Info("Starting DSQue Handler Thread, Period: " + period.ToString());
            var handler = new DSQueueHandler(m_params, period);
            m_ThreadQueHandler = ThreadProcImpl.CreateThread(handler.callBack);
         }
         else
         {
            m_log.Info("DSQue Handler Thread skipped.");
         }

         // start the xwmQueHandler thread
         period = this.m_params.ParamInt("inque_period", "5000");
         if (period > 0)
         {
            m_log.Info("Starting xwm_QueHandler Thread, Period: " + period.ToString());
            var handler = new xwm_QueHandler(m_params, period);
            m_ThreadxwmQueHandler = ThreadProcImpl.CreateThread(handler.callBack);
         }
         else
         {
            m_log.Info("xwm_QueHandler Thread skipped.");
         }

         // start the xwmOutQueHandler Thread
         period = this.m_params.ParamInt("outqueue_period", "5000");
         if (period > 0)
         {
            m_log.Info("Starting xwm_OutQueHandler Thread, Period: " + period.ToString());
            // Of the workers here, only this handler receives the socket and vmMutex, which ties
            // outbound messages to the OnPacketSent and socket-error callbacks.
            var handler = new xwm_OutQueHandler(m_params, m_connector, vmMutex, period);
            m_ThreadxwmOutQueHandler = ThreadProcImpl.CreateThread(handler.callBack);
         }
         else
         {
            m_log.Info("xwm_OutQueHandler Handler Thread skipped.");
         }

         // Create/Start up the eMail connector thread
         eMailConnector.m_emailConnector = new eMailConnector(m_log);

         // The email connector above is created even when this period skips the email worker.
         period = this.m_params.ParamInt("email_period", "5000");
         if (period > 0)
         {
            m_log.Info("Starting  eMail worker Thread, Period: " + period.ToString());
            var worker = new EmailWorker(m_params, period);
            m_ThreadEmail = ThreadProcImpl.CreateThread(worker._EmailWorker);
         }
         else
         {
            m_log.Info("eMail worker Thread skipped.");
         }
         // start the reporter thread, if all printers are initialized
         if (allOkay == true)
         {
            // Reached only when every printer passed the registry checks above.
            period = this.m_params.ParamInt("report_period", "5000");
            if (period > 0)
            {
               m_log.Info("Starting  Reporter Thread, Period: " + period.ToString());
               var reporter = new ReportWorker(m_params, period);
               m_ThreadReports = ThreadProcImpl.CreateThread(reporter._ReportWorker);
            }
            else
            {
               m_log.Info("Reporter Thread skipped.");
            }
         }
         else
         {
            m_log.Info("Reporter Thread not started, no available printers.");
         }

         // start the fax thread 
         period = this.m_params.ParamInt("fax_period", "5000");
         if (period > 0)
         {
            m_log.Info("Starting Faxing Thread, Period: " + period.ToString());
            var faxer = new FaxWorker(m_params, period);
            m_ThreadFax = ThreadProcImpl.CreateThread(faxer._FaxWorker);
         }
         else
         {
            m_log.Info("Faxing Thread skipped.");
         }

         // start the Host thread
         period = this.m_params.ParamInt("host_period", "5000");
         if (period > 0)
         {
            m_log.Info("Starting Host Thread, Period: " + period.ToString());
            var hostWorker = new HostWorker(m_params, period);
            m_ThreadHosts = ThreadProcImpl.CreateThread(hostWorker._HostWorker);
         }
         else
         {
            m_log.Info("Host Thread skipped.");
         }

         // Start the xPortal thread
         if (m_WebParams.ParamBool("web_portal", "false"))
         {
            // The xPortal worker needs both the web_portal flag and a positive xportal_period.
            period = this.m_params.ParamInt("xportal_period", "5000");
            if (period > 0)
            {
               m_log.Info("Starting Web Portal Thread, Period: " + period.ToString());
               var webWorker = new xPortalWorker(m_params, period);
               m_ThreadxPortal = ThreadProcImpl.CreateThread(webWorker._xPortalWorker);
            }
            else
            {
               m_log.Info("Web Portal skipped.");
            }
         }

         period = this.m_params.ParamInt("que_period", "5000");
         if (period > 0)
         {
            m_log.Info("Starting queWorker Thread, Period: " + period.ToString());
            // queWorker is given the logger rather than m_params.
            var handler = new queWorker(m_log, period);
            m_ThreadQueWorker = ThreadProcImpl.CreateThread(handler._queWorker);
         }
         else
         {
            m_log.Info("Faxing queWorker skipped.");
         }
      }
      catch (Exception except_)
      {
         // Any other exception stops startup at that step. Workers not yet created stay null, and
         // OnStart still returns normally.
         m_log.Error(string.Format("Execption: {0}\\{1}", except_.Message, except_.StackTrace));
      }
   }

   /// <summary>
   /// Fills m_params from CommonApplicationData\TorsaLor\xDataServer\xDataServer.xml in this order:
   /// the leaf children of ds, then everything under ds/params, then everything under db. A root
   /// not named xDataServer (in any case) adds nothing.
   /// </summary>
   private void readParameters()
   {
      string appdata = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
      string fp = string.Format("{0}\\{1}\\{2}", appdata, COMPANYNAME, PRODUCTNAME);
      string filename = string.Format("{0}\\{1}", fp, "xDataServer.xml");

      // XElement.Load throws when the file is missing or is not well-formed XML. The root name
      // check is case-insensitive through ToUpper.
      XElement doc = XElement.Load(filename);
      if (doc != null)
      {
         if (doc.Name.ToString().ToUpper() == "XDATASERVER")
         {
            // Descendants searches every depth, so a ds or db element anywhere under the root
            // contributes, not only direct children.
            var params_ = doc.Descendants("ds");
            var param_ = params_.Descendants("params");
            var dbparams_ = doc.Descendants("db");
            // Only leaf children of ds are taken here, which excludes the params container itself;
            // its contents come from the next loop.
            var flags_ = params_.Elements();

            foreach (var f_ in flags_)
            {
               if (!f_.HasElements)
               {
                  var key = f_.Name.LocalName;
                  var value = f_.Value;
                  m_params.Add(key, value);
               }
            }

            // Every nested element at any depth adds its name with Value, the concatenated text
            // inside it. Example: <a><b>1</b></a> under params adds a with value 1 and also b with
            // value 1.
            var obj_ = param_.Descendants();
            foreach (var s_ in obj_)
            {
               var key = s_.Name.LocalName;
               var value = s_.Value;
               m_params.Add(key, value);
            }

            obj_ = dbparams_.Descendants();
            foreach (var s_ in obj_)
            {
               var key = s_.Name.LocalName;
               var value = s_.Value;
               m_params.Add(key, value);
            }
         }
      }
   }

   /// <summary>
   /// Tests connectivity by constructing a MySQLHelper and disconnecting at once. A constructor
   /// exception counts as failure, and its message is returned for the exit log.
   /// </summary>
   private bool openMySql(out string error_)
   {
      MySQLHelper mySql_ = null;

      error_ = string.Empty;
      var retVal = true;
      try
      {
         mySql_ = new MySQLHelper();
      }
      catch (Exception except_)
      {
         retVal = false;
         error_ = except_.Message;
      }
      finally
      {
         // The null-conditional skips Disconnect when construction threw.
         mySql_?.Disconnect();
      }
      return retVal;
   }
   #endregion

   #region IProvideLoggerContext

   public string CallerName => "DataServer";

   public string LogDirectory => PRODUCTNAME;

   /// <summary>
   /// Maps the loglevel setting by exact, case-sensitive match; any other text, or a missing entry,
   /// gives LL.Max. Example: info in lower case yields Max.
   /// </summary>
   LL IProvideLoggerContext.MaxLogLevel
   {
      get
      {
         LL retVal = LL.Max;

         switch (m_params.ParamString("loglevel", "Max"))
         {
            case "None": 
               retVal = LL.None;
               break;
            case "Error":
               retVal = LL.Error;
               break;
            case "Warning": 
               retVal = LL.Warning;
               break;
            case "Info": 
               retVal = LL.Info;
               break;
            case "Debug":
               retVal = LL.Debug;
               break;
            case "Debug1":
               retVal = LL.Debug1;
               break;
            case "Debug2":
               retVal = LL.Debug2;
               break;
            case "Debug3":
               retVal = LL.Debug3;
               break;
            case "Debug4":
               retVal = LL.Debug4;
               break;
            case "Max":
               retVal = LL.Max;
               break;
         }
         return retVal;
      }
   }
   #endregion

   #region IServerSocketCallback
   /// <summary>
   /// Clearing vmMutex means a later OnPacketSent removes nothing from the outbound queue. The
   /// client is closed only when it was registered.
   /// </summary>
   public void OnSocketError(Guid resourceUid, eTransportError error, string message)
   {
      m_log.Error("Transport Error");
      m_log.Error("Guid: " + resourceUid.ToString());
      m_log.Error("Error: " + error.ToString());
      m_log.Error("Message: " + message);

      vmMutex.Value = null;

      var ci = xClientDS.GetClientInfoByResource(resourceUid);
      if (ci == null)
      {
         return;
      }

      xClientDS.Close(resourceUid);
   }

   /// <summary>
   /// A new resource registers a client with xClientDS; a resource already registered is logged and
   /// left as it is.
   /// </summary>
   public void OnClientConnected(Guid resourceUid)
   {
      var ci = xClientDS.GetClientInfoByResource(resourceUid);
      if (ci == null)
      {
         m_log.Info("Client Connected ResourceUID: " + resourceUid.ToString());
         xClientDS.Open(resourceUid, m_log);
      }
      else
      {
         m_log.Error("COnnected Resource already in use UID: " + resourceUid.ToString());
      }
   }

   public void OnSocketClosed(Guid resourceUid)
   {
      // As in OnSocketError, the in-flight message is dropped from vmMutex before the client is
      // looked up.
      vmMutex.Value = null;

      xClientInfo clnt = xClientDS.GetClientInfoByResource(resourceUid);
      if (clnt == null)
      {
         m_log.Info("Unknown Client Closed Socket.  ResourceID: " + resourceUid.ToString());
         return;
      }
      else
      {
         m_log.Info("Client Closed Socket.  ResourceID: " + resourceUid.ToString());
      }
      xClientDS.Close(resourceUid);
   }

   /// <summary>
   /// Bytes accumulate in the client's parse state. A message is deserialized only once
   /// TryParseHeader reports success, and at most one per call.
   /// </summary>
   public void OnDataReceived(Guid resourceUid_, byte[] data_, int length_)
   {
      var clientInfo = xClientDS.GetClientInfoByResource(resourceUid_);
      if (clientInfo == null)
      {
         // Data from a resource with no client entry is discarded after logging.
         m_log.Error("Received data for a non-logged in entity");
      }
      else
      {
         clientInfo.m_ps.AppendData(data_, length_);
         if (clientInfo.m_ps.TryParseHeader())
         {
            var message = xWireMessageBase.Deserialize(clientInfo.m_ps);
            if (message == null)
            {
               // An unmapped message type yields null and is dropped without being queued.
               m_log.Warning("Wire message '" + clientInfo.m_ps.MessageType + "' is not mapped in xPluginBase::m_msgTypeMap.");
               return;
            }
            else
            {
               // Inbound messages are queued with their resource id; this callback does not
               // process them itself.
               xClientDS.m_wireMsgInQue.Add(new WireMesssageIn(resourceUid_, message));
            }
         }
      }
   }
   #endregion

   #region IxSendSocketCallback

   /// <summary>
   /// Removes the message held in vmMutex from the outbound queue and clears it; with nothing held,
   /// the call does nothing.
   /// </summary>
   public void OnPacketSent(Guid resourceUid, Guid packetUid)
   {
      // first remove this item from the outbound queue
      if (vmMutex.Value != null)
      {
         xClientDS.m_wireMsgOutQue.Remove(vmMutex.Value);
         vmMutex.Value = null;
      }
   }
   #endregion

   private static void Main(string[] args_)
   {
      StringBuilder sb = new StringBuilder(4096);
      // Help and error text from the parser goes into sb, so it can be shown in a message box or
      // on standard error.
      var parser = new Parser(settings =>
      {
         settings.HelpWriter = new StringWriter(sb);
      });

      var opts = new CommandLineOptions();
      if (
            !parser.ParseArgumentsStrict(args_, opts,
                                         () =>
                                            {
                                            }
               )
         )
      {
         var msg = "Error parsing command line.\n\nUsage:" + sb.ToString();
         // Errors go to a message box when a user session exists, otherwise to standard error.
         if (System.Environment.UserInteractive)
         {
            MessageBox.Show(msg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
         }
         else
         {
            Console.Error.WriteLine(msg);
         }

         return;
      }
      // In a user session without the interactive switch, nothing is started and Main returns.
      if (System.Environment.UserInteractive)
      {
         if (opts.IsInteractive)
         {
            try
            {
               var worker = new xDataServer(args_, opts, false);
               // Startup runs on this thread before the form appears. ShowDialog blocks until the
               // form is closed, after which OnStop stops the workers.
               worker.OnStart(args_);
               worker.InteractiveMainForm.ShowDialog();
               worker.OnStop();
            }
            catch (Exception except_)
            {
               MessageBox.Show(except_.Message, "Exception");
            }
         }
      }
      else
      {
         // Outside a user session the process runs as a service, and ServiceBase.Run returns once
         // the service control manager has stopped it.
         var ServicesToRun = new xDataServer(args_, opts, true);
         ServiceBase.Run(ServicesToRun);
      }
   }
}
}

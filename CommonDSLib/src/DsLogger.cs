/*
 * Holds the parameter keys for log levels and a shared static logger for data-server code. Each
 * constructor loads settings from xDataServer.xml in the common application data folder into the
 * static parameter dictionary and creates the static logger, so one must be built before LogDS is
 * used. LogDS looks up the level key it is given, stores that level in a thread-static field, and
 * sends the message to the matching logger method. MaxLogLevel maps that per-thread string to an
 * LL value.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using xEngine.Framework;
using System.Runtime.CompilerServices;
using xLabShared;
using System.Xml.Linq;
using System.Diagnostics;

namespace CommonDSLib
{
    #region log stuff
    public class eDsLogTypeLevels
    {
        #region declarations
        /// <summary>
        /// Keys looked up in the loaded parameters. The download and dsqueue keys match those used
        /// by DownloadWorker and DSQueueHandler.
        /// </summary>
        public const string Download = "download_loglevel";
        public const string DsQueue = "dsqueue_loglevel";
        public const string Report = "report_loglevel";
        public const string Email = "email_loglevel";
        public const string Fax = "fax_loglevel";
        public const string Generic = "loglevel";
        #endregion declarations
    }

    public class DsLogger : IProvideLoggerContext
    {
        /// <summary>
        /// Static and shared, and each constructor replaces it with a new logger.
        /// </summary>
        public static Logger m_dslog;
        private static xParamDictionary m_params = new xParamDictionary();
        /// <summary>
        /// Each thread keeps its own value, so a level set by LogDS on one thread does not change
        /// the level read on another.
        /// </summary>
        [ThreadStatic]
        private static string m_logLevel;

        #region custom log level
        public DsLogger()
        {
            readParameters();
            m_dslog = new Logger(this);
        }

        public DsLogger(Action<string> logged_)
        {
            readParameters();
            m_dslog = new Logger(this, logged_);
        }

        /// <summary>
        /// thread_name is a parameter key such as an eDsLogTypeLevels constant; a missing key gives
        /// "Info".
        /// </summary>
        public static void LogDS(string thread_name, LL ll, string msg_)
        {
            m_logLevel = m_params.ParamString(thread_name, "Info");
            switch (ll)
            {
                default: break;
                // None, Warning and any other value write nothing.
                case LL.None: case LL.Warning: break;
                case LL.Info: m_dslog.Info(msg_); break;
                case LL.Error: m_dslog.Error(msg_); break;
                case LL.Debug: m_dslog.Debug(msg_); break;
                case LL.Debug1: m_dslog.Debug1(msg_); break;
                case LL.Debug2: m_dslog.Debug2(msg_); break;
                case LL.Debug3: m_dslog.Debug3(msg_); break;
                case LL.Debug4: m_dslog.Debug4(msg_); break;
            }
        }

        private void readParameters()
        {
            // The path is built from CommonApplicationData plus fixed folder names. XElement.Load
            // throws if the file is missing, so the constructor fails as well.
            string PROGRAM_DATA = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            string folder = String.Format("{0}\\{1}\\{2}", PROGRAM_DATA, "TorsaLor", "xDataServer");
            string fileName = String.Format("{0}\\{1}", folder, "xDataServer.xml");
            XElement root = XElement.Load(fileName);

            string rootName = String.Empty;

            // The root name is compared case-insensitively, and any other root leaves the
            // parameters unloaded.
            if (root != null && root.Name.ToString().ToUpper() == "XDATASERVER")
            {
                IEnumerable<XElement> dsElement = root.Descendants("ds");
                IEnumerable<XElement> paramsElement = dsElement.Descendants("params");
                IEnumerable<XElement> dbElement = root.Descendants("db");
                IEnumerable<XElement> childList = dsElement.Elements();
                // Only direct children of ds without child elements are taken as key/value pairs.
                foreach (XElement child in childList)
                {
                    if (!child.HasElements)
                    {
                        string key = child.Name.LocalName;
                        string value = child.Value;
                        m_params.Add(key, value);
                    }
                }
                // Every element under params is added, including nested ones. For an element with
                // children, Value joins its descendants' text.
                childList = paramsElement.Descendants();
                foreach (XElement child in childList)
                {
                    string key = child.Name.LocalName;
                    string value = child.Value;
                    m_params.Add(key, value);
                }
                childList = dbElement.Descendants();
                foreach (XElement child in childList)
                {
                    string key = child.Name.LocalName;
                    string value = child.Value;
                    m_params.Add(key, value);
                }
            }
        }
        #endregion custom log level

        #region iProvideLoggerContext
        public string CallerName { get { return "DataServer"; } }
        public string LogDirectory { get { return "xDataServer"; } }
        LL IProvideLoggerContext.MaxLogLevel
        {
            get
            {
                // Any unmatched string, including null on a thread that never called LogDS, gives
                // LL.Max.
                LL ll = LL.Max;
                switch (m_logLevel)
                {
                    case "None": ll = LL.None; break;
                    case "Error": ll = LL.Error; break;
                    case "Warning": ll = LL.Warning; break;
                    case "Info": ll = LL.Info; break;
                    case "Debug": ll = LL.Debug; break;
                    case "Debug1": ll = LL.Debug1; break;
                    case "Debug2": ll = LL.Debug2; break;
                    case "Debug3": ll = LL.Debug3; break;
                    case "Debug4": ll = LL.Debug4; break;
                    case "Max": ll = LL.Max; break;
                    default: break;
                }
                return ll;
            }
        }
        #endregion iProvideLoggerContext
    }
    #endregion log stuff
}

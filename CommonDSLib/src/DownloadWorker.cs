/*
 * Periodically finds cups with completed results that have not been downloaded, on Bs1200 or Coag
 * workstations, and downloads each one through a single DownloadAstm instance. _DownloadWorker
 * waits Timeout milliseconds per pass, calls getDLCups to refill the listOfCups field, then
 * downloads every cup that is not locked for LIS. A failure on one cup is logged and the loop
 * moves to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using xEngine.Framework;
using System.Threading;
using xLabShared;
using xEngine.Types;
using System.Data;
using System.Data.OleDb;

namespace CommonDSLib
{
    public class DownloadWorker : IProvideLoggerContext
    {
        const string loglevel = "download_loglevel";
        /// <summary>
        /// Filled by getDLCups and read by the worker loop, so both must run on the same thread.
        /// </summary>
        List<Cup> listOfCups;

        private int Timeout { get; set; }
        private GlobalData globalData = GlobalData.Instance;
        private xLogger logger = xLogger.Instance;

        private ManualResetEvent _shouldStop = new ManualResetEvent(false);

        private xParamDictionary m_params = new xParamDictionary(); //header.params_
        private Logger m_log;

        public DownloadWorker(xParamDictionary m_params_, int timeout_ = 5000)
        {
            Timeout = timeout_;
            m_log = new Logger(this);
            m_params = m_params_;
            m_log.Info("log_level = " + m_params.ParamString(loglevel, "Max"));
        }

        /// <summary>
        /// Thread body; it exits only when exitEvent_ is signalled during the wait.
        /// </summary>
        public void _DownloadWorker(ManualResetEvent exitEvent_)
        {
            m_log.Debug4("Creating Instance of DownloadAstm");
            DownloadAstm download = new DownloadAstm(m_log);
            LockingHelper lh = new LockingHelper();

            while (true)
            {
                if (exitEvent_.WaitOne(Timeout))
                    break;
                m_log.Debug4("Getting any cups to Download");
                // On a query error getDLCups returns a status code after listOfCups has been
                // replaced with an empty list, so the loop has nothing to download.
                if (getDLCups() > 0)
                {
                    PatientHelper ph = new PatientHelper();

                    foreach (Cup cup in listOfCups)
                    {
                        // Cups locked for LIS under their sid are skipped and, if still pending,
                        // found again next pass.
                        if (!lh.IsLocked(cup.cup_sid.Get(), LockType.LIS))
                        {
                            m_log.Debug4("Downloading Cup " + cup.cup_id.Get());
                            try
                            {
                                download.DownloadCup(cup);
                                // Pauses 100 ms between downloads, only after a successful one.
                                Thread.Sleep(100);
                            }
                            catch (Exception e)
                            {
                                m_log.Error("Exception in DownloadWorker");
                                m_log.Error(e.Message);
                            }
                        }
                    }
                    listOfCups.Clear();
                }
            }
        }

        /// <summary>
        /// Selects cups whose results are complete ('C') and whose download time is still the
        /// minimum date, on the two workstation types. GROUP BY cup_idx gives one row per cup even
        /// when it has several results.
        /// </summary>
        private int getDLCups()    //status Completed and wid 1,2
        {
            MySQLHelper dbhelper = null;
            listOfCups = new List<Cup>();
            DataTable dtReturn = new DataTable();
            string qry = "SELECT cup_sid, cup_idx, cup_id, cup_wid, w_name, w_type FROM cups "
            + "LEFT JOIN cresults ON cr_cup = cup_idx "
            + "LEFT JOIN workstations ON w_id = cup_wid "
            + "LEFT JOIN instruments ON inst_id = cup_instrument "
            + "WHERE cr_dtdwn = '0001-01-01 00:00:00' "
            + "AND cr_rstatus = 'C' "
            + "AND w_type IN ( " + (int)SystemType.Bs1200 + "," + (int)SystemType.Coag + ") "
            + "GROUP BY cup_idx";
            try
            {
                dbhelper = new MySQLHelper();
                dtReturn = dbhelper.dtQuery(qry);
            }
            catch (Exception e)
            {
                m_log.Error("Exception: in Download Worker");
                m_log.Error(e.Message);
                logger.logEvnt(xLogger.ErrorType.error, "Download_Worker", e.Message);
                return (int)ResultStatus.LabErrException;
            }
            finally
            {
                if (dbhelper != null)
                    dbhelper.Disconnect(); 
            }
            PatientHelper ph = new PatientHelper();
            m_log.Debug4("Checking " + dtReturn.Rows.Count.ToString() + " Cups");
            foreach (DataRow dr in dtReturn.Rows)
            {
                if (dr["cup_idx"] != null)
                {
                    // Each row's index is used to load the full cup record, one read per cup.
                    listOfCups.Add(ph.readCup(System.Convert.ToInt32(dr["cup_idx"])));
                    m_log.Debug4("Adding Cup ID " + System.Convert.ToInt32(dr["cup_idx"]).ToString() + " to Download List");
                }
            }
            return listOfCups.Count;
        }

        public string CallerName { get { return "DownloadWorker"; } }
        public string LogDirectory { get { return "xDataServer"; } }
        LL IProvideLoggerContext.MaxLogLevel { get { return m_params.GetLogLevel(loglevel, LL.Max); } }
    }
}

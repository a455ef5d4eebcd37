/*
 * Polls for an email setup and, when it is marked automatic, finds samples or orders whose reports
 * are still pending for the email's device, then hands them to PrintReportOut for email output.
 * The constructor only stores parameters and the timeout. _EmailWorker must then run on its own
 * thread: it creates its helpers and loops until the exit event is set. Each pass rereads the
 * review-required system parameter into a field shared by both report methods, then runs final
 * and/or interim processing according to the email's attribute bits. Each kind emails at most six
 * reports per pass.
 */
using System;
using System.Collections.Generic;
using System.Data;
using xEngine.Framework;
using xLabShared;

namespace CommonDSLib
{
    public class EmailWorker: IProvideLoggerContext
    {

        //===================================================
        // System setup
        //===================================================
        SysParms sysparms = SysParms.Instance;
        xLogger logger = xLogger.Instance;

        System.Threading.ManualResetEvent _shouldStop = new System.Threading.ManualResetEvent(false);

        /// <summary>
        /// Milliseconds. It serves as the wait between passes, and the constructor logs it divided
        /// by 1000, so the default 5000 is logged as 5.
        /// </summary>
        private int Timeout { get; set; }
        
        /// <summary>
        /// This is updated only when the review parameter row exists. Otherwise it keeps its
        /// previous value, starting at false.
        /// </summary>
        private bool reviewRequired = false;

        PatientHelper ph;
        DateTimeHandler dth;
        RenderReport reporting;
        private GlobalData globalData = GlobalData.Instance;
        private xParamDictionary m_params = new xParamDictionary();
        private Logger m_log;
        private const string loglevel = "email_loglevel";

        public EmailWorker(xParamDictionary m_params_, int timeout_ = 5000)
        {
            Timeout = timeout_;
            m_log = new Logger(this);
            m_params = m_params_;

            // When no email_loglevel parameter is set, "Max" is shown here.
            m_log.Info("Email Worker Started, log_level = " + m_params.ParamString(loglevel, "Max") + " Timeout (Sec) " + (Timeout / 1000).ToString());
        }

        public void _EmailWorker(System.Threading.ManualResetEvent exitEvent_)
        {
            ph = new PatientHelper();
            dth = new DateTimeHandler();
            reporting = new RenderReport();

            //
            // Continue until we are shut down
            //

            while (true)
            {
                // WaitOne returns true only when the exit event is signalled. Every pass,
                // including the first, therefore waits a full Timeout before working.
                if (exitEvent_.WaitOne(Timeout))
                    break;
                // Any exception in a pass is logged and the loop goes on to the next wait, so one
                // failure does not end the thread.
                try
                {
                    eMailHelper email = new eMailHelper();
                    m_log.Debug4("Reading Email Parameters");
                    var RR = sysparms.getParms(sysparms.SysReportReview);
                    if (RR != null)
                    {
                        reviewRequired = RR.sys_bool.Get();
                    }

                    eMail em = email.readEmail();
                    if (em == null)
                        continue;

                    // Both attribute bits may be set, in which case final reports run before
                    // interim ones in the same pass.
                    if (em.email_auto.Get())
                    {
                        if ((em.email_attributes.Get() & (int)(xLabShared.email_attributes.EA_FINAL)) != 0)
                            finalReports(em);
                        
                        if ((em.email_attributes.Get() & (int)(xLabShared.email_attributes.EA_INTERIM)) != 0)
                            intrimReports(em);
                    }
                }
                catch (Exception ex)
                {
                    m_log.Error("Email Worker Thread Error:\n" + ex.Message + "\n" + ex.StackTrace);
                }
            }            
        }
        /// <summary>
        /// Process for Output of Final Reports of samples that are all Verified.
        /// </summary>
        /// <param name="email"></param>
        private void finalReports(eMail email)
        {            
            // The query keeps verified samples collected on or after midnight of the email date
            // whose soutlist row for this device still has DateTime.MinValue as its date.
            DataTable dt = new DataTable();
            DataTable SampDisp = new DataTable();
            PrintReportOut print = new PrintReportOut(m_log);

            m_log.Debug4("Email: Searching for Final Results Reports");
            //Query the database to find samples ready for emailing.          
            string query = "SELECT s_id FROM samples " +
                           "LEFT JOIN soutlist ON so_sid = s_id " +
                           "WHERE s_status = 'V' AND s_dtcollected >='" + email.email_dt.Get().ToString("yyyy-MM-dd 00:00:00") + "' " +
                           string.Format("AND so_dt ='{0}' AND so_devid ={1} ", DateTime.MinValue.ToString("yyyy-MM-dd 00:00:00"), email.device.dev_id.Get());
            if (reviewRequired)
            {
                query += " AND s_reviewed = TRUE ";
            }
            // A null result ends this pass's final processing without error.
            dt =  ph.genericDtQuery(query);
            if (dt == null)
                return;

            m_log.Debug4("Email: Searching " + dt.Rows.Count.ToString() + " Samples for Final Reports");
            int countTotal = 0;

            foreach (DataRow dr in dt.Rows)
            {

                // When review is required, a sample is sent only if AllOrdersReviewed also passes.
                // Skipped samples are not counted toward the limit of six.
                int sid = Convert.ToInt32(dr["s_id"]);
                //check review required flag before validating for report verification
                if ((!reviewRequired) || print.AllOrdersReviewed(Convert.ToInt32(dr["s_id"])))
                {
                    // This logs the total row count, not the number actually sent.
                    m_log.Debug4(string.Format("Email: Queueing {0} eMails", dt.Rows.Count));
                    //Call to enque and output the final reports.               
                    List<DSQueue> ar = print.outputReportFinal(sid, email, RReportType.EMAIL, null);
                    
                    // Reaching 6 stops the loop. Rows left over are found again by a later pass if
                    // they still match the query.
                    countTotal++;
                    
                    //Ammount to process at one time.
                    if (countTotal == 6)
                        break;
                }

            }
        }

        /// <summary>
        /// Process for Output of Interim Reports.
        /// These are for Orders Verified but not Samples
        /// </summary>
        /// <param name="email"></param>
        private void intrimReports(eMail email)
        {
            DataTable dt = new DataTable();
            DataTable SampDisp = new DataTable();

            // The interim query keeps verified orders whose sample is neither 'V' nor 'D',
            // collected on or after the email date, with an ooutlist row for this device still at
            // DateTime.MinValue.
            m_log.Debug4("Email: Searching for Intirum Results Reports");

            //Query the database to find samples/orders ready for emailing. 
            string query =  "SELECT o_sid, o_id FROM orders " +
                            "LEFT JOIN samples ON s_id = o_sid " +
                            "LEFT JOIN ooutlist ON oo_oid = o_id " +
                            "WHERE s_dtcollected >='" + email.email_dt.Get().ToString("yyyy-MM-dd 00:00:00") + "' " +
                            "AND o_status = 'V' AND s_status NOT IN ('V','D') " +
                            "AND oo_dt = '" + DateTime.MinValue.ToString("yyyy-MM-dd 00:00:00") + "' " +
                            string.Format("AND oo_devid = {0} ", email.device.dev_id.Get());
            //check review required flag before including query condition
            if (reviewRequired)
            {
                query = query + " AND o_reviewed = TRUE ";
            }
            // GROUP BY is appended after the optional review clause because it must follow the
            // whole WHERE. It yields one row per sample, so each sample gets at most one interim
            // report per pass.
            query += " Group By s_id;";

            dt = ph.genericDtQuery(query);
            if (dt == null)
                return;

            m_log.Debug4(string.Format("Found {0} Orders for Intrium Reports", dt.Rows.Count));

            //At this point we have indentified a lits of sample dispatches to process
            //Output Interim Reports - As long is device is associated at ORDER level.
            PrintReportOut print = new PrintReportOut(m_log);
            int countTotal = 0;

            foreach (DataRow dr in dt.Rows)
            {
                m_log.Debug4("Outputing Itrum Report");
                // The sample id (o_sid) is passed, not the order id, so the report is produced per
                // sample.
                List<DSQueue> ar = print.outputReportIntrim(Convert.ToInt32(dr["o_sid"]), email, RReportType.EMAIL, null);

                // Unlike final reports, every row counts here, so exactly min(rows, 6) reports are
                // attempted.
                countTotal++;
                //Ammount to process at one time.
                if (countTotal == 6)
                    break;

                m_log.Debug4("Next Report");

            }
        }

        public string CallerName => "EmailWorker";

        public string LogDirectory => "xDataServer";
        /// <summary>
        /// The logger's ceiling comes from the same email_loglevel parameter that the constructor
        /// reports.
        /// </summary>
        LL IProvideLoggerContext.MaxLogLevel => m_params.GetLogLevel(loglevel);
    }
}

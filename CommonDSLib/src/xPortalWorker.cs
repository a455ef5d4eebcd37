/*
 * Polls on a timer for automatic host devices that have a matching portal client and sends each
 * one's final and then interim sample reports through globalData.xWpDsClient. The loop in
 * _xPortalWorker reads the clients and host devices on each pass. For each such host,
 * finalHostResults and intrimHostResults run a query built by getFinalQuery or getInterimQuery to
 * find sample ids. They filter those ids through per-worker exclusion lists, build one report per
 * sample with PrintReportOut, and act on the report's status. The exclusion lists and the review
 * flag live on the instance, so they carry over from one pass to the next.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using xEngine.Framework;
using xLabShared;

namespace CommonDSLib
{
    public class xPortalWorker : IProvideLoggerContext
    {

        /// <summary>
        /// Logger built in the constructor with this object as its context, so it takes the name,
        /// directory and level from the IProvideLoggerContext members at the end of the class.
        /// </summary>
        private Logger m_log;
        private xParamDictionary m_params = new xParamDictionary();
        private const string loglevel = "webportal_loglevel";

        private GlobalData globalData = GlobalData.Instance;
        private SysParms sysparms = SysParms.Instance;
        private TestHelper th = new TestHelper();
        private PatientHelper ph = new PatientHelper();
        private xDeviceHelper dh = new xDeviceHelper();

        /// <summary>
        /// Samples that got a NoPatient, Invoiced or Deleted report status are kept here so later
        /// passes skip them; only Deleted entries are ever taken out again.
        /// </summary>
        List<ExcludeSids> ExcludeInterimSids = new List<ExcludeSids>();
        List<ExcludeSids> ExcludeFinalSids = new List<ExcludeSids>();
        /// <summary>
        /// Read once in the constructor; it stays false when the SysReportReview parameter is not
        /// found, and then reports are sent without checking the per-sample review.
        /// </summary>
        bool reviewRequired;
        /// <summary>
        /// Poll interval in milliseconds, passed to WaitOne on every pass.
        /// </summary>
        private int Timeout { get; set; }

        public xPortalWorker(xParamDictionary m_params_, int timeout_ = 1000)
        {
            Timeout = timeout_;
            m_log = new Logger(this);
            m_params = m_params_;
            // Integer division gives whole seconds, so the default 1000 logs as 1 and a 500 ms
            // timeout would log as 0.
            m_log.Info($"Web Portal Worker Started, log_level = {m_params.ParamString(loglevel, "Max")} Timeout (Sec) {(Timeout/1000).ToString()}");
            Parms p = sysparms.getParms(sysparms.SysReportReview);
            if(p != null)
            {
                reviewRequired = p.sys_bool.Get();
            }
        }

        /// <summary>
        /// Runs until exitEvent_ is set; WaitOne returns true only when the event is signalled,
        /// otherwise it returns false after Timeout ms and one pass runs.
        /// </summary>
        public void _xPortalWorker(ManualResetEvent exitEvent_)
        {
            while (true)
            {
                if (exitEvent_.WaitOne(Timeout))
                    return;

                xPortalHelper xph = new xPortalHelper();
                List<xPortalClient> clients = xph.ReadxPortalClients();
                // With no portal clients there is nothing to match hosts against, so the pass is
                // skipped and the wait starts again.
                if (clients.Count == 0)
                    continue;

                try
                {
                    // All host-type devices are read, and the host record for each is then fetched
                    // by the device guid.
                    List<xDevice> listClients = dh.readDevicesByType(kvDeviceType.DT_Host);
                    HostHelper hh = new HostHelper();
                    xPortalHelper xphs = new xPortalHelper();

                    m_log.Debug4("Reading Auto xPortal Client Hosts");

                    foreach (xDevice client in listClients)
                    {
                        Host thisHost = hh.readHostByGUID(client.dev_guid.Get());
                        if (thisHost != null && thisHost.host_Auto == true) //get or post result for 'AutoHost'!
                        {
                            xPortalClient xclient = clients.Find(c => c.ClientUid == client.dev_guid.Get());
                            // A host with no portal client in the list has nothing to report to.
                            if (xclient == null)
                                continue;
                            // Final reports run first. Interim reports for the host are tried only
                            // when the WIAFinal bit is clear or finalHostResults returned true,
                            // and it returns false only when a send failed. Because of the
                            // short-circuit, finalHostResults is not called at all when WIAFinal
                            // is clear.
                            if ((thisHost.host_attributes.Get() & (int)HostAttributes.WIAFinal) == 0 || finalHostResults(thisHost, xclient))
                            {
                                if ((thisHost.host_attributes.Get() & (int)HostAttributes.WIAInterim) != 0)
                                {
                                 
                                    intrimHostResults(thisHost, xclient);
                                }
                            }
                        }
                    }
                    
                }
                catch (Exception ex)
                {
                    // Any failure in a pass is logged and the loop goes on to the next wait, so
                    // one bad host does not stop the worker.
                    m_log.Error("xPortalWorker Thread Error: " + ex.Message + "\n" + ex.StackTrace + "\n");
                }
            }
        }

        /// <summary>
        /// Looks up code, name, primary container and container notes for a compendium test id.
        /// When no teststatic row matches, only orderOrder is filled. Container columns come from a
        /// LEFT JOIN, so a test with no container gives empty strings.
        /// </summary>
        private TestInfo getTestInfo(xPortalCompendium oTest)
        {
            TestInfo ti = new TestInfo();

            DataTable dt_ = ph.genericDtQuery($"SELECT ts_code, ts_name, cs_name, cs_notes FROM teststatic LEFT JOIN containerstatic ON cs_id = ts_primarycontainer WHERE ts_id = {oTest.testid}");
            if (dt_.Rows.Count == 0)
                return new TestInfo() { orderOrder = oTest.order.ToString()};

            ti.orderCode = dt_.Rows[0]["ts_code"].ToString();
            ti.orderName = dt_.Rows[0]["ts_name"].ToString();
            ti.orderContainer = dt_.Rows[0]["cs_name"].ToString();
            ti.orderInstructions = dt_.Rows[0]["cs_notes"].ToString();
            ti.orderOrder = oTest.order.ToString();
            return ti;
        }
        /// <summary>
        /// The row must carry sr_code and sr_desc columns; the two helpers below follow the same
        /// pattern for billing and ICD columns.
        /// </summary>
        private RaceInfo getRaceInfo(DataRow row)
        {
            RaceInfo ri = new RaceInfo();
            ri.code = row["sr_code"].ToString();
            ri.desc = row["sr_desc"].ToString();
            return ri;
        }
        private BillingInfo getBillingInfo(DataRow row)
        {
            BillingInfo bi = new BillingInfo();
            bi.code = row["bt_code"].ToString();
            bi.desc = row["bt_description"].ToString();
            return bi;
        }
        private IcdInfo getIcdInfo(DataRow row)
        {
            IcdInfo ii = new IcdInfo();
            ii.code = row["icd_code"].ToString();
            ii.desc = row["icd_desc"].ToString();
            return ii;
        }
        /// <summary>
        /// Sends at most six interim reports per call. Samples come from getInterimQuery for this
        /// host's device and the client's location, minus any in ExcludeInterimSids. Returns false
        /// only when a send fails, after putting that sample's output back so a later pass picks it
        /// up again.
        /// </summary>
        private bool intrimHostResults(Host thisHost, xPortalClient webClient)
        {
            m_log.Debug4("Searching for xPortal Interim Results");
            LocationsHelper lh = new LocationsHelper();
            LOCATIONS thisLocation = lh.readLocation(webClient.ClientUid);
            PrintReportOut rpo = new PrintReportOut(m_log);
            PatientHelper ph = new PatientHelper();
            DataTable samples = ph.genericDtQuery(getInterimQuery(thisHost, thisLocation.loc_id.Get(),rpo));

            List<int> sids = new List<int>();
            foreach(DataRow row in samples.Rows)
            {
                if(ExcludeInterimSids.Find(s => s.sid == row.ToInt("s_id")) == null)
                    sids.Add((int)row.ToInt("s_id"));
            }
            // With no new samples, Deleted entries are moved out of the exclusion list and
            // retried. For example, exclusions [5 NoPatient, 7 Deleted, 9 Deleted] become sids [7,
            // 9] with [5] left excluded. The i-- keeps the index on the element that slid into the
            // removed slot.
            if(sids.Count == 0)
            {
                for (int i = 0; i < ExcludeInterimSids.Count; i++)
                {
                    if (ExcludeInterimSids[i].status == WebPortalReportStatus.WPRS_Deleted)
                    {
                        sids.Add(ExcludeInterimSids[i].sid);
                        ExcludeInterimSids.Remove(ExcludeInterimSids[i]);
                        i--;
                    }
                }
            }
            int count = 0;
            foreach (int sid in sids)
            {
                var excludeSid = ExcludeInterimSids.Find(s => s.sid == sid);
                if (excludeSid == null)
                {
                    // A sample that is not yet fully reviewed is skipped without counting toward
                    // the limit of six, and it will show up again in a later query.
                    if (reviewRequired == false || rpo.AllOrdersReviewed(sid) == true)
                    {
                        m_log.Debug4($"Preparing Report for Sid: {sid}.");
                        ApiObj report = rpo.WebPortalInterimReport(sid, thisHost, RReportType.Interim);
                        switch (report.status)
                        {
                            case WebPortalReportStatus.WPRS_Add:
                                m_log.Debug4($"Sending Intrium Report to WebPortal: {webClient.ClientId}\r\nSid: {report.sid}");
                                ApiResult info = globalData.xWpDsClient.SendWebPortalReport(report, globalData.xDSGuid, kvKey.DictKey_WebPortalClients, (int)kvDictOperation.ADD_UPDATE);
                                if (!info.Success)
                                {
                                    m_log.Error("There was an error Sending to WebPortal Client: " + webClient.ClientId);
                                    // The output is reset before returning, so the failed sample
                                    // and any sids after it are tried again on a later pass.
                                    rpo.ResetOutput((int)thisHost.device.dev_id.Get(), sid, RReportType.Interim);
                                    return false;
                                }
                                break;
                            case WebPortalReportStatus.WPRS_NoPatient:
                                {
                                    ExcludeInterimSids.Add(new ExcludeSids() { sid = sid, status = WebPortalReportStatus.WPRS_NoPatient });
                                    // The output is reset so the sample stays in the query
                                    // results, but the exclusion entry keeps this worker from
                                    // reporting it again.
                                    rpo.ResetOutput((int)thisHost.device.dev_id.Get(), sid,RReportType.Interim);
                                }
                                break;
                            case WebPortalReportStatus.WPRS_Invoiced:
                                ExcludeInterimSids.Add(new ExcludeSids() { sid = sid, status = WebPortalReportStatus.WPRS_Invoiced });
                                break;
                            case WebPortalReportStatus.WPRS_Deleted:
                                ExcludeInterimSids.Add(new ExcludeSids() { sid = sid, status = WebPortalReportStatus.WPRS_Deleted });
                                break;
                            case WebPortalReportStatus.WPRS_NoTest:
                                break;
                            default:
                                break;
                        }
                        // The count rises only for samples whose report was built, so six built
                        // reports end the call even if more sids remain.
                        if(++count == 6)
                            return true;
                    }
                    
                }
            }
            return true;
        }
        /// <summary>
        /// gets result for a WIAClient
        /// </summary>
        /// <returns></returns>
        private bool finalHostResults(Host thisHost, xPortalClient webClient)
        {
            m_log.Debug4("Searching for Web Portal Final Results");
            LocationsHelper lh = new LocationsHelper();
            LOCATIONS thisLocation = lh.readLocation(webClient.ClientUid);
            PatientHelper ph = new PatientHelper();
            PrintReportOut rpo = new PrintReportOut(m_log);
            // Same flow as the interim path, but it uses the final query and report and
            // ExcludeFinalSids, and it ends the loop with break instead of returning after six
            // reports.
            DataTable samples = ph.genericDtQuery(getFinalQuery(thisHost, thisLocation.loc_id.Get(),rpo));

            List<int> sids = new List<int>();
            foreach (DataRow row in samples.Rows)
            {
                if (ExcludeFinalSids.Find(s => s.sid == row.ToInt("s_id")) == null)
                    sids.Add((int)row.ToInt("s_id"));
            }
            if(sids.Count == 0)
            {
                for (int i = 0; i < ExcludeFinalSids.Count; i++)
                {
                    if (ExcludeFinalSids[i].status == WebPortalReportStatus.WPRS_Deleted)
                    {
                        sids.Add(ExcludeFinalSids[i].sid);
                        ExcludeFinalSids.Remove(ExcludeFinalSids[i]);
                        i--;
                    }
                }
            }

            int count = 0;

            foreach(int sid in sids)
            {
                if (reviewRequired == false || rpo.AllOrdersReviewed(sid) == true)
                {
                    m_log.Debug4($"Preparing Report for Sid: {sid}.");
                    ApiObj report = rpo.WebPortalFinalReport(sid, thisHost, RReportType.Final);
                    switch (report.status)
                    {
                        case WebPortalReportStatus.WPRS_Add:
                            m_log.Debug4($"Sending Final Report to WebPortal: {webClient.ClientId}\r\nSid: {report.sid}");
                            // The portal client is attached to the report before it is sent.
                            report.webClient = webClient;
                            ApiResult info = globalData.xWpDsClient.SendWebPortalReport(report, globalData.xDSGuid, kvKey.DictKey_WebPortalClients, (int)kvDictOperation.ADD_UPDATE);
                            if (!info.Success)
                            {
                                m_log.Error("There was an error Sending to WebPortal Client: " + webClient.ClientId);
                                rpo.ResetOutput((int)thisHost.device.dev_id.Get(), sid, RReportType.Final);
                                return false;
                            }
                            break;
                        case WebPortalReportStatus.WPRS_NoPatient:
                            {
                                ExcludeFinalSids.Add(new ExcludeSids() { sid = sid, status = WebPortalReportStatus.WPRS_NoPatient });
                                // The exclusion keeps the sample from being retried by this
                                // worker, while the reset output lets the query find it again.
                                rpo.ResetOutput((int)thisHost.device.dev_id.Get(), sid, RReportType.Final);
                            }
                            break;
                        case WebPortalReportStatus.WPRS_Invoiced:
                            ExcludeFinalSids.Add(new ExcludeSids() { sid = sid, status = WebPortalReportStatus.WPRS_Invoiced });
                            break;
                        case WebPortalReportStatus.WPRS_Deleted:
                            ExcludeFinalSids.Add(new ExcludeSids() { sid = sid, status = WebPortalReportStatus.WPRS_Deleted });
                            break;
                        case WebPortalReportStatus.WPRS_NoTest:
                            break;
                        default:
                            break;
                    }
                    if(++count == 6)
                        break;
                    
                }
            }
            return true;
        }

        /// <summary>
        /// Builds SQL for validated samples collected on or after the host's date, whose soutlist
        /// row for the host device still has so_dt equal to DateTime.MinValue (formatted as
        /// 0001-01-01 00:00:00), at the given order location. Values are placed into the text with
        /// string.Format, not as parameters.
        /// </summary>
        private string getFinalQuery(Host thisHost, int? locId_ , PrintReportOut rpo)
        {
            int host_attributes = 0;
            int host_devid = -1;
            string host_dt = string.Empty;
            List<xPhysician> docList = new List<xPhysician>();
            List<xLocation> locList = new List<xLocation>();
            PatientHelper ph = new PatientHelper();

            host_attributes = thisHost.host_attributes.Get().Value;
            host_devid = thisHost.host_devid.Get().Value;
            // The time part is forced to midnight, so every sample collected from the start of
            // that day on is included.
            host_dt = thisHost.host_dt.Get().ToString("yyyy-MM-dd 00:00:00");

            docList = thisHost.docList;
            locList = thisHost.locList;

            // This local value comes from PrintReportOut and hides the field of the same name; it
            // controls only the s_reviewed filter in the SQL.
            bool reviewRequired = rpo.getReviewRequired();

            string query = string.Empty;
            string baseQuery = @"
SELECT 
    s_id 
FROM 
    samples
LEFT JOIN soutlist ON so_sid = s_id
WHERE s_status = 'V'
AND s_dtcollected >='{0}'
AND so_dt ='{1}'
AND so_devid ={2}
AND s_orderlocation = {3}
";
            query = string.Format(baseQuery, host_dt, DateTime.MinValue.ToString("yyyy-MM-dd 00:00:00"), host_devid,locId_);

            if(reviewRequired == true)
            {
                query += " AND s_reviewed = TRUE ";
            }
            // Grouping by s_id gives one row per sample even when it has several soutlist rows.
            query += " Group By s_id;";

            return query;
        }

        /// <summary>
        /// Builds SQL for samples that have validated orders while the sample itself is not in
        /// status V or D. Matching is on the ooutlist row for each order, with oo_dt at
        /// DateTime.MinValue for the host device and location. Grouping by s_id collapses the
        /// orders to one row per sample.
        /// </summary>
        private string getInterimQuery(Host thisHost, int? locId_, PrintReportOut rpo)
        {
            int host_attributes = 0;
            int host_devid = -1;
            string host_dt = string.Empty;
            List<xPhysician> docList = new List<xPhysician>();
            List<xLocation> locList = new List<xLocation>();
            PatientHelper ph = new PatientHelper();

            host_attributes = thisHost.host_attributes.Get().Value;
            host_devid = thisHost.host_devid.Get().Value;
            host_dt = thisHost.host_dt.Get().ToString("yyyy-MM-dd 00:00:00");

            docList = thisHost.docList;
            locList = thisHost.locList;

            bool reviewRequired = rpo.getReviewRequired();

            string query = string.Empty;
            string baseQuery = @"
SELECT 
    s_id, o_sid, o_id 
FROM 
    orders
LEFT JOIN samples ON s_id = o_sid
LEFT JOIN ooutlist ON oo_oid = o_id
WHERE s_dtcollected >='{0}'
AND o_status = 'V'
AND s_status NOT IN ('V','D')
AND oo_dt = '{1}'
AND oo_devid = {2}
AND s_orderlocation = {3}
";
            query = string.Format(baseQuery, host_dt, DateTime.MinValue.ToString("yyyy-MM-dd 00:00:00"), host_devid,locId_);

            if (reviewRequired == true)
            {
                // With review on, only validated orders that are marked reviewed count toward the
                // sample.
                query += " AND o_reviewed = TRUE ";
            }
            query += " Group By s_id;";

            return query;
        }

        #region xEngine.Framework.IProvideLoggerContext

        /// <summary>
        /// Name and folder that the Logger built in the constructor uses for this worker's log
        /// output.
        /// </summary>
        public string CallerName { get { return ("Web Portal Worker"); } }
        public string LogDirectory { get { return ("xDataServer"); } }
        LL IProvideLoggerContext.MaxLogLevel
        {
            get { return (m_params.GetLogLevel(loglevel, LL.Max)); }
        }
        #endregion
    }
}

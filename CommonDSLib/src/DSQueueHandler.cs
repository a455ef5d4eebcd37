/*
 * Polls the data-server queue on a worker thread and hands ready messages to the shared outbound
 * wire-message queue, addressed to logged-on clients. callBack waits Timeout milliseconds between
 * passes. Each pass runs doWork, doFaxWork and doFaxValidationWork in that order inside one try,
 * so an exception in an earlier step skips the later ones until the next pass. doWork relies on
 * findQueEntry, which walks the queue one entry at a time, records why entries cannot go yet, and
 * builds the wire message for the first one that can. The two fax methods read the fax table in
 * batches of five by status and mark what they send as Queued.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using xEngine.Framework;
using xLabShared;
using System.Threading;
using System.Collections.Concurrent;
using xEngine.Types;

namespace CommonDSLib
{
    public class DSQueueHandler : IProvideLoggerContext
    {
        private Logger m_log;
        /// <summary>
        /// Parameter key for this handler's log level. It is read by the constructor's startup
        /// message and by MaxLogLevel, and it is the same string as eDsLogTypeLevels.DsQueue.
        /// </summary>
        const string loglevel = "dsqueue_loglevel";

        /// <summary>
        /// Milliseconds to wait on the exit event before each pass. The constructor's log divides
        /// by 1000, so the default 5000 is logged as 5.
        /// </summary>
        private int Timeout { get; set; }

        /// <summary>
        /// Set by RequestStop. callBack checks it with a zero wait only after the exit-event wait
        /// has timed out, so a stop request takes effect after the current pass and at most one
        /// Timeout later.
        /// </summary>
        private ManualResetEvent _shouldStop = new ManualResetEvent(false);

        /// <summary>
        /// Replaced by the constructor argument and then read only for the log level.
        /// </summary>
        private xParamDictionary m_params = new xParamDictionary(); //header.params_

        private GlobalData globalData = GlobalData.Instance;

        /// <summary>
        /// One helper, created with the handler, is used for every queue read, write and exception
        /// record.
        /// </summary>
        private DSQueueHelper dsqh = new DSQueueHelper();


        /// <summary>
        /// timeout_ is in milliseconds, and the log-level key falls back to "Max" in the startup
        /// message when it is absent.
        /// </summary>
        public DSQueueHandler(xParamDictionary m_params_, int timeout_ = 5000)
        {
            Timeout = timeout_;
            m_log = new Logger(this);
            m_params = m_params_;
            m_log.Info("DataServer Que Handler Started, log_level = " + m_params.ParamString(loglevel, "Max") + " Timeout (Sec) " + (Timeout / 1000).ToString());
        }

        /// <summary>
        /// Thread body. It returns only when exitEvent_ becomes signalled during a wait or
        /// RequestStop has been called.
        /// </summary>
        public void callBack(ManualResetEvent exitEvent_)
        {
            while (true)
            {
                // The exit event is waited on first with the full Timeout, so a pass starts only
                // after a quiet wait and never straight away at startup.
                if (exitEvent_.WaitOne(Timeout) || _shouldStop.WaitOne(0))
                    break;
                else
                {
                    try
                    {
                        doWork();
                        doFaxWork();
                        doFaxValidationWork();
                    }
                    catch (Exception e)
                    {
                        // The error is logged and the loop continues, so one bad entry or fax
                        // record cannot stop the thread. It can, however, keep the remaining steps
                        // of that pass from running.
                        m_log.Error("DSQueue Handler Thread Error: " + e.Message + "\n" + e.StackTrace + "\n");
                    }
                }
            }
        }

        /// <summary>
        /// Safe to call from another thread; the handler exits the next time callBack checks the
        /// event.
        /// </summary>
        public void RequestStop()
        {
            _shouldStop.Set();
        }

        /// <summary>
        /// Reads queue entries one at a time (limit 1) and moves the offset past each entry that
        /// cannot be sent yet. It returns the first entry with a built message, or null when the
        /// queue is exhausted, an e-mail was handed off, or anything threw (logged).
        /// </summary>
        private DSQueue findQueEntry(out xWireMessageBase xwm)
        {
            MySQLHelper dbhelper = null;
            DSQueue rtVal = null;
            xDeviceHelper dh = new xDeviceHelper();
            xDevice thisDevice = null;
            xwm = null;

            // Offset and limit page through the queue one entry at a time. Each skipped entry
            // moves the offset by one, so the next read returns the entry after it.
            DSQueueLimit dsql = new DSQueueLimit();
            dsql.offset = 0;
            dsql.limit = 1;
            xClientInfo cInfo = null;

            try
            {
                // Opened here and closed in the finally block, however the loop ends.
                dbhelper = new MySQLHelper();
                while (true)
                {
                    // Worked case: entry A has no known device and B is ready. The read at offset
                    // 0 returns A, the offset becomes 1, and the read at offset 1 returns B, which
                    // is then built and returned.
                    rtVal = dsqh.readDSQueue(dsql);
                    if (rtVal == null)
                    {//no new que entries
                        m_log.Debug4("DSQueue Handler Thread: No new entries found.");
                        // A null read ends the walk, and the method returns null.
                        break;
                    }

                    //ignore emails
                    if (rtVal.dsq_messagetype == DSQMessageType.Email)
                    {
                        // E-mail entries are saved as QueuedWaiting and handed to the e-mail
                        // connector. The method then returns null, so doWork does nothing more
                        // this pass and entries after the e-mail wait for the next pass.
                        rtVal.dsq_status = DSQStatus.QueuedWaiting;
                        dsqh.addDsqExceptionNoRepete(rtVal, "Queued eMail", DSQStatus.QueuedWaiting);
                        m_log.Debug4("DSQueue Handler Thread: Adding Email Message.");
                        dsqh.writeDSQueue(rtVal);
                        eMailConnector.m_emailConnector.Add(rtVal);
                        rtVal = null;
                        return null;
                    }

                    //check to see a Client is logged on. If no client is logged on then there are know devices to talk too.
                    //do this here to save time posibly building xwm's when they can not be sent.
                    bool client_logged = false;
                    // A client counts as logged on when any entry in the client list is not
                    // offLine. The check does not depend on the entry, so with no client online
                    // every remaining entry is stepped over until the read returns null.
                    foreach (xClientInfo cinfo in xClientDS.xClientList)
                    {
                        if (!cinfo.offLine)
                        {
                            client_logged = true;
                            break;
                        }
                    }

                    // No exception is recorded in this case, so the entry keeps its status
                    // unchanged.
                    if (client_logged == false)
                    {
                        dsql.offset++;
                        continue;
                    }

                    // The destination device is read from the database by its GUID string.
                    thisDevice = dh.readDeviceByGuid(rtVal.dsq_destdevice.Get());
                    if (thisDevice == null)
                    {
                        // addDsqExceptionNoRepete is passed the entry's current status, so the
                        // reason is recorded without changing that status.
                        dsqh.addDsqExceptionNoRepete(rtVal, "Device not found", rtVal.dsq_status);
                        dsql.offset++;
                        continue;
                    }
                    Guid ppGuid;
                    // If the parent string is not a GUID, TryParse leaves ppGuid as Guid.Empty,
                    // and that value is what gets looked up.
                    Guid.TryParse(thisDevice.dev_parent.Get(), out ppGuid);
                    cInfo = xClientDS.GetClientInfo(ppGuid);

                    if (cInfo == null)
                    {
                        m_log.Debug4(String.Format("DSQueue Handler Thread: Parent for Device {0} Not logged in yet.", thisDevice.dev_name));
                        dsqh.addDsqExceptionNoRepete(rtVal, "Device Parent not logged in", rtVal.dsq_status);
                        dsql.offset++;
                        continue;
                    }
                    //get device info and making sure parent is logged on.
                    xDevice device = cInfo.devices.Find(xd => xd.dev_guid.Get() == thisDevice.dev_guid.Get());
                    // The parent client must be logged in and must have this device in its
                    // registered device list. The device is matched by comparing GUID strings.
                    if (device == null)
                    {
                        m_log.Debug4(String.Format("DSQueue Handler Thread: Parent for Device {0} logged in but the devices has not registered yet.", thisDevice.dev_name));
                        dsqh.addDsqExceptionNoRepete(rtVal, "Device not registered", rtVal.dsq_status);
                        dsql.offset++;
                        continue;
                    }
                    //this is a new QEntry.  Need to make xWireMessasge
                    // rtVal gets them from the QDentry
                    if (rtVal.dsq_datatype == DSQDataType.xWire)
                    {
                        // Each known type deserializes the stored bytes from offset
                        // cupOffset.off_xml without decompressing. The message then gets a fresh
                        // random SourceDeviceUid.
                        switch (rtVal.dsq_messagetype)
                        {
                            case DSQMessageType.Cup:
                                xwm = xWireMessageBase.Deserialize(kvMessageType.Cup,
                                    new PacketBuffer(rtVal.dsq_data, (int)cupOffset.off_xml, actuallyDecompress: false));
                                xwm.SourceDeviceUid = Guid.NewGuid();
                                break;
                            case DSQMessageType.Cuvette:
                                xwm = xWireMessageBase.Deserialize(kvMessageType.Cuvette,
                                    new PacketBuffer(rtVal.dsq_data, (int)cupOffset.off_xml, actuallyDecompress: false));
                                xwm.SourceDeviceUid = Guid.NewGuid();
                                break;
                            case DSQMessageType.DSInfo:
                                xwm = xWireMessageBase.Deserialize(kvMessageType.DSInfo,
                                    new PacketBuffer(rtVal.dsq_data, (int)cupOffset.off_xml, actuallyDecompress: false));
                                xwm.SourceDeviceUid = Guid.NewGuid();
                                break;
                            case DSQMessageType.Fax:
                                xwm = xWireMessageBase.Deserialize(kvMessageType.Fax,
                                    new PacketBuffer(rtVal.dsq_data, (int)cupOffset.off_xml, actuallyDecompress: false));
                                xwm.SourceDeviceUid = Guid.NewGuid();
                                break;
                            case DSQMessageType.hl7:
                                xwm = xWireMessageBase.Deserialize(kvMessageType.HL7Message,
                                    new PacketBuffer(rtVal.dsq_data, (int)cupOffset.off_xml, actuallyDecompress: false));
                                xwm.SourceDeviceUid = Guid.NewGuid();
                                break;
                            case DSQMessageType.imgUpload:
                                xwm = xWireMessageBase.Deserialize(kvMessageType.imgUploadType,
                                    new PacketBuffer(rtVal.dsq_data, (int)cupOffset.off_xml, actuallyDecompress: false));
                                xwm.SourceDeviceUid = Guid.NewGuid();
                                break;
                            case DSQMessageType.imgProcInfo:
                                xwm = xWireMessageBase.Deserialize(kvMessageType.imgProcInfo,
                                    new PacketBuffer(rtVal.dsq_data, (int)cupOffset.off_xml, actuallyDecompress: false));
                                xwm.SourceDeviceUid = Guid.NewGuid();
                                break;
                            case DSQMessageType.QCControlInfo:
                                xwm = xWireMessageBase.Deserialize(kvMessageType.QualityControlType,
                                    new PacketBuffer(rtVal.dsq_data, (int)cupOffset.off_xml, actuallyDecompress: false));
                                xwm.SourceDeviceUid = Guid.NewGuid();
                                break;
                            default:
                                m_log.Error(String.Format("DSQueue Handler Thread: Parent for Device {0} Unknown Message Type: {1}", thisDevice.dev_name, rtVal.dsq_messagetype.ToString()));
                                // Unknown types are logged as errors, recorded with status
                                // EightBitFlag1 and stepped over.
                                dsqh.addDsqExceptionNoRepete(rtVal, "Unknown Message Type: " + rtVal.dsq_messagetype.ToString(), DSQStatus.EightBitFlag1);
                                dsql.offset++;
                                continue;
                        }
                    }//if (rtVal.dsq_datatype == DSQDataType.xWire)
                    else
                    {
                        // No message is built for other data types; step past so they do not block later entries.
                        dsql.offset++;
                        continue;
                    }
                    // Reached only after a message was built, so the method returns with both
                    // rtVal and xwm set.
                    break;
                }//while (true)
            }
            catch (Exception e)
            {
                m_log.Error("DSQueue Handler Thread: Error reading entry: " + e.Message);
                // After an exception the entry is dropped, and doWork returns without sending
                // anything.
                rtVal = null;
            }
            finally
            {
                if (dbhelper != null)
                    dbhelper.Disconnect();
            }

            if (thisDevice != null)
            {
                m_log.Debug4(String.Format("DSQueue Handler Thread: Parent for Device {0} xwm Created", thisDevice.dev_name));
            }
            return rtVal;
        }

        /// <summary>
        /// Sends at most one queue entry per pass. It looks up the destination device's parent
        /// client again, wraps the client and the message in a WireMessageOut, adds it to the
        /// shared outbound queue, and then records the entry as QueuedWaiting.
        /// </summary>
        private void doWork()
        {
            xDeviceHelper dh = new xDeviceHelper();
            xClientInfo cInfo = null;
            Guid ppGuid;

            m_log.Debug4("DSQueue Handler Searching for Work");

            DSQueue currentQueEntry = findQueEntry(out xWireMessageBase xwm);
            // Null means there is nothing to send: the queue is empty, an e-mail was handed off,
            // or an error occurred.
            if (currentQueEntry == null || xwm == null)
                return;
            // Entries of data type HL7_Next are not sent from here.
            if (currentQueEntry.dsq_datatype == DSQDataType.HL7_Next)
                return;

            xDevice device = dh.readDeviceByGuid(currentQueEntry.dsq_destdevice.Get());
            Guid.TryParse(device.dev_parent.Get(), out ppGuid);
            cInfo = xClientDS.GetClientInfo(ppGuid);

            Guid.TryParse(device.dev_parent.Get(), out ppGuid);
            cInfo = xClientDS.GetClientInfo(ppGuid);

            m_log.Debug4("DSQueue Handler Queing WireMessage Our");

            WireMessageOut xwo = new WireMessageOut(cInfo, xwm);
            // The outbound queue is shared with the client side; this handler only adds to it.
            xClientDS.m_wireMsgOutQue.Add(xwo);

            // The status is written only after the message is on the outbound queue. If the add
            // throws, the entry keeps its old status and is found again on a later pass.
            dsqh.addDsqExceptionNoRepete(currentQueEntry, "Queued Waiting for xEngine", DSQStatus.QueuedWaiting);

            dsqh.writeDSQueue(currentQueEntry);
        }

        /// <summary>
        /// Sends up to five "new" faxes per batch, each to the client of its own destination device.
        /// </summary>
        private void doFaxWork()
        {
            xDeviceHelper dh = new xDeviceHelper();
            xClientInfo cInfo = null;
            Guid ppGuid;

            // Offset starts at 0 and counts only the faxes in this batch that were left unsent, as
            // the second read below relies on.
            DSQueueLimit dsqLimit = new DSQueueLimit() { offset = 0, limit = 5 };      //limit is 5 may increse if we have main thread loving speeds and multiple DS's!
            faxque faxq = new faxque();
            // Reads up to five faxes whose status is "new", starting at the offset.
            List<faxque> que = faxq.ReadAll("new", dsqLimit, true);

            if (que.Count == 0)
                return;

            foreach (faxque f in que)
            {
                // Each fax is routed through the parent of its own destination device, so faxes in
                // one batch can go to different clients.
                xDevice device = dh.readDeviceByGuid(f.fax_destdevice);
                Guid.TryParse(device.dev_parent.Get(), out ppGuid);
                cInfo = xClientDS.GetClientInfo(ppGuid);

                // With no online client, the fax stays "new" and is tried again on the next pass;
                // the second read below starts past it.
                if (cInfo == null)
                {
                    dsqLimit.offset++;
                    continue;
                }

                // The message goes from this data server (xDSGuid) to a client. The destination
                // device GUID is the recipient and the source, and the fax bytes and number travel
                // with it. Guid.Parse throws on malformed strings, and the exception reaches
                // callBack.
                xwmFax fwm = new xwmFax
                {
                    MessageUid = Guid.Parse(f.fax_messageUid),
                    SendingEntityUidType = kvKey.DataServerRemote,
                    SendingEntityUid = globalData.xDSGuid,
                    RecipientEntityUidType = kvKey.Client,
                    RecipientEntityUid = Guid.Parse(f.fax_destdevice),
                    SourceDeviceUid = Guid.Parse(device.dev_guid.Get()),
                    BinaryBlob = f.fax_data,
                    PhoneNumber = new PhoneNumberInfo { PhoneType = kvKey.FaxNumber, PhoneNumber = f.fax_phone },
                };
                WireMessageOut xwo = new WireMessageOut(cInfo, fwm);
                xClientDS.m_wireMsgOutQue.Add(xwo);
                // Appends "Queued" on a new line so any earlier message text is kept.
                if (f.fax_message == string.Empty)
                    f.fax_message = "Queued";
                else
                    f.fax_message = f.fax_message + "\nQueued";
                f.fax_status = "Queued";
                // Saving the Queued status removes the fax from later "new" reads.
                f.Update(f);
            }//foreach (faxque f in que)
            // Marking the first batch "Queued" takes it out of the "new" read, so this second read
            // gets the next five, past any that are still waiting for their client.
            que = faxq.ReadAll("new", dsqLimit, true);

            // Worked case: in a first batch of five, two faxes have no client, so the offset is 2.
            // The three sent faxes leave the "new" set, so reading at offset 2 skips the two
            // waiting faxes and returns the next five.
            if (que.Count == 0)
                return;

            // In this batch, faxes without a client are skipped and the offset is not moved. They
            // stay "new" and are tried again next pass.
            foreach (faxque f in que)     //for completeness
            {
                xDevice device = dh.readDeviceByGuid(f.fax_destdevice);
                Guid.TryParse(device.dev_parent.Get(), out ppGuid);
                cInfo = xClientDS.GetClientInfo(ppGuid);
                if (cInfo == null)
                    continue;

                xwmFax fwm = new xwmFax
                {
                    MessageUid = Guid.Parse(f.fax_messageUid),
                    SendingEntityUidType = kvKey.DataServerRemote,
                    SendingEntityUid = globalData.xDSGuid,
                    RecipientEntityUidType = kvKey.Client,
                    RecipientEntityUid = Guid.Parse(f.fax_destdevice),
                    SourceDeviceUid = Guid.Parse(device.dev_guid.Get()),
                    BinaryBlob = f.fax_data,
                    PhoneNumber = new PhoneNumberInfo { PhoneType = kvKey.FaxNumber, PhoneNumber = f.fax_phone },
                };
                WireMessageOut xwo = new WireMessageOut(cInfo, fwm);
                xClientDS.m_wireMsgOutQue.Add(xwo);
                if (f.fax_message == string.Empty)
                    f.fax_message = "Queued";
                else
                    f.fax_message = f.fax_message + "\nQueued";
                f.fax_status = "Queued";
                f.Update(f);
            }//foreach (faxque f in que)
        }//private void doFaxWork()

        /// <summary>
        /// Sends up to five faxes in "Validation" status, each to the client of its own device, and
        /// marks them Queued. One whose client is not logged on stays in Validation.
        /// </summary>
        private void doFaxValidationWork()
        {
            xDeviceHelper dh = new xDeviceHelper();
            xClientInfo cInfo = null;
            Guid ppGuid;

            DSQueueLimit dsqLimit = new DSQueueLimit() { offset = 0, limit = 5 };      //limit is 5 may increse if we have main thread loving speeds and multiple DS's!
            faxque faxq = new faxque();
            // The offset is fixed at 0 and skipped faxes are not counted. If the first five
            // Validation faxes all lack a client, later ones are not reached in this pass.
            List<faxque> que = faxq.ReadAll("Validation", dsqLimit, true);

            if (que.Count == 0)
                return;

            foreach (faxque f in que)
            {
                xDevice device = dh.readDeviceByGuid(f.fax_destdevice);
                Guid.TryParse(device.dev_parent.Get(), out ppGuid);
                cInfo = xClientDS.GetClientInfo(ppGuid);
                if (cInfo == null)
                    continue;

                xwmFax fwm = new xwmFax
                {
                    MessageUid = Guid.Parse(f.fax_messageUid),
                    SendingEntityUidType = kvKey.DataServerRemote,
                    SendingEntityUid = globalData.xDSGuid,
                    RecipientEntityUidType = kvKey.Client,
                    RecipientEntityUid = Guid.Parse(f.fax_destdevice),
                    SourceDeviceUid = Guid.Parse(device.dev_guid.Get()),
                    BinaryBlob = f.fax_data,
                    PhoneNumber = new PhoneNumberInfo { PhoneType = kvKey.FaxNumber, PhoneNumber = f.fax_phone },
                };
                WireMessageOut xwo = new WireMessageOut(cInfo, fwm);
                xClientDS.m_wireMsgOutQue.Add(xwo);
                // Unlike doFaxWork, this overwrites any earlier message text instead of appending
                // to it.
                f.fax_message = "Queued";
                f.fax_status = "Queued";
                f.Update(f);
            }//foreach (faxque f in que)
        }//private void doFaxValidationWork()

        #region iprovideloggercontext
        /// <summary>
        /// The logger uses these names to label entries and choose the log folder.
        /// </summary>
        public string CallerName { get { return "DSQueueHandler"; } }
        public string LogDirectory { get { return "xDataServer"; } }
        /// <summary>
        /// The level comes from the parameters under dsqueue_loglevel and defaults to LL.Max.
        /// </summary>
        LL IProvideLoggerContext.MaxLogLevel { get { return m_params.GetLogLevel(loglevel, LL.Max); } }
        #endregion
    }
}

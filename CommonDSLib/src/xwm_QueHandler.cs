/*
 * Polls a shared inbound wire-message queue and dispatches each message, by its runtime type, to a
 * HandleWireMessage overload. Each overload looks up the sending client under xClientDS.SyncRoot,
 * then handles a login, device list, heartbeat, order, ADT, portal message, status report or
 * results message. ASTM results are decoded and routed to matched cups, QC cups or new unmatched
 * patients. Results processing builds one DSQueue entry in the dsq field; the helpers append
 * exceptions to it and writeDsQueue persists it, so they only work after processResults has
 * created it. A results message whose sample record is locked goes onto a private retry queue,
 * which is served only when the inbound queue is empty.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using xEngine.Framework;
using xLabShared;

namespace CommonDSLib
{
    public class xwm_QueHandler : IProvideLoggerContext
    {
        /// <summary>
        /// Created with this object as its context, so CallerName, LogDirectory and MaxLogLevel
        /// below decide how and where it logs.
        /// </summary>
        private xEngine.Framework.Logger m_log;

        /// <summary>
        /// Set only by RequestStop. callBack tests it with a zero timeout after each wait, so a
        /// stop request is seen at most one waitTimeout after the current message finishes.
        /// </summary>
        private ManualResetEvent _shouldStop = new ManualResetEvent(false);
        readonly GlobalData globalData = GlobalData.Instance;
        readonly Defaults defaults = Defaults.Instance;
        readonly xLogger db_log = xLogger.Instance;
        /// <summary>
        /// Outcome flag reported back to processMessage. Only Locked, paired with the message type
        /// "xwmResults", makes processMessage queue the message for another attempt.
        /// </summary>
        enum eReturnCondition
        {
            None,
            Locked,
            Error
        }
        /// <summary>
        /// The default instance is replaced by the constructor argument. It supplies the log level
        /// for both the startup line and MaxLogLevel.
        /// </summary>
        xParamDictionary m_params = new xParamDictionary();
        /// <summary>
        /// Parameter key read by ParamString in the constructor and by GetLogLevel in MaxLogLevel.
        /// </summary>
        const string loglevel = "inque_loglevel";

        /// <summary>
        /// Helper kept for reading and writing DSQueue entries in processStatusReport. writeDsQueue
        /// creates its own helper instead.
        /// </summary>
        DSQueueHelper dsqh;
        /// <summary>
        /// DSQueue entry for the results message being processed. processResults replaces it for
        /// each message, and addToDSQueException and writeDsQueue read it, so those two must only
        /// run after processResults has assigned it. The loop handles one message at a time, so the
        /// entry always belongs to the current message.
        /// </summary>
        DSQueue dsq;
        /// <summary>
        /// In milliseconds. It is both the poll interval and the pause between messages, because
        /// callBack waits this long on the exit event before each message.
        /// </summary>
        private int waitTimeout { get; set; }

        /// <summary>
        /// Set to true only for the duration of a processMessage call made by callBack.
        /// </summary>
        private bool inProcess;
        /// <summary>
        /// Holds results messages that could not lock their sample record. A message that is still
        /// locked on retry is enqueued again, so it keeps cycling here until the lock is free.
        /// Because the whole message is reprocessed, patient records handled before the lock
        /// failure are handled again.
        /// </summary>
        private Queue<WireMesssageIn> retryQueue = new Queue<WireMesssageIn>();
        /// <summary>
        /// Reset before every dispatch. doAstmResults sets it when a lock fails, and processMessage
        /// reads it to choose between retrying and dropping.
        /// </summary>
        private MsgReturnCondition msgReturnCondition;

        /// <summary>
        /// Message being processed. processMessage works on this field rather than on its
        /// parameter, so the field must be assigned before the call, as callBack does.
        /// </summary>
        private WireMesssageIn msg;

        /// <summary>
        /// timeout_ is in milliseconds; the default of 100 gives a tenth-of-a-second poll. db_log
        /// is switched to file output at construction.
        /// </summary>
        public xwm_QueHandler(xParamDictionary m_params_, int timeout_=100)
        {
            m_log = new xEngine.Framework.Logger(this);
            m_params = m_params_;
            waitTimeout = timeout_;
            // ParamString returns "Max" when the key is absent. The timeout is shown in seconds,
            // so 100 is logged as 0.1 and 2500 as 2.5.
            m_log.Info ($"xwm In Que Handler Started, log_level = {m_params.ParamString(loglevel, @"Max")}, Timeout (Sec) {waitTimeout/1000.0}");
            dsqh = new DSQueueHelper();
            db_log.logTo = xLogger.logOutput.file;
            inProcess = false;
        }
        /// <summary>
        /// Blocking loop meant to run on its own thread until exitEvent_ or RequestStop signals.
        /// Each pass handles at most one message: the head of the inbound queue if there is one,
        /// otherwise one retry. New traffic therefore always goes before retries.
        /// </summary>
        public void callBack(ManualResetEvent exitEvent_)
        {
            while (true)
            {
                // WaitOne returns true only when the event is signalled. A timeout simply falls
                // through to the work below, which is what paces the loop at one message per
                // waitTimeout.
                if (exitEvent_.WaitOne(waitTimeout) || _shouldStop.WaitOne(0))
                {
                    break;
                }
                if (!inProcess)
                {
                    if (!xClientDS.m_wireMsgInQue.isEmpty)
                    {
                        inProcess = true;
                       // Peek leaves the message in the queue. Every path in processMessage
                       // (success, failure and exception) removes it, so it is not picked up again
                       // on the next pass.
                       msg = xClientDS.m_wireMsgInQue.Peek();
                            processMessage(msg);
                        inProcess = false;

                    }
                    else if (retryQueue.Count != 0)
                    {
                        // Reached only when the inbound queue is empty. Dequeue takes the message
                        // off the retry queue, and processMessage enqueues it again if the lock is
                        // still held.
                        inProcess = true;
                            msg = retryQueue.Dequeue();
                            processMessage(msg);
                            inProcess = false;
                    }
                }
            }
        }
        /// <summary>
        /// The cast to dynamic makes the runtime pick the HandleWireMessage overload matching the
        /// actual message type. A type with no overload raises a runtime binder exception, which
        /// lands in the catch below: it is logged and the message dropped. A false result is
        /// retried only for a locked results message; every other false result is dropped just like
        /// a true one.
        /// </summary>
        void processMessage(WireMesssageIn msg_)
        {
            try
            {
                m_log.Debug2($"Processing {msg.xwm.GetType().AssemblyQualifiedName}{Environment.NewLine}Wire Message for Client {msg.m_clientGuid}");
                // Cleared before dispatch so that a Locked flag left by an earlier message cannot
                // send this one to the retry queue.
                msgReturnCondition = new MsgReturnCondition() { msgType = string.Empty, condition = eReturnCondition.None };
                if (HandleWireMessage((dynamic)msg.xwm,msg.m_clientGuid))
                {
                    xClientDS.m_wireMsgInQue.Remove(msg);
                }
                else
                {
                   // Both fields must match. A false return with condition None, for example from
                   // an unknown client or an unsupported device type, is not retried.
                   if (msgReturnCondition.msgType=="xwmResults" && msgReturnCondition.condition == eReturnCondition.Locked)
                    {
                        retryQueue.Enqueue(msg);
                    }
                    // The message leaves the inbound queue in both branches. A retry copy lives
                    // only in retryQueue from here on.
                    xClientDS.m_wireMsgInQue.Remove(msg);
                }
            }
            catch (Exception err)
            {
                // Any exception escaping a handler, including one thrown from processMatched while
                // a lock is held, ends here. The message is then removed, not retried.
                m_log.Error($"Error Processing Wire Message: {msg.xwm.GetType().AssemblyQualifiedName}\n{err.Message}\n{err.StackTrace}\n");
                xClientDS.m_wireMsgInQue.Remove(msg);
            }
        }

        /// <summary>
        /// Can be called from another thread. The event is never reset, so a later callBack on the
        /// same instance exits after its first wait.
        /// </summary>
        public void RequestStop()
        {
            _shouldStop.Set();
        }

        /// <summary>
        /// Results go forward only for a logged-in client, meaning a non-empty gGuid. Otherwise the
        /// overload returns false with condition None and the message is dropped. Everything
        /// processResults does, including database writes and record locking, runs while SyncRoot
        /// is held.
        /// </summary>
        bool HandleWireMessage (xwmResults xwm_, Guid client)
        {
            lock (xClientDS.SyncRoot)
            {
                // gGuid stays empty until createClientData copies the sender's UID into the
                // record, so an empty value means the connection has not logged in.
                xClientInfo thisClient = xClientDS.GetClientInfoByResource(client);
                if (thisClient != null && thisClient.gGuid != Guid.Empty)
                {
                    if (processResults(xwm_, thisClient))
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Unlike the other overloads, this one does not require a non-empty gGuid, because login
        /// is what sets it. It returns true unconditionally, so login messages are never retried.
        /// </summary>
        bool HandleWireMessage(xwmLogin xwm_, Guid client)
        {
            lock (xClientDS.SyncRoot)
            {
                xClientInfo thisClient = xClientDS.GetClientInfoByResource(client);
                if (thisClient != null)
                {
                    processLogin(xwm_, thisClient);
                }
            }
            return true;
        }
        /// <summary>
        /// A device list from a client that has not logged in is skipped. The message still counts
        /// as handled because the overload returns true.
        /// </summary>
        bool HandleWireMessage (xwmDeviceInfo xwm_, Guid client)
        {
            lock (xClientDS.SyncRoot)
            {
                xClientInfo thisClient = xClientDS.GetClientInfoByResource(client);
                if (thisClient != null && thisClient.gGuid != Guid.Empty)
                {
                    processDeviceInfo(xwm_, thisClient);
                }
            }
            return true;
        }
        /// <summary>
        /// Restarts the client's heartbeat timer and clears its offline flag. Heartbeats from
        /// connections that have not logged in are ignored.
        /// </summary>
        bool HandleWireMessage(xwmHeartbeat xwm_, Guid client)
        {
            lock(xClientDS.SyncRoot)
            {
                xClientInfo thisClient = xClientDS.GetClientInfoByResource(client);
                if (thisClient != null && thisClient.gGuid != Guid.Empty)
                {
                    xClientDS.Heartbeat(xClientDS.TimerAction.reset, thisClient);
                    thisClient.offLine = false;
                }
            }
            return true;
        }
        /// <summary>
        /// The boolean result of processOrder is discarded. The overload always returns true, so
        /// orders are never retried.
        /// </summary>
        bool HandleWireMessage(xwmOrder xwm_, Guid client)
        {
            lock (xClientDS.SyncRoot)
            {
                xClientInfo thisClient = xClientDS.GetClientInfoByResource(client);
                if (thisClient != null && thisClient.gGuid != Guid.Empty)
                {
                    processOrder(xwm_, thisClient);
                }
            }
            return true;
        }
        /// <summary>
        /// Status reports are handled only for logged-in clients and are never retried.
        /// </summary>
        bool HandleWireMessage(xwmStatusReport xwm_, Guid client)
        {
            lock (xClientDS.SyncRoot)
            {
                xClientInfo thisClient = xClientDS.GetClientInfoByResource(client);
                if (thisClient != null && thisClient.gGuid != Guid.Empty)
                {
                    processStatusReport(xwm_, thisClient);
                }
            }
            return true;
        }
        /// <summary>
        /// Returns false for an unknown or not-logged-in client. The condition stays None, so
        /// processMessage drops the message exactly as it would on true. ProcessAdt's own result is
        /// not used.
        /// </summary>
        bool HandleWireMessage(xwmADT xwm_, Guid client)
        {
            lock (xClientDS.SyncRoot)
            {
                xClientInfo thisClient = xClientDS.GetClientInfoByResource(client);
                if (thisClient == null || thisClient.gGuid == Guid.Empty)
                    return false;
                else ProcessAdt(xwm_, thisClient);
            }
            return true;
        }
        /// <summary>
        /// Same client check as the ADT overload. ProcessxPortalOrder's result is ignored once the
        /// client is known.
        /// </summary>
        public bool HandleWireMessage(xwmPortalOrder xwm_, Guid client)
        {
            lock (xClientDS.SyncRoot)
            {
                xClientInfo thisClient = xClientDS.GetClientInfoByResource(client);
                if (thisClient == null || thisClient.gGuid == Guid.Empty)
                    return false;
                else ProcessxPortalOrder(xwm_, thisClient);
            }
            return true;
        }
        /// <summary>
        /// Same client check. A known client always yields true, whatever ProcessWebPortalReport
        /// returns.
        /// </summary>
        public bool HandleWireMessage(xwmWebPortalReport xwm_, Guid client)
        {
            lock (xClientDS.SyncRoot)
            {
                xClientInfo thisClient = xClientDS.GetClientInfoByResource(client);
                if (thisClient == null || thisClient.gGuid == Guid.Empty)
                    return false;
                else ProcessWebPortalReport(xwm_, thisClient);
            }
            return true;
        }
        /// <summary>
        /// Builds an Info status addressed to the client's logged-in UID and puts it on the
        /// outbound queue. gRef is stored as the referenced message; both callers in this class
        /// pass Guid.Empty. The sender is identified by GUID kind and the recipient by UID kind.
        /// </summary>
        void sendAck(xClientInfo client_, Guid gRef)
        {
            xwmStatus xwmStatus = new xwmStatus()
            {
                MessageUid = Guid.NewGuid(),
                SendingEntityUidType = kvKey.GUID,
                SendingEntityUid = globalData.xDSGuid,
                RecipientEntityUidType = kvKey.UID,
                RecipientEntityUid = client_.gGuid,
                RefMessageUid = gRef,
                StatusCode = kvStatusCode.Info,
            };
            m_log.Debug3($"Sending Ack to Client Guid: {client_.m_clientGuid}");
            m_log.Debug3($"MessageUID: {xwmStatus.MessageUid.ToString()}");
            m_log.Debug3($"SendingEntityUid: {xwmStatus.SendingEntityUid.ToString()}");
            m_log.Debug3($"RecipientEnitityUid: {xwmStatus.RecipientEntityUid.ToString()}");
            m_log.Debug3($"RefMessageUid: {xwmStatus.RefMessageUid.ToString()}");
            WireMessageOut msg = new WireMessageOut(client_, xwmStatus);
            // The ack is only added to the outbound queue here. Nothing in this method waits for
            // it to go out.
            xClientDS.m_wireMsgOutQue.Add(msg);
        }

        /// <summary>
        /// Three cases: a fresh connection whose UID is unknown is initialised; a fresh connection
        /// whose UID already belongs to another record replaces that record; an already logged-in
        /// connection is refreshed. Example: an engine reconnects on a new socket. The new record
        /// has an empty gGuid, GetClientInfo finds the old record by UID, the old one is stopped
        /// and disconnected, and the new one is initialised. Exceptions are logged and the method
        /// still returns true.
        /// </summary>
        bool processLogin(xwmLogin thisMsg, xClientInfo thisClient)
        {
            if (thisClient == null)
            {
                m_log.Error("Invalid Client Info");
                return false;
            }
            m_log.Debug("Processing Login: " + thisMsg.SendingEntityUid.ToString());
            try
            {
                // An empty gGuid marks a connection that has not logged in yet, so its UID has to
                // be checked against existing clients.
                if (thisClient.gGuid == Guid.Empty)
                {
                    xClientInfo existingClient = xClientDS.GetClientInfo(thisMsg.SendingEntityUid);
                    if (existingClient != null)
                    {
                        // The old record's timer is stopped before its resource is disconnected,
                        // and only then does the new record take over the UID.
                        existingClient.stopTimer();
                        m_log.Debug($"Disconnecting Client ResourceID = {existingClient.m_clientGuid}");
                        xClientDS.Disconnect(existingClient.m_clientGuid);
                        m_log.Debug($"Re-Login of existing xEngine UID: {thisMsg.SendingEntityUid.ToString()} ");
                        createClientData(thisMsg, thisClient);
                    }
                    else
                    {
                        m_log.Debug($"First Time Login for this xEngine UID: {thisMsg.SendingEntityUid.ToString()}");
                        createClientData(thisMsg, thisClient);
                    }
                }
                else
                {
                    m_log.Debug($"Updating Client for existing xEngine UID: {thisMsg.SendingEntityUid.ToString()} ");
                    updateClientData(thisMsg, thisClient);
                }
            }
            catch (Exception err)
            {
                m_log.Error($"Exception in LogIn Message: {err.Message}");
            }
            return true;
        }

        /// <summary>
        /// Refresh path for a connection that is already logged in. It keeps gGuid and reuses the
        /// existing timer, stopping it first and starting it last instead of creating a new one.
        /// </summary>
        void updateClientData(xwmLogin thisMsg, xClientInfo thisClient)
        {
            thisClient.stopTimer();
            thisClient.name = thisMsg.SendingEntityName;
            // The interval arrives in seconds. It is converted to milliseconds and given 5000 ms
            // of slack, and the cast truncates any fraction. Example: 30 gives 35000, and 2.5
            // gives 7500.
            thisClient.heartBeat = (int)(thisMsg.HeartbeatInterval * 1000) + 5000;
            thisClient.offLine = false;
            m_log.Info("Client Login: " + thisClient.name);
            m_log.Info("MessageUid =" + thisMsg.MessageUid.ToString());
            m_log.Info("WantAck =" + thisMsg.fWantAck.ToString());
            m_log.Info("SendingEnitityUid = " + thisMsg.SendingEntityUid.ToString());
            m_log.Info("RecipientEntityUid = " + thisMsg.RecipientEntityUid.ToString());
            m_log.Info("Client ID = " + thisClient.m_clientGuid.ToString());
            if (thisMsg.fWantAck)
                sendAck(thisClient, Guid.Empty);
            thisClient.startTimer();
        }

        /// <summary>
        /// Assigning gGuid is what lets the other handlers accept this client's messages. The timer
        /// is created here because a fresh record has none, and it must exist before startTimer
        /// runs.
        /// </summary>
        void createClientData(xwmLogin thisMsg, xClientInfo thisClient)
        {
            thisClient.gGuid = thisMsg.SendingEntityUid;
            thisClient.name = thisMsg.SendingEntityName;
            thisClient.heartBeat = (int)(thisMsg.HeartbeatInterval * 1000) + 5000;
            thisClient.offLine = false;
            m_log.Info("Client Login: " + thisClient.name);
            m_log.Info("MessageUid =" + thisMsg.MessageUid.ToString());
            m_log.Info("WantAck =" + thisMsg.fWantAck.ToString());
            m_log.Info("SendingEnitityUid = " + thisMsg.SendingEntityUid.ToString());
            m_log.Info("RecipientEntityUid = " + thisMsg.RecipientEntityUid.ToString());
            m_log.Info("Client ID = " + thisClient.m_clientGuid.ToString());
            if (thisMsg.fWantAck)
                sendAck(thisClient, Guid.Empty);
            thisClient.createTimer();
            thisClient.startTimer();
        }
        /// <summary>
        /// Adds devices that are new to the engine, matched by DeviceUid. Devices already in the
        /// list are left untouched, so a changed name or type in a later message is not applied.
        /// Returns false only when the engine has not logged in, and the caller ignores the value.
        /// Exceptions are not caught here and propagate to processMessage.
        /// </summary>
        bool processDeviceInfo(xwmDeviceInfo thisMsg, xClientInfo thisEngine)
        {
            if (thisEngine.gGuid == Guid.Empty)
            {
                m_log.Error("Received Device Info message for non existent xEngine");
                return false;
            }
            List<DeviceInfo> newdevices = thisMsg.Devices;
            foreach (DeviceInfo device in newdevices) {
                xDevice thisDevice = thisEngine.devices.Find(x => x.gGuid == device.DeviceUid);
                if (thisDevice == null)
                {
                    thisDevice = new xDevice();
                    // The "B" format writes the Guid in braces, such as
                    // {00000000-0000-0000-0000-000000000000}. The parent engine Guid below uses
                    // the same form, so stored device and parent Guids share one format.
                    thisDevice.dev_guid.Set(device.DeviceUid.ToString("B"));
                    thisDevice.dev_parent.Set(thisEngine.gGuid.ToString("B"));
                    thisDevice.gGuid = device.DeviceUid;
                    thisDevice.dev_type = device.DeviceType;
                    thisDevice.dev_alias.Set(device.DeviceName);
                    thisDevice.dev_name.Set(device.DeviceDesc);
                    thisDevice.dev_location = DeviceLocation.connected;
                    thisDevice.dev_status = DeviceStatus.online;
                    // The device joins the engine's list before registration, so it stays listed
                    // even when registerDevice reports an unsupported type.
                    thisEngine.devices.Add(thisDevice);
                    string msg = "Registering Device:\nAlias-" + thisDevice.dev_alias.Get() + "\nName-" + thisDevice.dev_name.Get() + "\nGuid-" + thisDevice.dev_guid.Get();
                    m_log.Info(msg);
                    registerDevice(thisDevice);
                }
            }
            return true;
        }
        /// <summary>
        /// The helper's result is only logged, so an unsupported type does not stop the device list
        /// from being processed.
        /// </summary>
        void registerDevice(xDevice thisDevice)
        {
            xDeviceHelper devicehelper = new xDeviceHelper();

            if (devicehelper.registerDevice(thisDevice))
                m_log.Info("Registration Successful.");
            else
                m_log.Info("Unsupported Device Type");
        }
        /// <summary>
        /// Only devices of type hl7_adt get processing. ADT for any other registered device type
        /// returns true without doing anything.
        /// </summary>
        bool ProcessAdt(xwmADT thisMsg, xClientInfo thisClient)
        {
            if (thisClient.gGuid == Guid.Empty) {
                return false;
            }
            xDevice thisDevice = thisClient.devices.Find(x => x.gGuid == thisMsg.SourceDeviceUid);
            if (thisDevice == null) {
                m_log.Error($"ADT received for non-registered device Guid: {thisMsg.SourceDeviceUid}");
                return false;
            }
            if (thisDevice.dev_type == kvDeviceType.hl7_adt) {
                var hl7adt = new HL7ADT(m_log);
                hl7adt.DoHL7ADT(thisMsg, thisDevice);
            }
            return true;

        }
            /// <summary>
            /// Only hl7_reflab devices are handled; other types are logged as unknown. Exceptions
            /// from the HL7 step are logged and swallowed, so the method returns true even after a
            /// failure.
            /// </summary>
            bool processOrder(xwmOrder thisMsg, xClientInfo thisClient)
        {
            if (thisClient.gGuid == Guid.Empty)
            {
                return false;
            }
            xDevice thisDevice = thisClient.devices.Find(x => x.gGuid == thisMsg.SourceDeviceUid);
            if (thisDevice == null)
            {
                m_log.Error($"Order received for non-registered device Guid: {thisMsg.SourceDeviceUid}");
                return false;
            }
            switch (thisDevice.dev_type)
            {
                case kvDeviceType.hl7_reflab:
                    try
                    {
                        HL7Orders hl7orders = new HL7Orders(m_log);
                        hl7orders.doHL7Orders(thisMsg, thisDevice);
                    }
                    catch (Exception ex)
                    {
                        m_log.Error("Exception " + ex.Message + ex.StackTrace);
                    }
                        break;
                default:
                    m_log.Error($"Unknown Device type");
                    break;
            }
            return true;
        }
        /// <summary>
        /// Logs the report, then returns false only when the client has not logged in.
        /// </summary>
        bool ProcessWebPortalReport(xwmWebPortalReport xwm_, xClientInfo thisClient) {
            m_log.Debug4($"Processing WebPortal Report: {xwm_.SendingEntityUid} Device: {xwm_.SourceDeviceUid}");
            if (thisClient.gGuid == Guid.Empty) {
                return false;
            }
            return true;        
        }

        /// <summary>
        /// Unlike processOrder, this does not check the device type, so every registered device of
        /// the client reaches doHL7PortalOrders. Exceptions there are logged and the method still
        /// returns true.
        /// </summary>
        bool ProcessxPortalOrder(xwmPortalOrder thisMsg, xClientInfo thisClient)
        {
            m_log.Debug4($"Processing xPortal Order Message from xEngine: {thisMsg.SendingEntityUid} Device: {thisMsg.SourceDeviceUid}");
            if (thisClient.gGuid == Guid.Empty){
                return false;
            }
            xDevice thisDevice = thisClient.devices.Find(x => x.gGuid == thisMsg.SourceDeviceUid);
            if (thisDevice == null)
            {
                m_log.Error($"Order received for non-registered device Guid: {thisMsg.SourceDeviceUid}");
                return false;
            }
            try
            {
                HL7Orders hl7orders = new HL7Orders(m_log);
                hl7orders.doHL7PortalOrders(thisMsg, thisDevice);
            }
            catch (Exception ex)
            {
                m_log.Error("Exception " + ex.Message + ex.StackTrace);
            }
            return true;
        }

        /// <summary>
        /// New entries start on hold with the results message type. The destroy date is set equal
        /// to the add date. The whole message is stored as bytes through the byte[] conversion
        /// applied to xwmResults, together with the sending engine and source device as strings.
        /// </summary>
        DSQueue makeDSQueueResultsEntry(xwmResults xwm, DSQMessageType type_)
        {
            DSQueue q_entry = new DSQueue();
            q_entry.dsq_status = DSQStatus.hold; q_entry.dsq_type = DSQDirection.out_; q_entry.dsq_messagetype = type_;
            q_entry.dsq_dtadd.Set(DateTime.Now); q_entry.dsq_dtdstry.Set(q_entry.dsq_dtadd.Get()); q_entry.dsq_datatype = DSQDataType.wirepatient;
            q_entry.dsq_data = (byte[])xwm;
            q_entry.dsq_sourceUID.Set(xwm.SendingEntityUid.ToString());
            q_entry.dsq_sourcedevice.Set(xwm.SourceDeviceUid.ToString());
            return q_entry;
        }
        /// <summary>
        /// Appends to the current entry, putting a newline before each message. Example: two calls
        /// with "A" and then "B" add "\nA\nB" after whatever text was already there.
        /// </summary>
        void addToDSQueException(string msg_)
        {
            dsq.dsq_exceptions.Set($"{dsq.dsq_exceptions.Get()}{Environment.NewLine}{msg_}");
        }
        /// <summary>
        /// Can run several times for one message, and each call writes the same entry again with
        /// the newest status. Example: a QC cup that fails is written as RequiresAction, and later
        /// calls pass false because of that status, so it stays RequiresAction. It uses a fresh
        /// helper rather than the dsqh field.
        /// </summary>
        void writeDsQueue(bool complete=false)
        {
            DSQueueHelper dsqh = new DSQueueHelper();
            dsq.status = eStatus.edit;
            if (complete)
                dsq.dsq_status = DSQStatus.completed;
            else
                dsq.dsq_status = DSQStatus.RequiresAction;
            dsqh.writeDSQueue(dsq);
        }

        /// <summary>
        /// The entry is created before any check so that every early exit can record its reason.
        /// Missing engines or devices are written as RequiresAction and return true, so the message
        /// is removed rather than retried. Reference-lab devices only log and return true, and this
        /// entry is not written for them. Any other device type returns false with condition None,
        /// which processMessage drops.
        /// </summary>
        bool processResults(xwmResults thisMsg, xClientInfo thisClient)
        {
            dsq = makeDSQueueResultsEntry(thisMsg, DSQMessageType.resultsin);
            m_log.Debug4($"Processing Results Message from xEngine: {thisMsg.SendingEntityUid} Device: {thisMsg.SourceDeviceUid}");
            if (thisClient.gGuid == Guid.Empty)
            {
                addToDSQueException($"xEngine Not Found - {thisMsg.SendingEntityUid}");
                m_log.Error($"xEngine Not Found - {thisMsg.SendingEntityUid}");
                writeDsQueue(false);
                return true;
            }
            xDevice thisDevice = thisClient.devices.Find(x => x.gGuid == thisMsg.SourceDeviceUid);
            if (thisDevice == null)
            {
                addToDSQueException($"xDevice Not Found - {thisMsg.SourceDeviceUid}");
                m_log.Error($"xDevice Not Found - {thisMsg.SourceDeviceUid}");
                writeDsQueue(false);
                return true;
            }
            // Records the device as the entry's destination, in the braced Guid form set at
            // registration.
            dsq.dsq_destdevice.Set(thisDevice.dev_guid.Get());
            switch (thisDevice.dev_type)
            {
                case kvDeviceType.astm:
                    m_log.Debug4("Processing ASTM Results");
                    return doAstmResults(thisMsg, thisDevice);
                case kvDeviceType.reflab:
                    m_log.Debug4("Processing Reference Lab Results");
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Decodes the ASTM blob and then handles each patient record as a QC cup, an unmatched
        /// sample or a matched cup. Most problems are noted on the entry, which is then written and
        /// the method returns true. The one false return is a failed record lock, which leaves the
        /// entry unwritten and marks the message for retry; the retry rebuilds the entry from
        /// scratch.
        /// </summary>
        bool doAstmResults(xwmResults thisMsg, xDevice thisDevice)
        {
            xAstmStorage storage = new xAstmStorage();
            if (!storage.Deserialize(new PacketBuffer(thisMsg.BinaryBlob, false), true))
            {
                addToDSQueException($"ASTM Data invalid");
                m_log.Error("ASTM Data invalid");
                writeDsQueue(false);
                return true;
            }
            WorkstationHelper worksationHelper = new WorkstationHelper();
            PatientHelper patienthelper = new PatientHelper();

            Instrument thisInst = worksationHelper.readInstrumentByGUID(thisDevice.dev_guid.Get());
            // The instrument row is found through the device's braced Guid. Without it no equate
            // tables exist, so the whole message is recorded as needing action.
            if (thisInst == null)
            {
                addToDSQueException($"Cannot Find Instrument with GUID of {thisDevice.dev_guid.Get()}");
                m_log.Info($"Cannot Find Instrument with GUID of {thisDevice.dev_guid.Get()}");
                writeDsQueue(false);
                return true;
            }
            foreach (xAstmPatient pat in storage.Header.Patients)
            {
                // A patient record without orders ends the whole message, and any patient records
                // after it are not processed.
                if (pat.Orders.Count < 1)
                {
                    addToDSQueException($"Received results from {thisInst.device.dev_name.Get()} with no order");
                    m_log.Info($"Received results from {thisInst.device.dev_name.Get()} with no order");
                    writeDsQueue(false);
                    return true;
                }
                // isQCCup can rewrite this record's patient type, lab ID and specimen IDs before
                // processQC reads them.
                if (isQCCup(pat, thisInst))
                {
                    m_log.Debug4("Processing QC Cup");
                    // The entry is completed only if QC succeeded and nothing earlier required
                    // action. Example: processQC returns true while the status is still hold,
                    // which gives completed; a false return gives RequiresAction for the rest of
                    // the message.
                    writeDsQueue(processQC(pat, thisInst) && dsq.dsq_status != DSQStatus.RequiresAction);
                }
                else
                {
                    // Only the first specimen ID of the first order identifies the cup. Other
                    // orders in the record share that cup.
                    List<string> cupids_ = pat.Orders[0].f03_SpecimenIds;
                    if (cupids_[0] == string.Empty)
                    {
                        addToDSQueException("No Specimen ID Received");
                        m_log.Info("No Specimen ID Received");
                    }
                    else
                    {
                        m_log.Debug("Reading Cup ID: " + cupids_[0] + " for Instrument " + thisInst.device.dev_name.Get() + " Cup Referenced By " + Enum.GetName(typeof(WorkstationRefBy), thisInst.inst_referenceby));
                        Cup cup = patienthelper.readCupByContainer(cupids_[0], thisInst);
                        if (cup==null)
                        {
                            addToDSQueException("Cup " + cupids_[0] + " Not Found for Instrument using  Cup Referenced By " + Enum.GetName(typeof(WorkstationRefBy), thisInst.inst_referenceby));
                            m_log.Debug("Cup " + cupids_[0] + " Not Found, checking if we should save UnMatched");
                            // inst_attributes is a bit set; bit 1 saves unmatched samples and bit
                            // 8 ignores them with a note. Bit 1 is tested first, so with value 9
                            // the sample is saved. With neither bit set, only the not-found note
                            // is kept.
                            if ((thisInst.inst_attributes.Get() & 1) != 0)
                            {
                                m_log.Debug4("Processing an unmatched Cup ID: " + cupids_[0]);
                                processUnMatched(pat, thisInst);
                            }
                            else if ((thisInst.inst_attributes.Get() & 8) != 0)
                            {
                                addToDSQueException("Unmatched received and ignored");
                                m_log.Info("Unmatched Sample " + cupids_[0] + " received and ignored");
                            }
                        }
                        else if (cup.cup_status.Get() != "U")
                        {
                            m_log.Debug4("Processing Cup ID: " + cupids_[0]);
                            LockingHelper lockerhelper = new LockingHelper();
                            m_log.Debug4("Attempting to Lock Sample ID: "+cup.cup_sid.Get());
                            // The lock is taken on the cup's sample ID, so any other holder of
                            // that sample blocks processing of this message.
                            Locking locker = lockerhelper.lockRecord(cup.cup_sid.Get(), LockType.yes);
                            if (locker.lockstatus != LockStatus.active)
                            {
                                m_log.Debug4("Unable to Lock Sample Record");
                                // These two values are exactly what processMessage checks before
                                // putting the message on retryQueue.
                                msgReturnCondition.condition = eReturnCondition.Locked;
                                msgReturnCondition.msgType = "xwmResults";
                                return false;
                            }
                            xAstmOrder ord_ = null;

                            m_log.Debug4("Sample record Locked, processing Matched Sample");
                            try
                            {
                                processMatched(cup, (int)cup.cup_sid.Get(), pat, ord_, thisInst);
                            }
                            finally
                            {
                                // Release runs even when processMatched throws. The exception then
                                // reaches processMessage, which logs it and drops the message.
                                lockerhelper.releaseLock(locker);
                            }
                        }
                        else
                        {
                            addToDSQueException("Repeated UnMatched Cup " + cupids_[0] + " Received and ignored");
                        }
                    }
                }
            }
            // A QC cup that failed has already written the entry as requiring action, and it stays so.
            writeDsQueue(dsq.dsq_status != DSQStatus.RequiresAction);
            // Every recorded problem still returns true, so the message leaves the queue.
            return true;
        }

        /// <summary>
        /// Loads the patient through the sample ID and works on its first sample and on the cup
        /// with the same cup_idx. For each instrument result, it finds the matching cup results,
        /// files the value according to the current result status, and reruns calculations. It then
        /// removes the same results from cups belonging to other instruments. All changes are saved
        /// in one updateSample call at the end.
        /// </summary>
        void processMatched(Cup thisCup, int sid, xAstmPatient pat, xAstmOrder ord_, Instrument thisInst)
        {
            PatientHelper patienthelper = new PatientHelper();
            DataTable result_table = new DataTable();
            WorkstationHelper workstationhelper = new WorkstationHelper();
            List<CALCRESULTS> calc_results = new List<CALCRESULTS>();
            List<int?> calcs = new List<int?>();
            var thisPatient = patienthelper.readBySample(sid);
            var thisSample = thisPatient.samplist[0];
            var currCup = thisPatient.samplist[0].cuplist.Find(cp => cp.cup_idx.Get() == thisCup.cup_idx.Get());
            m_log.Debug4("Processing Matched Sample for:" + thisSample.s_accno.Get() +", Patient: " + thisPatient.pt_fname.Get()+" "+ thisPatient.pt_lname.Get()+" ");
            foreach (xAstmOrder ord in pat.Orders)
            {
                foreach (xAstmResult res in ord.Results)
                {
                    string comment = string.Empty;
                    // Comments are joined with newlines. Example: texts "A" and "B" become "A\nB",
                    // and a result without comments gets an empty string.
                    if (res.Comments.Count > 0)
                    {
                        foreach (xAstmComment cmt in res.Comments)
                        {
                            if (comment != string.Empty)
                                comment += Environment.NewLine;
                            comment += cmt.f04c2_CommentText;
                        }
                    }
                    var itc = res.f03_TestIds[0].c04_TestCode;
                    // One instrument code can map to several result IDs. The loop keeps the cup
                    // results of the first equate line that matches any non-deleted result and
                    // stops there. Example: code GLU maps to result IDs 5 and then 9; if the cup
                    // has a live result for 5, result 9 is never considered.
                    var relevantLines = thisInst.insttestlist.FindAll(ie => ie.icode.Get() == itc);
                    var thisCupResults = new List<cresults>();
                    foreach (var equateline in relevantLines)
                    {
                        var cresult = currCup.crlist.FindAll(mr => mr.cr_rsid.Get() == equateline.rsid.Get() && mr.cr_rstatus.Get() != "D");
                        thisCupResults.AddRange(cresult);
                        if (cresult.Count > 0)
                            break;
                    }

                    if (thisCupResults.Count == 0)
                    {
                        // Bit 256 of the instrument attributes turns on reporting of instrument
                        // codes that have no matching cup result. Without it, such results are
                        // skipped silently.
                        if ((thisInst.inst_attributes.Get() & 256) > 0)
                        {
                            addToDSQueException($"Unknown ITC: {itc}");
                            m_log.Info($"Unknown ITC: {itc}");
                        }
                    }
                    else
                    {
                        foreach (var thisCR in thisCupResults)
                        {
                            var test2add = thisInst.instTestEquList.Find(ts => ts.icode.Get() == ord.f05_TestIds[0].c04_TestCode);
                            // Only an empty status, F or W is accepted. Any other status is noted
                            // and skipped for each matching cup result.
                            if (res.f09_ResultStatus != string.Empty && res.f09_ResultStatus != "F" && res.f09_ResultStatus != "W")
                            {
                                addToDSQueException($"Unknown Result Status: {res.f09_ResultStatus}");
                                m_log.Info($"Unknown ITC: {ord.f05_TestIds[0].c04_TestCode}");
                                continue;
                            }
                            // Outcomes by current status: C or O is filed as "S", U is filed as
                            // "U", S or E is filed as a repeat "R" copy, V only adds a note, and D
                            // or R is left alone. calcs holds result IDs already filed in this
                            // call, so one ID is filed once even when several results map to it.
                            // Find on a List<int?> returns null when nothing matches, so a
                            // non-null value means the ID was already handled.
                            switch (thisCR.cr_rstatus.Get())
                            {
                                case "D":
                                case "R":
                                    break;
                                case "C":
                                case "O":
                                    if (calcs.Find(r => r == thisCR.cr_rsid.Get()) != null)
                                        continue;
                                    addToProcessed(thisCR, res, thisInst, thisPatient, currCup, "S", comment);
                                    calcs.Add(thisCR.cr_rsid.Get());
                                    break;
                                case "U":
                                    if (calcs.Find(r => r == thisCR.cr_rsid.Get()) != null)
                                        continue;
                                    addToProcessed(thisCR, res, thisInst, thisPatient, currCup, "U", comment);
                                    calcs.Add(thisCR.cr_rsid.Get());
                                    break;
                                case "S":
                                case "E":
                                    if (calcs.Find(r => r == thisCR.cr_rsid.Get()) != null)
                                        continue;
                                    var cr = currCup.crlist.Find(cr_ => cr_ == thisCR);
                                    // A repeat is skipped when both the run time and the raw value
                                    // equal what is stored. Resending an identical result
                                    // therefore does not add another copy.
                                    if (cr.resultdata.r_dtresultin.Get() == returnRunDT(res) && cr.resultdata.r_raw.Get() == res.f04_ResulValues[0])
                                        continue;
                                    addToProcessed(thisCR, res, thisInst, thisPatient, currCup, "R", comment);       // add copy of current cresult and copy results text and raw to new structures
                                    calcs.Add(thisCR.cr_rsid.Get());
                                    break;
                                case "V":
                                    addToDSQueException($"Result received for a previously verified result: {itc}");
                                    m_log.Info($"Result received for a previously verified result: {itc}");
                                    break;
                            }
                            // After each filed result, every cup result whose status is S or V
                            // reruns its calculations. Calculated outputs are written back as "S"
                            // values from source M. The list is cleared before each cup result, so
                            // a result that is not S or V does not reapply the previous result's
                            // outputs.
                            Functions thisCalc = new Functions();
                            foreach (var calcCr in currCup.crlist)
                            {
                                calc_results.Clear();
                                if (calcCr.resultdata.r_status.Get() == "S" || calcCr.resultdata.r_status.Get() == "V")
                                    calc_results = thisCalc.doCalculation(thisPatient, thisPatient.visits[0], thisSample, thisCalc.setupCalculation(thisSample), Convert.ToInt32(calcCr.resultdata.r_rsid.Get()));
                                foreach (CALCRESULTS calc in calc_results)
                                {
                                    if (calc.isCalculated)
                                    {
                                        cresults thisResult = currCup.crlist.Find(cr => cr.cr_rsid.Get() == calc.rsid);
                                        if (thisResult != null)
                                        {
                                            // A calculation error stores "CNC" as the raw value
                                            // and logs a warning with the result code. Only a
                                            // successful value triggers updated reference ranges.
                                            if (calc.error != string.Empty)
                                            {
                                                TestHelper testhelper = new TestHelper();
                                                thisResult.resultdata.r_raw.Set("CNC");
                                                thisResult.resultdata.r_status.Set("S");
                                                thisResult.resultdata.status = eStatus.add;
                                                thisResult.resultdata.r_dtresultin.Set(DateTime.Now);
                                                thisResult.resultdata.r_resultinfrom.Set("M");
                                                thisResult.resultdata.r_instid.Set(thisInst.inst_id.Get());
                                                thisResult.cr_rstatus.Set("S");
                                                thisResult.status = eStatus.add;
                                                db_log.logEvnt(xLogger.ErrorType.warning, "DataServer", $"Calculation of Result {testhelper.returnResultCodeById(thisResult.resultdata.r_rsid.Get())} {calc.error}");
                                            }
                                            else
                                            {
                                                thisResult.resultdata.r_raw.Set(calc.result);
                                                thisResult.resultdata.r_status.Set("S");
                                                thisResult.resultdata.status = eStatus.add;
                                                thisResult.resultdata.r_dtresultin.Set(DateTime.Now);
                                                thisResult.resultdata.r_resultinfrom.Set("M");
                                                thisResult.resultdata.r_instid.Set(thisInst.inst_id.Get());
                                                thisResult.cr_rstatus.Set("S");
                                                thisResult.status = eStatus.add;
                                                patienthelper.updateReferenceRanges(thisPatient, thisSample, thisResult.resultdata);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // The same result IDs are marked deleted on cups from other instruments,
                        // so the result lives only on the current cup. Afterwards, any other cup,
                        // including one on this instrument, that has nothing left except deleted
                        // or calculated results is itself marked deleted.
                        foreach (var otherCup in thisSample.cuplist)
                        {
                            if (otherCup != currCup)
                            {
                                foreach (var tres in thisCupResults)
                                {
                                    if (otherCup.cup_instrument.Get() != thisInst.inst_id.Get())
                                    {
                                        var cres = otherCup.crlist.Find(cr => cr.cr_rsid.Get() == tres.cr_rsid.Get());
                                        if (cres != null)
                                        {
                                                m_log.Debug4($"Deleting result from Inst ID: {otherCup.cup_instrument.Get().ToString()}, rsid: {tres.cr_rsid.Get().ToString()}");
                                                cres.status = eStatus.delete;
                                        }
                                    }
                                }
                                var cr2delete = otherCup.crlist.Find(cr => (cr.status != eStatus.delete) && (cr.rs_type.Get() != (int)ResultTypes.Calculated));
                                if (cr2delete == null)
                                    otherCup.status = eStatus.delete;
                            }
                        }
                    }
                }
            }
            // One save covers every status change made above, across all cups of the sample.
            patienthelper.updateSample(thisSample, true);
        }

        /// <summary>
        /// testid_ must have a value, because casting a null int? to int throws
        /// InvalidOperationException.
        /// </summary>
        void addOrderToSample(Sample sample,int? testid_, Instrument thisInst)
        {
            PatientHelper patienthelper = new PatientHelper();
            patienthelper.addSampleOrder(sample, (int)testid_, thisInst);
        }

        /// <summary>
        /// Builds an unsaved patient with one unmatched visit. The ASTM sex is used when present;
        /// otherwise the default is kept, or "U" is used when the default is empty. The MRN is the
        /// next unmatched number with a leading space, so 1234 becomes " 1234". The visit ID is the
        /// literal "&lt;AUTO&gt;".
        /// </summary>
        Patient createUnmatchedPatient(xAstmPatient thisPatient)
        {
            PatientHelper patienthelper = new PatientHelper();
            Patient pat = new Patient();
            defaults.setDefaultsPatient(pat);
            pat.pt_lname.Set(thisPatient.f06_Patient.c01_LastName);
            pat.pt_fname.Set(thisPatient.f06_Patient.c02_FirstName);
            pat.pt_mi.Set(thisPatient.f06_Patient.c03_Initial);
            pat.pt_ssn.Set(thisPatient.f05_SSN);
            if (thisPatient.f09_Sex!=string.Empty)
                pat.pt_sex.Set(thisPatient.f09_Sex);
            else if (pat.pt_sex.Get()==string.Empty)
                pat.pt_sex.Set("U");
            pat.pt_dob.Set(thisPatient.f08_DOB);
            pat.pt_dtcreate.Set(DateTime.Now);
            pat.pt_mrn.Set(" " + patienthelper.getNextUnmatchedno());
            Visit vis_ = new Visit();
            defaults.setDefaultsVisit(vis_);
            vis_.v_id.Set("<AUTO>");
            vis_.v_type.Set((int)VisitType.Unmatched);
            pat.visits.Add(vis_);
            return pat;
        }

        /// <summary>
        /// Creates a patient, visit and sample for a cup that matched nothing, using the first
        /// specimen ID as the accession number. It skips the sample when that accession already
        /// exists or when no order maps to a test. Defaults are refreshed first so the new records
        /// pick up current values. Records are saved in the order patient, visit, sample, orders,
        /// and the sample is updated last.
        /// </summary>
        void processUnMatched(xAstmPatient thisPatient, Instrument thisInst)
        {
            PatientHelper patienthelper = new PatientHelper();
            defaults.refreshDefaults();
            xAstmOrder ord_ = thisPatient.Orders[0];
            if (ord_.f03_SpecimenIds[0] == string.Empty)
            {
                addToDSQueException("No Specimen ID Received");
                m_log.Info("No Specimen ID Received");
                return;
            }
            if (patienthelper.accnoExists(ord_.f03_SpecimenIds[0]))
            {
                addToDSQueException("Sample Accession already exists for Unmatched sample ID: " + ord_.f03_SpecimenIds[0] + ".  Unmatched Not saved");
                db_log.logerror("SystemFault", xLogger.ErrorType.warning, "Unmatched Error", "Sample Accession already exists for Unmatched sample ID: " + ord_.f03_SpecimenIds[0] + ".  Unmatched Not saved");
                return;
            }

            Patient unmatched_ = createUnmatchedPatient(thisPatient);
            Sample sam_ = new Sample();
            defaults.setDefaultsSample(sam_);
            // DateTime.MinValue stands for a timestamp the instrument left empty, and the current
            // time is used instead. The report timestamp supplies both the received and the
            // ordered time.
            if (ord_.f08_SpecimenCollectionTimestamp == DateTime.MinValue)
                sam_.s_dtcollected.Set(DateTime.Now);
            else
                sam_.s_dtcollected.Set(ord_.f08_SpecimenCollectionTimestamp);

            if (ord_.f23_ResultsReportTimestamp == DateTime.MinValue)
            {
                sam_.s_dtreceived.Set(DateTime.Now);
                sam_.s_dtordered.Set(DateTime.Now);
            }
            else
            {
                sam_.s_dtreceived.Set(ord_.f23_ResultsReportTimestamp);
                sam_.s_dtordered.Set(ord_.f23_ResultsReportTimestamp);
            }
            sam_.s_dtcreate.Set(DateTime.Now);
 
            sam_.s_accno.Set(ord_.f03_SpecimenIds[0]);
            sam_.s_status.Set("U");
            unmatched_.visits[0].samples.Add(sam_);

            foreach (xAstmOrder order in thisPatient.Orders)
            {
                // An order whose instrument code has no test equate is noted and skipped along
                // with all of its results.
                TestEquate teste = thisInst.instTestEquList.Find(te => te.icode.Get() == order.f05_TestIds[0].c04_TestCode);
                if (teste == null)
                {
                    addToDSQueException($"Un-identified Instrument Test Code: {order.f05_TestIds[0].c04_TestCode}");
                    m_log.Info($"Un-identified Instrument Test Code: {order.f05_TestIds[0].c04_TestCode}");
                    continue;
                }
                addOrderToSample(sam_, teste.tsid.Get(), thisInst);
                foreach (xAstmResult res in order.Results)
                {
                    ResultEquate resultEquate = thisInst.insttestlist.Find(re => re.icode.Get() == res.f03_TestIds[0].c04_TestCode);
                    if (resultEquate == null)
                        continue;
                    // Results are filled only into result lines present on the sample's result
                    // list after the order has been added. Results without an equate or a line are
                    // skipped.
                    DResult dresultline = sam_.resultList.Find(dr => dr.r_rsid.Get() == resultEquate.rsid.Get());
                    if (dresultline==null)
                        continue;
                    ResultTypes aType = dresultline.r_type;
                    switch (aType)
                    {
                        // Numeric values are stored as sent and alphabetical values go through
                        // alphaValue. Any other type gets an empty raw value.
                        case ResultTypes.Numeric:
                            dresultline.r_raw.Set(res.f04_ResulValues[0]);
                            break;
                        case ResultTypes.Alphabetical:
                            dresultline.r_raw.Set(alphaValue(res.f04_ResulValues[0], (int)dresultline.r_rsid.Get()));
                            break;
                        default:
                            dresultline.r_raw.Set(string.Empty);
                            break;
                    }
                    dresultline.r_status.Set("U");
                    dresultline.r_dtresultin.Set(returnRunDT(res));
                    dresultline.r_resultinfrom.Set("I");
                    dresultline.r_instid.Set(thisInst.inst_id.Get());
                    dresultline.r_resultinby.Set(thisInst.inst_id.Get());
                }
            }
            // No recognised order means nothing is saved, not even the patient.
            if (sam_.orders.Count == 0)
            {
                addToDSQueException($"Unmatched Sample: {sam_.s_accno.Get()} has no recognizable tests");
                m_log.Info($"Unmatched Sample: {sam_.s_accno.Get()} has no recognizable tests");
                return;
            }
            patienthelper.savePatient(unmatched_);
            patienthelper.saveVisit(unmatched_.visits[0]);
            patienthelper.saveSample(sam_);
            patienthelper.saveOrders(sam_);
            patienthelper.updateSample(sam_, false);
        }


        /// <summary>
        /// Finds the QC material ID, then fills an existing QC cup or creates new ones. Types 10,
        /// 11 and 12 look up the lot number in f04_LabId among the instrument's active materials
        /// and fall back to a mapping keyed by that lab ID. Type 00 or empty uses a mapping keyed
        /// by the first specimen ID. Any other type is rejected. A false return makes doAstmResults
        /// write the entry as RequiresAction.
        /// </summary>
        bool processQC(xAstmPatient thisPatient, Instrument thisInst)
        {
            QAHelper QAhelper = new QAHelper();
            TestHelper testhelper = new TestHelper();
            WorkstationHelper workstationhelper = new WorkstationHelper();
            int thisqcmid=0;

            if (thisPatient.f36x_PatientType == "12" || thisPatient.f36x_PatientType == "10" || thisPatient.f36x_PatientType == "11")
            {
                m_log.Debug4($"Checking sample ID {thisPatient.f04_LabId } for Lot Number match");
                ABList<QCM> thisList = QAhelper.readAllQCM(Convert.ToInt32(thisInst.inst_id.Get()), eQcmExpiredState.Active);
                var thisQCM = thisList.Find(qm => qm.qcm_lotno.Get() == thisPatient.f04_LabId);
                 if(thisQCM==null) {
                    m_log.Debug4 ($"No Lot No for sample ID {thisPatient.f04_LabId } Checking Mapping");
                    QCMAP thisQCMap = QAhelper.readQCM(thisPatient.f04_LabId, Convert.ToInt32(thisInst.inst_id.Get()));
                    if (thisQCMap == null)
                    {
                        addToDSQueException($"Unknown QC Lot Number, No Mapping or no Values defined for this QC Lot: {thisPatient.f04_LabId}");
                        m_log.Info($"Unknown QC Lot Number or no Values defined for this QC Lot: {thisPatient.f04_LabId}");
                        return false;
                    }
                    else thisqcmid = (int)thisQCMap.qcmap_qcmid.Get();
                }
                else thisqcmid = Convert.ToInt32(thisQCM.qcm_id.Get());
            }
            else
            {
                if (thisPatient.f36x_PatientType == "00" || thisPatient.f36x_PatientType == String.Empty)
                {
                    QCMAP thisQCMap = QAhelper.readQCM(thisPatient.Orders[0].f03_SpecimenIds[0], Convert.ToInt32(thisInst.inst_id.Get()));
                    if (thisQCMap == null)
                    {
                        addToDSQueException($"Unknown QC Lot Number, No Mapping or no Values defined for this QC Lot: {thisPatient.f04_LabId}");
                        m_log.Info($"Unknown QC Lot Number or no Values defined for this QC Lot: {thisPatient.f04_LabId}");
                        return false;
                    }
                    else thisqcmid = Convert.ToInt32(thisQCMap.qcmap_qcmid.Get());
                }
                else
                {
                    addToDSQueException("Patient Type not a QC or a Patient");
                    m_log.Info("Patient Type not a QC or a Patient");
                    return false;
                }
            }
            // The cup is looked up by the first specimen ID. For a cup recognised through a
            // mapping, isQCCup has already replaced that ID with a time-prefixed one.
            QCCUP thisQcCup = QAhelper.readQCCup(thisPatient.Orders[0].f03_SpecimenIds[0], Convert.ToInt32(thisInst.inst_id.Get()));
            if (thisQcCup == null)
            {
                // With one workstation, a QC cup is always created for it. With several, only
                // workstations whose result list holds a received test get one. Example:
                // workstations A and B, with the test only on A's list, produce a single cup for
                // A. The first cup that fails to save stops the loop and returns false.
                List<Workstation> workstations = workstationhelper.readWorkstationsByInst(thisInst.inst_id.Get());
                foreach (Workstation ws in workstations)
                {
                    if (workstations.Count > 1 && !isTestOnWorklist(thisPatient, thisInst, ws))
                            continue;
                    thisQcCup = new QCCUP();
                    thisQcCup.qcc_qcmid.Set(thisqcmid);
                    thisQcCup.qcc_instid.Set(thisInst.inst_id.Get());
                    thisQcCup.qcc_cup.Set(thisPatient.Orders[0].f03_SpecimenIds[0]);
                    thisQcCup.qcc_wid.Set(ws.w_id.Get());
                    thisQcCup.qcc_referenceby = WorkstationRefBy.worklistid;
                    thisQcCup.qcc_status.Set("S");
                    thisQcCup.qcc_dtcreated.Set(DateTime.Now);
                    if (!doQC4Cup(thisPatient, thisInst, thisQcCup))
                        return false;
                }
                // The variable stays null when the instrument has no workstations or every
                // workstation was skipped.
                if (thisQcCup == null)
                {
                    addToDSQueException("None of the tests received are on any worklists for this instrument " + thisInst.device.dev_name.Get());
                    return false;
                }
            }
            else
            {
                if (!doQC4Cup(thisPatient, thisInst, thisQcCup))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true as soon as one received result maps, through the instrument's equate table,
        /// to a result ID on the workstation's list. Both loops stop at that point.
        /// </summary>
        bool isTestOnWorklist(xAstmPatient thisPatient, Instrument thisInst,Workstation ws)
        {
            bool found_ = false;
            foreach (xAstmOrder order in thisPatient.Orders)
            {
                foreach (xAstmResult result in order.Results)
                {
                    ResultEquate resultEquate = thisInst.insttestlist.Find(re => re.icode.Get() == result.f03_TestIds[0].c04_TestCode);
                    if (resultEquate != null)
                    {
                        WorkstationResults wsr = ws.resultList.Find(wr => wr.x_rsid.Get() == resultEquate.rsid.Get());
                        if (wsr != null)
                        {
                            found_ = true;
                            break;
                        }
                    }
                }
                if (found_)
                    break;
            }
            return found_;
        }
        /// <summary>
        /// Adds one QC result row per received result whose code maps to a result ID. The first row
        /// for an ID gets status "S"; later rows for the same ID get "R" and are added beside the
        /// earlier ones. Numeric and calculated results also get a standard deviation and
        /// comma-joined rule violations. The cup is saved only when at least one row was added;
        /// otherwise a note is made and the method still returns true.
        /// </summary>
        bool doQC4Cup(xAstmPatient thisPatient, Instrument thisInst, QCCUP qccup)
        {
            TestHelper testhelper = new TestHelper();
            QAHelper QAhelper = new QAHelper();
            bool resultExists = false;
            foreach (xAstmOrder order in thisPatient.Orders)
            {
                foreach (xAstmResult result in order.Results)
                {
                    xAstmSerializableList<xAstmTestInfo> itc = result.f03_TestIds;
                    ResultEquate resultEquate = thisInst.insttestlist.Find(re => re.icode.Get() == itc[0].c04_TestCode);
                    if (resultEquate == null)
                    {
                        if ((thisInst.inst_attributes.Get() & 256) > 0)
                        {
                            addToDSQueException($"Unknown ITC: {itc[0].c04_TestCode}");
                            m_log.Info($"Unknown ITC: {itc[0].c04_TestCode}");
                        }
                    }
                    else
                    {
                        // Existing rows are never overwritten. A second run of the same test adds
                        // an "R" row next to the first.
                        QCCRESULTS qcr = qccup.qcrlist.Find(qc => qc.qccr_rsid.Get() == resultEquate.rsid.Get());
                        if (qcr == null)
                        {
                            qcr = new QCCRESULTS();
                            qcr.qccr_qccid.Set(qccup.qcc_id.Get());
                            qcr.qccr_rsid.Set(resultEquate.rsid.Get());
                            qcr.qccr_status.Set("S");
                            qcr.qccr_result.Set(result.f04_ResulValues[0]);
                            qcr.qccr_dtrun.Set(returnRunDT(result));
                            qccup.qcrlist.Add(qcr);
                            resultExists = true;
                        }
                        else
                        {
                            qcr = new QCCRESULTS();
                            qcr.qccr_qccid.Set(qccup.qcc_id.Get());
                            qcr.qccr_rsid.Set(resultEquate.rsid.Get());
                            qcr.qccr_status.Set("R");
                            qcr.qccr_result.Set(result.f04_ResulValues[0]);
                            qcr.qccr_dtrun.Set(returnRunDT(result));
                            qccup.qcrlist.Add(qcr);
                            resultExists = true;
                        }
                        Result thisresult = testhelper.resurnResultName(Convert.ToInt32(resultEquate.rsid.Get()));
                        string rstype = testhelper.returnResultType(Convert.ToInt32(thisresult.rs_type));
                        if (rstype == "N" || rstype == "C")             
                        {
                            double sd; double mean = 0.0;
                            QCDEF qcdef=null;
                            string violations=string.Empty ;
                            // getQCSD derives the deviation from the stored value and returns it
                            // through out parameters. The QC definition it returns is not used
                            // here.
                            QAhelper.getQCSD(qccup.qcc_qcmid.Get(), qccup.qcc_instid.Get(), Convert.ToInt32(qcr.qccr_rsid.Get()), qcr.qccr_result.Get(),out sd, out qcdef);
                            qcr.qccr_sd.Set(sd);
                            qcr.qccr_sd.Set(Truncate(qcr.qccr_sd.Get(), 10));           // workaround for the "sd = 1.0000000000000001E-08"
                            var vio = QAhelper.getViolationWG(qccup.qcc_qcmid.Get(), qccup.qcc_instid.Get(), Convert.ToInt32(qcr.qccr_rsid.Get()), mean, sd);
                            violations= String.Join(",", vio);
                            qcr.qccr_wg.Set(violations);
                        }
                    }
                }
            }

            if (resultExists)
            {
                // Only a cup still marked Unprocessed is switched to add. An existing cup keeps
                // the status it was read with.
                if (qccup.status == eStatus.Unprocessed)
                              qccup.status = eStatus.add;
                if (!QAhelper.saveQCCup(qccup))
                {
                    m_log.Error("Failed to save QC Cup: ");
                    return false;
                }
            }
            else
            {
                addToDSQueException("QC Cup received with no usable results");
                m_log.Info("QC Cup received with no usable results");
            }

            return true;
        }

        /// <summary>
        /// Null and empty values pass through unchanged, and longer strings are cut to maxLength.
        /// Example: "1.0000000000000001E-08" cut to 10 characters gives "1.00000000".
        /// </summary>
        private string Truncate(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value)) return value;
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }
        /// <summary>
        /// DateTime.MinValue marks an empty ASTM timestamp. The start time is preferred, then the
        /// completion time, and the current time is used when both are missing.
        /// </summary>
        DateTime returnRunDT(xAstmResult res)
        {
            if (res.f12_StartedTimestamp != DateTime.MinValue)
                return res.f12_StartedTimestamp;
            if (res.f13_CompletedTimestamp != DateTime.MinValue)
                return res.f13_CompletedTimestamp;
            return DateTime.Now;
        }   
        /// <summary>
        /// Types 10, 11 and 12 count as QC straight away. Any other record counts as QC only when a
        /// QC mapping exists for its first specimen ID. In that case the record is changed in
        /// place: its type becomes 11, its lab ID becomes the mapped lot number, and each order's
        /// first specimen ID gets a time prefix, so processQC later takes the lot-number branch.
        /// </summary>
        bool isQCCup(xAstmPatient thisPatient, Instrument instrument)
        {
            if (thisPatient.f36x_PatientType=="12")
                return true;
            if (thisPatient.f36x_PatientType == "11")
                return true;
            if (thisPatient.f36x_PatientType == "10")
                return true;

            QAHelper QAhelper = new QAHelper();
            QCMAP thisQCMap = QAhelper.readQCM(thisPatient.Orders[0].f03_SpecimenIds[0], Convert.ToInt32(instrument.inst_id.Get()));
            if (thisQCMap == null)
                return false;
            thisPatient.f36x_PatientType = "11";
            QCM thisQCM = QAhelper.readQCM(Convert.ToInt32(thisQCMap.qcmap_qcmid.Get()));

            thisPatient.f04_LabId = thisQCM.qcm_lotno.Get();
            foreach (xAstmOrder order in thisPatient.Orders)
            {
                string cupid = order.f03_SpecimenIds[0];
                if (cupid.Length < 9)
                    cupid = cupid.PadRight(9, ' ');
                // The prefix is ten digits of month, day, hour, minute and second, followed by at
                // most nine characters of the trimmed ID. Example: "ABC" gives those ten digits
                // plus "ABC", and "QC12345678901" keeps "QC1234567". Padding to nine first
                // guarantees Substring has nine characters to take.
                string tweakedCupID = System.DateTime.Now.ToString("MMddHHmmss") + cupid.Substring(0, 9).Trim();
                order.f03_SpecimenIds[0] = tweakedCupID;
            }
            return true;
        }
        /// <summary>
        /// Returns dtResIn unless this cup already holds a result with the same result ID and time.
        /// In that case it moves forward one second at a time until the slot is free. Example:
        /// 10:00:00 and 10:00:01 are taken, so 10:00:02 is returned.
        /// </summary>
        DateTime runDateTime(Cup thiscup, cresults currentcr, DateTime dtResIn)
        {
            cresults cr = thiscup.crlist.Find(cr_=>cr_.resultdata.r_dtresultin.Get()== dtResIn && cr_.resultdata.r_rsid.Get()== currentcr.resultdata.r_rsid.Get());
            if (cr == null)
                return dtResIn;

            do
            {
                dtResIn = dtResIn.AddSeconds(1);
            } while (thiscup.crlist.Find(cr_ => cr_.resultdata.r_dtresultin.Get() == dtResIn && cr_.resultdata.r_rsid.Get() == currentcr.resultdata.r_rsid.Get()) !=null);
            return dtResIn;
        }

        /// <summary>
        /// Files one instrument result into a cup result. With status "R", a copy of the existing
        /// cup result is made and appended, so the earlier value stays in the list. The method sets
        /// the source, comment, collision-free run time, raw value, status, flags, ranges and
        /// units. It does nothing when currentcr is not in the cup's list.
        /// </summary>
        void addToProcessed(cresults currentcr, xAstmResult res, Instrument thisInst, Patient thisPatient, Cup thisCup, string status, string comment)
        {
            var localCresult = thisCup.crlist.Find(cr => cr == currentcr);
            if (localCresult == null)
                return;
            if (status == "R")
            {
                localCresult = new cresults(localCresult);
                thisCup.crlist.Add(localCresult);
            }
            localCresult.resultdata.r_resultinfrom.Set("I");
            localCresult.resultdata.r_instid.Set(thisInst.inst_id.Get());
            localCresult.resultdata.r_resultinby.Set(thisInst.inst_id.Get());
            localCresult.resultdata.r_comment.Set(comment);
            localCresult.cr_comment.Set(comment);
            localCresult.resultdata.r_dtresultin.Set(runDateTime(thisCup,currentcr,returnRunDT(res)));
            List<string> results = res.f04_ResulValues;
            xAstmSerializableList<xAstmTestInfo> itc = res.f03_TestIds;
            switch (localCresult.resultdata.r_type)
            {
                case ResultTypes.Alphabetical:
                    localCresult.resultdata.r_raw.Set(alphaValue(results[0], (int)localCresult.resultdata.r_rsid.Get()));
                    localCresult.cr_raw.Set(localCresult.resultdata.r_raw.Get());
                    break;
                // For these types, the sample-level result line with the same result ID is also
                // given the raw value and status, which keeps it in step with the cup.
                case ResultTypes.Numeric:
                case ResultTypes.BU:
                case ResultTypes.NL:
                    localCresult.resultdata.r_raw.Set(results[0]);
                    localCresult.cr_raw.Set(localCresult.resultdata.r_raw.Get());
                    DResult drs = thisPatient.samplist[0].resultList.Find(r=> r.r_rsid.Get() == localCresult.cr_rsid.Get());
                    drs.r_raw.Set(results[0]);
                    drs.r_status.Set(status);
                    break;
                // These types only log a message. The raw value is left as it was, but status,
                // flags and ranges below are still applied.
                case ResultTypes.BMP:
                    m_log.Info("BMP results not currently supported", $"{thisInst.device.dev_name.Get()}:{itc[0].c04_TestCode}");
                    break;
                case ResultTypes.Calculated:
                    m_log.Info("Results Received are for a Calculated Result", $"{thisInst.device.dev_name.Get()}:{itc[0].c04_TestCode}");
                    break;
                case ResultTypes.Dicom:
                    m_log.Info("Dicom results not currently supported", $"{thisInst.device.dev_name.Get()}:{itc[0].c04_TestCode}");
                    break;
                case ResultTypes.Jpg:
                    m_log.Info("Jpg results not currently supported", $"{thisInst.device.dev_name.Get()}:{itc[0].c04_TestCode}");
                    break;
                case ResultTypes.PDF:
                    m_log.Info("PDF results not currently supported", $"{thisInst.device.dev_name.Get()}:{itc[0].c04_TestCode}");
                    break;
                case ResultTypes.Test:
                    m_log.Info("Test results not currently supported", $"{thisInst.device.dev_name.Get()}:{itc[0].c04_TestCode}");
                    break;
                case ResultTypes.Tiff:
                    m_log.Info("Tif results not currently supported", $"{thisInst.device.dev_name.Get()}:{itc[0].c04_TestCode}");
                    break;
            }
            // Rows already marked for edit keep that marking, and any other row is marked for
            // insertion.
            if (localCresult.resultdata.status != eStatus.edit)
                localCresult.resultdata.status = eStatus.add;
            if (localCresult.status != eStatus.edit)
                localCresult.status = eStatus.add;
            localCresult.resultdata.r_status.Set(status);
            localCresult.cr_rstatus.Set(status);
            // A W status flags the result "I" and appends the first comment on a new line. Any
            // other status clears the flags.
            if (res.f09_ResultStatus == "W")
            {
                localCresult.cr_resflag.Set("I");
                localCresult.resultdata.r_refflag.Set("I");
                if (res.Comments.Count > 0)
                    localCresult.resultdata.r_comment.Set(localCresult.resultdata.r_comment.Get()+"\n"+res.Comments[0].f04c2_CommentText);
            }
            else
            {
                localCresult.cr_resflag.Set(string.Empty);
                localCresult.resultdata.r_refflag.Set(string.Empty);
            }
            // Bit 16 takes the range and abnormal flag from the instrument, shown as "Lo to Hi",
            // for example "3.5 to 5.0". Without the bit, ranges are computed from the patient and
            // sample. The abnormal flag is skipped for W so the "I" flag stays.
            if ((thisInst.inst_attributes.Get() & 16) != 0)
            {
                if (res.f06_ReferenceRanges.Count > 0)
                {
                    var ranges = res.f06_ReferenceRanges;
                    localCresult.cr_refrng.Set(ranges[0].c01_Lo + " to " + ranges[0].c01_Hi);
                    localCresult.resultdata.r_range.Set(ranges[0].c01_Lo + " to " + ranges[0].c01_Hi);
                }
                if (res.f07_ResultAbnormal.Count > 0 && res.f09_ResultStatus != "W")
                {
                    List<string> result_ = res.f07_ResultAbnormal;
                    localCresult.cr_resflag.Set(result_[0]);
                    localCresult.resultdata.r_refflag.Set(result_[0]);
                }
            }
            else
            {
                PatientHelper patienthelper = new PatientHelper();
                var thisSample = thisPatient.samplist.Find(s => s.s_id.Get() == thisCup.cup_sid.Get());
                patienthelper.updateReferenceRanges(thisPatient, thisSample, localCresult.resultdata);

            }
            // Bit 32 takes units from the instrument. Otherwise the stored units are left
            // unchanged.
            if ((thisInst.inst_attributes.Get() & 32) != 0)
            {
                localCresult.cr_units.Set(res.f05_Units);
                localCresult.resultdata.r_units.Set(res.f05_Units);
            }
        }
      
        /// <summary>
        /// Compares the instrument value with the configured alphabetical descriptions, ignoring
        /// case, and returns the matching ID. Example: "pos" matches "POS". When nothing matches, a
        /// note is added and the original value is returned, which is why the return type is
        /// object.
        /// </summary>
        object alphaValue(string res_, int rsid_)
        {
            TestHelper testhelper = new TestHelper();
            System.Collections.Generic.List<AlphaResults> thisResult = testhelper.returnAlphaResults(rsid_);
            foreach (AlphaResults alphaResults in thisResult)
            {
                if (res_.ToUpper() == alphaResults.ars_desc.ToUpper())
                    return alphaResults.ars_id;
            }
            addToDSQueException("No match for value, using instrument value " + testhelper.returnResultCodeById(rsid_) + " " + res_);
            return res_;
        }

        /// <summary>
        /// A notify device updates the fax queue row found by phone number and referenced message
        /// ID. Info marks it sent with a timestamp; any other code marks it failed with the
        /// fax_error parameter, or "Error" when that is absent. Other devices update the DSQueue
        /// entry named by RefMessageUid. Missing engines, devices, phone numbers or rows only log,
        /// or do nothing.
        /// </summary>
        void processStatusReport(xwmStatusReport thisMsg, xClientInfo thisClient)
        {
            m_log.Debug2($"Processing Status Report from xEngine: {thisMsg.SendingEntityUid} Device: {thisMsg.SourceDeviceUid}");
            DateTimeHandler datetimehandler = new DateTimeHandler();
            if (thisClient == null || thisClient.gGuid == Guid.Empty)
            {
                m_log.Error($"xEngine Not Found - {thisMsg.SendingEntityUid}");
                return;
            }
            xDevice thisDevice = thisClient.devices.Find(x => x.gGuid == thisMsg.SourceDeviceUid);
            if (thisDevice == null)
            {
                m_log.Error($"xDevice Not Found - {thisMsg.SourceDeviceUid}");
                return;
            }
            if (thisDevice.dev_type == kvDeviceType.hl7_notify)
            {
                string phone_number_ = thisMsg.Params.ParamString("phone_number", "");
                // Without a phone number parameter, the fax queue is not touched.
                if (!string.IsNullOrEmpty(phone_number_))
                {
                    faxque faxque = new faxque();

                    var updateFax = faxque.Read(phone_number_, thisMsg.RefMessageUid.ToString(), true);
                    if (updateFax != null)
                    {
                        if (thisMsg.StatusCode == kvStatusCode.Info)
                        {
                            updateFax.fax_status = "Sent";
                            updateFax.fax_message = updateFax.fax_message + "\nSent - " + datetimehandler.ReturnCurrentDataTime();
                        }
                        else
                        {
                            updateFax.fax_status = "Failed";
                            updateFax.fax_message = updateFax.fax_message + "\n" + thisMsg.Params.ParamString("fax_error", "Error");
                        }
                        updateFax.Update(updateFax);
                    }
                }
            }
            else
            {
                DSQueue thisDSQEntry = dsqh.readDSQueue(thisMsg.RefMessageUid);
                if (thisDSQEntry == null)
                {
                    m_log.Error($"Unable to read DSQueue for DSQueue UID: {thisMsg.RefMessageUid}");
                    db_log.logEvnt(xLogger.ErrorType.error, "DSQueueError", thisMsg.StatusMessage);
                    return;
                }
                thisDSQEntry.status = eStatus.add;
                // Warnings and errors mark the entry as requiring action. Info completes it and
                // stamps the completion time. Status messages are appended with no separator. Any
                // other status code returns without writing the entry.
                switch (thisMsg.StatusCode)
                {
                    case kvStatusCode.Warning:
                    case kvStatusCode.Error:
                        thisDSQEntry.dsq_status = DSQStatus.RequiresAction;
                        thisDSQEntry.dsq_exceptions.Set(thisDSQEntry.dsq_exceptions.Get() + thisMsg.StatusMessage);
                        break;
                    case kvStatusCode.Info:
                        thisDSQEntry.dsq_status = DSQStatus.completed;
                        thisDSQEntry.dsq_dtcomplete.Set(DateTime.Now);
                        if (thisMsg.StatusMessage != string.Empty)
                            thisDSQEntry.dsq_exceptions.Set(thisDSQEntry.dsq_exceptions.Get() + thisMsg.StatusMessage);
                        break;
                    default:
                        return;
                }
                dsqh.writeDSQueue(thisDSQEntry);
            }
        }
        /// <summary>
        /// Fixed context values used by the logger built in the constructor.
        /// </summary>
        public string CallerName {
            get {
                return "QueueHandler";
            }
        }
        public string LogDirectory {
            get {
                return "xDataServer";
            }
        }
        /// <summary>
        /// Falls back to LL.Max when the parameter is absent.
        /// </summary>
        LL IProvideLoggerContext.MaxLogLevel {
            get {
                return m_params.GetLogLevel (loglevel, LL.Max);
            }
        }

        /// <summary>
        /// Carries the outcome of a results attempt from doAstmResults back to processMessage
        /// through the msgReturnCondition field.
        /// </summary>
        private class MsgReturnCondition
        {
            public string msgType { get; set; }
            public eReturnCondition condition;
            public MsgReturnCondition()
            {
            }
        }
    }
}

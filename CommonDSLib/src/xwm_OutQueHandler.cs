/*
 * Sends queued outgoing wire messages to connected engines one at a time, using a shared VarMutex
 * as the in-flight marker. On each timed pass it checks that the queue has items and that the
 * mutex holds nothing, then looks at the head item and finds its client. If the client is online,
 * the item is stored in the mutex and may mark its DSQueue row completed before the bytes are
 * written. A HandleWireMessage overload picked at run time by message type decides whether that
 * row is marked.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using xEngine.Connector.ServerSocket;
using xEngine.Framework;
using xLabShared;

namespace CommonDSLib
{
    public class xwm_OutQueHandler : IProvideLoggerContext
    {
        private Logger m_log;
        private xParamDictionary m_params = new xParamDictionary();
        private const string loglevel = "outqueue_loglevel";

        private ManualResetEvent _shouldStop = new ManualResetEvent(false);

        private xEngine.Connector.ServerSocket.ServerSocket m_connector;
        private GlobalData globalData = GlobalData.Instance;
        private int waitTimeout { get; set; }
        /// <summary>
        /// Shared with other code. A non-null Value means a message is in flight, and this loop
        /// sends nothing until it is set back to null.
        /// </summary>
        private VarMutex<WireMessageOut> vmMutex;
        private DSQueueHelper dsqh = new DSQueueHelper();

        public xwm_OutQueHandler(xParamDictionary m_params_, xEngine.Connector.ServerSocket.ServerSocket connector_, VarMutex<WireMessageOut> mutex_, int timeout_ = 100)
        {
            m_log = new Logger(this);
            m_params = m_params_;
            waitTimeout = timeout_;
            // waitTimeout is in milliseconds, so the default of 100 logs as 0.1 seconds.
            m_log.Info($"xwm Out Queue Handler Started, log_level = {m_params.ParamString(loglevel, "Max")}, Timeout (Sec) {(waitTimeout/1000.0).ToString()}");
            m_connector = connector_;
            vmMutex = mutex_;

        }

        /// <summary>
        /// Exits when exitEvent_ is signalled; otherwise it wakes every waitTimeout milliseconds to
        /// check the queue.
        /// </summary>
        public void callBack(ManualResetEvent exitEvent_)
        {

            while (true)
            {
                if (exitEvent_.WaitOne(waitTimeout))
                    break;

                if (!xClientDS.m_wireMsgOutQue.isEmpty)
                {
                    if (vmMutex.Value == null)
                    {
                        // Peek leaves the item at the head of the queue. If the client is unknown
                        // or offline, the item goes to the back, to be tried again after the others.
                        WireMessageOut item = xClientDS.m_wireMsgOutQue.Peek();
                        // The message is serialized before the client lookup, so an unknown or
                        // offline client still costs one serialization per pass.
                        byte[] buffer = item.xwm.Serialize();
                        PacketBuffer pb = new PacketBuffer(buffer, buffer.Length, false);

                        xClientInfo ci = xClientDS.GetClientInfo(item.m_xEngine);
                        if (ci != null)
                        {
                            if (ci.offLine == false)
                            {
                                m_log.Debug3("Sending " + item.xwm.GetType().AssemblyQualifiedName + " Wire Message:" + "\n" +
                                        "Resource:" + ci.m_clientGuid.ToString() + "\n" +
                                        "Device: " + item.xwm.RecipientEntityUid.ToString());
                                // Setting the mutex before writing blocks the next send; this loop
                                // never clears it or removes the sent item, so the item stays at
                                // the head of the queue until that happens.
                                vmMutex.Value = item;
                                // The dynamic cast makes the overload choice depend on the runtime
                                // message type, not on the declared type of item.xwm.
                                if (HandleWireMessage((dynamic)item.xwm))
                                {
                                    DSQueue dsq = dsqh.readDSQueue(item.xwm.MessageUid);
                                    if (dsq != null)
                                    {
                                        // The row is marked completed with a note, through a
                                        // method whose name suggests the note is not added twice.
                                        dsqh.addDsqExceptionNoRepete(dsq, "Sent to xEngine", DSQStatus.completed);
                                    }
                                    else
                                    {
                                        m_log.Error($"Unable to read DSQueue for UID: {item.xwm.MessageUid}");
                                    }
                                }
                                // Written after the row is marked, so that an engine's quick status
                                // report is not overwritten by the mark.
                                m_connector.AsyncWrite(ci.m_clientGuid, Guid.NewGuid(), pb);
                                // Skips the move to the back of the queue that an unsent item
                                // gets.
                                continue;
                            }
                        }
                        xClientDS.m_wireMsgOutQue.Remove(item);
                        xClientDS.m_wireMsgOutQue.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// The value returned here decides only whether the DSQueue row is marked completed at send
        /// time. Results, billing, ADT, order, info response and portal results messages return
        /// true.
        /// </summary>
        private bool HandleWireMessage(xwmResults xwm_)
        {
            return true;
        }
        private bool HandleWireMessage(xwmBilling xwm_)
        {
            return true;
        }
        private bool HandleWireMessage(xwmADT xwm_)
        {
            return true;
        }

        /// <summary>
        /// Login, device info, heartbeat, status report, status, print and fax messages return
        /// false, so their DSQueue rows are left as they were when sent.
        /// </summary>
        private bool HandleWireMessage(xwmLogin xwm_)
        {
            return false;
        }
        private bool HandleWireMessage(xwmDeviceInfo xwm_)
        {

            return false;
        }
        private bool HandleWireMessage(xwmHeartbeat xwm_)
        {
            return false;
        }
        private bool HandleWireMessage(xwmOrder xwm_)
        {
            return true;
        }
        private bool HandleWireMessage(xwmStatusReport xwm_)
        {
            return false;
        }
        private bool HandleWireMessage(xwmStatus xwm_)
        {
            return false;
        }
        private bool HandleWireMessage(xwmPrint xwm_)
        {
            return false;
        }
        private bool HandleWireMessage(xwmInfoResponse xwm_ )
        {
            return true;
        }
        private bool HandleWireMessage(xwmPortalResults xwm_)
        {
            return true;
        }
        private bool HandleWireMessage(xwmFax xwm_)
        {
            return false;
        }

        #region xEngine.Framework.IProvideLoggerContext

        /// <summary>
        /// Name and folder that the Logger built in the constructor uses; the log level comes from
        /// the outqueue_loglevel parameter.
        /// </summary>
        public string CallerName { get { return ("OutQueueHandler"); } }
        public string LogDirectory { get { return ("xDataServer"); } }
        LL IProvideLoggerContext.MaxLogLevel
        {
            get { return (m_params.GetLogLevel(loglevel, LL.Max)); }       // use this and edit the Parms file instead of 
        }                                                                 // hard-wire logging
        #endregion
    }
}

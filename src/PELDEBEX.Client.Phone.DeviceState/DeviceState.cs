/*
 * Tracks the lines and calls of one phone device in two hashtables guarded by a single
 * reader-writer lock, and raises state events to subscribers. Call-control methods set a pending
 * state, stamp the call in a separate call-event table, then command the device; device callbacks
 * clear the stamp and set the real state, and a background thread reverts any call still waiting
 * after about three seconds. Each change is made under the writer lock with a cloned snapshot, and
 * events are raised only after the lock is released. InitDevice must run before call control,
 * because it loads lines and calls and starts the timeout thread; CloseDevice stops both
 * background threads and clears the state. A second background thread retries reconnecting when
 * initialization fails or the device reports a status other than Plugged. Dialing also turns a
 * Caller into a dial string using optional dialing rules, and caller-id numbers are parsed and
 * matched against server contacts.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Threading;
using System.Reflection;

using log4net;

using PELDEBEX.Client.Access.Cache.Shared;
using PELDEBEX.Client.Access.Event;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Framework.Default.Types;
using PELDEBEX.Client.Global;
using PELDEBEX.Client.Phone.Device;
using PELDEBEX.Client.Phone.DeviceState.Enum;
using PELDEBEX.Client.Phone.SIP;
using PELDEBEX.Library.CommonLibrary;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Phone;
using PELDEBEX.ServerCluster.Property;

namespace PELDEBEX.Client.Phone.DeviceState
{
    /// <summary>
    /// Subscribers receive events on whichever thread caused the change: the caller's thread for
    /// Dial and the pending operations, the device's callback thread for device events, and the
    /// timeout thread for reverts.
    /// </summary>
    public class DeviceState : IDeviceState, IDisposable
    {
        // call event timeout in milli-seconds
        private const int CallEventTimeout = 10000;
        /// <summary>
        /// Longest wait in ms between passes of the timeout thread; StopCallEventThread signals the
        /// event to end a wait early.
        /// </summary>
        private const int ProcessCallEventTimeout = 1000;
        /// <summary>
        /// How long a stop method waits for a background thread to end by itself before aborting
        /// it.
        /// </summary>
        private const int ThreadExitTimeout = 10000;
        /// <summary>
        /// A stamped call older than this many ms is reverted; the test is strictly greater than,
        /// so an age of exactly 3000 ms survives one more pass.
        /// </summary>
        private const int WaitCallEventTimeout = 3000;
        /// <summary>
        /// Timeout for every ReaderWriterLock acquire here; when it expires the acquire throws
        /// ApplicationException, which the device handlers catch and log.
        /// </summary>
        private const int LockTimeout = 10000;
        /// <summary>
        /// Pause between failed attempts in Reconnect.
        /// </summary>
        private const int ReconnectPeriod = 60000;
        private readonly IClientImpl m_server = ServerProvider.Server;
        /// <summary>
        /// All commands go to this device, and its events drive the state tables.
        /// </summary>
        private readonly IDevice m_device;
        
        /// <summary>
        /// Subscribes to the device events and creates the empty tables and main lock; no lines are
        /// loaded and no background thread runs until InitDevice.
        /// </summary>
        public DeviceState(IDevice device)
        {
            m_device = device;
            InitEvents();
            InitData();
        }

        /// <summary>
        /// May stay null; GetDialString then dials numbers as given, with no outside-line prefix.
        /// </summary>
        public DialingRules DeviceDialingRules { get; set; }

        #region IDeviceState Members
        public string DeviceName
        {
            get { return m_device.DeviceName; }
        }


        public DeviceStatus DeviceStatus
        {
            get { return m_device.DeviceStatus; }
        }

        /// <summary>
        /// Returns null when the device has no account, otherwise a new Account with name,
        /// password, proxy and STUN domain copied, so changing the result does not change the
        /// device's account. Gain levels are not copied.
        /// </summary>
        public Account Account
        {
            get
            {
                Account account = m_device.Account;
                if (account == null) return null;
                else
                {
                    Account accountOut = new Account()
                    {
                        Name = account.Name,
                        Password = account.Password,
                        SIPProxy = account.SIPProxy,
                        STUNDomain = account.STUNDomain
                    };

                    return accountOut;
                }
                
            }
        }

        public void InitDevice(Account account)
        {
            try
            {
                // The password is logged as a fixed mask, so it never reaches the log.
                m_logger.DebugFormat("init Device with account: {0},{1},{2}", account.Name, "******",
                                     account.SIPProxy);

                // The device gets its own copy, which, unlike the Account getter, also carries the
                // mic and speaker gain levels.
                Account account2 = new Account()
                                       {
                                           Name = account.Name,
                                           Password = account.Password,
                                           SIPProxy = account.SIPProxy,
                                           STUNDomain = account.STUNDomain, 
                                           MicGainLevel = account.MicGainLevel,
                                           SpeakGainLevel = account.SpeakGainLevel
                                       };

                m_device.initDevice(account2);
            }
            catch (PELDEBEX.Client.Phone.SIP.SIPApplicationException appEx)
            {
                // SIP application errors are logged and rethrown without starting the reconnect
                // thread.
                m_logger.Error(appEx);
                throw;
            }
            catch (Exception e)
            {
                // Any other failure starts the reconnect thread before the exception reaches the
                // caller; no lines are loaded in that case.
                m_logger.Error(e);
                StartReconnectThread();
                throw;
            }

            //refresh line and call
            Line[] lines = m_device.getLines();
            int[] calls = m_device.getCalls();

            // Loading happens under the writer lock, so readers never see a half-filled table.
            m_lock.AcquireWriterLock(LockTimeout);
            try
            {
                // Hashtable.Add throws ArgumentException on a repeated address id, so m_lineStates
                // must be empty here, as after construction or CloseDevice.
                foreach (Line line in lines)
                    m_lineStates.Add(line.AddressId, new LineInfo(line));

                // getCalls gives only ids, so each existing call is attached to lines[0]; this
                // needs at least one line whenever calls exist. No call events are raised for
                // these calls.
                foreach(int callId in calls)
                    InsertCall(lines[0].AddressId, callId);
            }
            finally
            {
                m_lock.ReleaseWriterLock();
            }

            //start call event checking thread
            StartCallEventThread();
        }

        /// <summary>
        /// Threads stop first, so the timeout thread cannot revert states and the reconnect thread
        /// cannot reopen the device while the tables are cleared and the device closed. No removal
        /// events are raised for the calls dropped.
        /// </summary>
        public void CloseDevice()
        {
            StopCallEventThread();
            StopReconnectThread();

            ResetData();
            m_device.closeDevice();
        }

        public LineInfo[] GetLines()
        {
            ArrayList lines = new ArrayList();

            m_lock.AcquireReaderLock(LockTimeout);
            try
            {
                ArrayList addressIds = new ArrayList(m_lineStates.Keys);
                addressIds.Sort();
                foreach (int addressId in addressIds)
                    lines.Add(((LineInfo) m_lineStates[addressId]).Clone());
            }
            finally 
            {
                m_lock.ReleaseReaderLock();
            }

            return (LineInfo[]) lines.ToArray(typeof(LineInfo));
        }

        /// <summary>
        /// Asks the device which line is free, then looks it up by address id; null when that line
        /// is not in m_lineStates. Unlike GetLine, it returns the stored LineInfo itself rather
        /// than a clone, so later state changes show through it.
        /// </summary>
        public LineInfo GetNextAvailableLine()
        {
            Line line = m_device.getNextAvailableLine();

            m_lock.AcquireReaderLock(LockTimeout);
            try
            {
                foreach (int addressId in m_lineStates.Keys)
                    if (addressId == line.AddressId)
                        return (LineInfo) m_lineStates[addressId];
            }
            finally
            {
                m_lock.ReleaseReaderLock();
            }
    
            return null;
        }

        /// <summary>
        /// Returns a clone, or null for an unknown address id. InsertCall calls it while holding
        /// the writer lock; ReaderWriterLock lets a thread that owns the writer lock take the
        /// reader lock as well.
        /// </summary>
        public LineInfo GetLine(int addressId)
        {
            m_lock.AcquireReaderLock(LockTimeout);
            try
            {
                if (!m_lineStates.ContainsKey(addressId))
                    return null;

                return (LineInfo) ((LineInfo) m_lineStates[addressId]).Clone();
            }
            finally
            {
                m_lock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Builds the dial string, places the call and records it as an outgoing Calling call with
        /// the Caller as dialer. Returns the device's call id, or -1 when the device returns zero
        /// or a negative id, in which case nothing is recorded and no event is raised.
        /// </summary>
        public int Dial(int addressId, Caller caller)
        {
            string dialString = GetDialString(caller);
            m_logger.DebugFormat("The dial string is: '{0}'", dialString);

            int callId;
            object[] args1;
            object[] args2;

            m_lock.AcquireWriterLock(LockTimeout);
            try
            {
                // The device dial runs inside the writer lock, so a device callback on another
                // thread for this call id waits until the call is inserted and then takes the
                // update path instead of adding the call again.
                callId = m_device.dial(addressId, dialString);
                if (callId <= 0)
                    return -1;

                CallInfo callInfo = InsertCall(addressId, callId);
                callInfo.IfOutgoing = true;
                callInfo.CallState = CallState.Calling;
                callInfo.DialerId = caller;

                // Snapshots are taken under the lock and raised after release, so subscribers run
                // without the lock held.
                args1 = new object[] { this, callInfo.AddressId, callInfo.CallId, callInfo.Clone() };
                args2 = new object[] { this, callInfo.AddressId, ((LineInfo) m_lineStates[callInfo.AddressId]).Clone() };
            }
            finally
            {
                m_lock.ReleaseWriterLock();
            }

            // CallAdded comes before LineUpdated, so subscribers know the call before seeing it on
            // its line.
            if (OnStateCallAdded != null)
                OnStateCallAdded(args1[0], (int) args1[1], (int) args1[2], (CallInfo) args1[3]);

            if (OnStateLineUpdated != null)
                OnStateLineUpdated(args2[0], (int) args2[1], (LineInfo) args2[2]);

            return callId;
        }

        /// <summary>
        /// Sends a number on an existing call and returns the device's result; no state changes.
        /// </summary>
        public int Dial(int addressId, int callId, string number)
        {
            return m_device.dial(addressId, callId, number);
        }

        /// <summary>
        /// Sends the extension, then stores it in the call's DialerId when the call is tracked and
        /// has one. The device's return value is discarded and the given callId is returned; no
        /// event is raised for the stored extension.
        /// </summary>
        public int DialExtension(int addressId, int callId, string extension)
        {
            m_device.dial(addressId, callId, extension);

            m_lock.AcquireWriterLock(LockTimeout);
            try
            {
                if (m_callStates.ContainsKey(callId))
                {
                    CallInfo callInfo = (CallInfo)m_callStates[callId];
                    if (callInfo.DialerId != null)
                        callInfo.DialerId.Extension = extension;
                }

            }
            finally
            {
                m_lock.ReleaseWriterLock();
            }

            return callId;
        }

        /// <summary>
        /// Shared pending pattern, also used by Hold, Unhold, transfers and conferences: set a
        /// pending state (raising CallUpdated), stamp the call, then command the device. A later
        /// device event clears the stamp and sets the real state; if none arrives, the timeout
        /// thread reverts the state.
        /// </summary>
        public void Answer(int callId)
        {
            CallState oldState;

            UpdateCallState(callId, CallState.AnswerPending, out oldState);

            // The stamp is made before the device call, so an event the device raises during
            // answer finds and removes it.
            InsertCallEvent(callId);
            try
            {
                m_device.answer(callId);
            }
            catch (Exception e)
            {
                m_logger.Error(e);

                // The stamp is dropped before restoring, so the timeout thread cannot revert the
                // call again after the original state is put back with another CallUpdated.
                RemoveCallEvent(callId);
                UpdateCallState(callId, oldState, out oldState);

                throw;
            }
        }

        /// <summary>
        /// Same pending pattern with HoldPending; the device's OnHold event confirms it.
        /// </summary>
        public void Hold(int callId)
        {
            CallState oldState;

            UpdateCallState(callId, CallState.HoldPending, out oldState);

            InsertCallEvent(callId);
            try
            {
                m_device.hold(callId);
            }
            catch (Exception e)
            {
                m_logger.Error(e);

                RemoveCallEvent(callId);
                UpdateCallState(callId, oldState, out oldState);

                throw;
            }
        }

        /// <summary>
        /// Same pending pattern with UnholdPending. No unhold event is subscribed, so the pending
        /// state is replaced by whichever handler next sets the state, such as OnConnected, or by
        /// the timeout revert.
        /// </summary>
        public void Unhold(int callId)
        {
            CallState oldState;

            UpdateCallState(callId, CallState.UnholdPending, out oldState);

            InsertCallEvent(callId);
            try
            {
                m_device.unhold(callId);
            }
            catch (Exception e)
            {
                m_logger.Error(e);

                RemoveCallEvent(callId);
                UpdateCallState(callId, oldState, out oldState);

                throw;
            }
        }

        /// <summary>
        /// The previous state is not kept, because a failed hang-up marks the call End instead of
        /// restoring it.
        /// </summary>
        public void HangUp(int callId)
        {
            CallState dummyState;

            UpdateCallState(callId, CallState.HangUpPending, out dummyState);
            
            InsertCallEvent(callId);
            try
            {
                m_device.hangUp(callId);
            }
            catch (Exception e)
            {
                m_logger.Error(e);

                RemoveCallEvent(callId);
                // The call stays in m_callStates after this; only RemoveCall, reached through
                // OnEnd, or ResetData takes it out.
                UpdateCallState(callId, CallState.End, out dummyState);

                throw;
            }
        }

        /// <summary>
        /// Stores the transfer target and sets TransferPending under one lock, so the CallUpdated
        /// snapshot carries both. For an untracked call no event is raised, oldState stays Unknown
        /// and the restore on failure does nothing. Only number.Number reaches the device.
        /// </summary>
        public void BlindTransfer(int callId, Caller number)
        {
            CallState oldState = CallState.Unknown;
            CallState newState = CallState.TransferPending;

            object[] args = new object[0];
            bool ifTransfer = false;

            m_lock.AcquireWriterLock(LockTimeout);
            try
            {
                if (m_callStates.ContainsKey(callId))
                {
                    CallInfo callInfo = (CallInfo)m_callStates[callId];

                    callInfo.TransferId = number;

                    oldState = callInfo.CallState;
                    callInfo.CallState = newState;
                    
                    args = new object[] { this, callInfo.AddressId, callInfo.CallId, callInfo.Clone() };
                    ifTransfer = true;
                }
            }
            finally
            {
                m_lock.ReleaseWriterLock();
            }

            if (ifTransfer)
                if (OnStateCallUpdated != null)
                     OnStateCallUpdated(args[0], (int) args[1], (int) args[2], (CallInfo) args[3]);

            InsertCallEvent(callId);
            try
            {
                m_device.blindTransfer(callId, number.Number);
            }
            catch (Exception e)
            {
                m_logger.Error(e);

                RemoveCallEvent(callId);
                //restore callinfo
                UpdateCallState(callId, oldState, out oldState);
                
                throw;
            }
        }

        /// <summary>
        /// Marks both calls TransferPending and raises one CallUpdated per tracked call, callId1's
        /// first. Untracked ids are skipped and keep Unknown as their saved state; on failure each
        /// call is restored separately.
        /// </summary>
        public void CompleteTransfer(int callId1, int callId2)
        {
            CallState oldState1 = CallState.Unknown;
            CallState oldState2 = CallState.Unknown;
            CallState newState = CallState.TransferPending;

            List<object[]> args = new List<object[]>();
            bool ifTransfer = false;

            m_lock.AcquireWriterLock(LockTimeout);
            try
            {
                if (m_callStates.ContainsKey(callId1))
                {
                    CallInfo callInfo = (CallInfo)m_callStates[callId1];

                    oldState1 = callInfo.CallState;
                    callInfo.CallState = newState;

                    args.Add(new object[] { this, callInfo.AddressId, callInfo.CallId, callInfo.Clone() });
                    ifTransfer = true;
                }

                if (m_callStates.ContainsKey(callId2))
                {
                    CallInfo callInfo = (CallInfo)m_callStates[callId2];

                    oldState2 = callInfo.CallState;
                    callInfo.CallState = newState;

                    args.Add(new object[] { this, callInfo.AddressId, callInfo.CallId, callInfo.Clone() });
                    ifTransfer = true;
                }
            }
            finally
            {
                m_lock.ReleaseWriterLock();
            }

            // ifTransfer is true exactly when args is non-empty, so this test only skips an empty
            // loop.
            if (ifTransfer)
                foreach (object[] arg in args)
                    if (OnStateCallUpdated != null)
                        OnStateCallUpdated(arg[0], (int) arg[1], (int) arg[2], (CallInfo) arg[3]);

            // Both ids are stamped, so each call needs its own device event within the timeout or
            // it is reverted alone.
            InsertCallEvent(callId1);
            InsertCallEvent(callId2);
            try
            {
                m_device.completeTransfer(callId1, callId2);
            }
            catch(Exception e)
            {
                m_logger.Error(e);

                RemoveCallEvent(callId1);
                UpdateCallState(callId1, oldState1, out oldState1);
                RemoveCallEvent(callId2);
                UpdateCallState(callId2, oldState2, out oldState2);

                throw;
            }
        }

        /// <summary>
        /// Marks every tracked call ConferencePending, saving each previous state by its position
        /// in callIds; untracked ids keep Unknown and raise no event.
        /// </summary>
        public void JoinConference(int[] callIds)
        {
            CallState[] oldStates = new CallState[callIds.Length];

            List<object[]> args = new List<object[]>();
            m_lock.AcquireWriterLock(LockTimeout);
            try
            {
                for (int i = 0; i < callIds.Length; i++)
                {
                    int callId = callIds[i];

                    oldStates[i] = CallState.Unknown;

                    if (m_callStates.ContainsKey(callId))
                    {
                        CallInfo callInfo = (CallInfo) m_callStates[callId];

                        oldStates[i] = callInfo.CallState;

                        callInfo.CallState = CallState.ConferencePending;

                        args.Add(new object[] {this, callInfo.AddressId, callInfo.CallId, callInfo.Clone()});
                    }
                }
            }
            finally
            {
                m_lock.ReleaseWriterLock();
            }

            foreach (object[] arg in args)
                if (OnStateCallUpdated != null)
                    OnStateCallUpdated(arg[0], (int) arg[1], (int) arg[2], (CallInfo) arg[3]);

            foreach (int callId in callIds)
                InsertCallEvent(callId);
            try
            {
                m_device.joinConference(callIds);
            }
            catch (Exception e)
            {
                m_logger.Error(e);

                // Each call is restored only if it is still ConferencePending, so a call whose
                // state a device event changed during the attempt keeps that newer state; a call
                // that already got OnConferencing stays Conferencing. The check and the restore
                // use separate lock holds.
                for (int i = 0; i < callIds.Length; i++)
                {
                    RemoveCallEvent(callIds[i]);
                
                    bool ifUpdate = false;
                    m_lock.AcquireWriterLock(LockTimeout);
                    try
                    {
                        if (m_callStates.ContainsKey(callIds[i]))
                        {
                            CallInfo callInfo = (CallInfo)m_callStates[callIds[i]];
                            if (callInfo.CallState == CallState.ConferencePending)
                                ifUpdate = true;
                        }
                    }
                    finally
                    {
                        m_lock.ReleaseWriterLock();
                    }

                    if (ifUpdate)   
                        UpdateCallState(callIds[i], oldStates[i], out oldStates[i]);
                }


                throw;
            }
        }

        /// <summary>
        /// Marks tracked calls ConferenceLeaving. Unlike JoinConference, a failure restores every
        /// saved state unconditionally, even if a device event changed it meanwhile.
        /// </summary>
        public void LeaveConference(int[] callIds)
        {
            CallState[] oldStates = new CallState[callIds.Length];

            List<object[]> args = new List<object[]>();
            m_lock.AcquireWriterLock(LockTimeout);
            try
            {
                for (int i = 0; i < callIds.Length; i++)
                {
                    int callId = callIds[i];

                    oldStates[i] = CallState.Unknown;

                    if (m_callStates.ContainsKey(callId))
                    {
                        CallInfo callInfo = (CallInfo)m_callStates[callId];
                        oldStates[i] = callInfo.CallState;
                        callInfo.CallState = CallState.ConferenceLeaving;
                        args.Add(new object[] { this, callInfo.AddressId, callInfo.CallId, callInfo.Clone() });
                    }
                }
            }
            finally
            {
                m_lock.ReleaseWriterLock();
            }

            foreach(object[] arg in args)
                if (OnStateCallUpdated != null) 
                    OnStateCallUpdated(arg[0], (int)arg[1], (int)arg[2], (CallInfo)arg[3]);

            foreach (int callId in callIds)
                InsertCallEvent(callId);
            try
            {
                m_device.leaveConference(callIds);
            }
            catch (Exception e)
            {
                m_logger.Error(e);

                for (int i = 0; i < callIds.Length; i++)
                {
                    RemoveCallEvent(callIds[i]);
                    UpdateCallState(callIds[i], oldStates[i], out oldStates[i]);
                }
                
                throw;
            }
        }

        /// <summary>
        /// Passed straight to the device; no call state changes here.
        /// </summary>
        public void ClearConference()
        {
            m_device.clearConference();
        }

        /// <summary>
        /// Only stores the flag on a tracked call; the device is not told and no event is raised.
        /// Unknown ids are ignored.
        /// </summary>
        public void SetRecording(int callId, bool ifRecord)
        {
            m_lock.AcquireWriterLock(LockTimeout);
            try
            {
                if (m_callStates.ContainsKey(callId))
                {
                    CallInfo callInfo = (CallInfo) m_callStates[callId];

                    callInfo.IfRecord = ifRecord;
                }
            }
            finally
            {
                m_lock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// The mute and level members pass straight to the device and keep no state in this class.
        /// </summary>
        public void MuteReceive(bool ifMute)
        {
           m_device.muteReceive(ifMute);
        }

        public void MuteSend(bool ifMute)
        {
            m_device.muteSend(ifMute);
        }

        public int GetReceiveLevel()
        {
            return m_device.getReceiveLevel();
        }

        public int GetSendLevel()
        {
            return m_device.getSendLevel();
        }

        public void SetMicGainLevel(float level)
        {
            m_device.setMicGainLevel(level);
        }

        public void SetSpeakerGainLevel(float level)
        {
            m_device.setSpeakerGainLevel(level);
        }

        /// <summary>
        /// Raw device events, re-raised with the device's sender and arguments after the tables are
        /// updated.
        /// </summary>
        public event CallEventHandler OnBusy;
        public event CallEventHandler OnConnected;
        public event CallerIdEventHandler OnConnectedId;
        public event CallerIdEventHandler OnCallerId;

        /// <summary>
        /// Returns a clone of a tracked call. The id must be tracked; unlike GetLine there is no
        /// null result for a missing id.
        /// </summary>
        public CallInfo FindCall(int callId)
        {
            m_lock.AcquireReaderLock(LockTimeout);
            try
            {
                return (CallInfo) ((CallInfo) m_callStates[callId]).Clone();
            }
            finally
            {
                m_lock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Returns clones of all tracked calls in Hashtable enumeration order, which is not sorted
        /// by call id; empty array when none.
        /// </summary>
        public CallInfo[] FindCalls()
        {
            m_lock.AcquireReaderLock(LockTimeout);
            try
            {
                ArrayList calls = new ArrayList();

                IDictionaryEnumerator iterCall = m_callStates.GetEnumerator();
                while (iterCall.MoveNext())
                {
                    CallInfo callInfo = (CallInfo) iterCall.Value;
                    calls.Add(callInfo.Clone());
                }

                return (CallInfo[]) calls.ToArray(typeof(CallInfo));
            }
            finally
            {
                m_lock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Every state event carries a clone taken under the lock and is raised after the lock is
        /// released.
        /// </summary>
        public event CallStateEventHandler OnStateCallAdded;
        public event CallStateEventHandler OnStateCallRemoved;
        public event CallStateEventHandler OnStateCallUpdated;
        public event CallStateEventHandler OnStateCallerId;
        public event CallStateEventHandler OnStateConnectedId;
        public event LineStateEventHandler OnStateLineUpdated;
        public event DeviceStateEventHandler OnStateDeviceUpdated;
        #endregion

        /// <summary>
        /// Does nothing while the thread exists. Each start creates a fresh call-event table, lock
        /// and event, so stamps from an earlier run are dropped. The event starts signaled, so the
        /// first pass runs without waiting. InsertCallEvent and RemoveCallEvent rely on these
        /// objects existing.
        /// </summary>
        private void StartCallEventThread()
        {
            if (m_processCallEventTimeoutThread == null)
            {
                m_callTable = new Hashtable();
                m_callEventLock = new ReaderWriterLock();
                m_processCallEventTimeoutMRE = new ManualResetEvent(true);

                m_ifExitProcessCallEventTimeout = false;
                m_processCallEventTimeoutThread =
                    new Thread(new ThreadStart(processCallEventTimeout)) {IsBackground = true, Name = "Call Events"};
                m_processCallEventTimeoutThread.Start();
            }
        }

        /// <summary>
        /// Sets the exit flag, then signals the event so the thread wakes at once instead of
        /// finishing its up to 1000 ms wait. After 10000 ms without exit the thread is aborted. The
        /// field is cleared in finally, so a later start creates a new thread even if stopping
        /// threw.
        /// </summary>
        private void StopCallEventThread()
        {
            if (m_processCallEventTimeoutThread != null)
            {
                m_ifExitProcessCallEventTimeout = true;
                m_processCallEventTimeoutMRE.Set();

                try
                {
                    // wait for it to terminate on its own
                    if (!m_processCallEventTimeoutThread.Join(ThreadExitTimeout))
                    {
                        m_processCallEventTimeoutThread.Abort();
                    }
                }
                catch (Exception e)
                {
                    m_logger.Error("Failed to stop call event thread!", e);
                }
                finally
                {
                    m_processCallEventTimeoutThread = null;
                }
            }
        }

        /// <summary>
        /// Loops until the exit flag is set: wait, collect calls stamped more than 3000 ms ago,
        /// revert each, then remove their stamps. For a stamp made at 0 ms, passes near 1000, 2000
        /// and 3000 ms keep it and the next pass reverts it, so reverts land roughly 3 to 4 seconds
        /// after the request.
        /// </summary>
        private void processCallEventTimeout()
        {
           
            while (true)
            {
                try
                {
                    m_processCallEventTimeoutMRE.WaitOne(ProcessCallEventTimeout, true);
                    // Reset after the wait, so a Set from StopCallEventThread or the initial
                    // signal is consumed once and later passes wait again.
                    m_processCallEventTimeoutMRE.Reset();

                    // The flag is read after each wait, so a stop takes effect on the next
                    // wake-up.
                    if (m_ifExitProcessCallEventTimeout)
                    {
                        break;
                    }

                    //get the list of timed out calls
                    ArrayList timeoutCallIds = new ArrayList();
                    // Expired ids are copied out under this lock and handled after its release, so
                    // HandleWaitForCallEventTimeout can take m_lock and raise events; in this
                    // class the two locks are never held together.
                    m_callEventLock.AcquireWriterLock(LockTimeout);
                    try
                    {
                        foreach (object key in m_callTable.Keys)
                        {
                            int callId = (int) key;
                            DateTime timestamp = (DateTime) m_callTable[callId];
                            DateTime now = DateTime.UtcNow;

                            TimeSpan delta = now.Subtract(timestamp);
                            if (delta.TotalMilliseconds > WaitCallEventTimeout)
                                timeoutCallIds.Add(callId);    
                        }
                    }
                    finally
                    {
                        m_callEventLock.ReleaseWriterLock();
                    }
                    
                    //delete the expired calls
                    foreach (object obj in timeoutCallIds)
                    {
                        int callId = (int) obj;
                        HandleWaitForCallEventTimeout(callId);
                    }

                    //remove from call timeout table
                    m_callEventLock.AcquireWriterLock(LockTimeout);
                    try
                    {
                        // Stamps are removed only after the reverts, in a second lock hold.
                        foreach (object obj in timeoutCallIds)
                        {
                            int callId = (int) obj;
                            m_callTable.Remove(callId);
                        }
                    }
                    finally
                    {
                        m_callEventLock.ReleaseWriterLock();
                    }
                }
                catch (Exception e)
                {
                    // An exception in one pass is logged and the loop continues, so a failed
                    // revert does not end the thread.
                    m_logger.Error("Unhandled exception at call event timeout thread!", e);
                }
            } 
        }

        /// <summary>
        /// Records or refreshes the UTC time at which a call began waiting for a device event;
        /// stamping the same id twice keeps only the newer time.
        /// </summary>
        private void InsertCallEvent(int callId)
        {
            m_callEventLock.AcquireWriterLock(LockTimeout);
            try
            {
                m_callTable[callId] = DateTime.UtcNow;
            }
            finally
            {
                m_callEventLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Drops a call's stamp; ids without one are ignored. Device handlers call this first,
        /// since any device event for a call answers its pending request.
        /// </summary>
        private void RemoveCallEvent(int callId)
        {
            m_callEventLock.AcquireWriterLock(LockTimeout);
            try
            {
                if (m_callTable.Contains(callId))
                    m_callTable.Remove(callId);
            }
            finally
            {
                m_callEventLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Reverts a timed-out call to the entry before the last in CallStateHistory; for a history
        /// ending Connected, HoldPending it sets Connected. With one entry or fewer the state is
        /// left as is, but CallUpdated is still raised. Untracked calls are skipped.
        /// </summary>
        private void HandleWaitForCallEventTimeout(int callId)
        {
            object[] args = new object[0];
            bool ifTimeout = false;

            m_lock.AcquireWriterLock(LockTimeout);
            try
            {
                if (m_callStates.ContainsKey(callId))
                {
                    CallInfo callInfo = (CallInfo) m_callStates[callId];

                    int historyCount = callInfo.CallStateHistory.Length;
                    if (callInfo.CallStateHistory != null && historyCount > 1)
                        callInfo.CallState = callInfo.CallStateHistory[historyCount - 2];

                    args = new object[] {this, callInfo.AddressId, callInfo.CallId, callInfo.Clone()};
                    ifTimeout = true;
                }
            }
            finally
            {
                m_lock.ReleaseWriterLock();
            }

            if (ifTimeout)
                if (OnStateCallUpdated != null)
                    OnStateCallUpdated(args[0], (int) args[1], (int) args[2], (CallInfo) args[3]);
        }

        #region private/protected methods

        /// <summary>
        /// With a null or empty number only the name and the two flags are set. Otherwise the
        /// number is parsed, Number is rebuilt from the country, area and local parts, the parts
        /// are stored, and FindCallerEntity may replace the name. The device handlers call this
        /// while holding the writer lock, so any server lookup delays other state access.
        /// </summary>
        public static Caller GetCallerFromNumber(string name, string number, bool ifBlocked, bool ifOutOfArea)
        {
            Caller caller = new Caller()
                                {Name = name, IfBlocked = ifBlocked, IfOutOfArea = ifOutOfArea};

            string countryCode, areaCode, localNumber, extension;
            bool ifMobile;
            if (string.IsNullOrEmpty(number)) 
                return caller;

            Format.ParsePhoneNumber(number, out countryCode, out areaCode, out localNumber, out extension, out ifMobile);
            caller.Number = Format.FormatPhoneNumber(countryCode, areaCode, localNumber, null);

            
            caller.CountryCode = countryCode;
            caller.AreaCode = areaCode;
            caller.LocalNumber = localNumber;
            caller.Extension = extension;

            FindCallerEntity(caller);
            return caller;
        }

        /// <summary>
        /// Queries the server only while the client is connected; otherwise the caller is
        /// unchanged. A Contact match wins, and its company comes from the same results or, failing
        /// that, from the contact's company relations. Any exception is logged and the caller keeps
        /// what it already had.
        /// </summary>
        public static void FindCallerEntity(Caller caller)
        {
            try
            {
                if (ClientEvent.InstanceOf().IfConnected != ConnectionStatus.Connected)
                    return;
                
                PhoneNumber number =
                    new PhoneNumber(caller.CountryCode, caller.AreaCode, caller.Extension, caller.LocalNumber, caller.Name,
                                    false);

                IList<EntityBase> callers = ServerProvider.Server.PhoneNumberDB.FindCallers(Global.Global.LoginUserId, number);

                if (callers.Count > 0)
                {
                    //exists contact
                    EntityBase contact =
                        callers.FirstOrDefault(e => e.EntityType == EntityType.Contact);

                    if (contact != null)
                    {
                        caller.Entity = contact;

                        // Name is overwritten with the entity's name, so the network's caller-id
                        // name is replaced when a contact matches.
                        caller.Name = caller.EntityName = CommonDB.GetEntityName(caller.Entity);

                        //get company
                        EntityBase company =
                            callers.FirstOrDefault(e => e.EntityType == EntityType.Company);

                        if (company != null)
                        {
                            caller.Company = company;
                            caller.CompanyName = CommonDB.GetEntityName(company);
                        }
                        else
                        {
                            EntityBase[] companies =
                                EntityRelationDB.ListAllEntities(contact.EntityType, contact.Id,
                                                                 EntityRelationType.ContactCompany);
                            company =
                                companies.FirstOrDefault(e => e.EntityType == EntityType.Company);

                            if (company != null)
                            {
                                caller.Company = company;
                                caller.CompanyName = CommonDB.GetEntityName(company);
                            }
                        }

                    }
                    else
                    {
                        // No contact among the matches: the first result, of any entity type,
                        // becomes the entity and no company is set.
                        caller.Entity = callers[0];

                        caller.Name = caller.EntityName = CommonDB.GetEntityName(caller.Entity);
                    }

                }
            }
            catch (Exception e)
            {
                m_logger.Error("Failed to parse caller for outgoing call!", e);
            }
        }

        /// <summary>
        /// Without a Number the Extension is returned as it is, possibly null, and unfiltered.
        /// Every other result goes through Format.GetNumericalString.
        /// </summary>
        public string GetDialString(Caller caller)
        {
            if (string.IsNullOrEmpty(caller.Number))
                return caller.Extension;

            // As-given branch, used with no rules, no area code, or two set and differing country
            // codes. With OutsideLineDial 9, a 12-character Number from another country is
            // prefixed with 9; a trimmed Number of five characters or fewer, such as 1234, gets no
            // prefix.
            if (DeviceDialingRules == null ||
                string.IsNullOrEmpty(caller.AreaCode) ||
                (!string.IsNullOrEmpty(DeviceDialingRules.CountryCode) &&
                 !string.IsNullOrEmpty(caller.CountryCode) &&
                 DeviceDialingRules.CountryCode != caller.CountryCode))
            {
                // if local rules not set
                // or, no area code
                // or, caller is not in the same country
                // then, just dial out the number that is provided

                if (caller.Number.Trim().Length > 5)
                {
                    return
                        Format.GetNumericalString(
                            string.Format("{0}{1}", DeviceDialingRules == null ? "" : DeviceDialingRules.OutsideLineDial,
                                          caller.Number));
                }
                return Format.GetNumericalString(caller.Number);
            }

            // With no area code rules, every same-country number is dialed as outside code, area
            // code, local number; for outside code 9, area 416 and local 5551234 the string is
            // 94165551234.
            if (DeviceDialingRules.AreaCodeRules.Length == 0)
            {
                //no local area code set. All local number will be dialed out using the following format
                // outside number + area code + local number

                return
                    Format.GetNumericalString(string.Format("{0}{1}{2}",
                                                            DeviceDialingRules.OutsideLineDial, caller.AreaCode,
                                                            caller.LocalNumber));
            }

            //for local area code
            foreach (DialingRules.AreaCodeRule localAreaCode in DeviceDialingRules.AreaCodeRules)
            {
                // The first rule whose AreaCode equals the caller's decides. With no OnlyPrefixes
                // it always dials; for outside 9, empty DialPrefix, IncludeAreaCodePrefix false
                // and local 5551234 the string is 95551234.
                if (caller.AreaCode == localAreaCode.AreaCode)
                {
                    // if found the local area code

                    if (localAreaCode.OnlyPrefixes == null || localAreaCode.OnlyPrefixes.Length == 0)
                    {
                        //if no prefix, just dialed out using following format

                        return
                            Format.GetNumericalString(string.Format("{0}{1}{2}{3}",
                                                                    DeviceDialingRules.OutsideLineDial,
                                                                    localAreaCode.DialPrefix,
                                                                    localAreaCode.IncludeAreaCodePrefix
                                                                        ? caller.AreaCode
                                                                        : "",
                                                                    caller.LocalNumber));
                    }

                    //if within local area code, check prefix
                    foreach (string prefix in localAreaCode.OnlyPrefixes)
                    {
                        // Prefixes are tested against the formatted Number, not LocalNumber. If
                        // none match, later rules are tried, then the default below adds 1 before
                        // the area code: outside 9, area 416, local 5551234 gives 914165551234.
                        if (caller.Number.StartsWith(prefix))
                        {
                            return
                                Format.GetNumericalString(string.Format("{0}{1}{2}{3}",
                                                                        DeviceDialingRules.OutsideLineDial,
                                                                        localAreaCode.DialPrefix,
                                                                        localAreaCode.IncludeAreaCodePrefix
                                                                            ? caller.AreaCode
                                                                            : "",
                                                                        caller.LocalNumber));
                        }
                    }
                    //area code matched. but not the prefix. we'll fall out of this branch
                }
            }

            //no area code or prefix matched, using defaults
            return
                Format.GetNumericalString(string.Format("{0}{1}{2}{3}",
                                                        DeviceDialingRules == null
                                                            ? ""
                                                            : DeviceDialingRules.OutsideLineDial,
                                                        "1",
                                                        caller.AreaCode,
                                                        caller.LocalNumber));
        }

        /// <summary>
        /// Returns the previous state through oldState and raises CallUpdated with a clone after
        /// releasing the lock. For an untracked id nothing changes, no event is raised and oldState
        /// is Unknown, so a later restore with that Unknown value also does nothing.
        /// </summary>
        private void UpdateCallState(int callId, CallState newState, out CallState oldState)
        {
            oldState = CallState.Unknown;

            object[] args = new object[0];
            bool ifOldUpdated = false;

            m_lock.AcquireWriterLock(LockTimeout);
            try
            {
                if (m_callStates.ContainsKey(callId))
                {
                    CallInfo callInfo = (CallInfo)m_callStates[callId];

                    oldState = callInfo.CallState;
                    callInfo.CallState = newState;

                    args = new object[] { this, callInfo.AddressId, callInfo.CallId, callInfo.Clone() };
                    ifOldUpdated = true;
                }
            }
            finally
            {
                m_lock.ReleaseWriterLock();
            }

            if (ifOldUpdated)
                if (OnStateCallUpdated != null)
                    OnStateCallUpdated(args[0], (int) args[1], (int) args[2], (CallInfo) args[3]);
        }

        /// <summary>
        /// Each device event routes into a handler below that updates the tables before re-raising.
        /// </summary>
        private void InitEvents()
        {
            //load event handlers
            m_device.OnBusy += new CallEventHandler(m_device_OnBusy);
            m_device.OnCallerId += new CallerIdEventHandler(m_device_OnCallerId);
            m_device.OnCalling += new CallEventHandler(m_device_OnCalling);
            m_device.OnConnected += new CallEventHandler(m_device_OnConnected);
            m_device.OnConnectedId += new CallerIdEventHandler(m_device_OnConnectedId);
            m_device.OnEnd += new CallEventHandler(m_device_OnEnd);
            m_device.OnOffering += new CallEventHandler(m_device_OnOffering);
            m_device.OnHold += new CallEventHandler(m_device_OnHold);
            m_device.OnConferencing += new ConferenceEventHandler(m_device_OnConferencing);
            m_device.OnRingBack += new CallEventHandler(m_device_OnRingBack);
            m_device.OnDeviceStatusChanged += new DeviceStatusChangedHandler(m_device_OnDeviceStatusChanged);
        }

        /// <summary>
        /// Removing a freshly made delegate works because delegates compare equal by target and
        /// method.
        /// </summary>
        private void UnloadEvents()
        {
            //unload event handlers
            m_device.OnBusy -= new CallEventHandler(m_device_OnBusy);
            m_device.OnCallerId -= new CallerIdEventHandler(m_device_OnCallerId);
            m_device.OnCalling -= new CallEventHandler(m_device_OnCalling);
            m_device.OnConnected -= new CallEventHandler(m_device_OnConnected);
            m_device.OnConnectedId -= new CallerIdEventHandler(m_device_OnConnectedId);
            m_device.OnEnd -= new CallEventHandler(m_device_OnEnd);
            m_device.OnOffering -= new CallEventHandler(m_device_OnOffering);
            m_device.OnHold -= new CallEventHandler(m_device_OnHold);
            m_device.OnDeviceStatusChanged -= new DeviceStatusChangedHandler(m_device_OnDeviceStatusChanged);
        }

        /// <summary>
        /// Marks a tracked call Busy. The return for an unknown call still passes through both
        /// finally blocks, so the lock is released and OnBusy is forwarded for every busy event,
        /// tracked or not.
        /// </summary>
        private void m_device_OnBusy(object sender, int addressId, int callId)
        {
            try
            {
                RemoveCallEvent(callId);

                try
                {
                    m_lock.AcquireWriterLock(LockTimeout);
                    object[] args;
                    try
                    {
                        if (!m_callStates.ContainsKey(callId))
                            return;

                        CallInfo callInfo = (CallInfo) m_callStates[callId];
                        callInfo.CallState = CallState.Busy;

                        args = new object[] {this, callInfo.AddressId, callInfo.CallId, callInfo.Clone()};
                    }
                    finally
                    {
                        m_lock.ReleaseWriterLock();
                    }

                    if (OnStateCallUpdated != null)
                        OnStateCallUpdated(args[0], (int) args[1], (int) args[2], (CallInfo) args[3]);
                }
                finally
                {
                    if (OnBusy != null)
                        OnBusy(sender, addressId, callId);
                }
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }
        }

        /// <summary>
        /// An unknown call is added here as an incoming Offering call, raising CallAdded and
        /// LineUpdated first. Every call then gets CallUpdated and StateCallerId with the same
        /// snapshot, followed by the raw OnCallerId.
        /// </summary>
        private void m_device_OnCallerId(object sender, int addressId, int callId, string name, string number,
                                         bool ifBlocked, bool ifOutOfArea)
        {
            try
            {
                RemoveCallEvent(callId);

                object[] args1 = new object[0];
                object[] args2 = new object[0];
                object[] args3 = new object[0];

                bool isNew = false;

                m_lock.AcquireWriterLock(LockTimeout);
                try
                {
                    if (!m_callStates.ContainsKey(callId))
                    {
                        CallInfo callInfo = InsertCall(addressId, callId);

                        callInfo.IfIncoming = true;
                        callInfo.CallState = CallState.Offering;

                        args1 = new object[] {this, callInfo.AddressId, callInfo.CallId, callInfo.Clone()};
                        args2 = new object[] {this, callInfo.AddressId, ((LineInfo) m_lineStates[callInfo.AddressId]).Clone()};

                        isNew = true;
                    }

                    CallInfo info = (CallInfo)m_callStates[callId];
                    // Parsing and any server lookup for the caller run inside the writer lock.
                    info.CallerId = GetCallerFromNumber(name, number, ifBlocked, ifOutOfArea);

                    args3 = new object[] { this, info.AddressId, info.CallId, info.Clone() };
                }
                finally
                {
                    m_lock.ReleaseWriterLock();
                }

                if (isNew)
                {
                    if (OnStateCallAdded != null)
                        OnStateCallAdded(args1[0], (int) args1[1], (int) args1[2], (CallInfo) args1[3]);

                    if (OnStateLineUpdated != null)
                        OnStateLineUpdated(args2[0], (int) args2[1], (LineInfo) args2[2]);
                }

                if (OnStateCallUpdated != null)
                    OnStateCallUpdated(args3[0], (int) args3[1], (int) args3[2], (CallInfo) args3[3]);

                if (OnStateCallerId != null)
                    OnStateCallerId(args3[0], (int) args3[1], (int) args3[2], (CallInfo) args3[3]);

                if (OnCallerId != null)
                    OnCallerId(sender, addressId, callId, name, number, ifBlocked, ifOutOfArea);
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }
        }

  
        /// <summary>
        /// A tracked call, as after Dial, gets CallUpdated; an untracked one is inserted and gets
        /// CallAdded and LineUpdated instead. Both paths set IfOutgoing and Calling.
        /// </summary>
        private void m_device_OnCalling(object sender, int addressId, int callId)
        {
            try
            {
                RemoveCallEvent(callId);

                object[] args = new object[0];
                object[] args2 = new object[0];

                bool ifUpdate = false;
                bool ifNew = false;
                m_lock.AcquireWriterLock(LockTimeout);
                try
                {
                    if (m_callStates.ContainsKey(callId))
                    {
                        CallInfo callInfo = (CallInfo) m_callStates[callId];

                        callInfo.IfOutgoing = true;
                        callInfo.CallState = CallState.Calling;

                        args = new object[] {this, callInfo.AddressId, callInfo.CallId, callInfo.Clone()};
                        ifUpdate = true;
                    }
                    else
                    {
                        CallInfo callInfo = InsertCall(addressId, callId);

                        callInfo.IfOutgoing = true;
                        callInfo.CallState = CallState.Calling;

                        args = new object[] {this, callInfo.AddressId, callInfo.CallId, callInfo.Clone()};
                        args2 = new object[]
                                    {this, callInfo.AddressId, ((LineInfo) m_lineStates[callInfo.AddressId]).Clone()};

                        ifNew = true;
                    }
                }
                finally
                {
                    m_lock.ReleaseWriterLock();
                }

                if (ifUpdate)
                    if (OnStateCallUpdated != null)
                        OnStateCallUpdated(args[0], (int) args[1], (int) args[2], (CallInfo) args[3]);

                if (ifNew)
                {
                    if (OnStateCallAdded != null)
                        OnStateCallAdded(args[0], (int) args[1], (int) args[2], (CallInfo) args[3]);

                    if (OnStateLineUpdated != null)
                        OnStateLineUpdated(args2[0], (int) args2[1], (LineInfo) args2[2]);
                }
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }

        }

        /// <summary>
        /// Sets Connected and fills StartTime only on the first connect, so connecting again after
        /// a hold keeps the original start. The raw OnConnected is forwarded even for untracked
        /// calls.
        /// </summary>
        private void m_device_OnConnected(object sender, int addressId, int callId)
        {
            try
            {
                RemoveCallEvent(callId);

                try
                {
                    m_lock.AcquireWriterLock(LockTimeout);
                    object[] args;
                    try
                    {
                        if (!m_callStates.ContainsKey(callId))
                            return;

                        CallInfo callInfo = (CallInfo) m_callStates[callId];

                        callInfo.CallState = CallState.Connected;
                        if (callInfo.StartTime == DateTime.MinValue)
                            callInfo.StartTime = DateTime.UtcNow;

                        args = new object[] {this, callInfo.AddressId, callInfo.CallId, callInfo.Clone()};
                    }
                    finally
                    {
                        m_lock.ReleaseWriterLock();
                    }

                    if (OnStateCallUpdated != null)
                        OnStateCallUpdated(args[0], (int) args[1], (int) args[2], (CallInfo) args[3]);
                }
                finally
                {
                    if (OnConnected != null)
                        OnConnected(sender, addressId, callId);
                }
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }


        }

        /// <summary>
        /// Stores the parsed connected party for a tracked call and raises StateConnectedId, not
        /// CallUpdated; the raw event is forwarded in all cases.
        /// </summary>
        private void m_device_OnConnectedId(object sender, int addressId, int callId, string name, string number,
                                            bool ifBlocked, bool ifOutOfArea)
        {
            try
            {

                RemoveCallEvent(callId);

                bool updated = false;
                object[] args = new object[0];
                m_lock.AcquireWriterLock(LockTimeout);
                try
                {
                    if (m_callStates.ContainsKey(callId))
                    {
                        CallInfo callInfo = (CallInfo) m_callStates[callId];
                        callInfo.ConnectedId = GetCallerFromNumber(name, number, ifBlocked, ifOutOfArea);

                        args = new object[] {this, callInfo.AddressId, callInfo.CallId, callInfo.Clone()};
                        updated = true;
                    }
                }
                finally
                {
                    m_lock.ReleaseWriterLock();
                }

                if (updated)
                    if (OnStateConnectedId != null)
                        OnStateConnectedId(args[0], (int) args[1], (int) args[2], (CallInfo) args[3]);

                if (OnConnectedId != null)
                    OnConnectedId(sender, addressId, callId, name, number, ifBlocked, ifOutOfArea);
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }
        }

        /// <summary>
        /// Marks End, sets times and removes the call. EndTime is set only if the call had
        /// connected; a call that never connected gets StartTime now and keeps EndTime unset.
        /// </summary>
        private void m_device_OnEnd(object sender, int addressId, int callId)
        {
            try
            {
                RemoveCallEvent(callId);

                object[] args1 = new object[0];
                object[] args2 = new object[0];

                bool ifUpdate = false;
                m_lock.AcquireWriterLock(LockTimeout);
                try
                {
                    if (m_callStates.ContainsKey(callId))
                    {
                        CallInfo callInfo = (CallInfo) m_callStates[callId];

                        callInfo.CallState = CallState.End;

                        if (callInfo.StartTime != DateTime.MinValue)
                            callInfo.EndTime = DateTime.UtcNow;

                        if (callInfo.StartTime == DateTime.MinValue)
                            callInfo.StartTime = DateTime.UtcNow;

                        // Removing before the line snapshot means the LineUpdated clone is taken
                        // after the call is detached from its line; the CallInfo clone still comes
                        // from the removed object.
                        RemoveCall(callId);

                        args1 = new object[] {this, callInfo.AddressId, callInfo.CallId, callInfo.Clone()};
                        args2 = new object[]
                                    {this, callInfo.AddressId, ((LineInfo) m_lineStates[callInfo.AddressId]).Clone()};

                        ifUpdate = true;
                    }
                }
                finally
                {
                    m_lock.ReleaseWriterLock();
                }

                if (ifUpdate)
                {
                    if (OnStateCallRemoved != null)
                        OnStateCallRemoved(args1[0], (int) args1[1], (int) args1[2], (CallInfo) args1[3]);

                    if (OnStateLineUpdated != null)
                        OnStateLineUpdated(args2[0], (int) args2[1], (LineInfo) args2[2]);
                }
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }

        }

        /// <summary>
        /// Incoming counterpart of OnCalling; OfferTime is reset to now on every offering event,
        /// repeats for a tracked call included.
        /// </summary>
        private void m_device_OnOffering(object sender, int addressId, int callId)
        {
            try
            {
                RemoveCallEvent(callId);

                object[] args;
                object[] args2 = new object[0];

                bool ifUpdate = false;
                bool ifNew = false;
                m_lock.AcquireWriterLock(LockTimeout);
                try
                {
                    if (m_callStates.ContainsKey(callId))
                    {
                        CallInfo callInfo = (CallInfo) m_callStates[callId];

                        callInfo.IfIncoming = true;
                        callInfo.CallState = CallState.Offering;
                        callInfo.OfferTime = DateTime.UtcNow;

                        args = new object[] {this, callInfo.AddressId, callInfo.CallId, callInfo.Clone()};
                        ifUpdate = true;
                    }
                    else
                    {
                        CallInfo callInfo = InsertCall(addressId, callId);

                        callInfo.IfIncoming = true;
                        callInfo.CallState = CallState.Offering;
                        callInfo.OfferTime = DateTime.UtcNow;

                        args = new object[] {this, callInfo.AddressId, callInfo.CallId, callInfo.Clone()};
                        args2 = new object[]
                                    {this, callInfo.AddressId, ((LineInfo) m_lineStates[callInfo.AddressId]).Clone()};

                        ifNew = true;
                    }
                }
                finally
                {
                    m_lock.ReleaseWriterLock();
                }

                if (ifUpdate)
                    if (OnStateCallUpdated != null)
                        OnStateCallUpdated(args[0], (int) args[1], (int) args[2], (CallInfo) args[3]);

                if (ifNew)
                {
                    if (OnStateCallAdded != null)
                        OnStateCallAdded(args[0], (int) args[1], (int) args[2], (CallInfo) args[3]);

                    if (OnStateLineUpdated != null)
                        OnStateLineUpdated(args2[0], (int) args2[1], (LineInfo) args2[2]);
                }
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }
        }

        /// <summary>
        /// Confirms a hold; untracked ids are ignored.
        /// </summary>
        private void m_device_OnHold(object sender, int addressId, int callId)
        {
            try
            {
                RemoveCallEvent(callId);

                object[] args = new object[0];

                bool ifUpdate = false;
                m_lock.AcquireWriterLock(LockTimeout);
                try
                {
                    if (m_callStates.ContainsKey(callId))
                    {
                        CallInfo callInfo = (CallInfo) m_callStates[callId];

                        callInfo.CallState = CallState.Hold;

                        args = new object[] {this, callInfo.AddressId, callInfo.CallId, callInfo.Clone()};
                        ifUpdate = true;
                    }
                }
                finally
                {
                    m_lock.ReleaseWriterLock();
                }

                if (ifUpdate)
                    if (OnStateCallUpdated != null)
                        OnStateCallUpdated(args[0], (int) args[1], (int) args[2], (CallInfo) args[3]);
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }

        }

        /// <summary>
        /// Clears every stamp first, then sets each tracked call to Conferencing and raises one
        /// CallUpdated per call in callIds order.
        /// </summary>
        private void m_device_OnConferencing(object sender, int[] callIds)
        {
            try
            {
                foreach (int callId in callIds)
                    RemoveCallEvent(callId);

                List<object[]> args = new List<object[]>();
                m_lock.AcquireWriterLock(LockTimeout);
                try
                {
                    foreach (int callId in callIds)
                    {
                        if (m_callStates.ContainsKey(callId))
                        {
                            CallInfo callInfo = (CallInfo) m_callStates[callId];

                            callInfo.CallState = CallState.Conferencing;

                            args.Add(new object[] {this, callInfo.AddressId, callInfo.CallId, callInfo.Clone()});
                        }
                    }
                }
                finally
                {
                    m_lock.ReleaseWriterLock();
                }

                foreach (object[] arg in args)
                    if (OnStateCallUpdated != null)
                        OnStateCallUpdated(arg[0], (int) arg[1], (int) arg[2], (CallInfo) arg[3]);
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }
        }

        /// <summary>
        /// Sets RingBack on a tracked call; untracked ids are ignored.
        /// </summary>
        private void m_device_OnRingBack(object sender, int addressId, int callId)
        {
            try
            {
                RemoveCallEvent(callId);

                object[] args = new object[0];

                bool ifUpdate = false;
                m_lock.AcquireWriterLock(LockTimeout);
                try
                {
                    if (m_callStates.ContainsKey(callId))
                    {
                        CallInfo callInfo = (CallInfo) m_callStates[callId];

                        callInfo.CallState = CallState.RingBack;

                        args = new object[] {this, callInfo.AddressId, callInfo.CallId, callInfo.Clone()};
                        ifUpdate = true;
                    }
                }
                finally
                {
                    m_lock.ReleaseWriterLock();
                }

                if (ifUpdate)
                    if (OnStateCallUpdated != null)
                        OnStateCallUpdated(args[0], (int) args[1], (int) args[2], (CallInfo) args[3]);
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }
        }

        /// <summary>
        /// Any status other than Plugged starts the reconnect thread, a no-op when it already runs.
        /// Plugged drops all tracked lines and calls without removal events, reloads them as
        /// InitDevice does and ensures the timeout thread runs. DeviceUpdated is raised in both
        /// cases, and on Plugged the reconnect thread is stopped only after that.
        /// </summary>
        private void m_device_OnDeviceStatusChanged(object sender, DeviceStatus newStatus)
        {
            try
            {
                if (newStatus != DeviceStatus.Plugged) StartReconnectThread();
                else if (newStatus == DeviceStatus.Plugged)
                {
                    // repopulate lines and calls

                    ResetData();

                    Line[] lines = m_device.getLines();
                    int[] calls = m_device.getCalls();

                    m_lock.AcquireWriterLock(LockTimeout);
                    try
                    {
                        foreach (Line line in lines)
                            m_lineStates.Add(line.AddressId, new LineInfo(line));

                        foreach (int callId in calls)
                            InsertCall(lines[0].AddressId, callId);
                    }
                    finally
                    {
                        m_lock.ReleaseWriterLock();
                    }

                    //start call event checking thread
                    StartCallEventThread();
                }

                if (OnStateDeviceUpdated != null)
                    OnStateDeviceUpdated(this, newStatus);

                if (newStatus == DeviceStatus.Plugged)
                    StopReconnectThread();
            }
            catch (Exception e)
            {
                m_logger.Error(e);
            }
        }


        /// <summary>
        /// Runs from the constructor, so the tables and main lock exist before any public member is
        /// used.
        /// </summary>
        private void InitData()
        {
            m_callStates = new Hashtable();
            m_lineStates = new Hashtable();
            m_lock = new ReaderWriterLock();
        }

        /// <summary>
        /// Clears both tables; no events are raised and call-event stamps are kept.
        /// </summary>
        private void ResetData()
        {
            m_lock.AcquireWriterLock(LockTimeout);
            try
            {
                m_callStates.Clear();
                m_lineStates.Clear();
            }
            finally
            {
                m_lock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// The caller must hold the writer lock and addressId must be loaded, since the line's name
        /// comes from GetLine. An existing entry for callId is replaced in m_callStates.
        /// </summary>
        private CallInfo InsertCall(int addressId, int callId)
        {
            CallInfo callInfo = new CallInfo(addressId, GetLine(addressId).Name, callId);

            m_callStates[callId] = callInfo;

            LineInfo lineInfo = (LineInfo) m_lineStates[addressId];
            lineInfo.addCall(callInfo);

            return callInfo;
        }

        /// <summary>
        /// The caller must hold the writer lock; unknown ids are ignored.
        /// </summary>
        private void RemoveCall(int callId)
        {
            if (!m_callStates.ContainsKey(callId))
                return;

            CallInfo callInfo = (CallInfo) m_callStates[callId];

            m_callStates.Remove(callId);

            LineInfo lineInfo = (LineInfo) m_lineStates[callInfo.AddressId];
            lineInfo.removeCall(callInfo);
        }

        #endregion



        #region IDisposable Members

        /// <summary>
        /// Unsubscribes and clears the tables; background threads and the device are left to
        /// CloseDevice.
        /// </summary>
        public void Dispose()
        {
            UnloadEvents();
            ResetData();
        }


        #endregion

        /// <summary>
        /// Tries reconnectDevice until it succeeds or the exit flag is set. After success it waits
        /// 5000 ms and ends; after a failure it logs and waits 60000 ms. A stop during that wait is
        /// not seen until it ends, so StopReconnectThread then aborts the thread after its 10000 ms
        /// join.
        /// </summary>
        private void Reconnect()
        {
            while (true)
            {
                if (m_ifExitReconnect) return;
                try
                {
                    m_device.reconnectDevice();
                    // wait
                    Thread.Sleep(5000);
                    return;
                }
                catch (Exception e)
                {
                    m_logger.Error(e);
                }
                Thread.Sleep(ReconnectPeriod);
            }
            
        }

        /// <summary>
        /// Only starts when the field is null. The field stays set after Reconnect returns, so no
        /// new attempt starts until StopReconnectThread clears it, on Plugged or CloseDevice.
        /// </summary>
        private void StartReconnectThread()
        {
            if (m_threadReconnect == null)
            {
                m_ifExitReconnect = false;
                m_threadReconnect = new Thread(Reconnect) { Name = "Reconnect Device", IsBackground = true };
                m_threadReconnect.Start();
            }
        }

        /// <summary>
        /// Same join-then-abort sequence as StopCallEventThread, but with no event to wake the
        /// thread early.
        /// </summary>
        private void StopReconnectThread()
        {
            if (m_threadReconnect != null)
            {
                m_ifExitReconnect = true;

                try
                {
                    // wait for it to terminate on its own
                    if (!m_threadReconnect.Join(ThreadExitTimeout))
                    {
                        m_threadReconnect.Abort();
                    }
                }
                catch (Exception e)
                {
                    m_logger.Error("Failed to stop reconnect thread!", e);
                }
                finally
                {
                    m_threadReconnect = null;
                }
            }
        }

        #region attributes

        /// <summary>
        /// One logger shared by all instances, including the static caller lookup.
        /// </summary>
        private static readonly ILog m_logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Guards m_callTable only; created by StartCallEventThread.
        /// </summary>
        private ReaderWriterLock m_callEventLock;
        /// <summary>
        /// Call id to the UTC time of its pending request.
        /// </summary>
        private Hashtable m_callTable;

        /// <summary>
        /// Starts true; StartCallEventThread clears it before starting the thread.
        /// </summary>
        private bool m_ifExitProcessCallEventTimeout = true;
        /// <summary>
        /// Wakes the timeout thread early; signaled at creation and by StopCallEventThread.
        /// </summary>
        private ManualResetEvent m_processCallEventTimeoutMRE;
        private Thread m_processCallEventTimeoutThread;

        /// <summary>
        /// Call id to CallInfo for every tracked call; each CallInfo is also attached to its line's
        /// LineInfo. Guarded by m_lock.
        /// </summary>
        private Hashtable m_callStates;
        /// <summary>
        /// Address id to LineInfo; guarded by m_lock.
        /// </summary>
        private Hashtable m_lineStates;
        private ReaderWriterLock m_lock;

        /// <summary>
        /// Read by Reconnect at the top of each attempt.
        /// </summary>
        private bool m_ifExitReconnect;
        private Thread m_threadReconnect;

        #endregion
    }
}

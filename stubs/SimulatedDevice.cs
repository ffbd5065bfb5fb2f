// Stand-in for the SIP soft-phone device: a device is not rebuilt. It keeps lines and calls in memory and
// answers each IDevice command as a phone does, with the device's events, raised one at a time on the
// device's own thread. Its own members (Ring, Answered, Busy, HungUp, Unplug) play the far end and the line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PELDEBEX.Client.Phone.Device;
using PELDEBEX.Library.CommonLibrary;

namespace PELDEBEX.Client.Phone.SIP
{
    /// <summary>
    /// A simulated SIP soft-phone.
    /// </summary>
    public class SimulatedDevice : IDevice
    {
        private enum SimulatedCallState { Offering, Ringing, Busy, Connected, Hold, Conferencing }

        private class SimulatedCall
        {
            public int CallId;
            public int AddressId;
            public SimulatedCallState State;
            public string Dialed;
        }

        #region Fields
        private readonly string m_deviceName;
        private readonly object m_lock = new object();
        private readonly Line[] m_lines;
        private readonly SortedDictionary<int, SimulatedCall> m_calls = new SortedDictionary<int, SimulatedCall>();
        private int m_lastCallId;
        private Account m_account;
        private DeviceStatus m_status = DeviceStatus.Unplugged;
        private bool m_muteReceive;
        private bool m_muteSend;
        private float m_micGainLevel;
        private float m_speakerGainLevel;

        private readonly Queue<Action> m_events = new Queue<Action>();
        private long m_eventsRaised;
        private long m_eventsDelivered;
        #endregion

        public SimulatedDevice(string deviceName, int lineCount)
        {
            m_deviceName = deviceName;
            m_lines = Enumerable.Range(1, lineCount).Select(i => new Line {AddressId = i, Name = "Line " + i}).ToArray();
            new Thread(DeliverEvents) {IsBackground = true, Name = deviceName + " events"}.Start();
        }

        #region IDevice Members
        public string DeviceName { get { return m_deviceName; } }
        public DeviceStatus DeviceStatus { get { lock (m_lock) return m_status; } }
        public Account Account { get { lock (m_lock) return m_account; } }

        public void initDevice(Account account)
        {
            lock (m_lock)
            {
                Register(account);
                m_micGainLevel = account.MicGainLevel;
                m_speakerGainLevel = account.SpeakGainLevel;
            }
        }

        public void closeDevice()
        {
            lock (m_lock)
            {
                m_calls.Clear();
                m_status = DeviceStatus.Unplugged;
            }
        }

        public void reconnectDevice()
        {
            lock (m_lock)
            {
                Register(m_account);
                RaiseStatus();
            }
        }

        public Line[] getLines()
        {
            return (Line[]) m_lines.Clone();
        }

        public Line getNextAvailableLine()
        {
            lock (m_lock)
                return m_lines.FirstOrDefault(line => m_calls.Values.All(call => call.AddressId != line.AddressId));
        }

        public int[] getCalls()
        {
            lock (m_lock)
                return m_calls.Keys.ToArray();
        }

        public int dial(int addressId, string number)
        {
            if (Format.GetNumericalString(number).Length == 0)
                return 0;

            lock (m_lock)
            {
                SimulatedCall call = NewCall(addressId, SimulatedCallState.Ringing);
                call.Dialed = number;
                RaiseCall(() => OnCalling, call);
                RaiseCall(() => OnRingBack, call);
                return call.CallId;
            }
        }

        public int dial(int addressId, int callId, string number)
        {
            lock (m_lock)
                GetCall(callId).Dialed += number;
            return callId;
        }

        public void answer(int callId)
        {
            Move(callId, SimulatedCallState.Offering, SimulatedCallState.Connected, () => OnConnected);
        }

        public void hold(int callId)
        {
            Move(callId, SimulatedCallState.Connected, SimulatedCallState.Hold, () => OnHold);
        }

        public void unhold(int callId)
        {
            Move(callId, SimulatedCallState.Hold, SimulatedCallState.Connected, () => OnConnected);
        }

        public void hangUp(int callId)
        {
            lock (m_lock)
                End(GetCall(callId));
        }

        public void blindTransfer(int callId, string number)
        {
            // The number is ignored here: the call simply ends with OnEnd on this side. A blind
            // transfer on a real SIP phone hands the call on to that number.
            hangUp(callId);
        }

        public void completeTransfer(int callId1, int callId2)
        {
            lock (m_lock)
            {
                SimulatedCall call1 = GetCall(callId1);
                SimulatedCall call2 = GetCall(callId2);
                End(call1);
                End(call2);
            }
        }

        public void joinConference(int[] callIds)
        {
            lock (m_lock)
            {
                SimulatedCall[] calls = callIds.Select(GetCall).ToArray();
                if (calls.Any(call => call.State != SimulatedCallState.Connected && call.State != SimulatedCallState.Hold))
                    return;

                foreach (SimulatedCall call in calls)
                    call.State = SimulatedCallState.Conferencing;
                Raise(() => OnConferencing?.Invoke(this, callIds));
            }
        }

        public void leaveConference(int[] callIds)
        {
            lock (m_lock)
                foreach (SimulatedCall call in callIds.Select(GetCall).ToArray())
                    if (call.State == SimulatedCallState.Conferencing)
                    {
                        call.State = SimulatedCallState.Connected;
                        RaiseCall(() => OnConnected, call);
                    }
        }

        public void clearConference()
        {
            lock (m_lock)
                foreach (SimulatedCall call in m_calls.Values.ToArray())
                    if (call.State == SimulatedCallState.Conferencing)
                        End(call);
        }

        public void muteReceive(bool ifMute)
        {
            lock (m_lock) m_muteReceive = ifMute;
        }

        public void muteSend(bool ifMute)
        {
            lock (m_lock) m_muteSend = ifMute;
        }

        public int getReceiveLevel()
        {
            lock (m_lock) return m_muteReceive ? 0 : (int) Math.Round(m_speakerGainLevel * 100);
        }

        public int getSendLevel()
        {
            lock (m_lock) return m_muteSend ? 0 : (int) Math.Round(m_micGainLevel * 100);
        }

        public void setMicGainLevel(float level)
        {
            lock (m_lock) m_micGainLevel = level;
        }

        public void setSpeakerGainLevel(float level)
        {
            lock (m_lock) m_speakerGainLevel = level;
        }

        public event CallEventHandler OnBusy;
        public event CallEventHandler OnCalling;
        public event CallEventHandler OnConnected;
        public event CallEventHandler OnEnd;
        public event CallEventHandler OnOffering;
        public event CallEventHandler OnHold;
        public event CallEventHandler OnRingBack;
        public event CallerIdEventHandler OnCallerId;
        public event CallerIdEventHandler OnConnectedId;
        public event ConferenceEventHandler OnConferencing;
        public event DeviceStatusChangedHandler OnDeviceStatusChanged;
        #endregion

        #region Far end and line
        /// <summary>
        /// An incoming call rings on a line; returns its call id.
        /// </summary>
        public int Ring(int addressId, string name, string number)
        {
            lock (m_lock)
            {
                SimulatedCall call = NewCall(addressId, SimulatedCallState.Offering);
                RaiseCall(() => OnOffering, call);
                Raise(() => OnCallerId?.Invoke(this, call.AddressId, call.CallId, name, number,
                                               string.IsNullOrEmpty(number), false));
                return call.CallId;
            }
        }

        /// <summary>
        /// The far end of an outgoing call answers.
        /// </summary>
        public void Answered(int callId, string name, string number)
        {
            lock (m_lock)
                if (Move(callId, SimulatedCallState.Ringing, SimulatedCallState.Connected, () => OnConnected))
                {
                    SimulatedCall call = m_calls[callId];
                    Raise(() => OnConnectedId?.Invoke(this, call.AddressId, callId, name, number, false, false));
                }
        }

        /// <summary>
        /// The far end of an outgoing call is busy.
        /// </summary>
        public void Busy(int callId)
        {
            Move(callId, SimulatedCallState.Ringing, SimulatedCallState.Busy, () => OnBusy);
        }

        /// <summary>
        /// The far end hangs up.
        /// </summary>
        public void HungUp(int callId)
        {
            hangUp(callId);
        }

        /// <summary>
        /// The device goes off.
        /// </summary>
        public void Unplug()
        {
            lock (m_lock)
            {
                m_status = DeviceStatus.Unplugged;
                RaiseStatus();
            }
        }

        /// <summary>
        /// What was dialed on a call, number then digits.
        /// </summary>
        public string Dialed(int callId)
        {
            lock (m_lock)
                return GetCall(callId).Dialed;
        }

        /// <summary>
        /// Returns once every event raised so far has been delivered.
        /// </summary>
        public void WaitForEvents()
        {
            lock (m_events)
            {
                long raised = m_eventsRaised;
                while (m_eventsDelivered < raised)
                    Monitor.Wait(m_events);
            }
        }
        #endregion

        #region private methods
        private void Register(Account account)
        {
            if (account == null || string.IsNullOrEmpty(account.Name) || string.IsNullOrEmpty(account.Password))
                throw new SIPApplicationException("Registration refused");
            if (string.IsNullOrEmpty(account.SIPProxy))
                throw new InvalidOperationException("No SIP proxy to register with");

            m_account = account;
            m_status = DeviceStatus.Plugged;
        }

        private SimulatedCall NewCall(int addressId, SimulatedCallState state)
        {
            if (m_lines.All(line => line.AddressId != addressId))
                throw new ArgumentException("No line " + addressId, "addressId");

            SimulatedCall call = new SimulatedCall {CallId = ++m_lastCallId, AddressId = addressId, State = state};
            m_calls.Add(call.CallId, call);
            return call;
        }

        private SimulatedCall GetCall(int callId)
        {
            SimulatedCall call;
            if (!m_calls.TryGetValue(callId, out call))
                throw new ArgumentException("No call " + callId, "callId");
            return call;
        }

        /// <summary>
        /// Moves a call from one state to another with its event; a call in another state is left as it is.
        /// </summary>
        private bool Move(int callId, SimulatedCallState from, SimulatedCallState to, Func<CallEventHandler> handler)
        {
            lock (m_lock)
            {
                SimulatedCall call = GetCall(callId);
                if (call.State != from)
                    return false;

                call.State = to;
                RaiseCall(handler, call);
                return true;
            }
        }

        private void End(SimulatedCall call)
        {
            m_calls.Remove(call.CallId);
            RaiseCall(() => OnEnd, call);
        }

        private void RaiseCall(Func<CallEventHandler> handler, SimulatedCall call)
        {
            Raise(() => handler()?.Invoke(this, call.AddressId, call.CallId));
        }

        private void RaiseStatus()
        {
            DeviceStatus status = m_status;
            Raise(() => OnDeviceStatusChanged?.Invoke(this, status));
        }

        private void Raise(Action raise)
        {
            lock (m_events)
            {
                m_events.Enqueue(raise);
                m_eventsRaised++;
                Monitor.PulseAll(m_events);
            }
        }

        /// <summary>
        /// The device's own thread: delivers the events in order, holding no lock.
        /// </summary>
        private void DeliverEvents()
        {
            while (true)
            {
                Action raise;
                lock (m_events)
                {
                    while (m_events.Count == 0)
                        Monitor.Wait(m_events);
                    raise = m_events.Dequeue();
                }

                raise();

                lock (m_events)
                {
                    m_eventsDelivered++;
                    Monitor.PulseAll(m_events);
                }
            }
        }
        #endregion
    }
}

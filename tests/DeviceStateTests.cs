using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using PELDEBEX.Client.Phone.Device;
using PELDEBEX.Client.Phone.DeviceState;
using PELDEBEX.Client.Phone.DeviceState.Enum;
using PELDEBEX.Client.Phone.SIP;
using PELDEBEX.ServerCluster.Phone;
using Xunit;

namespace DeviceStateTests
{
    /// <summary>
    /// DeviceState's lines and calls on a simulated SIP device.
    /// </summary>
    public class DeviceStateTests : IDisposable
    {
        private readonly SimulatedDevice m_device = new SimulatedDevice("SIP Phone", 2);
        private readonly DeviceState m_state;

        public DeviceStateTests()
        {
            m_state = new DeviceState(m_device);
        }

        public void Dispose()
        {
            m_state.CloseDevice();
        }

        private static Account NewAccount()
        {
            // Gains of 0.5 and 0.8 read back as send and receive levels of 50 and 80, since the
            // levels are the gains times 100.
            return new Account {Name = "100", Password = "secret", SIPProxy = "localhost", MicGainLevel = 0.5f, SpeakGainLevel = 0.8f};
        }

        private CallState StateOf(int callId)
        {
            return m_state.FindCall(callId).CallState;
        }

        /// <summary>
        /// Polls every 50 ms for up to 15 seconds, then asserts once more, so a timeout fails the
        /// test instead of passing silently.
        /// </summary>
        private static void WaitFor(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < 15000)
                Thread.Sleep(50);
            Assert.True(done());
        }

        /// <summary>
        /// Dials out and has the far end answer; returns the connected call.
        /// </summary>
        private int Connect(string number)
        {
            int callId = m_state.Dial(1, DeviceState.GetCallerFromNumber(null, number, false, false));
            m_device.Answered(callId, "Far End", number);
            // Waiting here leaves the call Connected, so callers can act on it at once.
            m_device.WaitForEvents();
            return callId;
        }

        [Fact]
        public void InitDeviceLoadsLinesAndCallsAndCloseDeviceEmptiesThem()
        {
            DeviceState refused = new DeviceState(new SimulatedDevice("Other", 1));
            // An account with no password is refused by the device's registration, and the
            // exception reaches the caller of InitDevice.
            Assert.Throws<SIPApplicationException>(() => refused.InitDevice(new Account {Name = "100", SIPProxy = "localhost"}));

            m_device.initDevice(NewAccount());
            int callId = m_device.Ring(1, "Ann", "101");
            m_device.WaitForEvents();
            m_state.InitDevice(NewAccount());

            Assert.Equal(new[] {1, 2}, m_state.GetLines().Select(line => line.AddressId));
            Assert.Null(m_state.GetLine(3));
            Assert.Equal(2, m_state.GetNextAvailableLine().AddressId);
            Assert.Equal(callId, Assert.Single(m_state.FindCalls()).CallId);
            Assert.Equal(1, m_state.GetLine(1).CallCount);
            // The Account handed out must be a copy: renaming it leaves the state's account at
            // "100".
            Account account = m_state.Account;
            account.Name = "200";
            Assert.Equal("100", m_state.Account.Name);

            m_state.CloseDevice();
            Assert.Empty(m_state.GetLines());
            Assert.Empty(m_state.FindCalls());
            Assert.Equal(DeviceStatus.Unplugged, m_state.DeviceStatus);

            // After Dispose the state no longer follows the device, so a new ring adds no call.
            m_state.InitDevice(NewAccount());
            m_state.Dispose();
            m_device.Ring(1, "Bob", "102");
            m_device.WaitForEvents();
            Assert.Empty(m_state.FindCalls());
        }

        [Fact]
        public void DialAddsAnOutgoingCallThatConnectsWhenTheFarEndAnswers()
        {
            m_state.InitDevice(NewAccount());
            CallInfo call = null;
            m_state.OnStateCallAdded += (sender, addressId, id, callInfo) => call = callInfo;
            Caller caller = DeviceState.GetCallerFromNumber(null, "212-555-0199", false, false);
            // OnStateCallAdded fires inside Dial, before any device event is delivered, so the
            // call is seen in Calling. It becomes RingBack only after OnCalling and OnRingBack
            // arrive. With no dialing rules, the device is sent the area code and local number
            // digits only.
            int callId = m_state.Dial(1, caller);

            Assert.Equal(callId, call.CallId);
            Assert.Equal(CallState.Calling, call.CallState);
            Assert.True(call.IfOutgoing);
            Assert.Equal("(212) 555-0199", call.DialerId.Number);
            Assert.Equal("2125550199", m_device.Dialed(callId));
            m_device.WaitForEvents();
            Assert.Equal(CallState.RingBack, StateOf(callId));

            m_device.Answered(callId, "Bob", "2125550199");
            m_device.WaitForEvents();
            call = m_state.FindCall(callId);
            Assert.Equal(CallState.Connected, call.CallState);
            Assert.NotEqual(DateTime.MinValue, call.StartTime);
            Assert.Equal("Bob", call.ConnectedId.Name);

            int busyId = m_state.Dial(2, caller);
            m_device.Busy(busyId);
            m_device.WaitForEvents();
            Assert.Equal(CallState.Busy, StateOf(busyId));

            // A caller whose number has no digits is not dialed; the test expects -1.
            Assert.Equal(-1, m_state.Dial(1, new Caller {Number = "ext"}));
        }

        [Fact]
        public void DialStringFollowsTheDialingRules()
        {
            Caller local = DeviceState.GetCallerFromNumber(null, "416-555-0101", false, false);
            Caller other = DeviceState.GetCallerFromNumber(null, "416-777-0101", false, false);
            Caller longDistance = DeviceState.GetCallerFromNumber(null, "212-555-0199", false, false);
            Caller foreign = new Caller {Number = "+44 20 7946 0958", CountryCode = "44", AreaCode = "20", LocalNumber = "79460958"};

            // With no dialing rules, the dial string is the area code and local number digits, or
            // just the extension when that is all the caller has.
            Assert.Equal("4165550101", m_state.GetDialString(local));
            Assert.Equal("123", m_state.GetDialString(new Caller {Extension = "123"}));

            m_state.DeviceDialingRules = new DialingRules {CountryCode = "1", OutsideLineDial = "9"};
            Assert.Equal("9442079460958", m_state.GetDialString(foreign));
            Assert.Equal("94165550101", m_state.GetDialString(local));

            // Once area-code rules exist, 416 is local and dialed without its area code (9 +
            // 5550101). 212 falls outside the rules and becomes long distance (9 + 1 +
            // 2125550199).
            DialingRules.AreaCodeRule rule = new DialingRules.AreaCodeRule {AreaCode = "416", IncludeAreaCodePrefix = false};
            m_state.DeviceDialingRules.AreaCodeRules = new[] {rule};
            Assert.Equal("95550101", m_state.GetDialString(local));
            Assert.Equal("912125550199", m_state.GetDialString(longDistance));

            // OnlyPrefixes, given in formatted form, narrows the local rule. 416-555 matches and
            // keeps its area code (9 + 4165550101), while 416-777 does not and is dialed as long
            // distance (9 + 1 + 4167770101).
            rule.IncludeAreaCodePrefix = true;
            rule.OnlyPrefixes = new[] {"(416) 555"};
            Assert.Equal("94165550101", m_state.GetDialString(local));
            Assert.Equal("914167770101", m_state.GetDialString(other));
        }

        [Fact]
        public void DigitsAndExtensionGoIntoTheCall()
        {
            m_state.InitDevice(NewAccount());
            int callId = Connect("212-555-0199");

            // Digits sent on a connected call are appended to what was dialed: 2125550199, then 1,
            // then extension 23. The extension is also kept on the call's dialer id.
            Assert.Equal(callId, m_state.Dial(1, callId, "1"));
            Assert.Equal(callId, m_state.DialExtension(1, callId, "23"));
            Assert.Equal("2125550199123", m_device.Dialed(callId));
            Assert.Equal("23", m_state.FindCall(callId).DialerId.Extension);
        }

        [Fact]
        public void HoldUnholdAndHangUpFollowTheDevice()
        {
            m_state.InitDevice(NewAccount());
            int callId = Connect("212-555-0199");

            m_state.Hold(callId);
            m_device.WaitForEvents();
            Assert.Equal(CallState.Hold, StateOf(callId));
            m_state.Unhold(callId);
            m_device.WaitForEvents();
            Assert.Equal(CallState.Connected, StateOf(callId));

            // the device ignores an unhold of a connected call: the state falls back after the wait
            m_state.Unhold(callId);
            // UnholdPending is set as soon as the command is sent, before any device event.
            Assert.Equal(CallState.UnholdPending, StateOf(callId));
            WaitFor(() => StateOf(callId) == CallState.Connected);

            // Hanging up removes the call from the state and frees its line.
            m_state.HangUp(callId);
            m_device.WaitForEvents();
            Assert.Empty(m_state.FindCalls());
            Assert.Equal(0, m_state.GetLine(1).CallCount);

            int incoming = m_device.Ring(1, "Ann", "101");
            m_device.WaitForEvents();
            // closeDevice drops the device's calls without raising events, so the state still
            // holds the call. Answering it fails with the device's ArgumentException, and the
            // state keeps the call Offering.
            m_device.closeDevice();
            Assert.Throws<ArgumentException>(() => m_state.Answer(incoming));
            Assert.Equal(CallState.Offering, StateOf(incoming));
        }

        [Fact]
        public void TransferredCallsLeaveThePhone()
        {
            m_state.InitDevice(NewAccount());
            CallInfo removed = null;
            m_state.OnStateCallRemoved += (sender, addressId, callId, callInfo) => removed = callInfo;

            int callId = Connect("212-555-0199");
            // A blind transfer ends the call on the device; the removed call carries the transfer
            // target as TransferId.
            m_state.BlindTransfer(callId, DeviceState.GetCallerFromNumber(null, "101", false, false));
            m_device.WaitForEvents();
            Assert.Empty(m_state.FindCalls());
            Assert.Equal("101", removed.TransferId.Number);

            int callId1 = Connect("212-555-0199");
            m_state.Hold(callId1);
            int callId2 = Connect("101");
            ConcurrentQueue<int> pending = new ConcurrentQueue<int>();
            m_state.OnStateCallUpdated += (sender, addressId, id, callInfo) =>
            {
                if (callInfo.CallState == CallState.TransferPending)
                    pending.Enqueue(id);
            };
            // Both calls are marked TransferPending, in order, inside CompleteTransfer and before
            // the device's end events are delivered, so the queue is checked before waiting.
            m_state.CompleteTransfer(callId1, callId2);
            Assert.Equal(new[] {callId1, callId2}, pending.ToArray());
            m_device.WaitForEvents();
            Assert.Empty(m_state.FindCalls());
        }

        [Fact]
        public void ConferenceJoinsLeavesAndClears()
        {
            m_state.InitDevice(NewAccount());
            int callId1 = Connect("212-555-0199");
            int callId2 = Connect("101");

            m_state.JoinConference(new[] {callId1, callId2});
            m_device.WaitForEvents();
            Assert.Equal(CallState.Conferencing, StateOf(callId1));
            Assert.Equal(CallState.Conferencing, StateOf(callId2));

            // An unknown call id makes the whole leave fail before any call changes, since the
            // device looks up every id before moving one.
            Assert.Throws<ArgumentException>(() => m_state.LeaveConference(new[] {callId1, 99}));
            Assert.Equal(CallState.Conferencing, StateOf(callId1));

            m_state.LeaveConference(new[] {callId1});
            m_device.WaitForEvents();
            Assert.Equal(CallState.Connected, StateOf(callId1));

            // Clearing ends only the calls still in conference, which leaves callId1, since it had
            // already left.
            m_state.ClearConference();
            m_device.WaitForEvents();
            Assert.Equal(callId1, Assert.Single(m_state.FindCalls()).CallId);
        }

        [Fact]
        public void RecordingFlagAndAudioLevels()
        {
            m_state.InitDevice(NewAccount());
            int callId = Connect("101");
            m_state.SetRecording(callId, true);
            Assert.True(m_state.FindCall(callId).IfRecord);

            // Levels are gains times 100, rounded: 0.5 gives 50, 0.3 gives 30 and 0.7 gives 70.
            // Muting reads 0 whatever the gain, and the receive side is still muted at the end.
            Assert.Equal(50, m_state.GetSendLevel());
            m_state.SetSpeakerGainLevel(0.3f);
            Assert.Equal(30, m_state.GetReceiveLevel());
            m_state.MuteSend(true);
            m_state.MuteReceive(true);
            Assert.Equal(0, m_state.GetSendLevel());
            Assert.Equal(0, m_state.GetReceiveLevel());
            m_state.MuteSend(false);
            m_state.SetMicGainLevel(0.7f);
            Assert.Equal(70, m_state.GetSendLevel());
        }

        [Fact]
        public void UnpluggedDeviceReconnectsAndReloadsLinesAndCalls()
        {
            m_state.InitDevice(NewAccount());
            int callId = Connect("101");
            DeviceStatus[] statuses = new DeviceStatus[0];
            m_state.OnStateDeviceUpdated += (sender, status) => statuses = statuses.Append(status).ToArray();

            // Unplugging raises Unplugged, and the test expects DeviceState to reconnect and
            // report Plugged next. That second status can come from a reconnect made after the
            // first is delivered, which one WaitForEvents right after Unplug need not cover, so
            // the test polls.
            m_device.Unplug();
            WaitFor(() => statuses.Length == 2);
            Assert.Equal(new[] {DeviceStatus.Unplugged, DeviceStatus.Plugged}, statuses);
            // Lines and the call are there again after the reconnect; the simulated unplug drops
            // no calls.
            Assert.Equal(2, m_state.GetLines().Length);
            Assert.Equal(callId, Assert.Single(m_state.FindCalls()).CallId);
        }
    }
}

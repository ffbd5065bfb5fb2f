using System;
namespace PELDEBEX.Client.Phone.DeviceState
{
	/// <summary>
	/// Delegate for the line event handler.
	/// </summary>
    public delegate void LineStateEventHandler(object sender, int addressId, LineInfo lineInfo);

    /// <summary>
    /// Delegate for Call State Event Handler
    /// </summary>
    public delegate void CallStateEventHandler( object sender, int addressId, int callId, CallInfo callInfo);

    /// <summary>
    /// Delegate for device state handler.
    /// </summary>
    public delegate void DeviceStateEventHandler(object sender, PELDEBEX.Client.Phone.Device.DeviceStatus newStatus);

    /// <summary>
    /// Summary description for DeviceState.
    /// </summary>
    public interface IDeviceState
    {
        /// <summary>
        /// Override the default dialing rules provided by the PCC
        /// </summary>
        PELDEBEX.ServerCluster.Phone.DialingRules DeviceDialingRules { set;}
        /// <summary>
        /// Name of device
        /// </summary>
        string DeviceName { get;}
        /// <summary>
        /// Status of device (on/off)
        /// </summary>
        PELDEBEX.Client.Phone.Device.DeviceStatus DeviceStatus { get;}
        PELDEBEX.Client.Phone.Device.Account Account { get;}
		void InitDevice(PELDEBEX.Client.Phone.Device.Account account);
		void CloseDevice();

        /// <summary>
        /// Get All Available Lines.
        /// </summary>
        /// <returns>
        /// Array Of LineInfo.
        /// </returns>
        LineInfo[] GetLines();
        /// <summary>
        /// Returns a single line rather than an array of candidates.
        /// </summary>
        LineInfo GetNextAvailableLine();
		LineInfo GetLine(int addressId);

        /// <summary>
        /// Find Call.
        /// </summary>
        /// <returns>
        /// CallInfo.
        /// </returns>
		CallInfo FindCall(int callId);

        /// <summary>
        /// Find All Calls.
        /// </summary>
        /// <returns>
        /// Array Of CallInfo.
        /// </returns>
        CallInfo[] FindCalls();

        /// <summary>
        /// Dial out call.
        /// </summary>
        /// <param name="addressId">
        /// Address to dial out.
        /// </param>
        /// <param name="caller">
        /// Callerid.
        /// </param>
        /// <returns>
        /// CallId for the new call.
        /// </returns>
        int Dial(int addressId, Caller caller);
		/// <summary>
		/// Unlike the Caller overload, this one takes an existing callId together with a plain
		/// number string.
		/// </summary>
		int Dial(int addressId, int callId, string number);
		int DialExtension(int addressId, int callId, string number);

        /// <summary>
        /// Answer Call.
        /// </summary>
        void Answer(int callId);
        void Hold(int callId);
        void Unhold(int callId);
        void HangUp(int callId);
        void BlindTransfer(int callId, Caller number);
        /// <summary>
        /// Both calls are named by id, which fits the two-call shape of a consult-then-complete
        /// transfer.
        /// </summary>
        void CompleteTransfer(int callId1, int callId2);

        /// <summary>
        /// Calls are passed by id as one array, so several calls can be joined or left in one
        /// request.
        /// </summary>
        void JoinConference(int[] callIds);
        void LeaveConference(int[] callIds);
        void ClearConference();

        /// <summary>
        /// Recording is switched per call, while the mute methods take no callId and act on the
        /// whole device.
        /// </summary>
        void SetRecording(int callId,bool ifRecord);
		void MuteReceive(bool ifMute);
		void MuteSend(bool ifMute);
		/// <summary>
		/// The Get level methods return ints, but the Set gain methods take floats.
		/// </summary>
		int GetReceiveLevel();
        int GetSendLevel();
        void SetMicGainLevel(float level);
        void SetSpeakerGainLevel(float level);

        /// <summary>
        /// Summary description for Phone Access Events.
        /// </summary>
        event PELDEBEX.Client.Phone.Device.CallEventHandler OnBusy;
        event PELDEBEX.Client.Phone.Device.CallEventHandler OnConnected;
        event PELDEBEX.Client.Phone.Device.CallerIdEventHandler OnConnectedId;
        event PELDEBEX.Client.Phone.Device.CallerIdEventHandler OnCallerId;
        /// <summary>
        /// These handlers pass addressId and callId alongside the CallInfo, so subscribers can tell
        /// which line and call changed.
        /// </summary>
        event CallStateEventHandler OnStateCallAdded;
        event CallStateEventHandler OnStateCallRemoved;
        event CallStateEventHandler OnStateCallUpdated;
        event CallStateEventHandler OnStateCallerId;
        event CallStateEventHandler OnStateConnectedId;
        /// <summary>
        /// Line updates carry a LineInfo, and device updates carry only the new DeviceStatus.
        /// </summary>
        event LineStateEventHandler OnStateLineUpdated;
        event DeviceStateEventHandler OnStateDeviceUpdated;
    }
}

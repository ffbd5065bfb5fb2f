using System;
namespace PELDEBEX.Client.Phone.Device
{
    /// <summary>
    /// Delegate for a call event of the device.
    /// </summary>
    public delegate void CallEventHandler(object sender, int addressId, int callId);

    /// <summary>
    /// Delegate for the caller id of a call.
    /// </summary>
    public delegate void CallerIdEventHandler(object sender, int addressId, int callId, string name, string number,
                                              bool ifBlocked, bool ifOutOfArea);

    /// <summary>
    /// Delegate for the calls joined in a conference.
    /// </summary>
    public delegate void ConferenceEventHandler(object sender, int[] callIds);

    /// <summary>
    /// Delegate for the device going on or off.
    /// </summary>
    public delegate void DeviceStatusChangedHandler(object sender, DeviceStatus newStatus);

    /// <summary>
    /// A phone device (the SIP soft-phone): its lines, its calls and their events.
    /// </summary>
    public interface IDevice
    {
        string DeviceName { get; }
        DeviceStatus DeviceStatus { get; }
        Account Account { get; }

        void initDevice(Account account);
        void closeDevice();
        void reconnectDevice();

        Line[] getLines();
        Line getNextAvailableLine();
        int[] getCalls();

        int dial(int addressId, string number);
        int dial(int addressId, int callId, string number);
        void answer(int callId);
        void hold(int callId);
        void unhold(int callId);
        void hangUp(int callId);
        void blindTransfer(int callId, string number);
        void completeTransfer(int callId1, int callId2);

        void joinConference(int[] callIds);
        void leaveConference(int[] callIds);
        void clearConference();

        void muteReceive(bool ifMute);
        void muteSend(bool ifMute);
        int getReceiveLevel();
        int getSendLevel();
        void setMicGainLevel(float level);
        void setSpeakerGainLevel(float level);

        event CallEventHandler OnBusy;
        event CallEventHandler OnCalling;
        event CallEventHandler OnConnected;
        event CallEventHandler OnEnd;
        event CallEventHandler OnOffering;
        event CallEventHandler OnHold;
        event CallEventHandler OnRingBack;
        event CallerIdEventHandler OnCallerId;
        event CallerIdEventHandler OnConnectedId;
        event ConferenceEventHandler OnConferencing;
        event DeviceStatusChangedHandler OnDeviceStatusChanged;
    }
}

/*
 * Holds one call's state for a phone device: line address, line name and call id fixed at
 * construction, the parties involved as Caller fields, direction and recording flags, and offer,
 * start and end times. Each assignment to CallState also appends to a history list, which readers
 * get as an array copy. Clone builds a separate CallInfo with the same history and cloned Caller
 * fields, which LineInfo uses to hand out copies of its calls.
 */
using System;
using PELDEBEX.Client.Phone.DeviceState.Enum;
using System.Collections;
namespace PELDEBEX.Client.Phone.DeviceState
{
    /// <summary>
    /// Summary description for CallInfo.
    /// </summary>
    [Serializable()]
    public class CallInfo: System.ICloneable
    {
        #region Fields
        /// <summary>
        /// Set once in the constructor from the current UTC tick count as a decimal string; there
        /// is no setter.
        /// </summary>
        private string m_uid;
        private int m_addressId = -1;
        private string m_lineName;
        private int m_callId = -1;
        /// <summary>
        /// Starts at Idle without going through the CallState setter, so a new call reports Idle
        /// while its history is still empty.
        /// </summary>
        private PELDEBEX.Client.Phone.DeviceState.Enum.CallState m_callState = Enum.CallState.Idle;
        /// <summary>
        /// Every value assigned to CallState, in order, repeats included.
        /// </summary>
        private System.Collections.ArrayList m_callStateHistory;

        /// <summary>
        /// Caller Id.
        /// </summary>
        public Caller CallerId;

        /// <summary>
        /// Connected ID
        /// </summary>
        public Caller ConnectedId;
        
        /// <summary>
        /// Dialer Id.
        /// </summary>
        public Caller DialerId;
        
        /// <summary>
        /// Transfer Id.
        /// </summary>
        public Caller TransferId;
        
        /// <summary>
        /// Conference Id.
        /// </summary>
        public Caller ConferenceId;
        
        /// <summary>
        /// Park Id.
        /// </summary>
        public Caller ParkId;
        
        /// <summary>
        /// If Inbound Call.
        /// </summary>
        public bool IfIncoming = false;

        /// <summary>
        /// If Outbound Call.
        /// </summary>
        public bool IfOutgoing = false;

        public bool InRecording = false;

        public bool IfRecord;

        /// <summary>
        /// Call Offer Time.
        /// </summary>
        public System.DateTime OfferTime = System.DateTime.MinValue;

        /// <summary>
        /// Call Start Time.
        /// </summary>
        public System.DateTime StartTime = System.DateTime.MinValue;

        /// <summary>
        /// Call End Time.
        /// </summary>
        public System.DateTime EndTime = System.DateTime.MinValue;
        public string UID {  get { return m_uid; } }
        #endregion

        public int AddressId {  get { return m_addressId;} }
        public string LineName 
        {  
            get {  return m_lineName; } 
        }
        public int CallId {  get { return m_callId; } }
        public CallInfo(int addressId,string lineName,int callId)
        {
            // Taken from the clock at construction, so a clone made later gets its own UID rather
            // than this call's.
            m_uid = System.DateTime.UtcNow.Ticks.ToString();
            m_addressId = addressId;
            m_lineName = lineName;
            m_callId = callId;
            m_callStateHistory = new ArrayList();
            IfRecord = false;
        }
        public PELDEBEX.Client.Phone.DeviceState.Enum.CallState CallState
        {
            get { return m_callState; }
            // The value is not checked, so setting Connected, Hold, Connected leaves three entries
            // in the history.
            set
            {
                m_callState = value;
                m_callStateHistory.Add(value);
            }
        }

        public PELDEBEX.Client.Phone.DeviceState.Enum.CallState[] CallStateHistory
        {
            // ToArray builds a new array on each read, so changing the returned array does not
            // touch the stored history.
            get { return (PELDEBEX.Client.Phone.DeviceState.Enum.CallState[])m_callStateHistory.ToArray(typeof(PELDEBEX.Client.Phone.DeviceState.Enum.CallState)); }
        }
        
        #region ICloneable Members

        public object Clone()
        {
            CallInfo call = new CallInfo(m_addressId, m_lineName,m_callId);
            call.IfIncoming = this.IfIncoming;
            call.IfOutgoing = this.IfOutgoing;
            // Assigned to the field, not the property, so the copied state is not appended to the
            // history a second time; the AddRange below copies the history as is.
            call.m_callState = this.m_callState;
            call.m_callStateHistory.AddRange((PELDEBEX.Client.Phone.DeviceState.Enum.CallState[])m_callStateHistory.ToArray(typeof(PELDEBEX.Client.Phone.DeviceState.Enum.CallState)));
            // Each Caller is cloned only when set; null stays null.
            call.CallerId = this.CallerId == null ? null : CallerId.Clone();
            call.ConnectedId = this.ConnectedId == null ? null : ConnectedId.Clone();
            call.DialerId = this.DialerId == null ? null : DialerId.Clone();
            call.TransferId = this.TransferId == null ? null : TransferId.Clone();
            call.ConferenceId = this.ConferenceId == null ? null : ConferenceId.Clone();
            call.ParkId = this.ParkId == null ? null : ParkId.Clone();
            call.IfRecord = IfRecord;
            call.OfferTime = this.OfferTime;
            call.StartTime = this.StartTime;
            call.EndTime = this.EndTime;
            return call;
        }

        #endregion
    }
}

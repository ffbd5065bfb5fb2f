/*
 * Lists the states a phone call can be in as consecutive ints from Unknown = 0, so Idle is 1 and
 * UnholdPending is 17, each with a Description text for display.
 */
using System;
using System.ComponentModel;

namespace PELDEBEX.Client.Phone.DeviceState.Enum
{
	public enum CallState:int
	{
		[Description("Unknown")]
		Unknown = 0,
        [Description("Idle")]
        Idle,
        [Description("Calling")]
		Calling,
        [Description("Incoming")]
        Offering,
        [Description("Connected")]
        Connected,
        [Description("On Hold")]
        Hold,
        [Description("Busy")]
        Busy,
        [Description("Ended")]
        End,
        [Description("Conferencing")]
        Conferencing,
        [Description("Ringing")]
        RingBack,
        [Description("Disconnecting")]
        HangUpPending,
        [Description("Answering")]
        AnswerPending,
        [Description("Transferring")]
        TransferPending,
        /// <summary>
        /// ConferencePending and ConferenceLeaving share the text Conferencing with Conferencing
        /// itself, so the Description alone cannot tell these three apart.
        /// </summary>
        [Description("Conferencing")]
        ConferencePending,
        [Description("Conferencing")]
        ConferenceLeaving,
        [Description("Parking")]
        ParkPending,
        [Description("Holding")]
        HoldPending,
        [Description("Unholding")]
        UnholdPending,
	}
}

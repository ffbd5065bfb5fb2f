/*
 * Runs a scripted demo of DeviceState over a simulated SIP phone. It builds a simulated server
 * holding one contact, Ann Lee, with her number and a link to the company Acme, installs it as
 * ServerProvider.Server and marks the client connected. It then attaches printers to the call,
 * line and device events, sets dialing rules and initializes the device. Next it drives an
 * outgoing call through dial, answer, hold, unhold and hang-up, then an incoming call from Ann's
 * number. Each request is followed by device.WaitForEvents() before the next one.
 */
using System;
using PELDEBEX.Client.Access.Event;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Framework.Default.Types;
using PELDEBEX.Client.Phone.Device;
using PELDEBEX.Client.Phone.DeviceState;
using PELDEBEX.Client.Phone.SIP;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Phone;
using PELDEBEX.ServerCluster.Property;

namespace Example
{
    /// <summary>
    /// DeviceState on a simulated SIP phone: an outgoing call and an incoming call named from a simulated server.
    /// </summary>
    public class Program
    {
        public static void Main()
        {
            SimulatedServer server = new SimulatedServer();
            EntityBase acme = new EntityBase {Id = 1, EntityType = EntityType.Company, Name = "Acme Ltd"};
            EntityBase ann = new EntityBase {Id = 2, EntityType = EntityType.Contact, Name = "Ann Lee"};
            // PhoneNumber takes the extension before the local number, so null here is the
            // extension and 5550101 is the local part.
            server.Add(ann, new PhoneNumber("1", "416", null, "5550101", "Ann Lee", false));
            server.Relate(ann, acme, EntityRelationType.ContactCompany);
            ServerProvider.Server = server;
            // IfConnected starts as Disconnected in ClientEvent and is set to Connected before the
            // device is used.
            ClientEvent.InstanceOf().IfConnected = ConnectionStatus.Connected;

            SimulatedDevice device = new SimulatedDevice("SIP Phone", 2);
            DeviceState state = new DeviceState(device);

            state.OnStateCallAdded += (sender, addressId, callId, call) => Print("call added", call);
            state.OnStateCallUpdated += (sender, addressId, callId, call) => Print("call updated", call);
            state.OnStateCallRemoved += (sender, addressId, callId, call) => Print("call removed", call);
            state.OnStateLineUpdated += (sender, addressId, line) =>
                Console.WriteLine("line updated: {0}, {1} call(s)", line.Name, line.CallCount);
            state.OnStateDeviceUpdated += (sender, status) => Console.WriteLine("device updated: {0}", status);

            state.DeviceDialingRules = new DialingRules
            {
                CountryCode = "1",
                OutsideLineDial = "9",
                AreaCodeRules = new[] {new DialingRules.AreaCodeRule {AreaCode = "416", IncludeAreaCodePrefix = true}}
            };
            state.InitDevice(new Account {Name = "100", Password = "secret", SIPProxy = "localhost"});
            Console.WriteLine("{0} is {1}", state.DeviceName, state.DeviceStatus);

            Console.WriteLine("-- outgoing call");
            Caller callee = DeviceState.GetCallerFromNumber(null, "212-555-0199", false, false);
            Console.WriteLine("dial string for {0}: {1}", callee.Number, state.GetDialString(callee));
            int callId = state.Dial(1, callee);
            device.WaitForEvents();
            device.Answered(callId, "Bob", "2125550199");
            device.WaitForEvents();
            state.Hold(callId);
            device.WaitForEvents();
            state.Unhold(callId);
            device.WaitForEvents();
            state.HangUp(callId);
            device.WaitForEvents();

            Console.WriteLine("-- incoming call");
            // The incoming number has area code 416 and local digits 5550101, the same parts
            // stored for Ann above; callId now holds this second call.
            callId = device.Ring(1, null, "416-555-0101");
            device.WaitForEvents();
            state.Answer(callId);
            device.WaitForEvents();
            state.HangUp(callId);
            device.WaitForEvents();

            state.CloseDevice();
            Console.WriteLine("{0} is {1}", state.DeviceName, state.DeviceStatus);
        }

        private static void Print(string what, CallInfo call)
        {
            // Prefers the caller id and falls back to the dialer id; when both are null the who
            // text stays empty.
            Caller caller = call.CallerId ?? call.DialerId;
            string who = caller == null ? "" : caller.Number;
            // Entity and company names are added only when an entity name is present; a null
            // company name prints as empty text.
            if (caller != null && caller.EntityName != null)
                who += string.Format(", {0}, {1}", caller.EntityName, caller.CompanyName);

            Console.WriteLine("{0}: call {1} on {2} {3} ({4})", what, call.CallId, call.LineName, call.CallState, who);
        }
    }
}

/*
 * Checks that a caller's number is turned into names by a simulated server. The constructor gives
 * the server two companies and two contacts with their numbers and relates one contact to one
 * company. It then installs the server as the client's and marks the client connected, and Dispose
 * undoes both so later tests see no server. One test goes through a ringing device and
 * DeviceState. The other calls GetCallerFromNumber directly, once with the connection switched
 * off.
 */
using System;
using PELDEBEX.Client.Access.Event;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Framework.Default.Types;
using PELDEBEX.Client.Phone.Device;
using PELDEBEX.Client.Phone.DeviceState;
using PELDEBEX.Client.Phone.DeviceState.Enum;
using PELDEBEX.Client.Phone.SIP;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Property;
using Xunit;

// the client's connection and server are static: tests that set them don't run beside others
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeviceStateTests
{
    /// <summary>
    /// Callers named from the server.
    /// </summary>
    public class CallerLookupTests : IDisposable
    {
        private readonly EntityBase m_acme = new EntityBase {Id = 1, EntityType = EntityType.Company, Name = "Acme Ltd"};
        private readonly EntityBase m_ann = new EntityBase {Id = 2, EntityType = EntityType.Contact, Name = "Ann Lee"};

        public CallerLookupTests()
        {
            SimulatedServer server = new SimulatedServer();
            // Acme and Ann carry country code 1 and differ only in the last digit. Beta Inc and
            // Bob share one number with no country code. Only Ann is related to a company.
            server.Add(m_acme, new PhoneNumber("1", "416", null, "5550100", null, false));
            server.Add(m_ann, new PhoneNumber("1", "416", null, "5550101", null, false));
            server.Relate(m_ann, m_acme, EntityRelationType.ContactCompany);
            EntityBase bob = new EntityBase {Id = 3, EntityType = EntityType.Contact, Name = "Bob Roe"};
            server.Add(new EntityBase {Id = 4, EntityType = EntityType.Company, Name = "Beta Inc"},
                       new PhoneNumber(null, "212", null, "5550199", null, false));
            server.Add(bob, new PhoneNumber(null, "212", null, "5550199", null, false));

            ServerProvider.Server = server;
            ClientEvent.InstanceOf().IfConnected = ConnectionStatus.Connected;
        }

        public void Dispose()
        {
            ClientEvent.InstanceOf().IfConnected = ConnectionStatus.Disconnected;
            ServerProvider.Server = null;
        }

        [Fact]
        public void IncomingCallIsOfferedWithTheCallerNamedAndAnswered()
        {
            SimulatedDevice device = new SimulatedDevice("SIP Phone", 1);
            DeviceState state = new DeviceState(device);
            state.InitDevice(new Account {Name = "100", Password = "secret", SIPProxy = "localhost"});

            // A null name lets the caller's name come from the server. "416-555-0101" parses to
            // area 416 and local 5550101 with no country code, which the simulated server still
            // matches to Ann's number with country code 1; Acme comes in through the
            // contact-company relation.
            int callId = device.Ring(1, null, "416-555-0101");
            // Events reach DeviceState on the device's own thread, so the state is read only after
            // all raised events have been delivered.
            device.WaitForEvents();
            CallInfo call = state.FindCall(callId);
            Assert.Equal(CallState.Offering, call.CallState);
            Assert.True(call.IfIncoming);
            Assert.NotEqual(DateTime.MinValue, call.OfferTime);
            Assert.Equal("Ann Lee", call.CallerId.Name);
            Assert.Equal("Acme Ltd", call.CallerId.CompanyName);

            state.Answer(callId);
            device.WaitForEvents();
            Assert.Equal(CallState.Connected, state.FindCall(callId).CallState);
            state.CloseDevice();
        }

        [Fact]
        public void CallerIsNamedFromItsContactAndCompany()
        {
            // Two entities share this number. The test expects the contact's name to replace the
            // given "Caller", and the company on the same number to fill CompanyName, though no
            // relation joins them.
            Caller both = DeviceState.GetCallerFromNumber("Caller", "212-555-0199", false, false);
            Assert.Equal(new[] {"Bob Roe", "Bob Roe", "Beta Inc"}, new[] {both.Name, both.EntityName, both.CompanyName});

            // Eleven digits starting with 1 parse to country code 1, area 416 and local 5550101,
            // so only Ann matches, and her company comes from the relation.
            Caller contact = DeviceState.GetCallerFromNumber(null, "+1 416 555 0101", false, false);
            Assert.Same(m_ann, contact.Entity);
            Assert.Same(m_acme, contact.Company);

            // A number that only a company has gives the company as the named entity and leaves
            // CompanyName null.
            Caller company = DeviceState.GetCallerFromNumber(null, "416 555 0100", false, false);
            Assert.Equal(new[] {"Acme Ltd", "Acme Ltd", null}, new[] {company.Name, company.EntityName, company.CompanyName});

            // With the client marked disconnected no name is looked up, and only the formatted
            // number remains: area 416 in brackets, then the seven-digit local number split 3-4.
            ClientEvent.InstanceOf().IfConnected = ConnectionStatus.Disconnected;
            Caller unnamed = DeviceState.GetCallerFromNumber(null, "416 555 0101", false, false);
            Assert.Equal(new[] {null, null, "(416) 555-0101"}, new[] {unnamed.Name, unnamed.EntityName, unnamed.Number});
        }
    }
}

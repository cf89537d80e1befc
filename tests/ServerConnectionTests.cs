/*
 * Tests that drive ServerConnection directly against a running test server, below the live-value
 * layer. They cover discovery and connecting to a found endpoint, reads and writes by node id,
 * attribute naming and text formatting, browse-path root resolution and translation, and changes
 * to a subscription. Connected sets the connection's properties and calls Connect before returning
 * it. ChangeReachesItemHandle is the shared check that a subscription delivers a server-side
 * change to a monitored item's handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CYVIVEX.Interface.Module.OPCUA.Client;
using Opc.Ua;
using Opc.Ua.Client;
using Xunit;

namespace CYVIVEX.Interface.Module.OPCUA.Tests
{
    /// <summary>The other public calls of the lower-level ServerConnection.</summary>
    public class ServerConnectionTests
    {
        static ServerConnection Connected(TestServer server)
        {
            // The properties are set before Connect, which uses them: no message security and the
            // None policy, with the test certificate as the client certificate.
            var connection = new ServerConnection
            {
                Url = server.Url,
                SessionName = "Test",
                ClientCertificate = TestServer.Certificate,
                MessageSecurity = MessageSecurityMode.None,
                SecurityPolicyUri = SecurityPolicies.None
            };
            connection.Connect();
            return connection;
        }

        /// <summary>Sets the measurement on the server and waits for it at a monitored item's handle.</summary>
        static bool ChangeReachesItemHandle(Subscription subscription, TestServer server, double newValue)
        {
            var received = new ManualResetEventSlim();
            // The item copies the subscription's default item settings. The check passes only if
            // notifications are delivered by calling the Action<DataValue> stored as the item's
            // handle.
            subscription.AddItem(new MonitoredItem(subscription.DefaultItem)
            {
                StartNodeId = server.Measurement,
                Handle = new Action<DataValue>(value => { if (Equals(value.Value, newValue)) received.Set(); })
            });
            // ApplyChanges creates the item on the server before the value changes, so the change
            // is not missed.
            subscription.ApplyChanges();
            server.Server.SetValue(server.Measurement, newValue);
            // Only a notification carrying exactly newValue sets the event, so the initial value
            // does not count; the wait gives up after 5000 ms.
            return received.Wait(5000);
        }

        [Fact]
        public void DiscoveryFindsTheServerAndItsEndpointConnects()
        {
            using (var server = new TestServer())
            {
                ApplicationDescriptionCollection servers = null;
                // FindServers and GetEndpoints fill the collection passed by ref.
                new Discovery().FindServers(new Uri(server.Url), ref servers);
                Assert.Equal("urn:standin:server", servers.Single().ApplicationUri);

                EndpointDescriptionCollection endpoints = null;
                new Discovery().GetEndpoints(new Uri(server.Url), ref endpoints);
                var connection = new ServerConnection { SessionName = "Test", ClientCertificate = TestServer.Certificate };
                // This overload connects to the endpoint found by discovery, so the Url property
                // is left unset.
                connection.Connect(endpoints.Single());
                Assert.True(connection.Connected);
                // The server state is polled for up to 5000 ms rather than checked once.
                Assert.True(TestServer.WaitFor(() => connection.ServerState == ServerState.Running, 5000));

                Subscription subscription = connection.AddSubscription(TimeSpan.FromMilliseconds(100));
                Assert.True(ChangeReachesItemHandle(subscription, server, 9.0));

                connection.Disconnect();
                Assert.False(connection.Connected);
                // Nothing listens on port 1, so GetEndpoints throws a service result exception.
                Assert.Throws<ServiceResultException>(() => new Discovery().GetEndpoints(new Uri("opc.tcp://localhost:1/none"), ref endpoints));
            }
        }

        [Fact]
        public void ValuesAreReadAndWrittenByNodeId()
        {
            using (var server = new TestServer())
            {
                var connection = Connected(server);
                var nodes = new NodeIdCollection { server.Measurement, server.Valve };

                // Values come back in the order of the requested node ids: the measurement's 21.5,
                // then the valve's true.
                connection.ReadValues(nodes, out DataValueCollection values);
                Assert.Equal(new object[] { 21.5, true }, values.Select(v => v.Value));

                // The same 3.0 is written to both nodes. The double measurement accepts it, the
                // boolean valve answers BadTypeMismatch, and the results follow node order.
                connection.WriteValues(nodes, new DataValueCollection { new DataValue { Value = 3.0 }, new DataValue { Value = 3.0 } }, out StatusCodeCollection results);
                Assert.Equal(new[] { StatusCodes.Good, StatusCodes.BadTypeMismatch }, results.Select(r => r.Code));
                Assert.Equal(3.0, server.Server.GetValue(server.Measurement).Value);
            }
        }

        [Fact]
        public void AttributesAreNamedAndShownAsText()
        {
            using (var server = new TestServer())
            {
                var connection = Connected(server);
                Assert.Equal("UserAccessLevel", connection.AttributeIdToString(Attributes.UserAccessLevel));
                // An attribute id with no name, such as 99, throws KeyNotFoundException.
                Assert.Throws<KeyNotFoundException>(() => connection.AttributeIdToString(99));

                var reads = new ReadValueIdCollection();
                foreach (uint attribute in new[] { Attributes.AccessLevel, Attributes.DataType, Attributes.NodeClass, Attributes.WriteMask, Attributes.DisplayName })
                    reads.Add(new ReadValueId { NodeId = server.Measurement, AttributeId = attribute });
                connection.Read(reads, out DataValueCollection values);

                // The text is the access level flags, the data type's name, the node class, a
                // write mask of None, and the display name.
                Assert.Equal(new[] { "Readable, Writeable", "Double", "Variable", "None", "Measurement" },
                    reads.Select((read, i) => connection.AttributeValueToString(read, values[i])));
                // An empty value shows as "<Null>". A value of the wrong type for AccessLevel
                // gives an invalid-datatype message. A data type node id the server does not know
                // is shown as the id itself.
                Assert.Equal("<Null>", connection.AttributeValueToString(reads[0], new DataValue()));
                Assert.Equal("Invalid Datatype: Expected Byte, Received System.Int32", connection.AttributeValueToString(reads[0], new DataValue { Value = 5 }));
                Assert.Equal("ns=2;s=NoType", connection.AttributeValueToString(reads[1], new DataValue { Value = new NodeId("ns=2;s=NoType") }));
            }
        }

        [Fact]
        public void BrowsePathsTranslateFromTheRootTheirPrefixNames()
        {
            using (var server = new TestServer())
            {
                var connection = Connected(server);
                // A path starting with "//" names a root folder by its first segment; that folder
                // is returned and the segment is removed, leaving an empty string for "//Views".
                // An unknown name such as "ServerX" leaves the path unchanged and roots it at the
                // Objects folder.
                var expected = new Dictionary<string, Tuple<NodeId, string>>
                {
                    { "//Server/State", Tuple.Create(ServerConnection.ServerFolder, "/State") },
                    { "//Views", Tuple.Create(ServerConnection.ViewsFolder, "") },
                    { "//Types/DataTypes", Tuple.Create(ServerConnection.TypesFolder, "/DataTypes") },
                    { "//Objects/2:TestData", Tuple.Create(ServerConnection.ObjectsFolder, "/2:TestData") },
                    { "//ServerX", Tuple.Create(ServerConnection.ObjectsFolder, "//ServerX") }
                };
                foreach (var path in expected)
                {
                    string browsePath = path.Key;
                    connection.RootNodeForBrowsePath(ref browsePath, out NodeId root);
                    Assert.Equal(path.Value, Tuple.Create(root, browsePath));
                }

                // Paths translate with or without a leading slash. A path that matches no node
                // gives a null target at its position.
                ExpandedNodeIdCollection targets = connection.TranslateBrowsePaths(ServerConnection.ObjectsFolder, new[] { "/2:TestData/2:Valve", "2:TestData/2:Missing" });
                Assert.Equal(server.Valve, connection.ExpandedNodeIdToNodeId(targets[0]));
                Assert.Null(targets[1]);
            }
        }

        [Fact]
        public void SubscriptionNotificationsReachTheItemHandleAfterModify()
        {
            using (var server = new TestServer())
            {
                var connection = Connected(server);
                Subscription subscription = connection.AddSubscription(TimeSpan.FromSeconds(30));
                // Changes the interval from 30 seconds to 100 ms; the subscription object reflects
                // the new interval after the call.
                connection.ModifySubscription(subscription, 100);
                Assert.Equal(100, subscription.PublishingInterval);

                Assert.True(ChangeReachesItemHandle(subscription, server, 8.0));

                connection.RemoveSubscription(subscription);
                // Removing the only subscription leaves the session with none.
                Assert.Empty(connection.Session.Subscriptions);
            }
        }
    }
}

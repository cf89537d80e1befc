/*
 * xUnit tests that run OpcUaServerConnection against a TestServer, each test opening its own
 * server and connection in using blocks so nothing carries over between tests. Configuration
 * entries given to the constructor set the connection's properties and build its Items collection.
 * Startup then connects, resolves, reads and subscribes the items, while Connect only opens the
 * session. The tests cover browsing, single and batch reads and writes, adding and removing items
 * and subscriptions while connected, refused operations reported as OpcUaOperationFailedException
 * with the status name in the message, reconnection after a server restart, and the Shutdown and
 * Dispose lifecycle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CYVIVEX.Interface.Module.OPCUA.Configuration;
using CYVIVEX.Interface.Module.OPCUA.Designers;
using Opc.Ua;
using Xunit;

namespace CYVIVEX.Interface.Module.OPCUA.Tests
{
    /// <summary>OpcUaServerConnection against the stand-in server.</summary>
    public class ConnectionTests
    {
        /// <summary>
        /// Only the constructor runs, with no Startup, so every property and item checked here
        /// comes from the entries alone; nothing listens at the configured URL and nothing needs
        /// to.
        /// </summary>
        [Fact]
        public void ConfigurationEntriesSetTheConnection()
        {
            // The list mixes session, security and identity entries with four variable entries;
            // the items keep the order of those variable entries, so indexes 0 to 3 below follow
            // them.
            using (var connection = new OpcUaServerConnection(new List<IOpcUaConfigurationEntry>
            {
                new OpcUaSessionUrl { Value = "opc.tcp://localhost:4840" },
                new OpcUaSessionName { Value = "Session1" },
                new OpcUaApplicationName { Value = "App" },
                new OpcUaOperationTimeout { Value = TimeSpan.FromSeconds(7) },
                new OpcUaUseBinaryEncoding { Value = false },
                new OpcUaCertificateStoreType { Value = "Directory" },
                new OpcUaCertificateStorePath { Value = "/certs" },
                new OpcUaCertificateSubject { Value = "CN=Client" },
                new OpcUaSecurityPolicy { Value = OpcUaSecurityPolicyType.Basic256 },
                new OpcUaMessageSecurity { Value = OpcUaMessageSecurityMode.Sign },
                new OpcUaTransportProfile { Value = OpcUaTransportProfileType.WsHttpBinaryTransport },
                new OpcUaPasswordIdentity { Username = "user", Password = "secret" },
                TestServer.Variable(TestServer.MeasurementPath + "[2]", typeof(OpcUaAnalogItem)),
                new OpcUaVariableConfiguration { NodeID = new NodeId("ns=2;s=TestData.Valve"), Type = typeof(OpcUaTwoStateDiscreteItem) },
                TestServer.Variable("2:TestData/2:Mode", typeof(OpcUaMultiStateDiscreteItem)),
                TestServer.Variable("2:TestData/2:Other", typeof(string))
            }))
            {
                Assert.Equal("opc.tcp://localhost:4840", connection.Url);
                Assert.Equal("Session1", connection.SessionName);
                Assert.Equal("App", connection.ApplicationName);
                // No entry gives an ApplicationUri, so the connection is expected to supply a
                // fixed default value.
                Assert.Equal("http://localhost/Fentalin/CYVIVEX/OPCUA", connection.ApplicationUri);
                Assert.Equal(TimeSpan.FromSeconds(7), connection.OperationTimeout);
                Assert.False(connection.UseBinaryEncoding);
                Assert.Equal("/certs", connection.CertificateStorePath);
                // The enum value Basic256 is expected to become the standard OPC UA security
                // policy URI, not the enum name.
                Assert.Equal("http://opcfoundation.org/UA/SecurityPolicy#Basic256", connection.SecurityPolicyUri);
                Assert.Equal(MessageSecurityMode.Sign, connection.MessageSecurity);
                // Likewise, WsHttpBinaryTransport is expected to become the wsbinary transport
                // profile URI.
                Assert.Equal("http://opcfoundation.org/UA/profiles/transport/wsbinary", connection.TransportProfileUri);
                // The password entry must produce a user identity; its contents are not compared.
                Assert.NotNull(connection.UserIdentity);

                // Four items, one for each variable entry; the session, security and identity
                // entries add none.
                Assert.Equal(4, connection.Items.Count);
                // An item is found by its configured path including the "[2]" suffix, and the Type
                // in its entry decides the item class.
                Assert.IsType<OpcUaAnalogItem>(connection.Items[TestServer.MeasurementPath + "[2]"]);
                // The "[2]" suffix becomes an IndexRange of 2 on the item.
                Assert.Equal(new OpcUaIndexRange(2), connection.Items[0].IndexRange);
                Assert.IsType<OpcUaTwoStateDiscreteItem>(connection.Items[1]);
                // An entry given by NodeID counts as Valid at once, with no server; the
                // connect-only test shows a path entry stays invalid until Startup resolves it.
                Assert.True(connection.Items[1].Valid);
                Assert.IsType<OpcUaMultiStateDiscreteItem>(connection.Items[2]);
                // typeof(string) is not an item class, so that entry yields a plain OpcUaVariable.
                Assert.IsType<OpcUaVariable>(connection.Items[3]);
            }
        }

        [Fact]
        public void StartupResolvesReadsAndSubscribesTheConfiguredVariables()
        {
            using (var server = new TestServer())
            {
                // A level without the optional InstrumentRange, and subscriptions by index range and by node id.
                var level = server.Server.AddVariable(new NodeId("ns=2;s=TestData"), "2:Level", 3.5);
                // Level gets EURange and EngineeringUnits but no InstrumentRange, so the item's
                // InstrumentRange must stay null after Startup.
                server.Server.AddProperty(level, "EURange", new ExtensionObject(new Opc.Ua.Range { Low = 0, High = 10 }));
                server.Server.AddProperty(level, "EngineeringUnits", new ExtensionObject(new EUInformation("m", "metre", "http://www.opcfoundation.org/UA/units/un/cefact")));
                // IndexRange is set after the entry is built, so the path stays ".../2:Counters"
                // and the item's key gains the suffix: "2:TestData/2:Counters[1]".
                var counterConfig = TestServer.Variable("2:TestData/2:Counters", subscribe: true);
                counterConfig.IndexRange = new OpcUaIndexRange(1);
                // Five entries, three of them subscribed (measurement, valve, counters); Mode and
                // Level are only read at Startup.
                using (var connection = new OpcUaServerConnection(server.Configuration(
                    TestServer.Variable(TestServer.MeasurementPath, typeof(OpcUaAnalogItem), subscribe: true),
                    new OpcUaVariableConfiguration { NodeID = server.Valve, Type = typeof(OpcUaTwoStateDiscreteItem), Subscribe = true, PublishingInterval = TimeSpan.FromMilliseconds(100) },
                    TestServer.Variable("2:TestData/2:Mode", typeof(OpcUaMultiStateDiscreteItem)),
                    TestServer.Variable("2:TestData/2:Level", typeof(OpcUaAnalogItem)),
                    counterConfig)))
                {
                    // Startup must resolve each path, read each value with its properties, and
                    // create the subscription before the assertions below.
                    connection.Startup();

                    var measurement = (OpcUaAnalogItem)connection.Items[TestServer.MeasurementPath];
                    // Value, quality, data type, display name, units, both ranges, definition and
                    // precision all come from the measurement node and its properties on the
                    // server.
                    Assert.Equal(21.5, measurement.Value);
                    Assert.Equal(OpcUaQuality.Good, measurement.Quality);
                    Assert.Equal("Double", measurement.DataType);
                    Assert.Equal("Measurement", measurement.DisplayName);
                    Assert.Equal("°C", measurement.EngineeringUnits.DisplayName);
                    Assert.Equal(100, measurement.EngineeringUnitsRange.High);
                    Assert.Equal(-50, measurement.InstrumentRange.Low);
                    Assert.Equal("Flow at FC1001", measurement.Definition);
                    Assert.Equal(0.1, measurement.ValuePrecision);
                    // An item configured by NodeId is keyed by its string identifier
                    // "TestData.Valve", not by a browse path.
                    var valve = connection.Items["TestData.Valve"];
                    // ToString of a two-state or multi-state item gives the state text for its
                    // value, not the raw value.
                    Assert.Equal("Open", valve.ToString());
                    Assert.Equal("Manual", connection.Items["2:TestData/2:Mode"].ToString());
                    var levelItem = (OpcUaAnalogItem)connection.Items["2:TestData/2:Level"];
                    Assert.Equal(3.5, levelItem.Value);
                    Assert.Equal("m", levelItem.EngineeringUnits.DisplayName);
                    Assert.Equal(10, levelItem.EngineeringUnitsRange.High);
                    Assert.Null(levelItem.InstrumentRange);

                    // Only one subscription, even though the valve entry asks for 100 ms and the
                    // others use the default interval.
                    var subscription = Assert.Single(connection.Subscriptions);
                    var counter = connection.Items["2:TestData/2:Counters[1]"];
                    Assert.Equal(3, subscription.Items.Count);
                    Assert.Contains(measurement, subscription.Items);
                    Assert.Contains(valve, subscription.Items);
                    Assert.Contains(counter, subscription.Items);
                    // The event is set only when 30.0 arrives, so the first notification, carrying
                    // the startup value, does not release the wait.
                    var changed = new ManualResetEventSlim();
                    measurement.ValueChanged += (sender, e) => { if (Equals(e.Variable.Value, 30.0)) changed.Set(); };
                    server.Server.SetValue(server.Measurement, 30.0);
                    server.Server.SetValue(server.Valve, false);
                    // Only element 1 changes, from 20 to 55; the counter item has IndexRange 1, so
                    // it must come to 55.
                    server.Server.SetValue(server.Counters, new[] { 10, 55, 30, 40 });
                    // Five seconds for the measurement's ValueChanged event to report the new
                    // value.
                    Assert.True(changed.Wait(5000));
                    // The valve and counter notifications may arrive later than the measurement's,
                    // so both are polled until they match or five seconds pass.
                    Assert.True(TestServer.WaitFor(() => Equals(valve.Value, false) && Equals(counter.Value, 55), 5000));
                }
            }
        }

        [Fact]
        public void ConnectOnlyOpensTheSessionAndRefusesASecondConnect()
        {
            using (var server = new TestServer())
            using (var connection = new OpcUaServerConnection(server.Configuration(TestServer.Variable(TestServer.MeasurementPath))))
            {
                // Connect opens the session only, with no resolving, reading or subscribing.
                connection.Connect();

                // The path item is not resolved by Connect, so it stays invalid.
                Assert.False(connection.Items[0].Valid);
                // Browsing needs only the open session: the first root is Objects.
                Assert.Equal("Objects", connection.Browse(null).First().DisplayName);
                // Startup after Connect is refused with InvalidOperationException, as a second
                // connect.
                Assert.Throws<InvalidOperationException>(() => connection.Startup());
            }

            // without configuration entries, the properties set at runtime connect
            using (var server = new TestServer())
            using (var connection = new OpcUaServerConnection { Url = server.Url, ClientCertificate = TestServer.Certificate })
            {
                // With no entries, the Url and ClientCertificate properties set at runtime are
                // enough to connect and browse.
                connection.Connect();
                Assert.Equal("Objects", connection.Browse(null).First().DisplayName);
            }
        }

        [Fact]
        public void StartupFailsWithoutServerCertificateOrAcceptedIdentityOrMode()
        {
            using (var server = new TestServer())
            {
                // The server accepts this user, so a configuration without identity or with a
                // wrong password must be rejected below.
                server.Server.AddUser("operator", "secret");

                // The first entry of the copied configuration is replaced by a URL on port 1,
                // where no server answers.
                var noServer = new List<IOpcUaConfigurationEntry>(server.Configuration()) { new OpcUaPasswordIdentity { Username = "operator", Password = "secret" } };
                noServer[0] = new OpcUaSessionUrl { Value = "opc.tcp://localhost:1/none" };
                // The stack's exception is passed on, for its status code and the designer's details.
                var refused = AssertStartupFails(noServer, StatusCodes.BadNotConnected);
                // The inner exception carries the same BadNotConnected status code.
                Assert.Equal(StatusCodes.BadNotConnected, Assert.IsType<ServiceResultException>(refused.InnerException).StatusCode);

                // Only a URL, with no certificate entries, so no client certificate can be found;
                // a null status code skips the status-name check.
                var noCertificate = new List<IOpcUaConfigurationEntry> { new OpcUaSessionUrl { Value = server.Url } };
                var e = AssertStartupFails(noCertificate, null);
                Assert.Contains("Could not find certificate", e.Message);

                // A wrong password and, on the next line, no identity at all both give
                // BadIdentityTokenRejected.
                AssertStartupFails(server.Configuration(new OpcUaPasswordIdentity { Username = "operator", Password = "wrong" }), StatusCodes.BadIdentityTokenRejected);
                AssertStartupFails(server.Configuration(), StatusCodes.BadIdentityTokenRejected);
                // Sign with Basic256Sha256 is not offered by the server yet, so the security mode
                // is rejected.
                AssertStartupFails(server.Configuration(
                    new OpcUaPasswordIdentity { Username = "operator", Password = "secret" },
                    new OpcUaMessageSecurity { Value = OpcUaMessageSecurityMode.Sign },
                    new OpcUaSecurityPolicy { Value = OpcUaSecurityPolicyType.Basic256Sha256 }), StatusCodes.BadSecurityModeRejected);

                // Once an endpoint with that mode and policy exists, the same configuration
                // starts.
                server.Server.AddEndpoint(MessageSecurityMode.Sign, "http://opcfoundation.org/UA/SecurityPolicy#Basic256Sha256");
                using (var connection = new OpcUaServerConnection(server.Configuration(
                    new OpcUaPasswordIdentity { Username = "operator", Password = "secret" },
                    new OpcUaMessageSecurity { Value = OpcUaMessageSecurityMode.Sign },
                    new OpcUaSecurityPolicy { Value = OpcUaSecurityPolicyType.Basic256Sha256 })))
                {
                    connection.Startup();
                }
            }
        }

        /// <summary>
        /// Startup must fail twice in a row, which shows a failed attempt leaves the connection
        /// able to try again; the first exception is returned for further checks.
        /// </summary>
        static OpcUaOperationFailedException AssertStartupFails(List<IOpcUaConfigurationEntry> configuration, uint? statusCode)
        {
            using (var connection = new OpcUaServerConnection(configuration))
            {
                var e = Assert.Throws<OpcUaOperationFailedException>(() => connection.Startup());
                // When a status code is given, its name must appear in the message, as
                // StatusCodes.GetName spells it.
                if (statusCode.HasValue)
                    Assert.Contains(StatusCodes.GetName(statusCode.Value), e.Message);
                // A failed connect leaves no connection behind, so it can be tried again.
                Assert.Throws<OpcUaOperationFailedException>(() => connection.Startup());
                // The exception is still usable after the connection is disposed.
                return e;
            }
        }

        [Fact]
        public void CertificateIsFoundByItsSubjectInADirectoryStore()
        {
            // The client certificate comes from the server's directory store, found by its
            // subject.
            using (var server = new TestServer())
            using (var connection = new OpcUaServerConnection(new List<IOpcUaConfigurationEntry>
            {
                new OpcUaSessionUrl { Value = server.Url },
                new OpcUaCertificateStoreType { Value = "Directory" },
                new OpcUaCertificateStorePath { Value = server.CertificateStore },
                new OpcUaCertificateSubject { Value = "CYVIVEX Test Client" },
                TestServer.Variable(TestServer.MeasurementPath)
            }))
            {
                // Startup succeeds only if the certificate was found, and the read value 21.5
                // shows the session works.
                connection.Startup();
                Assert.Equal(21.5, connection.Items[0].Value);
            }
        }

        [Fact]
        public void BrowseWalksTheAddressSpaceAsTheDesignerTreeDoes()
        {
            using (var server = new TestServer())
            using (var connection = new OpcUaServerConnection(server.Configuration()))
            {
                connection.Connect();

                List<OpcUaNode> roots = connection.Browse(null);
                // The roots come back in server order, compared by BrowseName.
                Assert.Equal(new[] { "Objects", "Types", "Views" }, roots.Select(n => n.BrowseName));
                // Children of Objects, compared by DisplayName.
                Assert.Equal(new[] { "Server", "TestData" }, connection.Browse(roots[0]).Select(n => n.DisplayName));

                // NodeViewModel browses through the connection, as the designer tree does;
                // TestData is picked from the children of Objects.
                var testData = new NodeViewModel(roots[0], connection).ChildNodes.Single(n => n.UANode.BrowseName == "TestData");
                Assert.Equal("TestData", testData.UANode.ToString());
                // The first child is skipped; the rest must come in server order and print as
                // their names.
                Assert.Equal(new[] { "Valve", "Mode", "Counters", "ReadOnly" }, testData.ChildNodes.Skip(1).Select(n => n.UANode.ToString()));
                // Browsing an unknown node is refused with OpcUaOperationFailedException.
                Assert.Throws<OpcUaOperationFailedException>(() => connection.Browse(new OpcUaNode { NodeId = new NodeId("ns=2;s=Missing") }));
            }
        }

        [Fact]
        public void ReadGivesElementsByIndexRangeAndQualityAndRefusesInvalidVariables()
        {
            using (var server = new TestServer())
            using (var connection = new OpcUaServerConnection(server.Configuration(
                TestServer.Variable("2:TestData/2:Counters[2]"),
                TestServer.Variable("2:TestData/2:ReadOnly", typeof(OpcUaAnalogItem)),
                TestServer.Variable("2:TestData/2:Missing"))))
            {
                // Startup reads each item, including the unresolvable Missing path, without
                // throwing.
                connection.Startup();

                var counter = connection.Items["2:TestData/2:Counters[2]"];
                // Index 2 of the initial counters {10, 20, 30, 40} is 30, while ValueRank still
                // reports the node's rank of 1.
                Assert.Equal(30, counter.Value);
                Assert.Equal(1, counter.ValueRank);
                var readOnly = connection.Items["2:TestData/2:ReadOnly"];
                // The ReadOnly node grants CurrentRead and nothing else, and a read fills in the
                // server timestamp.
                Assert.Equal(AccessLevels.CurrentRead, readOnly.AccessLevel);
                Assert.NotNull(readOnly.ServerTimeStamp);
                // an analog item without engineering units
                Assert.Equal("1 ", readOnly.ToString());

                // A path that does not resolve leaves the item invalid with Unknown quality.
                var missing = connection.Items["2:TestData/2:Missing"];
                Assert.False(missing.Valid);
                Assert.Equal(OpcUaQuality.Unknown, missing.Quality);
                // Reading an invalid item is refused with OpcUaInvalidItemException.
                Assert.Throws<OpcUaInvalidItemException>(() => connection.ReadVariable(missing));

                // A node removed after Startup does not make ReadVariable throw; the item gets Bad
                // quality and the status name instead.
                server.Server.RemoveNode(server.ReadOnly);
                connection.ReadVariable(readOnly);
                Assert.Equal(OpcUaQuality.Bad, readOnly.Quality);
                Assert.Equal("BadNodeIdUnknown", readOnly.Status);
            }
        }

        [Fact]
        public void WriteSendsValueStatusTimestampElementsAndStateTexts()
        {
            using (var server = new TestServer())
            {
                // The string node is added before the connection is built, so its path resolves at
                // Startup.
                var batch = server.Server.AddVariable(new NodeId("ns=2;s=TestData"), "2:Batch", "IPA-0425");
                using (var connection = new OpcUaServerConnection(server.Configuration(
                    TestServer.Variable(TestServer.MeasurementPath, typeof(OpcUaAnalogItem)),
                    TestServer.Variable("2:TestData/2:Counters[1]"),
                    TestServer.Variable("2:TestData/2:Valve", typeof(OpcUaTwoStateDiscreteItem)),
                    TestServer.Variable("2:TestData/2:Mode", typeof(OpcUaMultiStateDiscreteItem)),
                    TestServer.Variable("2:TestData/2:Batch"))))
                {
                    connection.Startup();
                    // A fixed UTC source timestamp, so the written one can be compared exactly.
                    var sourceTime = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
                    var measurement = connection.Items[0];
                    measurement.Value = 42.0;
                    measurement.StatusCode = StatusCodes.Uncertain;
                    measurement.SourceTimeStamp = sourceTime;
                    // Value, status code and source timestamp are all written together.
                    connection.WriteVariable(measurement);

                    DataValue written = server.Server.GetValue(server.Measurement);
                    Assert.Equal(42.0, written.Value);
                    Assert.Equal(StatusCodes.Uncertain, written.StatusCode.Code);
                    Assert.Equal(sourceTime, written.SourceTimestamp);

                    // Only element 1 is written: {10, 20, 30, 40} becomes {10, 99, 30, 40}.
                    connection.Items[1].Value = 99;
                    connection.WriteVariable(connection.Items[1]);
                    Assert.Equal(new[] { 10, 99, 30, 40 }, server.Server.GetValue(server.Counters).Value);

                    var valve = (OpcUaTwoStateDiscreteItem)connection.Items[2];
                    // The changed TrueState text is written to the TrueState property node along
                    // with the value false.
                    valve.TrueState = "Auf";
                    valve.Value = false;
                    connection.WriteVariable(valve);
                    Assert.Equal(false, server.Server.GetValue(server.Valve).Value);
                    Assert.Equal(new LocalizedText("Auf"), server.Server.GetValue(new NodeId("ns=2;s=TestData.Valve.TrueState")).Value);

                    var mode = (OpcUaMultiStateDiscreteItem)connection.Items[3];
                    // The new texts are written to the Mode.EnumStrings node as localized texts.
                    mode.EnumStrings = new[] { "Stop", "Hand", "Auto" };
                    connection.WriteVariable(mode);
                    Assert.Equal(new[] { "Stop", "Hand", "Auto" }, ((LocalizedText[])server.Server.GetValue(new NodeId("ns=2;s=TestData.Mode.EnumStrings")).Value).Select(t => t.Text));

                    // texts not changed locally are not written back over the server's
                    var falseState = new NodeId("ns=2;s=TestData.Valve.FalseState");
                    // The server's texts change after the last write; since the local texts have
                    // not changed, the next writes must leave the server's texts as they are.
                    server.Server.SetValue(falseState, new LocalizedText("Zu"));
                    server.Server.SetValue(new NodeId("ns=2;s=TestData.Mode.EnumStrings"), new[] { new LocalizedText("Aus") });
                    connection.WriteVariable(valve);
                    connection.WriteVariable(mode);
                    Assert.Equal(new LocalizedText("Zu"), server.Server.GetValue(falseState).Value);
                    Assert.Equal(new[] { new LocalizedText("Aus") }, server.Server.GetValue(new NodeId("ns=2;s=TestData.Mode.EnumStrings")).Value);

                    var batchItem = connection.Items[4];
                    // The string value was read at Startup and can be written back.
                    Assert.Equal("IPA-0425", batchItem.Value);
                    batchItem.Value = "STOUT-0611";
                    connection.WriteVariable(batchItem);
                    Assert.Equal("STOUT-0611", server.Server.GetValue(batch).Value);
                }
            }
        }

        [Fact]
        public void WriteTheServerRefusesFails()
        {
            using (var server = new TestServer())
            using (var connection = new OpcUaServerConnection(server.Configuration(
                TestServer.Variable(TestServer.MeasurementPath),
                TestServer.Variable("2:TestData/2:ReadOnly"))))
            {
                connection.Startup();

                // A string written to the double node gives BadTypeMismatch.
                connection.Items[0].Value = "not a number";
                var mismatch = Assert.Throws<OpcUaOperationFailedException>(() => connection.WriteVariable(connection.Items[0]));
                Assert.Contains("BadTypeMismatch", mismatch.Message);

                // The ReadOnly node gives BadNotWritable.
                connection.Items[1].Value = 2.0;
                var notWritable = Assert.Throws<OpcUaOperationFailedException>(() => connection.WriteVariable(connection.Items[1]));
                Assert.Contains("BadNotWritable", notWritable.Message);
                // The measurement still holds 21.5, so the refused write changed nothing.
                Assert.Equal(21.5, server.Server.GetValue(server.Measurement).Value);
            }
        }

        [Fact]
        public void SeveralVariablesAreReadAndWrittenAtOnce()
        {
            using (var server = new TestServer())
            using (var connection = new OpcUaServerConnection(server.Configuration(
                TestServer.Variable(TestServer.MeasurementPath),
                TestServer.Variable("2:TestData/2:Valve"),
                TestServer.Variable("2:TestData/2:Missing"))))
            {
                // The items include the unresolvable Missing path.
                connection.Startup();
                connection.Items[0].Value = 1.5;
                connection.Items[1].Value = false;
                // The batch write covers the whole collection, including the invalid item, without
                // throwing, unlike ReadVariable on a single invalid item.
                connection.WriteVariables(connection.Items);
                Assert.Equal(1.5, server.Server.GetValue(server.Measurement).Value);
                Assert.Equal(false, server.Server.GetValue(server.Valve).Value);

                server.Server.SetValue(server.Measurement, 2.5);
                server.Server.SetValue(server.Valve, true);
                // The batch read brings back both server changes.
                connection.ReadVariables(connection.Items);
                Assert.Equal(2.5, connection.Items[0].Value);
                Assert.Equal(true, connection.Items[1].Value);
            }
        }

        [Fact]
        public void VariablesAreAddedAndRemovedWhileConnected()
        {
            using (var server = new TestServer())
            using (var connection = new OpcUaServerConnection(server.Configuration(TestServer.Variable(TestServer.MeasurementPath, subscribe: true))))
            {
                connection.Startup();
                var measurement = connection.Items[0];
                var subscription = connection.Subscriptions.Single();

                // Adding by path while connected resolves and reads the item at once.
                connection.Items.Add("2:TestData/2:Valve");
                Assert.Equal(true, connection.Items["2:TestData/2:Valve"].Value);
                // Adding by NodeId works the same way and appends at index 2.
                connection.Items.Add(new OpcUaVariable(new NodeId("ns=2;s=TestData.Counters")));
                Assert.Equal(new[] { 10, 20, 30, 40 }, connection.Items[2].Value);

                var mode = new OpcUaMultiStateDiscreteItem("2:TestData/2:Mode");
                // RegisterVariable resolves the item and places it in the existing subscription,
                // even with a 100 ms interval of its own.
                connection.RegisterVariable(mode, TimeSpan.FromMilliseconds(100));
                Assert.True(mode.Valid);
                Assert.Contains(mode, subscription.Items);
                Assert.True(TestServer.WaitFor(() => Equals(mode.Value, 1), 5000));

                // Removing an item also removes it from the subscription.
                connection.Items.Remove(measurement);
                Assert.False(connection.Items.Contains(measurement));
                Assert.DoesNotContain(measurement, subscription.Items);

                // Clearing the items empties the subscription as well.
                connection.Items.Clear();
                Assert.Equal(0, connection.Items.Count);
                Assert.Equal(0, subscription.Items.Count);
            }
        }

        [Fact]
        public void SubscriptionsChangeIntervalAndNameAndAreRemoved()
        {
            using (var server = new TestServer())
            using (var connection = new OpcUaServerConnection(server.Configuration(
                TestServer.Variable(TestServer.MeasurementPath),
                TestServer.Variable("2:TestData/2:Valve"))))
            {
                connection.Startup();
                var measurement = connection.Items[0];
                // The subscription starts at ten seconds and is shortened to 100 ms below, so the
                // change is delivered well within the five-second wait.
                var subscription = connection.AddSubscription(TimeSpan.FromSeconds(10));
                subscription.Items.Add(measurement);

                subscription.PublishingInterval = TimeSpan.FromMilliseconds(100);
                subscription.DisplayName = "Fast";
                Assert.Equal(TimeSpan.FromMilliseconds(100), subscription.PublishingInterval);
                Assert.Equal("Fast", subscription.DisplayName);
                server.Server.SetValue(server.Measurement, 5.0);
                Assert.True(TestServer.WaitFor(() => Equals(measurement.Value, 5.0), 5000));

                // With the valve node gone, adding its item to the subscription is refused.
                server.Server.RemoveNode(server.Valve);
                var valve = connection.Items[1];
                Assert.Throws<OpcUaOperationFailedException>(() => subscription.Items.Add(valve));
                subscription.Items.Clear();

                // the refused item is not created with a later item once the node is back
                server.Server.AddVariable(new NodeId("ns=2;s=TestData"), "2:Valve", false);
                // The measurement is re-added after the valve node comes back with the value
                // false.
                server.Server.SetValue(server.Measurement, 6.0);
                subscription.Items.Add(measurement);
                Assert.True(TestServer.WaitFor(() => Equals(measurement.Value, 6.0), 5000));
                // The pause gives a wrongly created valve item time to report; the valve keeps
                // true, its value from Startup, so it was not monitored.
                Thread.Sleep(300);
                Assert.Equal(true, valve.Value);

                // Remove deletes the subscription from the connection's list.
                subscription.Remove();
                Assert.Empty(connection.Subscriptions);
            }
        }

        [Fact]
        public void WatchdogReconnectsAfterTheServerCameBackAndSubscriptionsGoOn()
        {
            using (var server = new TestServer())
            using (var connection = new OpcUaServerConnection(server.Configuration(TestServer.Variable(TestServer.MeasurementPath, subscribe: true))))
            {
                connection.Startup();
                var measurement = connection.Items[0];

                // Restarting the server ends the session; the new value is set only after the
                // restart.
                server.Server.Stop();
                server.Server.Start();
                server.Server.SetValue(server.Measurement, 77.0);

                // Twenty seconds for the watchdog to reconnect and resume the subscription.
                Assert.True(TestServer.WaitFor(() => Equals(measurement.Value, 77.0), 20000));
                // Still one subscription, with its default name "Subscription", after the
                // reconnect.
                Assert.Equal("Subscription", Assert.Single(connection.Subscriptions).DisplayName);

                // Removing it after the reconnect stops its updates.
                connection.Items.Remove(measurement);
                server.Server.SetValue(server.Measurement, 78.0);
                // The pause gives time for an update that must not arrive, so the value stays
                // 77.0.
                Thread.Sleep(1000);
                Assert.Equal(77.0, measurement.Value);
            }
        }

        [Fact]
        public void ShutdownClosesAndDisposeEndsTheConnection()
        {
            using (var server = new TestServer())
            {
                var connection = new OpcUaServerConnection(server.Configuration(TestServer.Variable(TestServer.MeasurementPath, subscribe: true)));
                // Shutdown without a running connection is refused with InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => connection.Shutdown());

                connection.Startup();
                // Shutdown removes the subscriptions, and Startup may run again afterwards.
                connection.Shutdown();
                Assert.Empty(connection.Subscriptions);
                connection.Startup();

                // After Dispose, both browsing and Startup throw ObjectDisposedException.
                connection.Dispose();
                Assert.Throws<ObjectDisposedException>(() => connection.Browse(null));
                Assert.Throws<ObjectDisposedException>(() => connection.Startup());
            }
        }
    }
}

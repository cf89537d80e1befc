using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CYVIVEX.Interface.Module.OPCUA.Configuration;
using CYVIVEX.Interface.Module.OPCUA.Designers;
using Opc.Ua;
using Xunit;

namespace CYVIVEX.Interface.Module.OPCUA.Tests
{
    /// <summary>Jobs 1 to 10: OpcUaServerConnection against the stand-in server.</summary>
    public class ConnectionTests
    {
        [Fact]
        public void ConfigurationEntriesSetTheConnection()
        {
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
                Assert.Equal("http://localhost/Fentalin/CYVIVEX/OPCUA", connection.ApplicationUri);
                Assert.Equal(TimeSpan.FromSeconds(7), connection.OperationTimeout);
                Assert.False(connection.UseBinaryEncoding);
                Assert.Equal("/certs", connection.CertificateStorePath);
                Assert.Equal("http://opcfoundation.org/UA/SecurityPolicy#Basic256", connection.SecurityPolicyUri);
                Assert.Equal(MessageSecurityMode.Sign, connection.MessageSecurity);
                Assert.Equal("http://opcfoundation.org/UA/profiles/transport/wsbinary", connection.TransportProfileUri);
                Assert.NotNull(connection.UserIdentity);

                Assert.Equal(4, connection.Items.Count);
                Assert.IsType<OpcUaAnalogItem>(connection.Items[TestServer.MeasurementPath + "[2]"]);
                Assert.Equal(new OpcUaIndexRange(2), connection.Items[0].IndexRange);
                Assert.IsType<OpcUaTwoStateDiscreteItem>(connection.Items[1]);
                Assert.True(connection.Items[1].Valid);
                Assert.IsType<OpcUaMultiStateDiscreteItem>(connection.Items[2]);
                Assert.IsType<OpcUaVariable>(connection.Items[3]);
            }
        }

        [Fact]
        public void StartupResolvesReadsAndSubscribesTheConfiguredVariables()
        {
            using (var server = new TestServer())
            using (var connection = new OpcUaServerConnection(server.Configuration(
                TestServer.Variable(TestServer.MeasurementPath, typeof(OpcUaAnalogItem), subscribe: true),
                TestServer.Variable("2:TestData/2:Valve", typeof(OpcUaTwoStateDiscreteItem)),
                TestServer.Variable("2:TestData/2:Mode", typeof(OpcUaMultiStateDiscreteItem)))))
            {
                connection.Startup();

                var measurement = (OpcUaAnalogItem)connection.Items[TestServer.MeasurementPath];
                Assert.Equal(21.5, measurement.Value);
                Assert.Equal(OpcUaQuality.Good, measurement.Quality);
                Assert.Equal("Double", measurement.DataType);
                Assert.Equal("Measurement", measurement.DisplayName);
                Assert.Equal("°C", measurement.EngineeringUnits.DisplayName);
                Assert.Equal(100, measurement.EngineeringUnitsRange.High);
                Assert.Equal(-50, measurement.InstrumentRange.Low);
                Assert.Equal("Flow at FC1001", measurement.Definition);
                Assert.Equal(0.1, measurement.ValuePrecision);
                Assert.Equal("Open", connection.Items["2:TestData/2:Valve"].ToString());
                Assert.Equal("Manual", connection.Items["2:TestData/2:Mode"].ToString());

                var subscription = Assert.Single(connection.Subscriptions);
                Assert.Contains(measurement, subscription.Items);
                var changed = new ManualResetEventSlim();
                measurement.ValueChanged += (sender, e) => { if (Equals(e.Variable.Value, 30.0)) changed.Set(); };
                server.Server.SetValue(server.Measurement, 30.0);
                Assert.True(changed.Wait(5000));
            }
        }
    }
}

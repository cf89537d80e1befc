/*
 * Builds a StandInServer on a port of its own, fills it with the nodes the tests use, and starts
 * it in the constructor, so a test can connect as soon as `new TestServer()` returns. The address
 * space is a TestData folder holding an analog Measurement with range, unit, definition and
 * precision properties, plus Valve, Mode, Counters and ReadOnly variables. All instances share one
 * lazily created self-signed client certificate. Configuration and Variable build connection
 * entries for this server. CertificateStore writes the certificate to disk only when first read,
 * and Dispose deletes that directory only if it was created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using CYVIVEX.Interface.Module.OPCUA.Configuration;
using Opc.Ua;
using Opc.Ua.StandIn;

namespace CYVIVEX.Interface.Module.OPCUA.Tests
{
    /// <summary>
    /// A running stand-in server with the nodes the tests use, at a URL of its own.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        /// <summary>
        /// Interlocked.Increment hands out the next port atomically, so the first server listens on
        /// 48401 and the next on 48402, and servers built in parallel never share a URL.
        /// </summary>
        static int _lastPort = 48400;
        /// <summary>
        /// Lazy uses its default thread-safe mode here, so the key pair is generated and the
        /// certificate built once per process, however many tests read Certificate.
        /// </summary>
        static readonly Lazy<X509Certificate2> _certificate = new Lazy<X509Certificate2>(() =>
        {
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=CYVIVEX Test Client", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // The validity window starts one day in the past, so the certificate is already
                // valid when it is made, and it ends one year from creation.
                return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            }
        });

        /// <summary>
        /// Each "2:" prefix matches the browse names given to AddFolder and AddVariable below, so
        /// this path leads to the Measurement node.
        /// </summary>
        public const string MeasurementPath = "/2:TestData/2:Static/2:FC1001/2:Measurement";

        public TestServer()
        {
            Url = "opc.tcp://localhost:" + Interlocked.Increment(ref _lastPort) + "/StandIn";
            Server = new StandInServer(Url);
            var testData = Server.AddFolder(ObjectIds.ObjectsFolder, "2:TestData");
            // The Static folder is created inline and serves only as the parent of FC1001.
            var fc1001 = Server.AddFolder(Server.AddFolder(testData, "2:Static"), "2:FC1001");

            // The initial value 21.5 is what the workflow tests expect to read back and copy.
            Measurement = Server.AddVariable(fc1001, "2:Measurement", 21.5);
            Server.AddProperty(Measurement, "EURange", new ExtensionObject(new Opc.Ua.Range { Low = 0, High = 100 }));
            // InstrumentRange (-50 to 150) is deliberately wider than EURange (0 to 100), so the
            // two properties can be told apart.
            Server.AddProperty(Measurement, "InstrumentRange", new ExtensionObject(new Opc.Ua.Range { Low = -50, High = 150 }));
            Server.AddProperty(Measurement, "EngineeringUnits", new ExtensionObject(new EUInformation("°C", "degree Celsius", "http://www.opcfoundation.org/UA/units/un/cefact") { UnitId = 4408652 }));
            Server.AddProperty(Measurement, "Definition", "Flow at FC1001");
            Server.AddProperty(Measurement, "ValuePrecision", 0.1);

            Valve = Server.AddVariable(testData, "2:Valve", true);
            // The state labels are given CurrentReadOrWrite access, so clients may write them as
            // well as read them.
            Server.AddProperty(Valve, "TrueState", new LocalizedText("Open"), AccessLevels.CurrentReadOrWrite);
            Server.AddProperty(Valve, "FalseState", new LocalizedText("Closed"), AccessLevels.CurrentReadOrWrite);

            Mode = Server.AddVariable(testData, "2:Mode", 1);
            // Mode starts at 1, which indexes "Manual" in this array (0 is "Off", 2 is "Auto").
            Server.AddProperty(Mode, "EnumStrings", new[] { new LocalizedText("Off"), new LocalizedText("Manual"), new LocalizedText("Auto") }, AccessLevels.CurrentReadOrWrite);

            Counters = Server.AddVariable(testData, "2:Counters", new[] { 10, 20, 30, 40 });
            // Unlike the other variables, this node gets only CurrentRead access.
            ReadOnly = Server.AddVariable(testData, "2:ReadOnly", 1.0, BuiltInType.Null, AccessLevels.CurrentRead);
            // Start is called last, after every node and property has been added.
            Server.Start();
        }

        public string Url { get; private set; }
        public StandInServer Server { get; private set; }
        public NodeId Measurement { get; private set; }
        public NodeId Valve { get; private set; }
        public NodeId Mode { get; private set; }
        public NodeId Counters { get; private set; }
        public NodeId ReadOnly { get; private set; }

        /// <summary>A client certificate the tests give the connection.</summary>
        public static X509Certificate2 Certificate
        {
            get { return _certificate.Value; }
        }

        /// <summary>
        /// A "Directory" certificate store holding the client certificate; it goes with the server.
        /// </summary>
        public string CertificateStore
        {
            get
            {
                if (_certificateStore == null)
                {
                    // A new Guid in the directory name gives each server instance its own store
                    // under the temp path.
                    _certificateStore = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cyvivex-certs-" + Guid.NewGuid())).FullName;
                    // Exporting as X509ContentType.Cert writes the DER-encoded public certificate
                    // only, without the private key.
                    File.WriteAllBytes(Path.Combine(_certificateStore, "client.der"), Certificate.Export(X509ContentType.Cert));
                }
                return _certificateStore;
            }
        }

        string _certificateStore;

        /// <summary>The entries to reach this server with the test certificate, and the given ones.</summary>
        public List<IOpcUaConfigurationEntry> Configuration(params IOpcUaConfigurationEntry[] entries)
        {
            // The three entries that reach this server always come first, and the caller's entries
            // are appended after them in the order given.
            var configuration = new List<IOpcUaConfigurationEntry>
            {
                new OpcUaSessionUrl { Value = Url },
                new OpcUaClientCertificate { Value = Certificate },
                new OpcUaTransportProfile { Value = OpcUaTransportProfileType.UaTcpTransport }
            };
            configuration.AddRange(entries);
            return configuration;
        }

        public static OpcUaVariableConfiguration Variable(string browsePath, Type type = null, bool subscribe = false)
        {
            // If type is null it falls back to OpcUaVariable, and the publishing interval is
            // always 100 ms whatever the caller asks for.
            return new OpcUaVariableConfiguration
            {
                BrowsePath = browsePath,
                Type = type ?? typeof(OpcUaVariable),
                Subscribe = subscribe,
                PublishingInterval = TimeSpan.FromMilliseconds(100)
            };
        }

        /// <summary>Waits until the condition holds, for at most the timeout.</summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMilliseconds = 10000)
        {
            // SpinWait.SpinUntil returns false once the timeout passes. The 20 ms sleep between
            // checks keeps this from busy-spinning, so the default 10000 ms timeout allows roughly
            // 500 checks.
            return SpinWait.SpinUntil(() =>
            {
                if (condition()) return true;
                Thread.Sleep(20);
                return false;
            }, timeoutMilliseconds);
        }

        public void Dispose()
        {
            // The server is disposed before the certificate directory is removed, and the delete
            // is recursive so it also takes client.der.
            Server.Dispose();
            if (_certificateStore != null)
                Directory.Delete(_certificateStore, true);
        }
    }
}

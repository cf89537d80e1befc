/*
 * Integration tests that load and run the module's plug-ins the way the platform's hosts do. They
 * cover discovery through MEF and the export metadata, module initialization and its system
 * definitions, the generated runtime content classes, the live-value server against a running test
 * server, and the fallback wrappers. Platform builds each environment in a fixed order: it
 * initializes the module, adds the server and datapoint meta classes with their bases, and only
 * then applies the module's system definitions. Point and Host are small helpers on top of that.
 * The tests share nothing except the fixed class ids.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using CYVIVEX.Content;
using CYVIVEX.Injection;
using CYVIVEX.Interface.LiveValues;
using CYVIVEX.Interface.Module.OPCUA.Configuration;
using CYVIVEX.Kernel;
using CYVIVEX.LiveValues;
using CYVIVEX.OPCUA;
using CYVIVEX.Runtime;
using Xunit;

namespace CYVIVEX.Interface.Module.OPCUA.Tests
{
    /// <summary>The plug-ins as the platform's hosts load and run them.</summary>
    public class PlatformTests
    {
        /// <summary>
        /// Fixed ids for the two meta classes the tests create and for the transport-profile
        /// selective list fetched from the environment.
        /// </summary>
        static readonly Guid ServerClassUid = new Guid("E6C28658-A228-46B8-A2AD-96375D7E3A8D");
        static readonly Guid PointClassUid = new Guid("555463D1-B423-42DD-8117-F8F3254B6840");
        static readonly Guid TransportProfileListUid = new Guid("F44565A0-3764-455F-B655-AABD2304A445");

        /// <summary>
        /// An environment as the kernel sets it up: the platform's live-value meta classes, the
        /// module initialized and its system definitions applied.
        /// </summary>
        static CYVIVEXEnvironment Platform(OPCUAModule module, out MetaClass serverClass, out MetaClass pointClass, params string[] languages)
        {
            var environment = new CYVIVEXEnvironment(languages);
            module.Initialize(environment);
            serverClass = Derived(environment, "LIVEVALUE_SERVER", ServerClassUid, "OPC_SERVER");
            pointClass = Derived(environment, "LIVEVALUE_DATAPOINT", PointClassUid, "OPC_DATAPOINT");
            // Runs last, so the module's definitions can find both derived classes already in the
            // environment.
            environment.ApplySystemDefinitions(module.SystemDefinitionsProvider);
            return environment;
        }

        static MetaClass Derived(CYVIVEXEnvironment environment, string baseName, Guid uid, string name)
        {
            // Each base class gets a random id, so only the derived class's id and name are fixed.
            // The bases take the names of the platform's live-value classes.
            var baseClass = new MetaClass(Guid.NewGuid(), baseName);
            var metaClass = new MetaClass(uid, name, baseClass);
            // The base is added before the derived class that refers to it.
            environment.AddMetaClass(baseClass);
            environment.AddMetaClass(metaClass);
            return metaClass;
        }

        static OPC_DATAPOINT Point(CYVIVEXEnvironment environment, MetaClass pointClass, OPC_SERVER server, string name)
        {
            // The cast holds only because the system definitions map pointClass to the module's
            // datapoint runtime type. The name given here serves as the point's browse path or
            // label.
            var point = (OPC_DATAPOINT)environment.CreateContent(pointClass, name);
            point.REF_OPC_SERVER = server;
            return point;
        }

        /// <summary>The plug-in with the wrappers it hands its base, as the host gets them.</summary>
        class Host : OPCLiveValueServer
        {
            /// <summary>
            /// Exposes the protected factories so tests can inspect the server and datapoint
            /// wrappers that the base class builds from content.
            /// </summary>
            public IOPCServer Server(ContentClass content) { return (IOPCServer)CreateServerConfiguration(content); }
            public IOPCDataPointConfiguration Point(ContentClass content) { return (IOPCDataPointConfiguration)CreateDataPointConfigurationInstance(content); }
        }

        [Fact]
        public void MefFindsEveryPluginWithItsMetadata()
        {
            var assembly = typeof(OPCUAModule).Assembly;
            using var catalog = new AssemblyCatalog(assembly);
            using var container = new CompositionContainer(catalog);
            // Metadata is requested as a plain dictionary so each attribute can be checked by key.
            var exports = container.GetExports<ICyvivexPlugin, IDictionary<string, object>>().ToList();

            // Every type carrying an Export attribute must appear exactly once among the exports'
            // Type metadata; both sides are compared after sorting by full name.
            var exported = assembly.GetTypes().Where(t => t.IsDefined(typeof(ExportAttribute), false)).OrderBy(t => t.FullName);
            Assert.Equal(exported, exports.Select(e => (Type)e.Metadata["Type"]).OrderBy(t => t.FullName));
            // Ids must be distinct across all plug-ins: the count of distinct parsed ids must
            // equal the count of exports.
            Assert.Equal(exports.Count, exports.Select(e => Guid.Parse((string)e.Metadata["ID"])).Distinct().Count());
            foreach (var export in exports)
            {
                // Each export's instance must be of the type its metadata names, with a non-empty
                // name and description and version 1.
                Assert.IsType((Type)export.Metadata["Type"], export.Value);
                Assert.False(string.IsNullOrEmpty((string)export.Metadata["Name"]));
                Assert.False(string.IsNullOrEmpty((string)export.Metadata["Description"]));
                Assert.Equal(1, export.Metadata["Version"]);
            }
            var module = exports.Single(e => e.Value is OPCUAModule);
            Assert.Equal(OPCUAModule.ID, Guid.Parse((string)module.Metadata["ID"]));
            Assert.Equal("4.0.0.0", module.Metadata["MinimumKernelVersion"]);
            // Only the live-value server export is checked for a target application.
            var liveValueServer = exports.Single(e => e.Value is OPCLiveValueServer);
            Assert.Equal(TargetApplication.LiveValueService, liveValueServer.Metadata["TargetApplication"]);
        }

        [Fact]
        public void ModuleDefinesItsListRecordAndRuntimeTypes()
        {
            var module = new OPCUAModule();
            // Initialized is false until Platform calls Initialize, and afterwards the module
            // holds the environment it was given.
            Assert.False(module.Initialized());
            // Two languages are configured so the test can show that the module record's
            // description exists only at index 0.
            var environment = Platform(module, out var serverClass, out var pointClass, "en", "fr");
            Assert.True(module.Initialized());
            Assert.Same(environment, module.Environment);

            var list = Assert.IsType<SystemSelectiveList>(environment.GetObject(TransportProfileListUid));
            // The selective list maps each transport profile value's integer to its enum name,
            // covering every defined value.
            Assert.Equal(Enum.GetValues<OpcUaTransportProfileType>().ToDictionary(v => (int)v, v => v.ToString()), list.Entries);

            var record = environment.GetObject(OPCUAModule.ID);
            // The module record is stored under the module's own id, with the platform's module
            // meta class.
            Assert.Same(environment.GetSystemMetaClass(SystemObjects.SMC_Module), record.MetaClass);
            Assert.Equal(("OPCUA", "OPCUA"), (record.Name, record.Namespace));
            Assert.Equal("CYVIVEX OPC-UA Plugin. (C) Fentalin GmbH", record.GetInternationalDescription(0));
            Assert.Null(record.GetInternationalDescription(1));

            var provider = module.SystemDefinitionsProvider;
            Assert.Equal(OPCUAModule.ID, provider.ModuleID);
            // The provider gives runtime type names only for the two derived classes. Their bases
            // and null give null, so creating content of a base class falls back to plain
            // ContentClass.
            Assert.Equal(typeof(OPC_SERVER).FullName, provider.SystemRuntypeName(serverClass));
            Assert.Equal(typeof(OPC_DATAPOINT).FullName, provider.SystemRuntypeName(pointClass));
            Assert.Null(provider.SystemRuntypeName(serverClass.BaseMetaClass));
            Assert.Null(provider.SystemRuntypeName(null));
            Assert.IsType<ContentClass>(environment.CreateContent(pointClass.BaseMetaClass, "Other"));
            module.Terminate();
        }

        [Fact]
        public void RuntimeContentReadsAndWritesItsPropertiesAndLinks()
        {
            var environment = Platform(new OPCUAModule(), out var serverClass, out var pointClass);
            var server = Assert.IsType<OPC_SERVER>(environment.CreateContent(serverClass, "Plant"));
            var point = Assert.IsType<OPC_DATAPOINT>(environment.CreateContent(pointClass, "Flow"));
            // Properties of fresh content read as null or 0 until they are set.
            Assert.Equal((null, null, null, 0, 0), (server.CERTIFICATESTOREPATH, server.CERTIFICATESTORETYPE, server.CERTIFICATESUBJECT, server.TRANSPORTPROFILETYPE, server.OPCUA_MESSAGE_SECURITY_MODE));
            Assert.Null(point.NODE_ID);
            Assert.Null(point.Server);

            server.CERTIFICATESTOREPATH = "/certs";
            server.CERTIFICATESTORETYPE = "Directory";
            server.CERTIFICATESUBJECT = "CN=Client";
            server.TRANSPORTPROFILETYPE = 2;
            server.OPCUA_MESSAGE_SECURITY_MODE = 3;
            point.NODE_ID = "ns=2;s=TestData.Valve";
            point.REF_OPC_SERVER = server;

            Assert.Equal(("/certs", "Directory", "CN=Client", 2, 3), (server.CERTIFICATESTOREPATH, server.CERTIFICATESTORETYPE, server.CERTIFICATESUBJECT, server.TRANSPORTPROFILETYPE, server.OPCUA_MESSAGE_SECURITY_MODE));
            // Values set through the typed properties are also visible through the generic
            // lookups, TryGetValue by name and GetLinkedObject by link name.
            Assert.True(point.TryGetValue("NODE_ID", out string nodeId));
            Assert.Equal("ns=2;s=TestData.Valve", nodeId);
            Assert.Same(server, point.GetLinkedObject("REF_OPC_SERVER"));
            // Server follows the REF_OPC_SERVER link and returns null again once the link is
            // cleared.
            Assert.Same(server, point.Server);
            point.REF_OPC_SERVER = null;
            Assert.Null(point.Server);
        }

        [Fact]
        public void LiveValueServerReadsSubscribesAnswersAndShutsDown()
        {
            using var server = new TestServer();
            // The login set below uses this user.
            server.Server.AddUser("operator", "secret");
            var environment = Platform(new OPCUAModule(), out var serverClass, out var pointClass);
            var opcServer = (OPC_SERVER)environment.CreateContent(serverClass, "Plant");
            opcServer.URL = server.Url;
            opcServer.ACTIVE = true;
            opcServer.UPDATE_INTERVAL = 3600;
            opcServer.ServiceLogin = new BasicAuthServiceLogin("operator", "secret");
            // No message security is used, but the client still takes its certificate from the
            // test server's directory store under the given subject.
            opcServer.OPCUA_MESSAGE_SECURITY_MODE = (int)OpcUaMessageSecurityMode.None;
            opcServer.CERTIFICATESTORETYPE = "Directory";
            opcServer.CERTIFICATESTOREPATH = server.CertificateStore;
            opcServer.CERTIFICATESUBJECT = "CYVIVEX Test Client";
            // The measurement point is found by the browse path used as its name, while the valve
            // gets an explicit node id; both are marked for subscription through the generic
            // property setter.
            var measurement = Point(environment, pointClass, opcServer, TestServer.MeasurementPath);
            measurement.TrySetPropertyValue("SUBSCRIBE", 1);
            var valve = Point(environment, pointClass, opcServer, "Valve");
            valve.NODE_ID = "ns=2;s=TestData.Valve";
            valve.TrySetPropertyValue("SUBSCRIBE", 1);
            // This path names no node on the test server, so its read fails.
            var missing = Point(environment, pointClass, opcServer, "/2:TestData/2:Missing");
            // its variable goes to the first point of the same name, so it has none
            var twin = Point(environment, pointClass, opcServer, "/2:TestData/2:Missing");

            var errors = new List<string>();
            var plugin = new OPCLiveValueServer { Environment = environment };
            // Collects each service error message in the order reported.
            plugin.ServiceError += (message, e) => errors.Add(message);
            // Taken before Start so that each read timestamp can be bounded between this moment
            // and the assertion.
            DateTime before = DateTime.UtcNow;
            plugin.Start();

            // The single active server content yields exactly one service.
            var service = Assert.Single(plugin.Services);
            Assert.Equal(opcServer.UID, service.Server.UID);
            var infos = service.GetAllVariableInfos().ToDictionary(i => i.DataPoint.UID);
            Assert.Equal(21.5, infos[measurement.UID].Value.Value);
            Assert.Equal(true, infos[valve.UID].Value.Value);
            foreach (var value in new[] { infos[measurement.UID].Value, infos[valve.UID].Value })
            {
                Assert.Equal(QualityTypes.Good, value.Quality);
                Assert.InRange(value.ReadTimeStamp.Value, before, DateTime.UtcNow);
            }
            // The failed read leaves the missing point without a value and reports one error per
            // point, missing first and then twin, following creation order.
            Assert.Null(infos[missing.UID].Value);
            Assert.Equal(new[] { "Error Read variable '" + missing.UID + "'", "Error Read variable '" + twin.UID + "'" }, errors);

            Assert.True(service.TryGetValue(infos[valve.UID].DataPoint, out var answer));
            Assert.Equal((true, QualityTypes.Good), (answer.Value, answer.Quality));
            // TryGetValue still answers true for a point with no read value, returning an answer
            // with age 2000.
            Assert.True(service.TryGetValue(infos[missing.UID].DataPoint, out answer));
            Assert.Equal(2000, answer.Age);
            // New values set on the server must reach the service through its subscriptions;
            // WaitFor polls until each new value appears.
            server.Server.SetValue(server.Measurement, 30.0);
            server.Server.SetValue(server.Valve, false);
            Assert.True(TestServer.WaitFor(() => service.TryGetValue(infos[measurement.UID].DataPoint, out answer) && Equals(answer.Value, 30.0)));
            Assert.True(TestServer.WaitFor(() => service.TryGetValue(infos[valve.UID].DataPoint, out answer) && Equals(answer.Value, false)));

            // Stop removes the services and deactivates them. A later Shutdown on the stopped
            // service reports "Error on Shutdown" through the handler that is still attached.
            plugin.Stop();
            Assert.Empty(plugin.Services);
            Assert.False(service.Active);
            errors.Clear();
            service.Shutdown();
            Assert.Equal(new[] { "Error on Shutdown" }, errors);
        }

        [Fact]
        public void WrappersFallBackWithoutUsableContent()
        {
            var environment = Platform(new OPCUAModule(), out var serverClass, out var pointClass);
            var plugin = new Host { Environment = environment };
            var stored = (OPC_SERVER)environment.CreateContent(serverClass, "Plant");
            var server = plugin.Server(stored);
            // Stored server content with nothing set reads as the UaTcp profile, update interval
            // 10 and message security 0.
            Assert.Equal((OpcUaTransportProfileType.UaTcpTransport, 10, 0), (server.TransportProfileType, server.UpdateInterval, server.OpcUaMessageSecurity));

            var point = environment.CreateContent(pointClass, "Flow");
            // Null, a datapoint and base-class content are not server content. For each, the
            // wrapper gives an empty id, nulls, inactive state and defaults, but message security
            // 1 rather than the stored 0.
            foreach (var content in new ContentClass[] { null, point, environment.CreateContent(serverClass.BaseMetaClass, "Other") })
            {
                server = plugin.Server(content);
                Assert.Equal((Guid.Empty, null, null, false), (server.UID, server.Name, server.URL, server.Active));
                Assert.Equal((OpcUaTransportProfileType.UaTcpTransport, 10, 1), (server.TransportProfileType, server.UpdateInterval, server.OpcUaMessageSecurity));
                Assert.Equal((null, null), (server.LoginName, server.Password));
            }
            // A datapoint wrapper built from null or from server content gives empty ids, no
            // subscription and a zero publishing interval.
            foreach (var content in new ContentClass[] { null, stored })
            {
                var wrapped = plugin.Point(content);
                Assert.Equal((Guid.Empty, null, null, Guid.Empty), (wrapped.UID, wrapped.BrowseName, wrapped.NodeId, wrapped.Server));
                Assert.Equal((false, TimeSpan.Zero), (wrapped.Subscribe, wrapped.PublishingInterval));
            }
        }
    }
}

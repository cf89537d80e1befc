/*
 * Runs the module end to end against a local OPC UA server with three Plant variables. It lists
 * the module's exported plug-ins and initializes the module in a fresh environment. Then it uses
 * one self-signed certificate for two clients in turn: the workflow activities and the live-value
 * plug-in. System definitions must be applied before any content is created, and the module is
 * terminated only after both clients finish.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CYVIVEX.Content;
using CYVIVEX.Injection;
using CYVIVEX.Interface.Module.OPCUA;
using CYVIVEX.Interface.Module.OPCUA.Activities;
using CYVIVEX.Interface.Module.OPCUA.Configuration;
using CYVIVEX.Kernel;
using CYVIVEX.LiveValues;
using CYVIVEX.OPCUA;
using CYVIVEX.Runtime;
using Opc.Ua;
using Opc.Ua.StandIn;

namespace CYVIVEX.Interface.Module.OPCUA.Example
{
    /// <summary>
    /// Does the hosts' part with the stand-ins: starts a stand-in OPC UA server, loads the
    /// module's plug-ins, initializes the module, runs the workflow activities and the live-value
    /// server plug-in, and prints what they read and wrote.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Both clients connect here, and the server listens on the same URL, so the port must be
        /// free.
        /// </summary>
        const string Url = "opc.tcp://localhost:48010/Example";
        /// <summary>
        /// Namespace index 2 on each segment matches the names given to AddFolder and AddVariable.
        /// The path also keys the connection's Items and names the temperature data point.
        /// </summary>
        const string TemperaturePath = "/2:Plant/2:Temperature";

        public static int Main()
        {
            // Any failure of the run ends here: only its message is printed and the exit code is
            // 1, while success returns 0.
            try
            {
                Run();
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Failed: " + e.Message);
                return 1;
            }
        }

        static void Run()
        {
            using (var server = new StandInServer(Url))
            {
                // The variables carry the standard properties of an analog item (ranges, units), a
                // two-state discrete item (state texts) and a multi-state discrete item
                // (EnumStrings, where 0 is Off and 2 is Auto).
                var plant = server.AddFolder(ObjectIds.ObjectsFolder, "2:Plant");
                var temperatureId = server.AddVariable(plant, "2:Temperature", 21.5);
                server.AddProperty(temperatureId, "EURange", new ExtensionObject(new Opc.Ua.Range { Low = 0, High = 100 }));
                server.AddProperty(temperatureId, "InstrumentRange", new ExtensionObject(new Opc.Ua.Range { Low = -50, High = 150 }));
                server.AddProperty(temperatureId, "EngineeringUnits", new ExtensionObject(new EUInformation("°C", "degree Celsius", "http://www.opcfoundation.org/UA/units/un/cefact")));
                var pumpId = server.AddVariable(plant, "2:Pump", true);
                server.AddProperty(pumpId, "TrueState", new LocalizedText("Running"));
                server.AddProperty(pumpId, "FalseState", new LocalizedText("Stopped"));
                var modeId = server.AddVariable(plant, "2:Mode", 0);
                server.AddProperty(modeId, "EnumStrings", new[] { new LocalizedText("Off"), new LocalizedText("Manual"), new LocalizedText("Auto") });
                server.Start();
                Console.WriteLine("Stand-in OPC UA server running at " + Url);

                // The catalog holds only the module's assembly, and an export whose metadata lacks
                // a Name key throws. The container and its instances are disposed after listing,
                // so the module below is a separate instance.
                using (var container = new CompositionContainer(new AssemblyCatalog(typeof(OPCUAModule).Assembly)))
                {
                    foreach (var export in container.GetExports<ICyvivexPlugin, IDictionary<string, object>>())
                        Console.WriteLine("Plug-in: " + export.Metadata["Name"] + " (" + export.Value.GetType().Name + ")");
                }

                // Language indexes follow argument order: de is 0 and en is 1.
                var environment = new CYVIVEXEnvironment("de", "en");
                var liveValueServerClass = new MetaClass(Guid.NewGuid(), "LIVEVALUE_SERVER");
                var liveValueDataPointClass = new MetaClass(Guid.NewGuid(), "LIVEVALUE_DATAPOINT");
                // The OPC classes get fixed UIDs, while their bases get new ones each run.
                // Deriving from the live-value classes makes GetObjects on a base class also
                // return OPC content.
                var opcServerClass = new MetaClass(new Guid("E6C28658-A228-46B8-A2AD-96375D7E3A8D"), "OPC_SERVER", liveValueServerClass);
                var opcDataPointClass = new MetaClass(new Guid("555463D1-B423-42DD-8117-F8F3254B6840"), "OPC_DATAPOINT", liveValueDataPointClass);
                foreach (var metaClass in new[] { liveValueServerClass, liveValueDataPointClass, opcServerClass, opcDataPointClass })
                    environment.AddMetaClass(metaClass);
                var module = new OPCUAModule();
                module.Initialize(environment);
                // Registers the module's provider so that CreateContent builds objects of the
                // runtime type it names. The casts to OPC_SERVER and OPC_DATAPOINT in
                // RunLiveValues rely on this coming first.
                environment.ApplySystemDefinitions(module.SystemDefinitionsProvider);
                // If the module stored no object under its ID, GetObject returns null and this
                // line throws, ending the run through Main.
                Console.WriteLine("Module " + environment.GetObject(OPCUAModule.ID).Name + " initialized: " + module.Initialized());

                X509Certificate2 certificate = CreateCertificate();
                RunWorkflow(server, modeId, certificate);
                RunLiveValues(environment, opcServerClass, opcDataPointClass, pumpId, certificate);

                // This is skipped when anything above throws, but the using block still disposes
                // the server.
                module.Terminate();
            }
        }

        static void RunWorkflow(StandInServer server, NodeId modeId, X509Certificate2 certificate)
        {
            var create = new CreateOPCUAConnection
            {
                URL = Url,
                ApplicationURI = "urn:cyvivex:example",
                SessionName = "Example",
                Certificate = new InArgument<X509Certificate2>(certificate)
            };
            create.Activities.Add(new ConfigureOpcUaAnalogItem { BrowsePath = TemperaturePath });
            create.Activities.Add(new ConfigureOpcUaMultiStateDiscreteItem { BrowsePath = "/2:Plant/2:Mode" });
            // The connection comes back as the workflow output named Connection.
            var connection = (OpcUaServerConnection)WorkflowInvoker.Invoke(create)["Connection"];

            var temperature = (OpcUaAnalogItem)connection.Items[TemperaturePath];
            var mode = (OpcUaMultiStateDiscreteItem)connection.Items["/2:Plant/2:Mode"];
            var scope = new CreateOPCUAScope();
            // The value 2 is passed in-out to the Mode item, and by EnumStrings it means Auto. The
            // second print shows the item beside what the server then holds.
            var newMode = new Variable<object> { Default = 2 };
            scope.Variables.Add(newMode);
            scope.Activities.Add(new AccessOpcUaAnalogItem { Variable = temperature });
            scope.Activities.Add(new AccessOpcUaMultiStateDiscreteItem { Variable = mode, Value = new InOutArgument<object>(newMode) });
            WorkflowInvoker.Invoke(scope, new Dictionary<string, object> { { "Connection", connection } });

            Console.WriteLine("Workflow read " + temperature.DisplayName + ": " + temperature + " in " + temperature.EngineeringUnitsRange + ", quality " + temperature.Quality);
            Console.WriteLine("Workflow wrote " + mode.DisplayName + ": " + mode + "; the server holds " + server.GetValue(modeId).Value);
        }

        static void RunLiveValues(CYVIVEXEnvironment environment, MetaClass opcServerClass, MetaClass opcDataPointClass, NodeId pumpId, X509Certificate2 certificate)
        {
            // A fresh GUID keeps the directory unique per run. The finally block deletes it with
            // its files even when a step fails.
            string store = Path.Combine(Path.GetTempPath(), "cyvivex-example-" + Guid.NewGuid());
            Directory.CreateDirectory(store);
            try
            {
                // Only the public certificate is written, in DER form.
                File.WriteAllBytes(Path.Combine(store, "client.der"), certificate.Export(X509ContentType.Cert));
                var opcServer = (OPC_SERVER)environment.CreateContent(opcServerClass, "Example");
                opcServer.URL = Url;
                opcServer.ACTIVE = true;
                // These are seconds: DataService turns 5 into a 5000 ms timer, but Startup reads
                // every data point once before that. The values printed below therefore come from
                // that first read.
                opcServer.UPDATE_INTERVAL = 5;
                opcServer.OPCUA_MESSAGE_SECURITY_MODE = (int)OpcUaMessageSecurityMode.None;
                opcServer.CERTIFICATESTORETYPE = "Directory";
                opcServer.CERTIFICATESTOREPATH = store;
                opcServer.CERTIFICATESUBJECT = "CYVIVEX Example";
                // This data point is identified only by its name, the browse path, whereas the
                // pump below is given a NODE_ID.
                var temperature = (OPC_DATAPOINT)environment.CreateContent(opcDataPointClass, TemperaturePath);
                temperature.REF_OPC_SERVER = opcServer;
                var pump = (OPC_DATAPOINT)environment.CreateContent(opcDataPointClass, "Pump");
                pump.NODE_ID = pumpId.ToString();
                pump.REF_OPC_SERVER = opcServer;

                // Environment must be set before Start, which queries it for active server content
                // and for data points matched by server UID.
                var liveValues = new OPCLiveValueServer { Environment = environment };
                liveValues.ServiceError += (message, e) => Console.WriteLine("Service error: " + message + ": " + e.Message);
                liveValues.Start();
                foreach (DataService service in liveValues.Services)
                {
                    foreach (VariableInfo info in service.GetAllVariableInfos())
                    {
                        Console.WriteLine("Live value " + ((IOPCDataPointConfiguration)info.DataPoint).BrowseName + ": " + info.Value.Value
                            + " at " + info.Value.ReadTimeStamp + ", quality " + info.Value.Quality);
                    }
                }
                // Stop marks services inactive and closes their connections, and each timer is
                // disposed on its next tick.
                liveValues.Stop();
            }
            finally
            {
                Directory.Delete(store, true);
            }
        }

        static X509Certificate2 CreateCertificate()
        {
            using (var rsa = RSA.Create(2048))
            {
                // The subject matches the CERTIFICATESUBJECT set in RunLiveValues.
                var request = new CertificateRequest("CN=CYVIVEX Example", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // It is valid from one day back, so a slightly late clock does not reject it, for
                // one year.
                return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            }
        }
    }
}

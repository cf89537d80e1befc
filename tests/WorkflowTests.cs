/*
 * Drives the OPC UA workflow activities through WorkflowInvoker, each test against a fresh
 * TestServer that its using declaration disposes. CreateConnection registers a user and runs
 * CreateOPCUAConnection with one Configure child of each kind; later tests feed its "Connection"
 * output into CreateOPCUAScope or the access activities. A second Shutdown throwing
 * InvalidOperationException is how the tests detect that a scope already shut its connection down.
 * Other tests check validation of misplaced Configure children, the outputs of access without a
 * connection, and subscription change notifications.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CYVIVEX.Interface.Module.OPCUA.Activities;
using Opc.Ua;
using Xunit;

namespace CYVIVEX.Interface.Module.OPCUA.Tests
{
    /// <summary>The workflow activities, run by the invoker against the stand-in server.</summary>
    public class WorkflowTests
    {
        /// <summary>
        /// No /2:Copy node exists on the server unless a test adds one, yet CreateConnection always
        /// configures an item for this path.
        /// </summary>
        const string CopyPath = "/2:Copy";

        /// <summary>Runs a CreateOPCUAConnection with a child of each kind; the server accepts its user.</summary>
        static IDictionary<string, object> CreateConnection(TestServer server)
        {
            // The user is registered before the invoke, so the UserName and Password given to the
            // activity match an account on the server.
            server.Server.AddUser("operator", "secret");
            return WorkflowInvoker.Invoke(new CreateOPCUAConnection
            {
                URL = server.Url,
                SessionName = "WorkflowSession",
                ApplicationName = "WorkflowApp",
                ApplicationURI = "urn:workflow:app",
                UserName = "operator",
                Password = "secret",
                Certificate = TestServer.Certificate,
                Activities =
                {
                    new ConfigureOpcUaVariable { BrowsePath = CopyPath },
                    new ConfigureOpcUaAnalogItem { BrowsePath = TestServer.MeasurementPath, Subscribe = true, Interval = TimeSpan.FromMilliseconds(100) },
                    new ConfigureOpcUaTwoStateDiscreteItem { BrowsePath = "/2:TestData/2:Valve" },
                    new ConfigureOpcUaDiscreteItem { BrowsePath = "/2:TestData/2:Mode" }
                }
            });
        }

        [Fact]
        public void CreateOPCUAConnectionHandsOutTheConfiguredConnection()
        {
            using var server = new TestServer();
            var outputs = CreateConnection(server);

            Assert.True((bool)outputs["Result"]);
            using var connection = (OpcUaServerConnection)outputs["Connection"];
            Assert.Equal(server.Url, connection.Url);
            Assert.Equal("WorkflowSession", connection.SessionName);
            Assert.Equal("WorkflowApp", connection.ApplicationName);
            Assert.Equal("urn:workflow:app", connection.ApplicationUri);
            // ToString on the user identity is expected to give back the user name that was
            // configured.
            Assert.Equal("operator", connection.UserIdentity.ToString());
            Assert.Same(TestServer.Certificate, connection.ClientCertificate);
            // Items keep the order of the Configure children, and each child kind maps to its own
            // item type.
            Assert.Equal(new[] { typeof(OpcUaVariable), typeof(OpcUaAnalogItem), typeof(OpcUaTwoStateDiscreteItem), typeof(OpcUaDiscreteItem) },
                connection.Items.Select(item => item.GetType()));
            Assert.Equal(new[] { CopyPath, TestServer.MeasurementPath, "/2:TestData/2:Valve", "/2:TestData/2:Mode" },
                connection.Items.Select(item => item.BrowseName));
        }

        [Fact]
        public void EveryRunOfOneConnectionDefinitionCreatesItsOwnConnection()
        {
            // no children: the connection is still created
            var activity = new CreateOPCUAConnection { URL = "opc.tcp://localhost:4840", ApplicationURI = "urn:workflow:app" };

            // The same activity definition is invoked twice, and the outputs of each run are
            // compared.
            var first = WorkflowInvoker.Invoke(activity);
            var second = WorkflowInvoker.Invoke(activity);

            Assert.True((bool)first["Result"]);
            Assert.True((bool)second["Result"]);
            Assert.NotNull(first["Connection"]);
            Assert.NotSame(first["Connection"], second["Connection"]);
        }

        [Fact]
        public void ScopeShutsItsConnectionDownWithNoChildrenAndWhenAChildFaults()
        {
            using var server = new TestServer();
            using var connection = (OpcUaServerConnection)CreateConnection(server)["Connection"];
            var inputs = new Dictionary<string, object> { { "Connection", connection } };

            // A scope with no children still returns true, and the following Shutdown throwing
            // shows the scope already shut the connection down.
            Assert.True((bool)WorkflowInvoker.Invoke(new CreateOPCUAScope(), inputs)["Result"]);
            Assert.Throws<InvalidOperationException>(() => connection.Shutdown());

            // The Missing node does not exist on the server, so accessing it faults the child.
            var faulting = new CreateOPCUAScope { Activities = { new AccessOpcUaVariable { Variable = new OpcUaVariable("/2:TestData/2:Missing") } } };
            // The child's OpcUaInvalidItemException propagates out of Invoke, yet the next line
            // shows the connection was still shut down.
            Assert.Throws<OpcUaInvalidItemException>(() => WorkflowInvoker.Invoke(faulting, inputs));
            Assert.Throws<InvalidOperationException>(() => connection.Shutdown());
        }

        [Fact]
        public void ConfigureOutsideCreateOPCUAConnectionFailsValidation()
        {
            var scope = new CreateOPCUAScope { Activities = { new ConfigureOpcUaAnalogItem() } };

            // The placement error is raised as InvalidWorkflowException when the workflow is
            // validated, and the message names the misplaced activity type.
            var e = Assert.Throws<InvalidWorkflowException>(() => WorkflowInvoker.Invoke(scope));
            Assert.Equal("ConfigureOpcUaAnalogItem has to be embedded into a CreateOPCUAConnection activity", e.Message);
        }

        [Fact]
        public void ScopeStartsTheConnectionForItsAccessChildrenAndShutsItDown()
        {
            using var server = new TestServer();
            // The Copy node is added before CreateConnection runs, so the item configured for
            // CopyPath resolves to a real node here.
            var copy = server.Server.AddVariable(ObjectIds.ObjectsFolder, "2:Copy", 0.0);
            using var connection = (OpcUaServerConnection)CreateConnection(server)["Connection"];
            var value = new Variable<object>();
            var scope = new CreateOPCUAScope
            {
                Variables = { value },
                Activities =
                {
                    // reads the measurement into the value, then writes it to the copy
                    new AccessOpcUaAnalogItem { Variable = (OpcUaAnalogItem)connection.Items[TestServer.MeasurementPath], Value = new InOutArgument<object>(value) },
                    new AccessOpcUaVariable { Variable = connection.Items[CopyPath], Value = new InOutArgument<object>(value) }
                }
            };

            // Only the Connection input is given; the shared value variable carries the read
            // result from the first child to the second.
            var outputs = WorkflowInvoker.Invoke(scope, new Dictionary<string, object> { { "Connection", connection } });

            Assert.True((bool)outputs["Result"]);
            // The copy now holds 21.5, the Measurement's initial value, which shows the read ran
            // before the write.
            Assert.Equal(21.5, server.Server.GetValue(copy).Value);
            Assert.Throws<InvalidOperationException>(() => connection.Shutdown());
        }

        [Fact]
        public void AccessReadsWithTheGivenConnectionAndFailsWithoutOne()
        {
            using var server = new TestServer();
            using var connection = (OpcUaServerConnection)CreateConnection(server)["Connection"];
            // No scope runs here, so the connection is started by hand, and it is shut down by
            // hand at the end.
            connection.Startup();
            var mode = (OpcUaDiscreteItem)connection.Items["/2:TestData/2:Mode"];

            var outputs = WorkflowInvoker.Invoke(new AccessOpcUaDiscreteItem { Variable = mode },
                new Dictionary<string, object> { { "Connection", connection } });
            Assert.True((bool)outputs["Result"]);
            // 1 is the initial value given to Mode on the server.
            Assert.Equal(1, outputs["Value"]);
            Assert.Equal(OpcUaQuality.Good, outputs["Quality"]);

            // Without a Connection input, the activity reports a Result of false and sets Value to
            // null, even though 2 was passed in.
            outputs = WorkflowInvoker.Invoke(new AccessOpcUaDiscreteItem { Variable = mode },
                new Dictionary<string, object> { { "Value", 2 } });
            Assert.False((bool)outputs["Result"]);
            Assert.Null(outputs["Value"]);

            // the measurement was configured with Subscribe
            var measurement = connection.Items[TestServer.MeasurementPath];
            // Only the Measurement was configured with Subscribe, so there is exactly one
            // subscription, and its interval is the 100 ms set on that Configure child.
            Assert.Equal(TimeSpan.FromMilliseconds(100), Assert.Single(connection.Subscriptions).PublishingInterval);
            var changed = new ManualResetEventSlim();
            // The handler waits for 30.0 specifically, so a notification that still carries 21.5
            // does not set the event.
            measurement.ValueChanged += (sender, e) => { if (Equals(e.Variable.Value, 30.0)) changed.Set(); };
            server.Server.SetValue(server.Measurement, 30.0);
            Assert.True(changed.Wait(5000));
            connection.Shutdown();
        }

        [Fact]
        public void ActivityListListsTheActivityTypesByName()
        {
            // Every type in the activities assembly that derives from Activity is collected and
            // ordered by name; Assert.Equal compares the two sequences in order, so ActivityList
            // has to return them sorted the same way.
            var expected = typeof(CreateOPCUAConnection).Assembly.GetTypes()
                .Where(type => typeof(Activity).IsAssignableFrom(type)).OrderBy(type => type.Name);

            Assert.Equal(expected, CYVIVEXActivities.ActivityList());
        }
    }
}

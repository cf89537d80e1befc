/*
 * Defines a workflow execution property that carries a single OpcUaServerConnection through a
 * get/set property. The connection is null until something assigns it, and the per-thread setup
 * and cleanup hooks do nothing.
 */
using System.Activities;

using CYVIVEX.Interface.Module.OPCUA;

namespace CYVIVEX.Interface.Module.OPCUA
{
    public class OPCUAConnectionProperty : IExecutionProperty
    {
        OpcUaServerConnection m_connection;
        public const string Name = "OPCUAConnectionProperty";

        public OPCUAConnectionProperty()
        {
        }

        public OpcUaServerConnection Connection
        {
            get { return m_connection; }
            set { m_connection = value; }
        }

        public void CleanupWorkflowThread()
        {
        }

        public void SetupWorkflowThread()
        {

        }
    }
}

/*
 * Defines a workflow execution property that carries two lists, configuration entries and variable
 * configurations. Both lists are created empty with the property, and the per-thread setup and
 * cleanup hooks do nothing.
 */
using System.Collections.Generic;
using System.Activities;

using CYVIVEX.Interface.Module.OPCUA.Configuration;

namespace CYVIVEX.Interface.Module.OPCUA
{
    public class OPCUAConfigProperty : IExecutionProperty
    {
        OpcUaServerConnection m_connection;
        public const string Name = "OPCUAConfigProperty";
        List<IOpcUaConfigurationEntry> m_configList = new List<IOpcUaConfigurationEntry>(); 
        List<OpcUaVariableConfiguration> m_variableList = new List<OpcUaVariableConfiguration>(); 

        public OPCUAConfigProperty()
        {
        }

        /// <summary>
        /// The getter returns the same list instance rather than a copy, so callers fill and modify
        /// it in place. VariableEntries behaves the same way.
        /// </summary>
        public List<IOpcUaConfigurationEntry> ConfigurationEntries
        {
            get { return m_configList; }
        }

        public List<OpcUaVariableConfiguration> VariableEntries
        {
            get { return m_variableList; }
        }

        public void CleanupWorkflowThread()
        {
        }

        public void SetupWorkflowThread()
        {
        }
    }
}

using System;

using System.ComponentModel.Composition;

using CYVIVEX.Kernel;
using CYVIVEX.Injection;
using CYVIVEX.Data;

namespace CYVIVEX.OPCUA
{
    [Export(typeof(ICyvivexPlugin))]
    [ExportMetadata("ID", "94AB0FA2-42A9-4EDF-B5D2-4AF4A77D45F8")]
    [ExportMetadata("Type", typeof(OPCUAModule))]
    [ExportMetadata("Name", "OPCUA")]
    [ExportMetadata("Description", "OPCUA Module")]
    [ExportMetadata("Version", 1)]
    [ExportMetadata("Company", "Fentalin GmbH")]    
    [ExportMetadata("MinimumKernelVersion", "4.0.0.0")]
    public class OPCUAModule : ICyvivexModule
    {
        /// <summary>
        /// The Guid text matches the "ID" export metadata above, and the two must change together.
        /// ModuleID on the provider and the module record in UpdateModuleDefinition also use this
        /// value.
        /// </summary>
        public static Guid ID { get { return Guid.Parse("94AB0FA2-42A9-4EDF-B5D2-4AF4A77D45F8"); } }
        public ISystemDefinitionProvider SystemDefinitionsProvider { get { return OPCUASystemDefinitionProvider.Instance; } }

        public CYVIVEXEnvironment Environment { get; set; }

        public void Initialize(CYVIVEXEnvironment environment)
        {
            Environment = environment;
        }

        public void Terminate()
        {
            
        }

        public bool Initialized()
        {
            return Environment != null;
        }

    }

    public class OPCUASystemDefinitionProvider : SystemDefinitionProviderBase
    {
        public override Guid ModuleID { get { return OPCUAModule.ID; } }

        private static OPCUASystemDefinitionProvider instance;
        /// <summary>
        /// The provider is created on first access and the same instance is returned afterwards.
        /// </summary>
        public static OPCUASystemDefinitionProvider Instance { get { return (instance != null) ? instance : (instance = new OPCUASystemDefinitionProvider()); } }

        /// <summary>
        /// The two definition sets are passed in ascending version order. V440 inherits all V400
        /// content and only adds the runtime type mapping.
        /// </summary>
        private OPCUASystemDefinitionProvider() : base(new OPCUASystemDefinitions_V400(), new OPCUASystemDefinitions_V440()) { }
    }
}

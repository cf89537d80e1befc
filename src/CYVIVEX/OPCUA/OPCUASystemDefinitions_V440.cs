using System;

using CYVIVEX.Runtime;
using CYVIVEX.Kernel;

namespace CYVIVEX.OPCUA
{
    internal class OPCUASystemDefinitions_V440 : OPCUASystemDefinitions_V400
    {
        public static readonly Version VERSION_440 = new Version(4, 4, 0, 1);
        public override Version Version { get { return VERSION_440; } }

        public override string SystemRuntypeName(MetaClass metaClass)
        {
            if (metaClass != null)
            {
                if (OPC_SERVER.IsSystemMetaClass(metaClass)) { return typeof(OPC_SERVER).FullName; }
                else if (OPC_DATAPOINT.IsSystemMetaClass(metaClass)) { return typeof(OPC_DATAPOINT).FullName; }
            }

            // A null meta class, or any other meta class, gets whatever the base definitions
            // return.
            return base.SystemRuntypeName(metaClass);
        }
    }
}

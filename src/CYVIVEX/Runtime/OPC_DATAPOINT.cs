/*
 * Gives a typed runtime view of an OPC data point on top of LiveValueDataPoint. The node id and
 * the linked server are read and written through the base class's named-property and linked-object
 * accessors, and a failed read yields null.
 */
using System;
using CYVIVEX.Content;
using CYVIVEX.Kernel;
using CYVIVEX.Interface.LiveValues;
using CYVIVEX.Interface.Module.OPCUA;

namespace CYVIVEX.Runtime
{
    public class OPC_DATAPOINT : LiveValueDataPoint
    {
        /// <summary>
        /// Matches only an exact UID equal to OPCDataPointWrapper's constant, and a null meta class
        /// gives false. Unlike the wrapper's IsDerivateOf check, derived meta classes do not match.
        /// </summary>
        internal static bool IsSystemMetaClass(MetaClass metaClass) { return metaClass?.UID.Equals(OPCDataPointWrapper.OPC_DATAPOINT_METACLASS_UID) == true; }

        public virtual string NODE_ID { get { if (TryGetPropertyValue<string>("NODE_ID", out var returnValue)) { return returnValue; } else { return null; } } set { TrySetPropertyValue<string>("NODE_ID", value); } }
        public virtual Runtime.OPC_SERVER REF_OPC_SERVER { get { if (TryGetLinkedObject<Runtime.OPC_SERVER>("REF_OPC_SERVER", out var returnValue)) { return returnValue; } else { return null; } } set { TrySetLinkedObject<Runtime.OPC_SERVER>("REF_OPC_SERVER", value); } }
        /// <summary>
        /// This is a read-only alias of REF_OPC_SERVER.
        /// </summary>
        public virtual Runtime.OPC_SERVER Server { get { return REF_OPC_SERVER; } }
    }
}

/*
 * Gives a typed runtime view of an OPC server record on top of LiveValueServer. It adds the
 * certificate store settings, the transport profile and the message security mode. Each getter
 * reads a named value through TryGetPropertyValue and returns null for strings or 0 for integers
 * when the value is missing. Setters discard the result of TrySetPropertyValue. OPCServerWrapper
 * casts content to this type to read these values.
 */
using System;
using CYVIVEX.Content;
using CYVIVEX.Kernel;
using CYVIVEX.Interface.LiveValues;
using CYVIVEX.Interface.Module.OPCUA;

namespace CYVIVEX.Runtime
{
    public class OPC_SERVER : LiveValueServer
    {
        /// <summary>
        /// Matches only an exact UID equal to OPCServerWrapper.OPC_SERVER_METACLASS_UID, and null
        /// gives false.
        /// </summary>
        internal static bool IsSystemMetaClass(MetaClass metaClass) { return metaClass?.UID.Equals(OPCServerWrapper.OPC_SERVER_METACLASS_UID) == true; }

        public virtual string CERTIFICATESTOREPATH { get { if (TryGetPropertyValue<string>("CERTIFICATESTOREPATH", out var returnValue)) { return returnValue; } else { return null; } } set { TrySetPropertyValue<string>("CERTIFICATESTOREPATH", value); } }
        public virtual string CERTIFICATESTORETYPE { get { if (TryGetPropertyValue<string>("CERTIFICATESTORETYPE", out var returnValue)) { return returnValue; } else { return null; } } set { TrySetPropertyValue<string>("CERTIFICATESTORETYPE", value); } }
        public virtual string CERTIFICATESUBJECT { get { if (TryGetPropertyValue<string>("CERTIFICATESUBJECT", out var returnValue)) { return returnValue; } else { return null; } } set { TrySetPropertyValue<string>("CERTIFICATESUBJECT", value); } }
        /// <summary>
        /// The profile is stored as a plain integer, and a missing value reads as 0.
        /// OPCServerWrapper.TransportProfileType checks the number against the enum before using
        /// it.
        /// </summary>
        public virtual int TRANSPORTPROFILETYPE { get { if (TryGetPropertyValue<int>("TRANSPORTPROFILETYPE", out var returnValue)) { return returnValue; } else { return 0; } } set { TrySetPropertyValue<int>("TRANSPORTPROFILETYPE", value); } }
        /// <summary>
        /// A missing value reads as 0 here. The wrapper passes that 0 through and substitutes its
        /// default of 1 only when the content is not an OPC_SERVER.
        /// </summary>
        public virtual int OPCUA_MESSAGE_SECURITY_MODE { get { if (TryGetPropertyValue<int>("OPCUA_MESSAGE_SECURITY_MODE", out var returnValue)) { return returnValue; } else { return 0; } } set { TrySetPropertyValue<int>("OPCUA_MESSAGE_SECURITY_MODE", value); } }
    }
}

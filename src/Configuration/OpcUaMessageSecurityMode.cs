/*
 * Message security modes; Invalid (zero) means no mode was chosen.
 */
using System.Reflection;

namespace CYVIVEX.Interface.Module.OPCUA.Configuration
{
    /// <summary>
    /// message security modes
    /// </summary>
    public enum OpcUaMessageSecurityMode
    {
        /// <summary>
        /// CreateOPCUAConnection adds no message security entry while the mode is Invalid.
        /// </summary>
        Invalid = 0,
        None=1,
        Sign = 2,
        SignAndEncrypt =3,
    }
}

using CYVIVEX.Interface.Module.OPCUA.Configuration;
using CYVIVEX.LiveValues;

namespace CYVIVEX.Interface.Module.OPCUA
{
    /// <summary>
    /// interface of of an OPC server
    /// </summary>
    public interface IOPCServer : ILiveValueServerConfiguration
    {
        /// <summary>
        /// the uRL to be configured
        /// </summary>
        string URL { get; }

        /// <summary>
        /// transport profile type
        /// </summary>
        OpcUaTransportProfileType TransportProfileType { get; }

        /// <summary>
        /// certificate sotrage path
        /// </summary>
        string CertificateStorePath { get; }

        /// <summary>
        /// certificate store type
        /// </summary>
        string CertificateStoreType { get; }

        /// <summary>
        /// certificate subject
        /// </summary>
        string CertificateSubject { get; }

        /// <summary>
        /// message security mode, as an OpcUaMessageSecurityMode value
        /// </summary>
        int OpcUaMessageSecurity { get; }
    }
}

namespace CYVIVEX.Interface.Module.OPCUA.Configuration
{
    using System.Security.Cryptography.X509Certificates;

    /// <summary>
    /// Username/password based authentication type. Password is sent in the clear. 
    /// </summary>
    public sealed class OpcUaPasswordIdentity : IOpcUaUserIdentity, IOpcUaConfigurationEntry
    {
        /// <summary>
        /// The username.
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// The user password.
        /// </summary>
        public string Password { get; set; }
    }

    /// <summary>
    /// X509 certificate based authentication type.
    /// </summary>
    public sealed class OpcUaCertificateIdentity : IOpcUaUserIdentity, IOpcUaConfigurationEntry
    {
        /// <summary>
        /// The certificate that identifies the user.
        /// </summary>
        public X509Certificate2 Certificate { get; set; }
    }

    /// <summary>
    /// Marker type to explicitly specify using anonymous sessions.
    /// </summary>
    public sealed class OpcUaAnonymousIdentity : IOpcUaUserIdentity, IOpcUaConfigurationEntry
    {
    }
}

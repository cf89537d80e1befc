namespace CYVIVEX.Interface.Module.OPCUA.Configuration
{
    using System;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;
    using Opc.Ua;

    /// <summary>
    /// Base for typed options. Lookups match on the concrete option type, so each subclass is one
    /// distinct setting.
    /// </summary>
    public class OpcUaConfigurationOption<TValue> : IOpcUaConfigurationEntry
    {
        public TValue Value { get; set; }
    }

    /// <summary>
    /// Specifies the session name to use when connecting. This must be unique per client connection.
    /// </summary>
    public sealed class OpcUaSessionName : OpcUaConfigurationOption<string>
    {
    }

    /// <summary>
    /// Specifies the formal name for connecting server in the configuration.
    /// This will show up in diagnostics and, if set to a meaningful value, will
    /// make configuration easier.
    /// </summary>
    public sealed class OpcUaApplicationName : OpcUaConfigurationOption<string>
    {
    }

    /// <summary>
    /// Specifies a URI that's specific to the connecting client application.
    /// This URI must be unique between processes on a single machine.
    /// </summary>
    public sealed class OpcUaApplicationUri : OpcUaConfigurationOption<string>
    {
    }

    /// <summary>
    /// Specifies a URI that is specific to the application 'product', e.g. a specific build number
    /// for a shippable target executable.
    /// </summary>
    public sealed class OpcUaProductUri : OpcUaConfigurationOption<string>
    {
    }

    /// <summary>
    /// Specifies the URL of the OPC UA server to connect to. For UaTcp servers, this will take the form: opc.tcp://server-name
    /// Be sure to set the transport argument so that the UA stack knows
    /// what type of transport to use to create a channel.
    /// </summary>
    public sealed class OpcUaSessionUrl : OpcUaConfigurationOption<string>
    {
    }

    /// <summary>
    /// Specifies the operation timeout to use when making calls to the Server. If not set, the default
    /// value is used from server config.
    /// </summary>
    public sealed class OpcUaOperationTimeout : OpcUaConfigurationOption<TimeSpan>
    {
    }

    /// <summary>
    /// Specifies whether binary encoding should be used when connecting over HTTP,
    /// otherwise XML encoding is used.
    /// </summary>
    public sealed class OpcUaUseBinaryEncoding : OpcUaConfigurationOption<bool>
    {
    }

    /// <summary>
    /// Specifies a client certificate to use when establishing a new UA session.
    /// Secure session (non-anonymous) connections are only supported over HTTPS, and
    /// even then they are not widely supported.
    /// </summary>
    public sealed class OpcUaClientCertificate : OpcUaConfigurationOption<X509Certificate2>
    {
    }

    /// <summary>
    /// Specifies the certificate store type string identifier to use.
    /// Default is Directory -- for Windows it is DirectoryX509Store.
    /// </summary>
    public sealed class OpcUaCertificateStoreType : OpcUaConfigurationOption<string>
    {
    }



    /// <summary>
    /// Specifies the path to use for a certificate store.
    /// </summary>
    public sealed class OpcUaCertificateStorePath : OpcUaConfigurationOption<string>
    {
    }

    /// <summary>
    /// Specifies the certificate subject to use to find the specified client
    /// certificate in the given local store.
    /// </summary>
    public sealed class OpcUaCertificateSubject : OpcUaConfigurationOption<string>
    {
    }

    /// <summary>
    /// Specifies the security policy to use when connecting.
    /// </summary>
    public sealed class OpcUaSecurityPolicy : OpcUaConfigurationOption<OpcUaSecurityPolicyType>
    {
    }

    /// <summary>
    /// Specifies the message security setting to use when connecting.
    /// </summary>
    public sealed class OpcUaMessageSecurity : OpcUaConfigurationOption<OpcUaMessageSecurityMode>
    {
    }

    /// <summary>
    /// Specifies the transport profile to use when connecting.
    /// </summary>
    public sealed class OpcUaTransportProfile : OpcUaConfigurationOption<OpcUaTransportProfileType>
    {
    }
}

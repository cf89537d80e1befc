// Stand-in for the OPC Foundation OPC UA stack (Opc.Ua, Opc.Ua.Bindings): the client
// configuration, certificates, identities, endpoints and the channel to a server, written from how
// the module calls them. The channel reaches the in-process stand-in server (StandInServer) that
// runs at the endpoint URL; there is no network.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Opc.Ua.StandIn;

namespace Opc.Ua.Bindings
{
    /// <summary>Names the opc.tcp transport in a TransportConfiguration.</summary>
    public class UaTcpBinding { }

    /// <summary>Names the http transport in a TransportConfiguration.</summary>
    public class UaSoapXmlBinding { }
}

namespace Opc.Ua
{
    public class ServiceMessageContext { }

    public class ApplicationConfiguration
    {
        public ApplicationConfiguration()
        {
            TransportConfigurations = new List<TransportConfiguration>();
            CertificateValidator = new CertificateValidator();
        }

        public string ApplicationName { get; set; }
        public ApplicationType ApplicationType { get; set; }
        public string ApplicationUri { get; set; }
        public string ProductUri { get; set; }
        public SecurityConfiguration SecurityConfiguration { get; set; }
        public List<TransportConfiguration> TransportConfigurations { get; private set; }
        public TransportQuotas TransportQuotas { get; set; }
        public ServerConfiguration ServerConfiguration { get; set; }
        public ClientConfiguration ClientConfiguration { get; set; }
        public CertificateValidator CertificateValidator { get; private set; }

        /// <summary>
        /// Throws ServiceResultException (BadConfigurationError) when a setting the application
        /// type needs is missing.
        /// </summary>
        public void Validate(ApplicationType applicationType)
        {
            string missing =
                string.IsNullOrEmpty(ApplicationName) ? "ApplicationName" :
                string.IsNullOrEmpty(ApplicationUri) ? "ApplicationUri" :
                SecurityConfiguration == null || SecurityConfiguration.ApplicationCertificate == null ? "ApplicationCertificate" :
                TransportConfigurations.Count == 0 ? "TransportConfigurations" :
                applicationType != ApplicationType.Server && ClientConfiguration == null ? "ClientConfiguration" :
                applicationType != ApplicationType.Client && ServerConfiguration == null ? "ServerConfiguration" : null;

            if (missing != null)
                throw ServiceResultException.Create(StatusCodes.BadConfigurationError, "The configuration has no {0}.", missing);
            ApplicationType = applicationType;
        }
    }

    public class SecurityConfiguration
    {
        public SecurityConfiguration()
        {
            TrustedPeerCertificates = new CertificateTrustList();
        }

        public CertificateIdentifier ApplicationCertificate { get; set; }
        public CertificateTrustList TrustedPeerCertificates { get; set; }
    }

    public class CertificateTrustList
    {
        public string StoreType { get; set; }
        public string StorePath { get; set; }
    }

    /// <summary>
    /// Names a certificate: given directly, or found by subject name in a store. A "Directory"
    /// store is a folder of certificate files; an "X509Store" or "Windows" store is the .NET
    /// certificate store named by a path such as CurrentUser\My.
    /// </summary>
    public class CertificateIdentifier
    {
        public CertificateIdentifier() { }

        public CertificateIdentifier(X509Certificate2 certificate)
        {
            Certificate = certificate;
        }

        public string StoreType { get; set; }
        public string StorePath { get; set; }
        public string SubjectName { get; set; }
        public X509Certificate2 Certificate { get; set; }

        public X509Certificate2 Find()
        {
            return Find(false);
        }

        /// <summary>
        /// The certificate, or null when the store holds none with the subject name (or the store
        /// does not exist on this machine). A subject with '=' is matched as a whole distinguished
        /// name, any other as the common name.
        /// </summary>
        public X509Certificate2 Find(bool needPrivateKey)
        {
            if (Certificate == null && SubjectName != null)
            {
                Certificate = LoadStore().FirstOrDefault(c => (!needPrivateKey || c.HasPrivateKey) && Matches(c));
            }
            return Certificate;
        }

        bool Matches(X509Certificate2 certificate)
        {
            if (SubjectName.Contains("="))
                return Normalize(certificate.Subject) == Normalize(SubjectName);
            return string.Equals(certificate.GetNameInfo(X509NameType.SimpleName, false), SubjectName, StringComparison.OrdinalIgnoreCase);
        }

        static string Normalize(string distinguishedName)
        {
            return string.Join(",", distinguishedName.Split(',').Select(part => part.Trim()));
        }

        IEnumerable<X509Certificate2> LoadStore()
        {
            if (string.Equals(StoreType, "Directory", StringComparison.OrdinalIgnoreCase))
            {
                if (StorePath == null || !Directory.Exists(StorePath))
                    return Enumerable.Empty<X509Certificate2>();
                var certificates = new List<X509Certificate2>();
                foreach (string file in Directory.GetFiles(StorePath))
                {
                    try
                    {
                        string extension = Path.GetExtension(file).ToLowerInvariant();
                        certificates.Add(extension == ".pfx" || extension == ".p12"
                            ? X509CertificateLoader.LoadPkcs12FromFile(file, null)
                            : X509CertificateLoader.LoadCertificateFromFile(file));
                    }
                    catch (CryptographicException)
                    {
                        // not a certificate file
                    }
                }
                return certificates;
            }

            // "CurrentUser\My" names the store location and the store name.
            string[] parts = (StorePath ?? string.Empty).Split('\\', '/');
            if (parts.Length != 2 || !Enum.TryParse(parts[0], true, out StoreLocation location))
                return Enumerable.Empty<X509Certificate2>();
            try
            {
                using (var store = new X509Store(parts[1], location))
                {
                    store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                    return store.Certificates.Cast<X509Certificate2>().ToList();
                }
            }
            catch (CryptographicException)
            {
                // a store this operating system does not have
                return Enumerable.Empty<X509Certificate2>();
            }
        }
    }

    public class CertificateValidationEventArgs : EventArgs
    {
        public X509Certificate2 Certificate { get; set; }
        public bool Accept { get; set; }
    }

    public delegate void CertificateValidationEventHandler(CertificateValidator sender, CertificateValidationEventArgs e);

    /// <summary>
    /// Decides on peer certificates that are not trusted, through its event. The stand-in server
    /// presents no certificate, so nothing is handed to the event here.
    /// </summary>
    public class CertificateValidator
    {
        public event CertificateValidationEventHandler CertificateValidation;
    }

    public class TransportConfiguration
    {
        public TransportConfiguration(string uriScheme, Type typeName)
        {
            UriScheme = uriScheme;
            TypeName = typeName;
        }

        public string UriScheme { get; private set; }
        public Type TypeName { get; private set; }
    }

    public class TransportQuotas
    {
        public int OperationTimeout { get; set; }
        public int MaxStringLength { get; set; }
    }

    public class ServerConfiguration { }

    public class ClientConfiguration
    {
        public int DefaultSessionTimeout { get; set; }
    }

    public class EndpointConfiguration
    {
        public int OperationTimeout { get; set; }
        public bool UseBinaryEncoding { get; set; }

        public static EndpointConfiguration Create(ApplicationConfiguration applicationConfiguration)
        {
            return new EndpointConfiguration
            {
                OperationTimeout = applicationConfiguration.TransportQuotas != null ? applicationConfiguration.TransportQuotas.OperationTimeout : 120000,
                UseBinaryEncoding = true
            };
        }
    }

    public class ConfiguredEndpointCollection
    {
        public ConfiguredEndpointCollection(EndpointConfiguration defaultConfiguration)
        {
            DefaultConfiguration = defaultConfiguration;
        }

        public EndpointConfiguration DefaultConfiguration { get; private set; }
    }

    /// <summary>
    /// An endpoint as the client configured it; by default it is matched against the server's
    /// endpoints before the session is opened.
    /// </summary>
    public class ConfiguredEndpoint
    {
        public ConfiguredEndpoint(ConfiguredEndpointCollection collection, EndpointDescription description, EndpointConfiguration configuration)
        {
            Collection = collection;
            Description = description;
            Configuration = configuration ?? collection.DefaultConfiguration;
            UpdateBeforeConnect = true;
        }

        public ConfiguredEndpointCollection Collection { get; private set; }
        public EndpointDescription Description { get; private set; }
        public EndpointConfiguration Configuration { get; private set; }
        public bool UpdateBeforeConnect { get; set; }

        /// <summary>
        /// Takes the server's endpoint with the configured security mode and policy; throws
        /// ServiceResultException when the server is not reachable or offers no such endpoint.
        /// </summary>
        public void UpdateFromServer(BindingFactory bindingFactory)
        {
            bindingFactory.CheckSupported(Description.EndpointUrl);
            Description = StandInServer.Connect(Description.EndpointUrl).SelectEndpoint(Description.SecurityMode, Description.SecurityPolicyUri);
        }
    }

    /// <summary>
    /// Knows which URL schemes the configured transports serve.
    /// </summary>
    public class BindingFactory
    {
        readonly Dictionary<string, Type> _bindings;

        BindingFactory(Dictionary<string, Type> bindings)
        {
            _bindings = bindings;
        }

        public static BindingFactory Create(ApplicationConfiguration configuration, ServiceMessageContext context)
        {
            var bindings = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
            foreach (TransportConfiguration transport in configuration.TransportConfigurations)
                bindings[transport.UriScheme] = transport.TypeName;
            return new BindingFactory(bindings);
        }

        /// <summary>
        /// Throws ServiceResultException when the URL is no URL (BadNotConnected) or names a
        /// scheme no transport serves (BadConfigurationError).
        /// </summary>
        internal void CheckSupported(string endpointUrl)
        {
            if (!Uri.TryCreate(endpointUrl, UriKind.Absolute, out Uri url))
                throw ServiceResultException.Create(StatusCodes.BadNotConnected, "Not a server URL: {0}", endpointUrl);
            if (!_bindings.ContainsKey(url.Scheme))
                throw ServiceResultException.Create(StatusCodes.BadConfigurationError, "No transport for the scheme {0}.", url.Scheme);
        }
    }

    public interface ISessionChannel
    {
        EndpointDescription EndpointDescription { get; }
    }

    /// <summary>
    /// The channel of a session: it reaches the server at the endpoint URL on every call.
    /// </summary>
    public class SessionChannel : ISessionChannel
    {
        SessionChannel(EndpointDescription description)
        {
            EndpointDescription = description;
        }

        public EndpointDescription EndpointDescription { get; private set; }

        public static ISessionChannel Create(
            ApplicationConfiguration configuration,
            EndpointDescription description,
            EndpointConfiguration endpointConfiguration,
            BindingFactory bindingFactory,
            X509Certificate2 clientCertificate,
            ServiceMessageContext messageContext)
        {
            bindingFactory.CheckSupported(description.EndpointUrl);
            if (clientCertificate == null)
                throw ServiceResultException.Create(StatusCodes.BadCertificateInvalid, "No client certificate.");
            return new SessionChannel(description);
        }

        internal static StandInServer Server(ISessionChannel channel)
        {
            return StandInServer.Connect(channel.EndpointDescription.EndpointUrl);
        }
    }

    /// <summary>
    /// Who opens a session: anonymous, a user with a password, or a certificate.
    /// </summary>
    public class UserIdentity
    {
        public UserIdentity() { }

        public UserIdentity(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        public UserIdentity(X509Certificate2 certificate)
        {
            Certificate = certificate;
        }

        internal string UserName { get; private set; }
        internal string Password { get; private set; }
        internal X509Certificate2 Certificate { get; private set; }

        public override string ToString()
        {
            return UserName ?? (Certificate != null ? Certificate.Subject : "Anonymous");
        }
    }

    /// <summary>
    /// Asks the server at a discovery URL for its description and endpoints.
    /// </summary>
    public class DiscoveryClient : IDisposable
    {
        readonly Uri _url;

        DiscoveryClient(Uri url)
        {
            _url = url;
        }

        public static DiscoveryClient Create(Uri discoveryUrl)
        {
            return new DiscoveryClient(discoveryUrl);
        }

        /// <summary>Each call reaches the server anew, so there is no channel to close.</summary>
        public void Dispose() { }

        public ApplicationDescriptionCollection FindServers(StringCollection serverUris)
        {
            StandInServer server = StandInServer.Connect(_url.OriginalString);
            var servers = new ApplicationDescriptionCollection();
            if (serverUris == null || serverUris.Count == 0 || serverUris.Contains(server.ApplicationDescription.ApplicationUri))
                servers.Add(server.ApplicationDescription);
            return servers;
        }

        public EndpointDescriptionCollection GetEndpoints(StringCollection profileUris)
        {
            var endpoints = new EndpointDescriptionCollection();
            endpoints.AddRange(StandInServer.Connect(_url.OriginalString).GetEndpoints()
                .Where(e => profileUris == null || profileUris.Count == 0 || profileUris.Contains(e.TransportProfileUri)));
            return endpoints;
        }
    }
}

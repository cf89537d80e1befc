/*
 * Exposes an OPC server content object as IOPCServer. Every property except Name casts the wrapped
 * content to the runtime type OPC_SERVER and reads its typed accessors. When the content is null
 * or not an OPC_SERVER, each property falls back to null, false or a fixed default. Login name and
 * password come from the server's ServiceLogin only when it is a BasicAuthServiceLogin. A valid
 * instance is the server meta class or any class derived from it.
 */
using System;

using CYVIVEX.Data;

using CYVIVEX.Kernel;
using CYVIVEX.Content;

using CYVIVEX.LiveValues;
using CYVIVEX.Runtime;
using CYVIVEX.Interface.Module.OPCUA.Configuration;

namespace CYVIVEX.Interface.Module.OPCUA
{
    class OPCServerWrapper : ContentWrapper, IOPCServer
    {
        /// <summary>
        /// This default is returned only when the content is missing or not an OPC_SERVER. A stored
        /// mode of 0 on a real OPC_SERVER passes through unchanged.
        /// </summary>
        private const int OPCUA_MESSAGE_SECURITY_MODE_NONE = 1;
        /// <summary>
        /// The update interval falls back to this value whenever no positive interval is stored.
        /// This class defines no unit for it.
        /// </summary>
        private const int DEFAULT_UPDATEINTERVAL = 10;

        /// <summary>
        /// OPC_SERVER.IsSystemMetaClass and OPCServerMetaClass both use this value to identify the
        /// server meta class.
        /// </summary>
        public static Guid OPC_SERVER_METACLASS_UID = new Guid("E6C28658-A228-46B8-A2AD-96375D7E3A8D");

        public OPCServerWrapper(ContentClass opcServer) : base(opcServer)
        {
        }

        protected override bool IsValidInstance(ContentClass content)
        {
            // The same short-circuit validity rule as the data point wrapper is applied to the
            // server meta class.
            return content != null && content.MetaClass != null && content.Environment != null &&
                OPCServerMetaClass(content.Environment) != null &&
                content.MetaClass.IsDerivateOf(OPCServerMetaClass(content.Environment));
        }

        public static MetaClass OPCServerMetaClass(CYVIVEXEnvironment environment)
        {
            return environment.CYVIVEXDataFactory().MetaClass(OPC_SERVER_METACLASS_UID);
        }

        public string Name
        {
            // Name is read from the content without a cast, so it works even when the content is
            // not an OPC_SERVER.
            get { return this.WrappedContent != null ? this.WrappedContent.Name : null; }
        }

        public string URL
        {
            get
            {
                if (this.WrappedContent != null)
                {
                    // The as cast yields null for content that is not an OPC_SERVER runtime
                    // object, so URL is then null. URL itself is inherited from LiveValueServer.
                    var opcServer = this.WrappedContent as OPC_SERVER;
                    if (opcServer != null)
                    {
                        return opcServer.URL;
                    }
                }
                return null;
            }
        }

        public OpcUaTransportProfileType TransportProfileType
        {
            get
            {
                if (this.WrappedContent != null)
                {
                    var opcServer = this.WrappedContent as OPC_SERVER;
                    if (opcServer != null)
                    {
                        int transportProfileTypeValue = opcServer.TRANSPORTPROFILETYPE;
                        // A stored number without an enum member falls back to UaTcpTransport, and
                        // so does a missing value, which reads as 0. The same fallback applies
                        // when the content is null or not an OPC_SERVER.
                        if (Enum.IsDefined(typeof(OpcUaTransportProfileType), transportProfileTypeValue))
                        {
                            return (OpcUaTransportProfileType)transportProfileTypeValue;
                        }
                    }
                }
                return OpcUaTransportProfileType.UaTcpTransport; // Default fallback
            }
        }

        public string CertificateStorePath
        {
            get
            {
                if (this.WrappedContent != null)
                {
                    var opcServer = this.WrappedContent as OPC_SERVER;
                    if (opcServer != null)
                    {
                        // The result is null when the path is unset or the content is not an
                        // OPC_SERVER. CertificateStoreType and CertificateSubject below follow the
                        // same rule.
                        return opcServer.CERTIFICATESTOREPATH;
                    }
                }
                return null;
            }
        }

        public string CertificateStoreType
        {
            get
            {
                if (this.WrappedContent != null)
                {
                    var opcServer = this.WrappedContent as OPC_SERVER;
                    if (opcServer != null)
                    {
                        return opcServer.CERTIFICATESTORETYPE;
                    }
                }
                return null;
            }
        }

        public string CertificateSubject
        {
            get
            {
                if (this.WrappedContent != null)
                {
                    var opcServer = this.WrappedContent as OPC_SERVER;
                    if (opcServer != null)
                    {
                        return opcServer.CERTIFICATESUBJECT;
                    }
                }
                return null;
            }
        }

        public string LoginName
        {
            get
            {
                if (this.WrappedContent != null)
                {
                    var opcServer = this.WrappedContent as OPC_SERVER;
                    // The null-conditional covers both a failed cast and a server without a login.
                    if (opcServer?.ServiceLogin != null)
                    {
                        // Any other login type yields a null login name, and the Password property
                        // below behaves the same way.
                        var basicAuth = opcServer.ServiceLogin as BasicAuthServiceLogin;
                        if (basicAuth != null)
                        {
                            return basicAuth.UserName;
                        }
                    }
                }
                return null;
            }
        }

        public string Password
        {
            get
            {
                if (this.WrappedContent != null)
                {
                    var opcServer = this.WrappedContent as OPC_SERVER;
                    if (opcServer?.ServiceLogin != null)
                    {
                        var basicAuth = opcServer.ServiceLogin as BasicAuthServiceLogin;
                        if (basicAuth != null)
                        {
                            // The password is decrypted on every read and returned to the caller
                            // as plain text.
                            return basicAuth.GetDecryptedPassword();
                        }
                    }
                }
                return null;
            }
        }

        public bool Active
        {
            get
            {
                if (this.WrappedContent != null)
                {
                    var opcServer = this.WrappedContent as OPC_SERVER;
                    if (opcServer != null)
                    {
                        // Content that is missing or not an OPC_SERVER is reported as inactive.
                        return opcServer.ACTIVE;
                    }
                }
                return false;
            }
        }

        public int UpdateInterval
        {
            get
            {
                if (this.WrappedContent != null)
                {
                    var opcServer = this.WrappedContent as OPC_SERVER;
                    // A zero or negative stored interval is replaced by the default. For example,
                    // 0 gives 10, while 30 stays 30.
                    if (opcServer != null && opcServer.UPDATE_INTERVAL > 0)
                    {
                        return opcServer.UPDATE_INTERVAL;
                    }
                }
                return DEFAULT_UPDATEINTERVAL; // Default fallback
            }
        }

        public int OpcUaMessageSecurity
        {
            get
            {
                if (this.WrappedContent != null)
                {
                    var opcServer = this.WrappedContent as OPC_SERVER;
                    if (opcServer != null)
                    {
                        // The stored integer is passed through without a range check, unlike
                        // TransportProfileType.
                        return opcServer.OPCUA_MESSAGE_SECURITY_MODE;
                    }
                }
                return OPCUA_MESSAGE_SECURITY_MODE_NONE; // Default fallback
            }
        }

        #region ILiveValueServerConfiguration Members

        /// <summary>
        /// The explicit interface member forwards to the UID of the ContentWrapper base.
        /// </summary>
        Guid ILiveValueServerConfiguration.UID
        {
            get { return this.UID; }
        }

        #endregion
    }
}

namespace CYVIVEX.Interface.Module.OPCUA.Configuration
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class ConfigurationExtensions
    {

        /// <summary>
        /// Gets the first instance of a configuration option of type specified
        /// or null if not present in the supplied configuration.
        /// </summary>
        /// <typeparam name="TOptionType"></typeparam>
        /// <param name="configuration"></param>
        /// <returns></returns>
        public static TOptionType FindConfigEntry<TOptionType>(this IEnumerable<IOpcUaConfigurationEntry> configuration)
        {
            // Returns the first matching entry only; later duplicates of the same type are
            // ignored. With no match it gives default(TOptionType), which is null for the option
            // classes.
            return (TOptionType)(object)configuration.FirstOrDefault(e => e is TOptionType);
        }

        /// <summary>
        /// Enumerates all confirugration entries of the type provided
        /// </summary>
        /// <typeparam name="TOptionType"></typeparam>
        /// <param name="configuration"></param>
        /// <returns></returns>
        public static IEnumerable<TOptionType> EnumConfigEntries<TOptionType>(this IEnumerable<IOpcUaConfigurationEntry> configuration)
        {
            // Unlike FindConfigEntry, this returns every duplicate, in list order.
            return configuration.OfType<TOptionType>();
        }

        /// <summary>
        /// Gets the value associated with the config entry of type specified
        /// or, if not found, the provided default value.
        /// </summary>
        /// <typeparam name="TOptionType"></typeparam>
        /// <typeparam name="TValue"></typeparam>
        /// <param name="configuration"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static TValue GetConfigValue<TOptionType, TValue>(
            this IEnumerable<IOpcUaConfigurationEntry> configuration,
            TValue defaultValue)
            where TOptionType : OpcUaConfigurationOption<TValue>
        {
            TOptionType config = configuration.FindConfigEntry<TOptionType>();
            // A present entry wins even when its Value is null or default.
            return (config != null) ? config.Value : defaultValue;
        }

        /// <summary>
        /// Gets the value associated with the config entry of type specified
        /// or, if not found, throws an exception.
        /// </summary>
        /// <typeparam name="TOptionType"></typeparam>
        /// <typeparam name="TValue"></typeparam>
        /// <param name="configuration"></param>
        /// <returns></returns>
        public static TValue GetConfigValue<TOptionType, TValue>(
            this IEnumerable<IOpcUaConfigurationEntry> configuration)
            where TOptionType : OpcUaConfigurationOption<TValue>
        {
            TOptionType config = configuration.FindConfigEntry<TOptionType>();
            if (config != null)
            {
                return config.Value;
            }
            throw new OpcUaConfigurationException("The required configuration value of type "
                + typeof(TOptionType).Name
                + " was not found.");
        }

        /// <summary>
        /// A missing entry means None. The defined-value check catches casts of integers that name
        /// no member.
        /// </summary>
        public static Opc.Ua.MessageSecurityMode Translate(this OpcUaMessageSecurity config)
        {
            if (config == null)
            {
                return Opc.Ua.MessageSecurityMode.None;
            }
            // The cast to int assumes the enum fits in an int.
            if (!Enum.IsDefined(typeof(Opc.Ua.MessageSecurityMode), (int)config.Value))
            {
                throw new OpcUaConfigurationException("Invalid OpcUaMessageSecurity value");
            }
            return (Opc.Ua.MessageSecurityMode)config.Value;
        }

        public static string Translate(this OpcUaSecurityPolicy config)
        {
            if (config == null)
            {
                return @"http://opcfoundation.org/UA/SecurityPolicy#None";
            }
            // Checked against this module's own enum, since its member name becomes the URI
            // fragment.
            if (!Enum.IsDefined(typeof(OpcUaSecurityPolicyType), (int)config.Value))
            {
                throw new OpcUaConfigurationException("Invlaid OpcUaSecurityPolicy value");
            }
            // Member names must match the standard policy suffixes exactly, since ToString
            // supplies them.
            return "http://opcfoundation.org/UA/SecurityPolicy#" + config.Value.ToString();
        }

        public static string Translate(this OpcUaTransportProfile config)
        {
            if (config == null)
            {
                // A missing entry falls back to the same URI as WsHttpXmlOrBinaryTransport.
                return @"http://opcfoundation.org/UA/profiles/transport/wsxmlorbinary";
            }
            switch (config.Value)
            {
                case OpcUaTransportProfileType.UaTcpTransport:
                    return @"http://opcfoundation.org/UA/profiles/transport/uatcp";
                case OpcUaTransportProfileType.WsHttpBinaryTransport:
                    return @"http://opcfoundation.org/UA/profiles/transport/wsbinary";
                case OpcUaTransportProfileType.WsHttpXmlTransport:
                    return @"http://opcfoundation.org/UA/profiles/transport/wsxml";
                case OpcUaTransportProfileType.WsHttpXmlOrBinaryTransport:
                    return @"http://opcfoundation.org/UA/profiles/transport/wsxmlorbinary";
                // Reached only by undefined enum values cast in from integers.
                default:
                    throw new OpcUaConfigurationException("Invalid OpaUaTransportProfile value");
            }
        }
    }
}

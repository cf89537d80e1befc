/*
 * Exposes a data point content object as IOPCDataPointConfiguration. Each property reads the
 * wrapped content directly. The name becomes the browse name, the "SUBSCRIBE" integer becomes an
 * interval in seconds, and "NODE_ID" and the UID of the object linked as "REF_OPC_SERVER" are read
 * as they are. Missing content or values give null, 0, TimeSpan.Zero or Guid.Empty rather than an
 * exception. OpcUaVariable and Registered are plain settable state kept on the wrapper for the
 * code that drives the data point.
 */
using System;

using CYVIVEX.Data;

using CYVIVEX.Kernel;
using CYVIVEX.Content;

using CYVIVEX.LiveValues;

namespace CYVIVEX.Interface.Module.OPCUA
{
    class OPCDataPointWrapper : ContentWrapper, IOPCDataPointConfiguration
    {
        /// <summary>
        /// OPC_DATAPOINT.IsSystemMetaClass and OPCDataPointMetaClass both use this value to
        /// identify the data point meta class.
        /// </summary>
        public static Guid OPC_DATAPOINT_METACLASS_UID = new Guid("555463D1-B423-42DD-8117-F8F3254B6840");

        public OPCDataPointWrapper(ContentClass opcDataPoint) : base(opcDataPoint)
        {
        }

        protected override bool IsValidInstance(ContentClass content)
        {
            // Accepts the data point meta class or any meta class derived from it. The checks
            // short-circuit, so the meta class is only looked up once the environment is known to
            // be non-null. A null lookup result makes the content invalid.
            return content != null && content.MetaClass != null && content.Environment != null &&
                OPCDataPointMetaClass(content.Environment) != null &&
                content.MetaClass.IsDerivateOf(OPCDataPointMetaClass(content.Environment));
        }

        public static MetaClass OPCDataPointMetaClass(CYVIVEXEnvironment environment)
        {
            // The factory is asked on every call; nothing is cached here.
            return environment.CYVIVEXDataFactory().MetaClass(OPC_DATAPOINT_METACLASS_UID);
        }

        public string BrowseName
        {
            get { return this.WrappedContent != null ? this.WrappedContent.Name : null; }
        }

        public bool Subscribe
        {
            // Only a positive interval enables subscription. Zero, a negative value or a missing
            // "SUBSCRIBE" value all give false.
            get { return this.SubscribeInterval > 0; }
        }

        private int SubscribeInterval
        {
            get
            {
                if (this.WrappedContent != null)
                {
                    // The stored number is read as seconds by PublishingInterval. For example,
                    // SUBSCRIBE 5 gives Subscribe true and a 5 second interval, while SUBSCRIBE 0
                    // gives false and TimeSpan.Zero.
                    if (this.WrappedContent.TryGetValue<int>("SUBSCRIBE", out int returnValue))
                    {
                        return returnValue;
                    }
                    else
                    {
                        return 0;
                    }
                }
                else
                {
                    return 0;
                }
            }
        }

        public TimeSpan PublishingInterval
        {
            get { return this.SubscribeInterval > 0 ? TimeSpan.FromSeconds(this.SubscribeInterval) : TimeSpan.Zero; }
        }
        /// <summary>
        /// AutoRead is constant here but virtual, so a subclass can turn it off.
        /// </summary>
        public virtual bool AutoRead { get { return true; } }

        public Guid Server
        {
            get
            {
                if (this.WrappedContent != null)
                {
                    // Only the linked server's UID is returned. When no server is linked, the
                    // result is Guid.Empty.
                    BaseClass reference = this.WrappedContent.GetLinkedObject("REF_OPC_SERVER");
                    if (reference != null)
                    {
                        return reference.UID;
                    }
                    else
                    {
                        return Guid.Empty;
                    }
                }
                else
                {
                    return Guid.Empty;
                }
            }
        }

        public string NodeId
        {
            get
            {
                if (this.WrappedContent != null)
                {
                    if (this.WrappedContent.TryGetValue<string>("NODE_ID", out string returnValue))
                    {
                        return returnValue;
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// These two properties are set and read by other code; this class only holds the values.
        /// </summary>
        public OpcUaVariable OpcUaVariable { get; set; }
        public bool Registered { get; set; }
        #region IDataPointConfiguration Members

        /// <summary>
        /// The explicit interface member forwards to the UID of the ContentWrapper base.
        /// </summary>
        Guid IDataPointConfiguration.UID
        {
            get { return this.UID; }
        }

        #endregion
    }
}

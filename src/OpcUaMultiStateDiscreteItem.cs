using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Opc.Ua;
using CYVIVEX.Interface.Module.OPCUA.Client;
using CYVIVEX.Interface.Module.OPCUA.Helpers;

namespace CYVIVEX.Interface.Module.OPCUA
{
    /// <summary>  
    /// Represents an OPC multi-state discrete item
    /// </summary>
    public class OpcUaMultiStateDiscreteItem : OpcUaVariable
    {
        #region Private Fields
        private ExpandedNodeId _enumStringsId;
        private string[] _enumStrings;
        /// <summary>
        /// One bit marks EnumStrings as set locally; only then does RegisterWriteValueIds send it
        /// to the server.
        /// </summary>
        private BitVector32 _modified;
        #endregion Private Fields

        #region Public Properties
        /// <summary>
        /// the default set of enums string.
        /// </summary>
        public string[] EnumStrings
        {
            get { return _enumStrings; }

            set
            {
                _enumStrings = value;
                _modified[1 << (int)Properties.EnumStrings] = true;
            }
        }
        #endregion Public Properties

        #region Properties Enum

        // identifiers for array item properties.
        private enum Properties
        {
            EnumStrings
        }

        #endregion Properties Enum

        #region ctr

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="browseName">the browse path</param>
        public OpcUaMultiStateDiscreteItem(string browseName)
            : base(browseName)
        {
            // initialize with default values.
            _enumStrings = new[] { "False", "True" };
            // Until the server's EnumStrings are read, the item behaves as a two-state boolean
            // with value 0, which ToString shows as "False".
            _value = 0;
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="nodeID">the node id</param>
        public OpcUaMultiStateDiscreteItem(NodeId nodeID)
            : base(nodeID)
        {
            // initialize with default values.
            _enumStrings = new[] { "False", "True" };
            _value = 0;
        }

        #endregion ctr

        #region Public Methods

        /// <summary>
        /// For debuggingg
        /// </summary>
        public override string ToString()
        {
            object value = Value;
            if (value == null)
            {
                return "<Null>";
            }

            if (EnumStrings == null)
            {
                return "<EnumStrings is null>";
            }

            try
            {
                // A value that is not a boxed int, for example a UInt32 or a long from the server,
                // throws InvalidCastException on this unboxing and ends up in the catch, even when
                // it is numeric.
                int index = (int)value;

                if (index < 0 || index >= EnumStrings.Length)
                {
                    return "<Index of out range>";
                }

                return EnumStrings[index];
            }
            catch (InvalidCastException)
            {
                return "<Value is not an index>";
            }
        }

        #endregion Public Methods

        #region Internal Methods

        /// <summary>
        /// finds all child nodes for the item (called once on creation)
        /// </summary>
        /// <param name="connection">connection</param>
        internal override void Initialize(ServerConnection connection)
        {
            // call base first...
            base.Initialize(connection);

            // collect all the extra ids...
            ExpandedNodeIdCollection expandedNodeIds = connection.TranslateBrowsePaths(connection.ExpandedNodeIdToNodeId(NodeId), new string[] { "EnumStrings" });
            // Only one path is translated, so index 0 is the EnumStrings node id.
            _enumStringsId = expandedNodeIds[0];
        }

        /// <summary>
        /// initializes the list of ValueIds to be read when reading data related to the property.
        /// </summary>
        /// <param name="valueIds">value ids</param>
        /// <param name="connection">connection</param>
        internal override void RegisterReadValueIds(ReadValueIdCollection valueIds, ServerConnection connection)
        {
            // call base first...
            base.RegisterReadValueIds(valueIds, connection);

            // then add this
            Util.ValidateAndAdd(valueIds, new ReadValueId
            {
                NodeId = connection.ExpandedNodeIdToNodeId(_enumStringsId),
                AttributeId = Attributes.Value,
                Handle = new PropertyDescriptor(typeof(OpcUaMultiStateDiscreteItem), Properties.EnumStrings)
            });
        }

        /// <summary>
        /// Updates the object with the results of a read operation.
        /// </summary>
        internal override void StoreReadValue(ReadValueId valueId, DataValue dataValue)
        {
            // EnumStrings
            if (PropertyDescriptor.Is(valueId.Handle, typeof(OpcUaMultiStateDiscreteItem), Properties.EnumStrings))
            {
                if (Opc.Ua.StatusCode.IsGood(dataValue.StatusCode))
                {
                    // The cast assumes the server returns an array of LocalizedText. Any other
                    // type throws here and is not caught in this method.
                    IEnumerable<LocalizedText> locals = (IEnumerable<LocalizedText>)dataValue.Value;
                    // The setter marks the field as modified; the next line clears the mark again,
                    // so values read from the server are never written back.
                    EnumStrings = locals.Select(e => e.Text).ToArray();
                    _modified[1 << (int)Properties.EnumStrings] = false;
                }
                // On a bad status the previous EnumStrings stay in place, including the two
                // defaults, and the modified bit is not changed.
                return;
            }

            // call base class
            base.StoreReadValue(valueId, dataValue);
        }

        /// <summary>
        /// Initializes the list of WriteValues when writing data related to the property.
        /// </summary>
        internal override void RegisterWriteValueIds(WriteValueCollection valuesToWrite, ServerConnection connection)
        {
            // call the base class
            base.RegisterWriteValueIds(valuesToWrite, connection);

            // Only written when set locally since the last read or the last successful write. The
            // strings are sent as LocalizedText without a locale.
            if (_modified[1 << (int)Properties.EnumStrings])
            {
                valuesToWrite.Add(new WriteValue
                {
                    NodeId = connection.ExpandedNodeIdToNodeId(_enumStringsId),
                    AttributeId = Attributes.Value,
                    Value = new DataValue { Value = EnumStrings.Select(s => new LocalizedText(s)).ToArray() },
                    Handle = new PropertyDescriptor(typeof(OpcUaMultiStateDiscreteItem), Properties.EnumStrings)
                });
            }
        }

        /// <summary>
        /// Verifies that a write succeeded.
        /// </summary>
        internal override void VerifyWriteResult(WriteValue value, StatusCode statusCode)
        {
            // verify the EnumStrings
            if (Opc.Ua.StatusCode.IsGood(statusCode) && PropertyDescriptor.Is(value.Handle, typeof(OpcUaMultiStateDiscreteItem), Properties.EnumStrings))
            {
                // Only a good status clears the mark. A failed write leaves it set, so the next
                // write call retries it.
                _modified[1 << (int)Properties.EnumStrings] = false;
                return;
            }

            // call base class
            base.VerifyWriteResult(value, statusCode);
        }
        #endregion Internal Methods
    }
}

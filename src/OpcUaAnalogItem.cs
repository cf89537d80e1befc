using System.Collections.Specialized;
using Opc.Ua;
using CYVIVEX.Interface.Module.OPCUA.Client;
using CYVIVEX.Interface.Module.OPCUA.Helpers;

namespace CYVIVEX.Interface.Module.OPCUA
{
    /// <summary>
    /// Represents an OPC analog item
    /// </summary>
    public class OpcUaAnalogItem : OpcUaVariable
    {
        #region Private Fields
        private ExpandedNodeId _engineeringUnitsId;
        private ExpandedNodeId _engineeringUnitsRangeId;
        private ExpandedNodeId _instrumentRangeId;
        private OpcUaRange _instrumentRange;
        private OpcUaRange _engineeringUnitsRange;
        private OpcUaUnitInformation _engineeringUnits;
        /// <summary>
        /// One bit per Properties value marks a property as set locally since the last read.
        /// Setters set the bit; StoreReadValue clears it.
        /// </summary>
        private BitVector32 _modified;
        #endregion Private Fields 
        #region Public Properties

        /// <summary>
        /// the engineering units for the item.
        /// </summary>
        public OpcUaUnitInformation EngineeringUnits
        {
            get { return _engineeringUnits; }
            set
            {
                _engineeringUnits = value;
                _modified[1 << (int)Properties.EngineeringUnits] = true;
            }
        }

        /// <summary>
        /// the range for the engineering values.
        /// </summary>
        public OpcUaRange EngineeringUnitsRange
        {
            get { return _engineeringUnitsRange; }
            set
            {
                _engineeringUnitsRange = value;
                _modified[1 << (int)Properties.EngineeringUnitsRange] = true;
            }
        }

        /// <summary>
        /// the range for the instrument values.
        /// </summary>
        public OpcUaRange InstrumentRange
        {
            get { return _instrumentRange; }
            set
            {
                _instrumentRange = value;
                _modified[1 << (int)Properties.InstrumentRange] = true;
            }
        }
        #endregion Public Properties

        #region Properties Enum

        // identifiers for analog item properties.
        private enum Properties
        {
            EngineeringUnits,
            EngineeringUnitsRange,
            InstrumentRange
        }

        #endregion Properties Enum

        #region ctr

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="browseName">the browse path</param>
        public OpcUaAnalogItem(string browseName)
            : base(browseName)
        {
            // Defaults are empty objects, not null, before the first read. Reads with a bad status
            // or an empty value set these to null later.
            _engineeringUnits = new OpcUaUnitInformation();
            _engineeringUnitsRange = new OpcUaRange();
            _instrumentRange = new OpcUaRange();
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="nodeID">the node id</param>
        public OpcUaAnalogItem(NodeId nodeID)
            : base(nodeID)
        {
            _engineeringUnits = new OpcUaUnitInformation();
            _engineeringUnitsRange = new OpcUaRange();
            _instrumentRange = new OpcUaRange();
        }

        #endregion ctr

        #region Public Methods

        /// <summary>
        /// For debugging.
        /// </summary>
        public override string ToString()
        {
            return base.ToString() + " " + EngineeringUnits?.DisplayName;
        }

        #endregion Public Methods
        #region  Internal Methods

        /// <summary>
        /// finds all child nodes for the item (called once on creation)
        /// </summary>
        /// <param name="connection">connection</param>
        internal override void Initialize(ServerConnection connection)
        {
            // call base first...
            base.Initialize(connection);

            // collect all the extra ids...
            var browseNames = new[]
            {
                "InstrumentRange",
                "EURange",
                "EngineeringUnits"
            };

            // The results are taken by position, in the order of browseNames: InstrumentRange,
            // EURange, EngineeringUnits. Reordering the array without changing the index lines
            // below would swap the ids.
            ExpandedNodeIdCollection expandedNodeIds = connection.TranslateBrowsePaths(connection.ExpandedNodeIdToNodeId(NodeId), browseNames);

            _instrumentRangeId = expandedNodeIds[0];
            _engineeringUnitsRangeId = expandedNodeIds[1];
            _engineeringUnitsId = expandedNodeIds[2];

            // A property the node lacks is not read and stays null.
            if (_instrumentRangeId == null) _instrumentRange = null;
            if (_engineeringUnitsRangeId == null) _engineeringUnitsRange = null;
            if (_engineeringUnitsId == null) _engineeringUnits = null;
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

            // add a read request for each property the node has; Initialize leaves the id of an
            // absent optional property null...
            if (_engineeringUnitsId != null)
            {
                Util.ValidateAndAdd(valueIds, new ReadValueId
                {
                    NodeId = connection.ExpandedNodeIdToNodeId(_engineeringUnitsId),
                    AttributeId = Attributes.Value,
                    Handle = new PropertyDescriptor(typeof(OpcUaAnalogItem), Properties.EngineeringUnits)
                });
            }

            // The Handle carries the Properties value, so StoreReadValue can send each result back
            // to the right property whatever order the results come in.
            if (_engineeringUnitsRangeId != null)
            {
                Util.ValidateAndAdd(valueIds, new ReadValueId
                {
                    NodeId = connection.ExpandedNodeIdToNodeId(_engineeringUnitsRangeId),
                    AttributeId = Attributes.Value,
                    Handle = new PropertyDescriptor(typeof(OpcUaAnalogItem), Properties.EngineeringUnitsRange)
                });
            }

            if (_instrumentRangeId != null)
            {
                Util.ValidateAndAdd(valueIds, new ReadValueId
                {
                    NodeId = connection.ExpandedNodeIdToNodeId(_instrumentRangeId),
                    AttributeId = Attributes.Value,
                    Handle = new PropertyDescriptor(typeof(OpcUaAnalogItem), Properties.InstrumentRange)
                });
            }
        }

        /// <summary>
        /// Updates the object with the results of a read operation.
        /// </summary>
        internal override void StoreReadValue(ReadValueId valueId, DataValue dataValue)
        {
            // EngineeringUnits
            if (PropertyDescriptor.Is(valueId.Handle, typeof(OpcUaAnalogItem), Properties.EngineeringUnits))
            {
                if (Opc.Ua.StatusCode.IsGood(dataValue.StatusCode))
                {
                    EUInformation info = dataValue.Value.UnboxExtensionObject<EUInformation>();
                    // Going through the property setter sets the modified bit, so the explicit
                    // clear below has to follow it.
                    EngineeringUnits = (info != null) ? new OpcUaUnitInformation(info.UnitId, info.DisplayName.Text, info.Description.Text, info.NamespaceUri) : null;
                }
                else
                {
                    EngineeringUnits = null;
                }

                _modified[1 << (int)Properties.EngineeringUnits] = false;
                return;
            }

            // EngineeringUnitsRange
            if (PropertyDescriptor.Is(valueId.Handle, typeof(OpcUaAnalogItem), Properties.EngineeringUnitsRange))
            {
                if (Opc.Ua.StatusCode.IsGood(dataValue.StatusCode))
                {
                    Range range = dataValue.Value.UnboxExtensionObject<Range>();
                    EngineeringUnitsRange = (range != null) ? new OpcUaRange(range.Low, range.High) : null;
                }
                else
                {
                    // Unlike the other two branches, this clears the field directly and bypasses
                    // the setter. The result is the same null value, because the bit is cleared
                    // right after.
                    _engineeringUnitsRange = null;
                }

                _modified[1 << (int)Properties.EngineeringUnitsRange] = false;
                return;
            }

            // InstrumentRange
            if (PropertyDescriptor.Is(valueId.Handle, typeof(OpcUaAnalogItem), Properties.InstrumentRange))
            {
                if (Opc.Ua.StatusCode.IsGood(dataValue.StatusCode))
                {
                    Range range = dataValue.Value.UnboxExtensionObject<Range>();
                    InstrumentRange = (range != null) ? new OpcUaRange(range.Low, range.High) : null;
                }
                else
                {
                    InstrumentRange = null;
                }

                _modified[1 << (int)Properties.InstrumentRange] = false;
                return;
            }

            // call base...
            base.StoreReadValue(valueId, dataValue);

        }
        #endregion  Internal Methods
    }
}

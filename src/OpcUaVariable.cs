using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using CYVIVEX.Interface.Module.OPCUA.Client;
using CYVIVEX.Interface.Module.OPCUA.Helpers;
using Opc.Ua;

namespace CYVIVEX.Interface.Module.OPCUA
{
    /// <summary>
    /// Represents one server variable; NodeId is either given directly or resolved from BrowseName
    /// in Initialize, after which metadata and value are filled from read responses.
    /// </summary>
    public class OpcUaVariable
    {
        /// <summary>
        /// Tags the read requests so StoreReadValue can tell which attribute a response belongs to.
        /// </summary>
        private enum Properties
        {
            Value,
            DataType,
            DisplayName,
            Description,
            ValueRank,
            AccessLevel,
            UserAccessLevel,
            ArrayDimensions,
            MinimumSamplingInterval,
            Definition,
            ValuePrecision
        }

        /// <summary>
        /// Used as the Handle on read and write requests; equality relies on both the owning type
        /// and the property tag matching.
        /// </summary>
        protected struct PropertyDescriptor
        {
            readonly Type _type;
            readonly object _property;

            public PropertyDescriptor(Type type, object property)
            {
                _type = type;
                _property = property;
            }

            public Type Type { get { return _type; } }
            public object Property { get { return _property; } }

            /// <summary>
            /// Returns false instead of throwing when the handle is null or of another type,
            /// because the unboxing cast then raises InvalidCastException or NullReferenceException
            /// only for null; a null handle is not caught here.
            /// </summary>
            public static bool Is(object propertyDescriptor, Type type, object property)
            {
                try
                {
                    PropertyDescriptor desc = (PropertyDescriptor)propertyDescriptor;
                    // Enum values compare by boxed Equals, so Properties.Value and
                    // Attributes.Value never match each other even if their numbers coincide.
                    return Util.SafeEquals(desc._type, type) && Util.SafeEquals(desc._property, property);
                }
                catch (InvalidCastException)
                {
                    return false;
                }
            }

            public override string ToString()
            {
                var sb = new System.Text.StringBuilder();
                sb.Append('(');
                sb.Append(Type != null ? Type.ToString() : "<null>");
                sb.Append(":");
                sb.Append(Property != null ? Property.ToString() : "<null>");
                sb.Append(')');
                return sb.ToString();
            }
        }

        protected object _value;
        ExpandedNodeId _definitionId;
        ExpandedNodeId _valuePrecisionId;

        /// <summary>
        /// Current value
        /// </summary>
        public virtual object Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
            }
        }

        /// <summary>
        /// Server node identifier
        /// </summary>
        public ExpandedNodeId NodeId { get; internal set; }

        /// <summary>
        /// Browse name for tag
        /// </summary>
        private string _browseName;

        /// <summary>
        /// Browse name for tag
        /// </summary>
        public string BrowseName
        {
            get { return _browseName; }
            protected set { ParseBrowseName(value); }
        }

        /// <summary>
        /// Display name for tag
        /// </summary>
        public string DisplayName { get; protected set; }

        /// <summary>
        /// Description for tag
        /// </summary>
        public string Description { get; protected set; }

        /// <summary>
        /// Opc Ua datatype for variable
        /// </summary>
        public string DataType { get; protected set; }

        /// <summary>
        /// Opc ua value rank
        /// </summary>
        public int ValueRank { get; protected set; }

        /// <summary>
        /// Opc Ua array dimensions
        /// </summary>
        public uint[] ArrayDimensions { get; protected set; }

        /// <summary>
        /// Access level for variable
        /// </summary>
        public byte AccessLevel { get; protected set; }

        /// <summary>
        /// User access level for variable
        /// </summary>
        public byte UserAccessLevel { get; protected set; }

        /// <summary>
        /// Minimum sampling interval
        /// </summary>
        public TimeSpan MinimumSamplingInterval { get; protected set; }

        /// <summary>
        /// Index range (only for array elements)
        /// </summary>
        public OpcUaIndexRange IndexRange { get; set; }

        /// <summary>
        /// Definition for variable (optional variable property)
        /// </summary>
        public string Definition { get; protected set; }

        /// <summary>
        /// Value precision for variable (optional variable property)
        /// </summary>
        public double? ValuePrecision { get; protected set; }

        /// <summary>
        /// True if Nodeid has been resolved and is not <c>null</c> (read-only)
        /// </summary>
        public bool Valid { get { return NodeId != null; } }

        /// <summary>
        /// Formats names into a key for use in collections
        /// </summary>
        public virtual string Key
        {
            get
            {
                // Key keeps the bracketed index range, so "Tag[2]" and "Tag" are separate
                // collection entries.
                if (!String.IsNullOrEmpty(BrowseName))
                    return IndexRange == null ? BrowseName : BrowseName + IndexRange;
                // Without a browse name this dereferences NodeId, so a variable with neither a
                // browse name nor a NodeId cannot produce a key.
                return IndexRange == null ? NodeId.Identifier.ToString() : NodeId.Identifier + IndexRange.ToString();
            }
        }

        /// <summary>
        /// The current quality for variable
        /// </summary>
        public OpcUaQuality Quality { get; protected set; }

        /// <summary>
        /// Set source current UTC timestamp for variable after sending data to OPC UA server
        /// </summary>
        public virtual DateTime? SourceTimeStamp { get; set; }

        /// <summary>
        /// Server UTC timestamp for variable after after sending data to OPC UA server
        /// </summary>
        public virtual DateTime? ServerTimeStamp { get; set; }

        /// <summary>
        /// Status code for OPC Ua operations
        /// </summary>
        public virtual uint? StatusCode { get; set; }

        /// <summary>
        /// Current status for variable (OPC Ua status code)
        /// </summary>
        public virtual string Status { get; set; }

        /// <summary>
        /// Event for value change notifications
        /// </summary>
        public event EventHandler<VariableEventArgs> ValueChanged;

        /// <summary>
        /// Raised event for value change notifications
        /// </summary>
        /// <remarks>
        /// Helper method for raising events
        /// </remarks>
        protected internal void RaiseValueChangedEvent()
        {
            // Copying the delegate first keeps the null check and the call on the same handler
            // list if a subscriber detaches in between.
            var eh = ValueChanged;
            if (eh != null)
            {
                eh(this, new VariableEventArgs(this));
            }
        }

        /// <summary>
        /// Creates a variabel from browse name
        /// </summary>
        /// <param name="browseName">Browse name for variable</param>
        /// <remarks>
        /// The browse name will be relative to the root object on the server
        /// </remarks>
        public OpcUaVariable(string browseName)
        {
            ParseBrowseName(browseName);
        }

        /// <summary>
        /// Creates a variable from OPC UA Nodeid
        /// </summary>
        /// <param name="nodeID">Nodeid for the OPC UA variable</param>
        public OpcUaVariable(NodeId nodeID)
        {
            NodeId = nodeID;
        }

        /// <summary>
        /// Splits a trailing index range off the name, e.g. "Motor.Speed[3]" gives browse name
        /// "Motor.Speed" and an IndexRange parsed from "[3]"; a null name throws here.
        /// </summary>
        void ParseBrowseName(string browseName)
        {
            // Only the first '[' counts, so everything after it must be a valid range for
            // OpcUaIndexRange.Parse.
            int index = browseName.IndexOf('[');
            if (index >= 0)
            {
                IndexRange = OpcUaIndexRange.Parse(browseName.Substring(index));
                _browseName = browseName.Substring(0, index);
            }
            else
            {
                _browseName = browseName;
            }
        }

        /// <summary>
        /// Resolves browse name to variable identifier (BrowseName) or initializes available metadata
        /// </summary>
        /// <param name="connection">Server connection information</param>
        internal virtual void Initialize(ServerConnection connection)
        {
            if (NodeId == null)
            {
                var browseName = BrowseName;
                // The browse path may be rewritten by the call to be relative to the returned root
                // node.
                connection.RootNodeForBrowsePath(ref browseName, out var rootNodeId);
                NodeId = connection.TranslateBrowsePaths(rootNodeId, new[] { browseName }).First();
            }

            // Resolution can yield null; the variable then stays invalid with Unknown quality and
            // no metadata ids.
            if (NodeId == null)
            {
                Quality = OpcUaQuality.Unknown;
                return;
            }

            // Looks up the optional Definition and ValuePrecision child properties; a missing one
            // comes back null and is skipped when reads are registered.
            var meta = connection.TranslateBrowsePaths(connection.ExpandedNodeIdToNodeId(NodeId),
                new[] { "Definition", "ValuePrecision" });

            _definitionId = meta[0];
            _valuePrecisionId = meta[1];
        }

        /// <summary>
        /// Prepare variable metadata for the first query to acquire metadata from OPC UA server
        /// </summary>
        /// <param name="valueIds">List of value ids to query from OPC UA server</param>
        /// <param name="connection">Server connection information</param>
        internal virtual void RegisterReadValueIds(ReadValueIdCollection valueIds, ServerConnection connection)
        {
            var id = connection.ExpandedNodeIdToNodeId(NodeId);

            // Only the Value read carries the index range, so metadata attributes describe the
            // whole node.
            valueIds.ValidateAndAdd(new ReadValueId
            {
                NodeId = id,
                AttributeId = Attributes.Value,
                Handle = new PropertyDescriptor(typeof(OpcUaVariable), Properties.Value),
                IndexRange = IndexRange != null ? IndexRange.ToStringWithoutBrackets() : null
            });

            valueIds.ValidateAndAdd(new ReadValueId
            {
                NodeId = id,
                AttributeId = Attributes.DataType,
                Handle = new PropertyDescriptor(typeof(OpcUaVariable), Properties.DataType)
            });

            valueIds.ValidateAndAdd(new ReadValueId
            {
                NodeId = id,
                AttributeId = Attributes.DisplayName,
                Handle = new PropertyDescriptor(typeof(OpcUaVariable), Properties.DisplayName)
            });

            valueIds.ValidateAndAdd(new ReadValueId
            {
                NodeId = id,
                AttributeId = Attributes.Description,
                Handle = new PropertyDescriptor(typeof(OpcUaVariable), Properties.Description)
            });

            valueIds.ValidateAndAdd(new ReadValueId
            {
                NodeId = id,
                AttributeId = Attributes.ValueRank,
                Handle = new PropertyDescriptor(typeof(OpcUaVariable), Properties.ValueRank)
            });

            valueIds.ValidateAndAdd(new ReadValueId
            {
                NodeId = id,
                AttributeId = Attributes.AccessLevel,
                Handle = new PropertyDescriptor(typeof(OpcUaVariable), Properties.AccessLevel)
            });

            valueIds.ValidateAndAdd(new ReadValueId
            {
                NodeId = id,
                AttributeId = Attributes.UserAccessLevel,
                Handle = new PropertyDescriptor(typeof(OpcUaVariable), Properties.UserAccessLevel)
            });

            valueIds.ValidateAndAdd(new ReadValueId
            {
                NodeId = id,
                AttributeId = Attributes.ArrayDimensions,
                Handle = new PropertyDescriptor(typeof(OpcUaVariable), Properties.ArrayDimensions)
            });

            valueIds.ValidateAndAdd(new ReadValueId
            {
                NodeId = id,
                AttributeId = Attributes.MinimumSamplingInterval,
                Handle = new PropertyDescriptor(typeof(OpcUaVariable), Properties.MinimumSamplingInterval)
            });

            // Optional properties are read from their own nodes, hence the Value attribute on a
            // different NodeId.
            if (_definitionId != null)
            {
                valueIds.ValidateAndAdd(new ReadValueId
                {
                    NodeId = connection.ExpandedNodeIdToNodeId(_definitionId),
                    AttributeId = Attributes.Value,
                    Handle = new PropertyDescriptor(typeof(OpcUaVariable), Properties.Definition)
                });
            }

            if (_valuePrecisionId != null)
            {
                valueIds.ValidateAndAdd(new ReadValueId
                {
                    NodeId = connection.ExpandedNodeIdToNodeId(_valuePrecisionId),
                    AttributeId = Attributes.Value,
                    Handle = new PropertyDescriptor(typeof(OpcUaVariable), Properties.ValuePrecision)
                });
            }
        }

        /// <summary>
        /// Handles read response values from OPC UA server querying for metadata
        /// </summary>
        /// <param name="valueId">Value id specifying the value requested</param>
        /// <param name="dataValue">Data value that was returned from OPC UA server</param>
        internal virtual void StoreReadValue(ReadValueId valueId, DataValue dataValue)
        {
            // Responses are dispatched by handle; an unrecognized handle is ignored without error.
            if (PropertyDescriptor.Is(valueId.Handle, typeof(OpcUaVariable), Properties.Value))
            {
                ConvertAndSetValue(dataValue);
            }
            else if (PropertyDescriptor.Is(valueId.Handle, typeof(OpcUaVariable), Properties.DisplayName))
            {
                // A failed metadata read resets the property to a default instead of keeping a
                // previous value.
                if (Opc.Ua.StatusCode.IsGood(dataValue.StatusCode))
                    DisplayName = dataValue.Value != null ? dataValue.Value.ToString() : null;
                else
                    DisplayName = string.Empty;
            }
            else if (PropertyDescriptor.Is(valueId.Handle, typeof(OpcUaVariable), Properties.Description))
            {
                if (Opc.Ua.StatusCode.IsGood(dataValue.StatusCode))
                    Description = dataValue.Value != null ? dataValue.Value.ToString() : null;
                else
                    Description = string.Empty;
            }
            else if (PropertyDescriptor.Is(valueId.Handle, typeof(OpcUaVariable), Properties.AccessLevel))
            {
                if (Opc.Ua.StatusCode.IsGood(dataValue.StatusCode))
                    AccessLevel = Convert.ToByte(dataValue.Value);
                else
                    AccessLevel = 0;
            }
            else if (PropertyDescriptor.Is(valueId.Handle, typeof(OpcUaVariable), Properties.UserAccessLevel))
            {
                if (Opc.Ua.StatusCode.IsGood(dataValue.StatusCode))
                    UserAccessLevel = Convert.ToByte(dataValue.Value);
                else
                    UserAccessLevel = 0;
            }
            else if (PropertyDescriptor.Is(valueId.Handle, typeof(OpcUaVariable), Properties.ArrayDimensions))
            {
                if (Opc.Ua.StatusCode.IsGood(dataValue.StatusCode))
                    ArrayDimensions = dataValue.Value as UInt32[];
                else
                    ArrayDimensions = null;
            }
            else if (PropertyDescriptor.Is(valueId.Handle, typeof(OpcUaVariable), Properties.ValueRank))
            {
                if (Opc.Ua.StatusCode.IsGood(dataValue.StatusCode))
                    ValueRank = Convert.ToInt32(dataValue.Value);
                else
                    ValueRank = 0;
            }
            else if (PropertyDescriptor.Is(valueId.Handle, typeof(OpcUaVariable), Properties.DataType))
            {
                if (Opc.Ua.StatusCode.IsGood(dataValue.StatusCode))
                    DataType = TypeInfo.GetBuiltInType((NodeId)dataValue.Value).ToString();
                else
                    DataType = string.Empty;
            }
            else if (PropertyDescriptor.Is(valueId.Handle, typeof(OpcUaVariable), Properties.MinimumSamplingInterval))
            {
                if (Opc.Ua.StatusCode.IsGood(dataValue.StatusCode))
                    MinimumSamplingInterval = TimeSpan.FromMilliseconds(Convert.ToDouble(dataValue.Value));
                else
                    MinimumSamplingInterval = TimeSpan.Zero;
            }
            else if (PropertyDescriptor.Is(valueId.Handle, typeof(OpcUaVariable), Properties.Definition))
            {
                if (Opc.Ua.StatusCode.IsGood(dataValue.StatusCode))
                    Definition = dataValue.Value != null ? dataValue.Value.ToString() : null;
                else
                    Definition = null;
            }
            else if (PropertyDescriptor.Is(valueId.Handle, typeof(OpcUaVariable), Properties.ValuePrecision))
            {
                if (Opc.Ua.StatusCode.IsGood(dataValue.StatusCode))
                    ValuePrecision = dataValue.Value == null ? null as double? : Convert.ToDouble(dataValue.Value);
                else
                    ValuePrecision = null;
            }
        }

        /// <summary>
        /// Returns a string representing variable value
        /// </summary>
        /// <returns>A string representing the current value or &lt;Null&gt; if no value</returns>
        /// <remarks>
        /// This representation is not language or culture invariant - this is raw ToString() call to value (if any)
        /// </remarks>
        public override string ToString()
        {
            var value = Value;
            return value != null ? value.ToString() : "<Null>";
        }

        /// <summary>
        /// Converts variable from OPC UA types
        /// </summary>
        /// <param name="dataValue">Data value from OPC UA</param>
        /// <remarks>
        /// This method only works for the Value property of the OPC UA variable
        /// </remarks>
        protected void ConvertAndSetValue(DataValue dataValue)
        {
            // Handle index range for arrays
            if (IndexRange != null && IndexRange.IsIndex)
            {
                // Treat index ranges as scalars
                var array = dataValue.Value as System.Array;
                if (array != null) _value = array.GetValue(0);
            }
            else
            {
                _value = dataValue.Value;
            }

            // Conversion runs after index extraction so an element of a LocalizedText array is
            // unwrapped as a single text.
            _value = ConvertFromOpcUaType(_value);

            // Quality is taken from the status of this data value, not from whether a value was
            // present.
            if (Opc.Ua.StatusCode.IsGood(dataValue.StatusCode))
                Quality = OpcUaQuality.Good;
            else if (Opc.Ua.StatusCode.IsBad(dataValue.StatusCode))
                Quality = OpcUaQuality.Bad;
            else if (Opc.Ua.StatusCode.IsUncertain(dataValue.StatusCode))
                Quality = OpcUaQuality.Uncertain;
            else
                Quality = OpcUaQuality.Unknown;

            StatusCode = dataValue.StatusCode.Code;
            Status = dataValue.StatusCode.ToString();
            SourceTimeStamp = dataValue.SourceTimestamp;
            ServerTimeStamp = dataValue.ServerTimestamp;
        }

        internal static object ConvertToOpcUaType(object value)
        {
            // Handle specific conversions for custom .NET types
            var text = value as string;
            if (text != null)
                return new LocalizedText(text);

            var texts = value as string[];
            if (texts != null)
                return texts.Select(t => new LocalizedText(t)).ToArray();

            // Covers string arrays that are multidimensional or non-zero based, which the string[]
            // cast above does not match.
            var array = value as Array;
            if (array != null && array.GetType().GetElementType() == typeof(string))
            {
                return Util.ConvertArray<string, LocalizedText>(array, t => new LocalizedText(t));
            }

            // Handle extended types and convert them into the appropiate OPC UA type
            var info = value as OpcUaUnitInformation;
            if (info != null)
                return new ExtensionObject(new EUInformation(info.DisplayName, info.Description, info.NamespaceUri));

            var range = value as OpcUaRange;
            if (range != null)
                return new ExtensionObject(new Opc.Ua.Range {High = range.High, Low = range.Low});

            var idx = value as OpcUaIndexRange;
            if (idx != null)
                return new ExtensionObject(new NumericRange {Begin = idx.Begin, End = idx.End});

            return value;
        }

        internal static object ConvertFromOpcUaType(object value)
        {
            // Perform conversion of common OPC UA types, e.g. LocalizedText into string,
            // EUInformation into OpcUaUnitInformation and so forth
            var localizedText = value as LocalizedText;
            if (localizedText != null)
                return localizedText.Text;

            var texts = value as LocalizedText[];
            if (texts != null)
                return texts.Select(t => t.Text).ToArray();

            var array = value as Array;
            if (array != null && array.GetType().GetElementType() == typeof(LocalizedText))
            {
                return Util.ConvertArray<LocalizedText, string>(array, t => t.Text);
            }

            // Handle extended OPC UA types and convert them into the corresponding .NET types
            var extendedType = value as ExtensionObject;
            if (extendedType != null)
            {
                // A null body throws here; unknown body types fall through and the ExtensionObject
                // is returned unchanged.
                var bodytype = extendedType.Body.GetType();
                if (bodytype == typeof(EUInformation))
                {
                    var eu = (EUInformation) extendedType.Body;
                    return new OpcUaUnitInformation(eu.UnitId, eu.DisplayName.Text, eu.Description.Text, eu.NamespaceUri);
                }
                else if (bodytype == typeof(Opc.Ua.Range))
                {
                    var er = (Opc.Ua.Range)extendedType.Body;
                    return new OpcUaRange(er.Low, er.High);
                }
                else if (bodytype == typeof(NumericRange))
                {
                    var ir = (NumericRange)extendedType.Body;
                    return new OpcUaIndexRange(ir.Begin, ir.End);
                }
            }

            return value;

        }

        /// <summary>
        /// Prepare variable WriteValue entry for writing node attribute to OPC UA server
        /// </summary>
        /// <param name="nodesToWrite">List of WriteValues</param>
        /// <param name="connection">Server connection information</param>
        internal virtual void RegisterWriteValueIds(WriteValueCollection nodesToWrite, ServerConnection connection)
        {
            // Convert custom .NET types into the representation embedded in the OPC UA
            // specification (this is done by ConvertToOpcUaType); a String variable takes its
            // string as it is.
            var newValue = DataType == BuiltInType.String.ToString() ? Value : ConvertToOpcUaType(Value);

            // Handle index range for arrays
            if (IndexRange != null && IndexRange.End == -1)
            {
                var array = Array.CreateInstance(newValue.GetType(), 1);
                array.SetValue(newValue, 0);
                newValue = array;
            }

            var writeValue = new WriteValue
            {
                NodeId = connection.ExpandedNodeIdToNodeId(NodeId),
                AttributeId = Attributes.Value,
                Value = new DataValue
                {
                    Value = newValue
                },
                IndexRange = IndexRange != null ? IndexRange.ToStringWithoutBrackets() : null,
                Handle = new PropertyDescriptor(typeof(OpcUaVariable), Attributes.Value)
            };

            // Status and timestamps are sent only when set, letting the server fill them in
            // otherwise.
            if (StatusCode.HasValue)
                writeValue.Value.StatusCode = new StatusCode(StatusCode.Value);

            if (SourceTimeStamp.HasValue)
                writeValue.Value.SourceTimestamp = SourceTimeStamp.Value;

            if (ServerTimeStamp.HasValue)
                writeValue.Value.ServerTimestamp = ServerTimeStamp.Value;

            nodesToWrite.ValidateAndAdd(writeValue);
        }

        /// <summary>
        /// Handles WriteResponse values from OPC UA server after writing
        /// </summary>
        /// <param name="value">The WriteValue in the request</param>
        /// <param name="statusCode">The status code for the write operation</param>
        internal virtual void VerifyWriteResult(WriteValue value, StatusCode statusCode)
        {
            // Only the value write is checked; failures on other handles pass silently.
            if (Opc.Ua.StatusCode.IsNotGood(statusCode) && PropertyDescriptor.Is(value.Handle, typeof(OpcUaVariable), Attributes.Value))
            {
                throw new OpcUaOperationFailedException("Failed to write variable: " + statusCode);
            }
        }

        /// <summary>
        /// Handles data change notifications from OPC UA subscription
        /// </summary>
        /// <param name="value">The data value received for the value attribute</param>
        internal virtual void OnDataChangeNotification(DataValue value)
        {
            // State is updated before the event so handlers see the new value and quality.
            ConvertAndSetValue(value);
            RaiseValueChangedEvent();
        }
    }
}

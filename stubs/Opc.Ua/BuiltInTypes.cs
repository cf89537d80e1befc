// Stand-in for the OPC Foundation OPC UA stack (Opc.Ua), which no registry serves here: the value
// types the module uses, written from how the module calls them. Numbers follow the OPC UA
// specification.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Opc.Ua
{
    public enum IdType
    {
        Numeric = 0,
        String = 1,
        Guid = 2,
        Opaque = 3
    }

    /// <summary>
    /// A node id: a namespace index and an identifier. A null node id (namespace 0, identifier 0 or
    /// empty) compares equal to null.
    /// </summary>
    public class NodeId : IEquatable<NodeId>
    {
        public NodeId(uint value) : this(value, 0) { }

        public NodeId(uint value, ushort namespaceIndex)
        {
            NamespaceIndex = namespaceIndex;
            IdType = IdType.Numeric;
            Identifier = value;
        }

        public NodeId(string value, ushort namespaceIndex)
        {
            NamespaceIndex = namespaceIndex;
            IdType = IdType.String;
            Identifier = value;
        }

        public NodeId(Guid value, ushort namespaceIndex)
        {
            NamespaceIndex = namespaceIndex;
            IdType = IdType.Guid;
            Identifier = value;
        }

        /// <summary>
        /// Parses the text form ("i=85", "ns=2;s=Name", "ns=2;i=5", "g=...", "b=..."); null or
        /// empty text gives the null node id.
        /// </summary>
        public NodeId(string text)
        {
            IdType = IdType.Numeric;
            Identifier = 0u;
            if (string.IsNullOrEmpty(text))
                return;

            string rest = text;
            if (rest.StartsWith("ns=", StringComparison.Ordinal))
            {
                int semicolon = rest.IndexOf(';');
                if (semicolon < 0 || !ushort.TryParse(rest.Substring(3, semicolon - 3), NumberStyles.None, CultureInfo.InvariantCulture, out ushort ns))
                    throw ServiceResultException.Create(StatusCodes.BadNodeIdInvalid, "Invalid node id: {0}", text);
                NamespaceIndex = ns;
                rest = rest.Substring(semicolon + 1);
            }

            if (rest.Length < 2 || rest[1] != '=')
                throw ServiceResultException.Create(StatusCodes.BadNodeIdInvalid, "Invalid node id: {0}", text);

            string id = rest.Substring(2);
            switch (rest[0])
            {
                case 'i':
                    if (!uint.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out uint number))
                        throw ServiceResultException.Create(StatusCodes.BadNodeIdInvalid, "Invalid node id: {0}", text);
                    Identifier = number;
                    break;
                case 's':
                    IdType = IdType.String;
                    Identifier = id;
                    break;
                case 'g':
                    if (!Guid.TryParse(id, out Guid guid))
                        throw ServiceResultException.Create(StatusCodes.BadNodeIdInvalid, "Invalid node id: {0}", text);
                    IdType = IdType.Guid;
                    Identifier = guid;
                    break;
                case 'b':
                    IdType = IdType.Opaque;
                    Identifier = Convert.FromBase64String(id);
                    break;
                default:
                    throw ServiceResultException.Create(StatusCodes.BadNodeIdInvalid, "Invalid node id: {0}", text);
            }
        }

        public ushort NamespaceIndex { get; private set; }
        public IdType IdType { get; private set; }
        public object Identifier { get; private set; }

        public bool IsNullNodeId
        {
            get
            {
                if (NamespaceIndex != 0) return false;
                switch (Identifier)
                {
                    case uint number: return number == 0;
                    case string text: return text.Length == 0;
                    case Guid guid: return guid == Guid.Empty;
                    case byte[] bytes: return bytes.Length == 0;
                    default: return Identifier == null;
                }
            }
        }

        /// <summary>
        /// The OPC UA .NET stack turns a nonzero namespace index into the table's URI here. This
        /// stub ignores the table, so ns=2;i=5 keeps index 2, its NamespaceUri stays null and it
        /// still prints as ns=2;i=5.
        /// </summary>
        public static ExpandedNodeId ToExpandedNodeId(NodeId nodeId, NamespaceTable namespaceTable)
        {
            // The namespace index is kept; the table is only needed when the id names a URI.
            return nodeId;
        }

        internal string IdentifierText
        {
            get
            {
                switch (IdType)
                {
                    case IdType.Numeric: return "i=" + Identifier;
                    case IdType.String: return "s=" + Identifier;
                    case IdType.Guid: return "g=" + Identifier;
                    default: return "b=" + Convert.ToBase64String((byte[])Identifier);
                }
            }
        }

        public override string ToString()
        {
            return NamespaceIndex == 0 ? IdentifierText : "ns=" + NamespaceIndex + ";" + IdentifierText;
        }

        public bool Equals(NodeId other)
        {
            if (IsNull(this) || IsNull(other))
                return IsNull(this) && IsNull(other);
            if (NamespaceIndex != other.NamespaceIndex || IdType != other.IdType)
                return false;
            if (Identifier is byte[] bytes)
                return bytes.SequenceEqual((byte[])other.Identifier);
            return Identifier.Equals(other.Identifier);
        }

        public override bool Equals(object obj)
        {
            return obj is NodeId other ? Equals(other) : obj == null && IsNullNodeId;
        }

        public override int GetHashCode()
        {
            if (IsNullNodeId) return 0;
            return NamespaceIndex ^ (Identifier is byte[] bytes ? bytes.Length : Identifier.GetHashCode());
        }

        internal static bool IsNull(NodeId nodeId)
        {
            return ReferenceEquals(nodeId, null) || nodeId.IsNullNodeId;
        }

        public static bool operator ==(NodeId value1, NodeId value2)
        {
            return IsNull(value1) ? IsNull(value2) : value1.Equals(value2);
        }

        public static bool operator !=(NodeId value1, NodeId value2)
        {
            return !(value1 == value2);
        }
    }

    /// <summary>
    /// A node id that may name its namespace by URI instead of by index.
    /// </summary>
    public class ExpandedNodeId : IEquatable<ExpandedNodeId>
    {
        public ExpandedNodeId(NodeId nodeId)
        {
            InnerNodeId = nodeId ?? new NodeId(0u);
        }

        public ExpandedNodeId(NodeId nodeId, string namespaceUri) : this(nodeId)
        {
            NamespaceUri = namespaceUri;
        }

        internal NodeId InnerNodeId { get; private set; }

        public string NamespaceUri { get; private set; }
        public ushort NamespaceIndex { get { return InnerNodeId.NamespaceIndex; } }
        public IdType IdType { get { return InnerNodeId.IdType; } }
        public object Identifier { get { return InnerNodeId.Identifier; } }
        public bool IsNull { get { return NamespaceUri == null && InnerNodeId.IsNullNodeId; } }

        /// <summary>
        /// A URI is looked up in the table; a URI the table lacks gives null.
        /// </summary>
        public static NodeId ToNodeId(ExpandedNodeId nodeId, NamespaceTable namespaceTable)
        {
            if (ReferenceEquals(nodeId, null) || nodeId.IsNull)
                return null;
            if (nodeId.NamespaceUri == null)
                return nodeId.InnerNodeId;

            int index = namespaceTable != null ? namespaceTable.GetIndex(nodeId.NamespaceUri) : -1;
            if (index < 0)
                return null;
            NodeId inner = nodeId.InnerNodeId;
            switch (inner.IdType)
            {
                case IdType.Numeric: return new NodeId((uint)inner.Identifier, (ushort)index);
                case IdType.Guid: return new NodeId((Guid)inner.Identifier, (ushort)index);
                default: return new NodeId((string)inner.Identifier, (ushort)index);
            }
        }

        public static implicit operator ExpandedNodeId(NodeId nodeId)
        {
            return ReferenceEquals(nodeId, null) ? null : new ExpandedNodeId(nodeId);
        }

        public override string ToString()
        {
            return NamespaceUri == null ? InnerNodeId.ToString() : "nsu=" + NamespaceUri + ";" + InnerNodeId.IdentifierText;
        }

        public bool Equals(ExpandedNodeId other)
        {
            if (ReferenceEquals(other, null) || other.IsNull)
                return IsNull;
            return NamespaceUri == other.NamespaceUri && InnerNodeId.Equals(other.InnerNodeId);
        }

        public override bool Equals(object obj)
        {
            return obj is ExpandedNodeId other ? Equals(other) : obj == null && IsNull;
        }

        public override int GetHashCode()
        {
            return InnerNodeId.GetHashCode();
        }

        public static bool operator ==(ExpandedNodeId value1, ExpandedNodeId value2)
        {
            return ReferenceEquals(value1, null) || value1.IsNull ? ReferenceEquals(value2, null) || value2.IsNull : value1.Equals(value2);
        }

        public static bool operator !=(ExpandedNodeId value1, ExpandedNodeId value2)
        {
            return !(value1 == value2);
        }
    }

    /// <summary>
    /// The namespace URIs of a server, by index.
    /// </summary>
    public class NamespaceTable
    {
        readonly List<string> _uris;

        public NamespaceTable(IEnumerable<string> uris)
        {
            _uris = new List<string>(uris);
        }

        public int GetIndex(string uri)
        {
            return _uris.IndexOf(uri);
        }
    }

    /// <summary>
    /// A browse name: namespace index and name, written "2:Name" (namespace 0 may be left out).
    /// </summary>
    public class QualifiedName : IEquatable<QualifiedName>
    {
        public QualifiedName(string name) : this(name, 0) { }

        public QualifiedName(string name, ushort namespaceIndex)
        {
            Name = name;
            NamespaceIndex = namespaceIndex;
        }

        public ushort NamespaceIndex { get; private set; }
        public string Name { get; private set; }

        public static QualifiedName Parse(string text)
        {
            int colon = text.IndexOf(':');
            if (colon > 0 && ushort.TryParse(text.Substring(0, colon), NumberStyles.None, CultureInfo.InvariantCulture, out ushort ns))
                return new QualifiedName(text.Substring(colon + 1), ns);
            return new QualifiedName(text);
        }

        public override string ToString()
        {
            return NamespaceIndex == 0 ? Name : NamespaceIndex + ":" + Name;
        }

        public bool Equals(QualifiedName other)
        {
            return other != null && other.NamespaceIndex == NamespaceIndex && other.Name == Name;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as QualifiedName);
        }

        public override int GetHashCode()
        {
            return NamespaceIndex ^ (Name ?? string.Empty).GetHashCode();
        }
    }

    /// <summary>
    /// A text with its locale.
    /// </summary>
    public class LocalizedText : IEquatable<LocalizedText>
    {
        public LocalizedText(string text) : this(null, text) { }

        public LocalizedText(string locale, string text)
        {
            Locale = locale;
            Text = text;
        }

        public string Locale { get; private set; }
        public string Text { get; private set; }

        public override string ToString()
        {
            return Text;
        }

        public bool Equals(LocalizedText other)
        {
            return other != null && other.Locale == Locale && other.Text == Text;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as LocalizedText);
        }

        public override int GetHashCode()
        {
            return (Text ?? string.Empty).GetHashCode();
        }
    }

    /// <summary>
    /// A status code: the top two bits give its severity (00 good, 01 uncertain, 10 bad).
    /// </summary>
    public struct StatusCode : IEquatable<StatusCode>
    {
        public StatusCode(uint code)
        {
            Code = code;
        }

        public uint Code { get; private set; }

        public static bool IsGood(StatusCode code)
        {
            return (code.Code & 0xC0000000) == 0;
        }

        public static bool IsNotGood(StatusCode code)
        {
            return !IsGood(code);
        }

        public static bool IsBad(StatusCode code)
        {
            return (code.Code & 0x80000000) != 0;
        }

        public static bool IsUncertain(StatusCode code)
        {
            return (code.Code & 0xC0000000) == 0x40000000;
        }

        public static implicit operator StatusCode(uint code)
        {
            return new StatusCode(code);
        }

        /// <summary>
        /// The code's name from StatusCodes, or its number in hex.
        /// </summary>
        public override string ToString()
        {
            return StatusCodes.GetName(Code) ?? string.Format(CultureInfo.InvariantCulture, "0x{0:X8}", Code);
        }

        public bool Equals(StatusCode other)
        {
            return other.Code == Code;
        }

        public override bool Equals(object obj)
        {
            return obj is StatusCode other && Equals(other);
        }

        public override int GetHashCode()
        {
            return Code.GetHashCode();
        }
    }

    /// <summary>
    /// The status codes of the specification that the stack gives.
    /// </summary>
    public static class StatusCodes
    {
        /// <summary>
        /// This stub defines only these codes, while the stack's StatusCodes holds the
        /// specification's full set. GetName gives null for any code not listed here, so
        /// StatusCode.ToString prints such a code as 0x and eight hex digits instead of a name.
        /// </summary>
        public const uint Good = 0x00000000;
        public const uint Uncertain = 0x40000000;
        public const uint Bad = 0x80000000;
        public const uint BadUnexpectedError = 0x80010000;
        public const uint BadCommunicationError = 0x80050000;
        public const uint BadNothingToDo = 0x800F0000;
        public const uint BadCertificateInvalid = 0x80120000;
        public const uint BadIdentityTokenRejected = 0x80210000;
        public const uint BadSessionIdInvalid = 0x80250000;
        public const uint BadSessionClosed = 0x80260000;
        public const uint BadSubscriptionIdInvalid = 0x80280000;
        public const uint BadNodeIdInvalid = 0x80330000;
        public const uint BadNodeIdUnknown = 0x80340000;
        public const uint BadAttributeIdInvalid = 0x80350000;
        public const uint BadIndexRangeInvalid = 0x80360000;
        public const uint BadIndexRangeNoData = 0x80370000;
        public const uint BadNotReadable = 0x803A0000;
        public const uint BadNotWritable = 0x803B0000;
        public const uint BadMonitoredItemIdInvalid = 0x80420000;
        public const uint BadSecurityModeRejected = 0x80540000;
        public const uint BadSecurityPolicyRejected = 0x80550000;
        public const uint BadBrowseNameInvalid = 0x80600000;
        public const uint BadNoMatch = 0x806F0000;
        public const uint BadTypeMismatch = 0x80740000;
        public const uint BadConfigurationError = 0x80890000;
        public const uint BadNotConnected = 0x808A0000;

        static Dictionary<uint, string> _names;

        public static string GetName(uint code)
        {
            if (_names == null)
            {
                _names = typeof(StatusCodes).GetFields(BindingFlags.Public | BindingFlags.Static)
                    .Where(f => f.IsLiteral)
                    .ToDictionary(f => (uint)f.GetValue(null), f => f.Name);
            }
            return _names.TryGetValue(code, out string name) ? name : null;
        }
    }

    /// <summary>
    /// The result of an operation: its status code and a text.
    /// </summary>
    public class ServiceResult
    {
        public ServiceResult(StatusCode code) : this(code, null) { }

        public ServiceResult(StatusCode code, string message)
        {
            StatusCode = code;
            Message = message;
        }

        public StatusCode StatusCode { get; private set; }
        public string Message { get; private set; }

        public override string ToString()
        {
            return Message == null ? StatusCode.ToString() : StatusCode + " '" + Message + "'";
        }
    }

    /// <summary>
    /// Thrown when a service call fails as a whole.
    /// </summary>
    public class ServiceResultException : Exception
    {
        public ServiceResultException(ServiceResult result)
            : base(result.ToString())
        {
            Result = result;
        }

        public ServiceResultException(uint statusCode, string message)
            : this(new ServiceResult(statusCode, message))
        {
        }

        public ServiceResult Result { get; private set; }

        public uint StatusCode { get { return Result.StatusCode.Code; } }

        public static ServiceResultException Create(uint code, string format, params object[] args)
        {
            return new ServiceResultException(code, string.Format(CultureInfo.InvariantCulture, format, args));
        }
    }

    /// <summary>
    /// A value with its status and time stamps; a time stamp not given is DateTime.MinValue.
    /// </summary>
    public class DataValue
    {
        public DataValue() { }

        public DataValue(object value, StatusCode statusCode)
        {
            Value = value;
            StatusCode = statusCode;
        }

        public object Value { get; set; }
        public StatusCode StatusCode { get; set; }
        public DateTime SourceTimestamp { get; set; }
        public DateTime ServerTimestamp { get; set; }

        public override string ToString()
        {
            return Value != null ? Value.ToString() : StatusCode.ToString();
        }
    }

    /// <summary>
    /// A structure value, carried in its decoded form.
    /// </summary>
    public class ExtensionObject
    {
        public ExtensionObject(object body)
        {
            Body = body;
        }

        public object Body { get; private set; }

        public override bool Equals(object obj)
        {
            return obj is ExtensionObject other && Equals(Body, other.Body);
        }

        public override int GetHashCode()
        {
            return Body != null ? Body.GetHashCode() : 0;
        }

        public override string ToString()
        {
            return Body != null ? Body.ToString() : string.Empty;
        }
    }

    /// <summary>
    /// Engineering units of an analog item.
    /// </summary>
    public class EUInformation
    {
        public EUInformation() { }

        public EUInformation(string displayName, string description, string namespaceUri)
        {
            DisplayName = new LocalizedText(displayName);
            Description = new LocalizedText(description);
            NamespaceUri = namespaceUri;
        }

        public int UnitId { get; set; }
        public LocalizedText DisplayName { get; set; }
        public LocalizedText Description { get; set; }
        public string NamespaceUri { get; set; }

        public override bool Equals(object obj)
        {
            return obj is EUInformation other && other.UnitId == UnitId && Equals(other.DisplayName, DisplayName)
                && Equals(other.Description, Description) && other.NamespaceUri == NamespaceUri;
        }

        public override int GetHashCode()
        {
            return UnitId;
        }

        public override string ToString()
        {
            return DisplayName != null ? DisplayName.Text : string.Empty;
        }
    }

    /// <summary>
    /// A range of values (EURange, InstrumentRange).
    /// </summary>
    public class Range
    {
        public double Low { get; set; }
        public double High { get; set; }

        public override bool Equals(object obj)
        {
            return obj is Range other && other.Low == Low && other.High == High;
        }

        public override int GetHashCode()
        {
            return Low.GetHashCode() ^ High.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "[{0}-{1}]", Low, High);
        }
    }

    /// <summary>
    /// An index range into an array: "3" (End is -1) or "2:5".
    /// </summary>
    public class NumericRange
    {
        public NumericRange()
        {
            End = -1;
        }

        public int Begin { get; set; }
        public int End { get; set; }

        /// <summary>
        /// Throws ServiceResultException (BadIndexRangeInvalid) for text that is no range.
        /// </summary>
        public static NumericRange Parse(string text)
        {
            // Commas are not split here, so a multi-dimensional range such as 1:2,0:3 fails
            // int.TryParse on its first part and throws BadIndexRangeInvalid. The stack's
            // NumericRange.Parse reads one sub-range per dimension instead.
            string[] parts = (text ?? string.Empty).Split(':');
            int begin, end = -1;
            if (parts.Length > 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out begin)
                || (parts.Length == 2 && (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out end) || end <= begin)))
            {
                throw ServiceResultException.Create(StatusCodes.BadIndexRangeInvalid, "Invalid index range: {0}", text);
            }
            return new NumericRange { Begin = begin, End = end };
        }

        public override string ToString()
        {
            return End < 0 ? Begin.ToString(CultureInfo.InvariantCulture) : Begin + ":" + End;
        }
    }

    public class NodeIdCollection : List<NodeId> { }
    public class ExpandedNodeIdCollection : List<ExpandedNodeId> { }
    public class DataValueCollection : List<DataValue> { }
    public class StatusCodeCollection : List<StatusCode> { }
    public class DiagnosticInfoCollection : List<object> { }
    public class StringCollection : List<string> { }

    /// <summary>
    /// The built-in types; the numbers are also the node ids of their data types.
    /// </summary>
    public enum BuiltInType
    {
        Null = 0,
        Boolean = 1,
        SByte = 2,
        Byte = 3,
        Int16 = 4,
        UInt16 = 5,
        Int32 = 6,
        UInt32 = 7,
        Int64 = 8,
        UInt64 = 9,
        Float = 10,
        Double = 11,
        String = 12,
        DateTime = 13,
        Guid = 14,
        ByteString = 15,
        XmlElement = 16,
        NodeId = 17,
        ExpandedNodeId = 18,
        StatusCode = 19,
        QualifiedName = 20,
        LocalizedText = 21,
        ExtensionObject = 22,
        DataValue = 23,
        Variant = 24,
        DiagnosticInfo = 25
    }

    public static class TypeInfo
    {
        static readonly Dictionary<Type, BuiltInType> _types = new Dictionary<Type, BuiltInType>
        {
            { typeof(bool), BuiltInType.Boolean }, { typeof(sbyte), BuiltInType.SByte },
            { typeof(byte), BuiltInType.Byte }, { typeof(short), BuiltInType.Int16 },
            { typeof(ushort), BuiltInType.UInt16 }, { typeof(int), BuiltInType.Int32 },
            { typeof(uint), BuiltInType.UInt32 }, { typeof(long), BuiltInType.Int64 },
            { typeof(ulong), BuiltInType.UInt64 }, { typeof(float), BuiltInType.Float },
            { typeof(double), BuiltInType.Double }, { typeof(string), BuiltInType.String },
            { typeof(DateTime), BuiltInType.DateTime }, { typeof(Guid), BuiltInType.Guid },
            { typeof(byte[]), BuiltInType.ByteString }, { typeof(NodeId), BuiltInType.NodeId },
            { typeof(ExpandedNodeId), BuiltInType.ExpandedNodeId }, { typeof(StatusCode), BuiltInType.StatusCode },
            { typeof(QualifiedName), BuiltInType.QualifiedName }, { typeof(LocalizedText), BuiltInType.LocalizedText },
            { typeof(ExtensionObject), BuiltInType.ExtensionObject }, { typeof(DataValue), BuiltInType.DataValue }
        };

        /// <summary>
        /// The built-in type a data type node id stands for; Null for any other node.
        /// </summary>
        public static BuiltInType GetBuiltInType(NodeId datatypeId)
        {
            if (!NodeId.IsNull(datatypeId) && datatypeId.NamespaceIndex == 0 && datatypeId.Identifier is uint id
                && id <= (uint)BuiltInType.DiagnosticInfo)
            {
                return (BuiltInType)id;
            }
            return BuiltInType.Null;
        }

        /// <summary>
        /// The built-in type of a .NET value (of an array's elements when it is one); Null when it
        /// has none.
        /// </summary>
        public static BuiltInType GetBuiltInType(Type type)
        {
            if (type != typeof(byte[]) && type.IsArray)
                type = type.GetElementType();
            return _types.TryGetValue(type, out BuiltInType builtInType) ? builtInType : BuiltInType.Null;
        }
    }
}

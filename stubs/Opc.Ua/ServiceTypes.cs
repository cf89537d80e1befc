// Stand-in for the OPC Foundation OPC UA stack (Opc.Ua): the request and result types of the
// services the module calls, written from how the module calls them.
using System;
using System.Collections.Generic;
using System.Text;

namespace Opc.Ua
{
    /// <summary>
    /// Empty in this stub; the real request header carries the authentication token, timestamp,
    /// request handle and timeout hint.
    /// </summary>
    public class RequestHeader { }

    /// <summary>
    /// Only Timestamp here; the real response header also carries the service result, request
    /// handle and diagnostics.
    /// </summary>
    public class ResponseHeader
    {
        public DateTime Timestamp { get; set; }
    }

    public class ReadValueId
    {
        public NodeId NodeId { get; set; }
        public uint AttributeId { get; set; }
        public string IndexRange { get; set; }
        public object Handle { get; set; }

        /// <summary>
        /// Null when the entry can be sent; otherwise the reason it cannot.
        /// </summary>
        public static ServiceResult Validate(ReadValueId valueId)
        {
            // Unlike the real method, this stub checks no data encoding and does not keep the
            // parsed index range on the entry; it only reports whether the range parses.
            return ValidateOperand(valueId.NodeId, valueId.AttributeId, valueId.IndexRange);
        }

        internal static ServiceResult ValidateOperand(NodeId nodeId, uint attributeId, string indexRange)
        {
            if (NodeId.IsNull(nodeId))
                return new ServiceResult(StatusCodes.BadNodeIdInvalid);
            // This upper bound rejects attribute ids from 23 up, which the real stack's attribute
            // check accepts as valid.
            if (attributeId < Attributes.NodeId || attributeId > Attributes.UserExecutable)
                return new ServiceResult(StatusCodes.BadAttributeIdInvalid);
            if (indexRange != null)
            {
                try
                {
                    NumericRange.Parse(indexRange);
                }
                catch (ServiceResultException e)
                {
                    return e.Result;
                }
            }
            return null;
        }
    }

    public class ReadValueIdCollection : List<ReadValueId> { }

    public class WriteValue
    {
        public NodeId NodeId { get; set; }
        public uint AttributeId { get; set; }
        public string IndexRange { get; set; }
        public DataValue Value { get; set; }
        public object Handle { get; set; }

        /// <summary>
        /// Null when the entry can be sent; otherwise the reason it cannot.
        /// </summary>
        public static ServiceResult Validate(WriteValue value)
        {
            if (value.Value == null)
                return new ServiceResult(StatusCodes.BadTypeMismatch);
            return ReadValueId.ValidateOperand(value.NodeId, value.AttributeId, value.IndexRange);
        }
    }

    public class WriteValueCollection : List<WriteValue> { }

    public class BrowsePath
    {
        public NodeId StartingNode { get; set; }
        public RelativePath RelativePath { get; set; }
        public object Handle { get; set; }
    }

    public class BrowsePathCollection : List<BrowsePath> { }

    public class BrowsePathTarget
    {
        public ExpandedNodeId TargetId { get; set; }
        public uint RemainingPathIndex { get; set; }
    }

    public class BrowsePathTargetCollection : List<BrowsePathTarget> { }

    public class BrowsePathResult
    {
        public BrowsePathResult()
        {
            Targets = new BrowsePathTargetCollection();
        }

        public StatusCode StatusCode { get; set; }
        public BrowsePathTargetCollection Targets { get; set; }
    }

    public class BrowsePathResultCollection : List<BrowsePathResult> { }

    public class ReferenceDescription
    {
        public NodeId ReferenceTypeId { get; set; }
        public bool IsForward { get; set; }
        public ExpandedNodeId NodeId { get; set; }
        public QualifiedName BrowseName { get; set; }
        public LocalizedText DisplayName { get; set; }
        public NodeClass NodeClass { get; set; }

        public override string ToString()
        {
            return DisplayName != null ? DisplayName.Text : base.ToString();
        }
    }

    public class ReferenceDescriptionCollection : List<ReferenceDescription> { }

    /// <summary>
    /// Resolves the reference type names a relative path may give in angle brackets.
    /// </summary>
    public interface ITypeTable
    {
        /// <summary>
        /// The id of the reference type with this browse name, or null.
        /// </summary>
        NodeId FindReferenceType(QualifiedName browseName);
    }

    public class RelativePathElement
    {
        public NodeId ReferenceTypeId { get; set; }
        public bool IsInverse { get; set; }
        public bool IncludeSubtypes { get; set; }
        public QualifiedName TargetName { get; set; }
    }

    /// <summary>
    /// A path of browse names, in the text form of OPC UA Part 4, A.2: "/" follows hierarchical
    /// references, "." aggregates, "&lt;Name&gt;" the named reference type ('#' before the name:
    /// without subtypes, '!': inverse); '&amp;' escapes a reserved character. A path that starts
    /// with a browse name follows hierarchical references to it.
    /// </summary>
    public class RelativePath
    {
        public RelativePath()
        {
            Elements = new List<RelativePathElement>();
        }

        public List<RelativePathElement> Elements { get; private set; }

        public static RelativePath Parse(string browsePath, ITypeTable typeTree)
        {
            var path = new RelativePath();
            string text = browsePath ?? string.Empty;
            int i = 0;
            while (i < text.Length)
            {
                var element = new RelativePathElement
                {
                    ReferenceTypeId = ReferenceTypeIds.HierarchicalReferences,
                    IncludeSubtypes = true
                };
                if (text[i] == '/')
                {
                    i++;
                }
                else if (text[i] == '.')
                {
                    element.ReferenceTypeId = ReferenceTypeIds.Aggregates;
                    i++;
                }
                else if (text[i] == '<')
                {
                    int close = text.IndexOf('>', i);
                    if (close < 0)
                        throw Invalid(browsePath);
                    string name = text.Substring(i + 1, close - i - 1);
                    for (; name.Length > 0 && (name[0] == '#' || name[0] == '!'); name = name.Substring(1))
                    {
                        if (name[0] == '#') element.IncludeSubtypes = false;
                        else element.IsInverse = true;
                    }
                    element.ReferenceTypeId = typeTree != null ? typeTree.FindReferenceType(QualifiedName.Parse(name)) : null;
                    if (element.ReferenceTypeId == null)
                        throw Invalid(browsePath);
                    i = close + 1;
                }

                var target = new StringBuilder();
                int colon = -1;
                for (; i < text.Length && text[i] != '/' && text[i] != '.' && text[i] != '<'; i++)
                {
                    char c = text[i];
                    if (c == '&' && i + 1 < text.Length)
                        c = text[++i];
                    else if (c == '&' || c == '>' || c == '#' || c == '!')
                        throw Invalid(browsePath);
                    else if (c == ':' && colon < 0)
                        colon = target.Length;
                    target.Append(c);
                }

                string targetName = target.ToString();
                if (targetName.Length == 0)
                    throw Invalid(browsePath);
                element.TargetName = colon > 0 && ushort.TryParse(targetName.Substring(0, colon), out ushort ns)
                    ? new QualifiedName(targetName.Substring(colon + 1), ns)
                    : new QualifiedName(targetName);
                path.Elements.Add(element);
            }
            return path;
        }

        static ServiceResultException Invalid(string browsePath)
        {
            return ServiceResultException.Create(StatusCodes.BadBrowseNameInvalid, "Invalid browse path: {0}", browsePath);
        }
    }

    public class ApplicationDescription
    {
        public string ApplicationUri { get; set; }
        public LocalizedText ApplicationName { get; set; }
        public ApplicationType ApplicationType { get; set; }
        public StringCollection DiscoveryUrls { get; set; }
    }

    public class ApplicationDescriptionCollection : List<ApplicationDescription> { }

    public class EndpointDescription
    {
        public string EndpointUrl { get; set; }
        public ApplicationDescription Server { get; set; }
        public byte[] ServerCertificate { get; set; }
        public MessageSecurityMode SecurityMode { get; set; }
        public string SecurityPolicyUri { get; set; }
        public string TransportProfileUri { get; set; }

        public override string ToString()
        {
            return EndpointUrl + " - " + SecurityMode + " - " + SecurityPolicyUri;
        }
    }

    public class EndpointDescriptionCollection : List<EndpointDescription> { }

    /// <summary>
    /// One data change of a monitored item, for the item's client handle.
    /// </summary>
    public class MonitoredItemNotification
    {
        public uint ClientHandle { get; set; }
        public DataValue Value { get; set; }
    }

    public class DataChangeNotification
    {
        public DataChangeNotification()
        {
            MonitoredItems = new List<MonitoredItemNotification>();
        }

        public List<MonitoredItemNotification> MonitoredItems { get; private set; }
    }

    /// <summary>
    /// What a subscription publishes: its notifications, each carried in an ExtensionObject.
    /// </summary>
    public class NotificationMessage
    {
        public NotificationMessage()
        {
            NotificationData = new List<ExtensionObject>();
        }

        public uint SequenceNumber { get; set; }
        public DateTime PublishTime { get; set; }
        public List<ExtensionObject> NotificationData { get; private set; }

        public IList<MonitoredItemNotification> GetDataChanges(bool reverse)
        {
            var changes = new List<MonitoredItemNotification>();
            foreach (ExtensionObject data in NotificationData)
            {
                if (data.Body is DataChangeNotification dataChange)
                    changes.AddRange(dataChange.MonitoredItems);
            }
            if (reverse)
                changes.Reverse();
            return changes;
        }
    }

    /// <summary>
    /// A node as the node cache holds it.
    /// </summary>
    public interface INode
    {
        ExpandedNodeId NodeId { get; }
        NodeClass NodeClass { get; }
        QualifiedName BrowseName { get; }
        LocalizedText DisplayName { get; }
    }

    /// <summary>
    /// In the real class the public NodeId property is a plain NodeId, with the ExpandedNodeId
    /// exposed only through INode; this stub makes the public property itself an ExpandedNodeId.
    /// </summary>
    public class Node : INode
    {
        public ExpandedNodeId NodeId { get; set; }
        public NodeClass NodeClass { get; set; }
        public QualifiedName BrowseName { get; set; }
        public LocalizedText DisplayName { get; set; }

        public override string ToString()
        {
            return DisplayName != null ? DisplayName.Text : BrowseName != null ? BrowseName.Name : NodeId.ToString();
        }
    }
}

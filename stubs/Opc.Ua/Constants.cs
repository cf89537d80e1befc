// Stand-in for the OPC Foundation OPC UA stack (Opc.Ua): the ids, masks and enumerations of the
// OPC UA specification that the module names.
using System;

namespace Opc.Ua
{
    /// <summary>
    /// Only attribute ids 1 to 22 are defined here; the real class also has the later ids,
    /// DataTypeDefinition through AccessLevelEx, and an IsValid check that accepts them.
    /// </summary>
    public static class Attributes
    {
        public const uint NodeId = 1;
        public const uint NodeClass = 2;
        public const uint BrowseName = 3;
        public const uint DisplayName = 4;
        public const uint Description = 5;
        public const uint WriteMask = 6;
        public const uint UserWriteMask = 7;
        public const uint IsAbstract = 8;
        public const uint Symmetric = 9;
        public const uint InverseName = 10;
        public const uint ContainsNoLoops = 11;
        public const uint EventNotifier = 12;
        public const uint Value = 13;
        public const uint DataType = 14;
        public const uint ValueRank = 15;
        public const uint ArrayDimensions = 16;
        public const uint AccessLevel = 17;
        public const uint UserAccessLevel = 18;
        public const uint MinimumSamplingInterval = 19;
        public const uint Historizing = 20;
        public const uint Executable = 21;
        public const uint UserExecutable = 22;
    }

    /// <summary>
    /// The real class also defines the SemanticChange, StatusWrite and TimestampWrite bits, which
    /// this stub lacks.
    /// </summary>
    public static class AccessLevels
    {
        public const byte None = 0;
        public const byte CurrentRead = 1;
        public const byte CurrentWrite = 2;
        public const byte CurrentReadOrWrite = 3;
        public const byte HistoryRead = 4;
        public const byte HistoryWrite = 8;
    }

    public static class WriteMasks
    {
        public const uint AccessLevel = 1;
        public const uint ArrayDimensions = 2;
        public const uint BrowseName = 4;
        public const uint ContainsNoLoops = 8;
        public const uint DataType = 16;
        public const uint Description = 32;
        public const uint DisplayName = 64;
        public const uint EventNotifier = 128;
        public const uint Executable = 256;
        public const uint Historizing = 512;
        public const uint InverseName = 1024;
        public const uint IsAbstract = 2048;
        public const uint MinimumSamplingInterval = 4096;
        public const uint NodeClass = 8192;
        public const uint NodeId = 16384;
        public const uint Symmetric = 32768;
        public const uint UserAccessLevel = 65536;
        public const uint UserExecutable = 131072;
        public const uint UserWriteMask = 262144;
        public const uint ValueRank = 524288;
        public const uint WriteMask = 1048576;
    }

    public static class EventNotifiers
    {
        public const byte None = 0;
        public const byte SubscribeToEvents = 1;
        public const byte HistoryRead = 4;
        public const byte HistoryWrite = 8;
    }

    /// <summary>
    /// Numeric ids of the standard objects (namespace 0).
    /// </summary>
    public static class Objects
    {
        public const uint RootFolder = 84;
        public const uint ObjectsFolder = 85;
        public const uint TypesFolder = 86;
        public const uint ViewsFolder = 87;
        public const uint ObjectTypesFolder = 88;
        public const uint VariableTypesFolder = 89;
        public const uint DataTypesFolder = 90;
        public const uint ReferenceTypesFolder = 91;
        public const uint Server = 2253;
        public const uint EventTypesFolder = 3048;
    }

    public static class ObjectIds
    {
        public static readonly NodeId RootFolder = new NodeId(Objects.RootFolder);
        public static readonly NodeId ObjectsFolder = new NodeId(Objects.ObjectsFolder);
        public static readonly NodeId TypesFolder = new NodeId(Objects.TypesFolder);
        public static readonly NodeId ViewsFolder = new NodeId(Objects.ViewsFolder);
        public static readonly NodeId ObjectTypesFolder = new NodeId(Objects.ObjectTypesFolder);
        public static readonly NodeId VariableTypesFolder = new NodeId(Objects.VariableTypesFolder);
        public static readonly NodeId DataTypesFolder = new NodeId(Objects.DataTypesFolder);
        public static readonly NodeId ReferenceTypesFolder = new NodeId(Objects.ReferenceTypesFolder);
        public static readonly NodeId Server = new NodeId(Objects.Server);
        public static readonly NodeId EventTypesFolder = new NodeId(Objects.EventTypesFolder);
    }

    /// <summary>
    /// Numeric ids of the standard variables (namespace 0).
    /// </summary>
    public static class Variables
    {
        public const uint Server_NamespaceArray = 2255;
        public const uint Server_ServerStatus_State = 2259;
    }

    public static class ReferenceTypes
    {
        public const uint HierarchicalReferences = 33;
        public const uint HasChild = 34;
        public const uint Organizes = 35;
        public const uint Aggregates = 44;
        public const uint HasSubtype = 45;
        public const uint HasProperty = 46;
        public const uint HasComponent = 47;
    }

    public static class ReferenceTypeIds
    {
        public static readonly NodeId HierarchicalReferences = new NodeId(ReferenceTypes.HierarchicalReferences);
        public static readonly NodeId Organizes = new NodeId(ReferenceTypes.Organizes);
        public static readonly NodeId Aggregates = new NodeId(ReferenceTypes.Aggregates);
        public static readonly NodeId HasProperty = new NodeId(ReferenceTypes.HasProperty);
        public static readonly NodeId HasComponent = new NodeId(ReferenceTypes.HasComponent);
    }

    public enum NodeClass
    {
        Unspecified = 0,
        Object = 1,
        Variable = 2,
        Method = 4,
        ObjectType = 8,
        VariableType = 16,
        ReferenceType = 32,
        DataType = 64,
        View = 128
    }

    public enum MessageSecurityMode
    {
        Invalid = 0,
        None = 1,
        Sign = 2,
        SignAndEncrypt = 3
    }

    public enum ServerState
    {
        Running = 0,
        Failed = 1,
        NoConfiguration = 2,
        Suspended = 3,
        Shutdown = 4,
        Test = 5,
        CommunicationFault = 6,
        Unknown = 7
    }

    /// <summary>
    /// The real enumeration also has Invalid = 4; this stub stops at Neither.
    /// </summary>
    public enum TimestampsToReturn
    {
        Source = 0,
        Server = 1,
        Both = 2,
        Neither = 3
    }

    public enum MonitoringMode
    {
        Disabled = 0,
        Sampling = 1,
        Reporting = 2
    }

    public enum ApplicationType
    {
        Server = 0,
        Client = 1,
        ClientAndServer = 2,
        DiscoveryServer = 3
    }

    [Flags]
    public enum DiagnosticsMasks
    {
        None = 0,
        All = 0x3FF
    }

    public static class SecurityPolicies
    {
        public const string None = "http://opcfoundation.org/UA/SecurityPolicy#None";
    }

    public static class Profiles
    {
        public const string UaTcpTransport = "http://opcfoundation.org/UA/profiles/transport/uatcp";
    }
}

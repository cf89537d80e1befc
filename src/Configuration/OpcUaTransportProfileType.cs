namespace CYVIVEX.Interface.Module.OPCUA.Configuration
{
    /// <summary>
    /// transport profiles; 0 is no member, so a stored 0 counts as not set
    /// </summary>
    public enum OpcUaTransportProfileType
    {
        UaTcpTransport = 1,
        WsHttpBinaryTransport = 2,
        WsHttpXmlTransport = 3,
        WsHttpXmlOrBinaryTransport = 4
    }
}

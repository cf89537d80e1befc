namespace CYVIVEX.Interface.Module.OPCUA.Configuration
{
    /// <summary>
    /// Marker for the entries that say how the user is identified to the server.
    /// </summary>
    public interface IOpcUaUserIdentity
    {
    }
}

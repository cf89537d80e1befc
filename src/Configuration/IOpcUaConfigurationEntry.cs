namespace CYVIVEX.Interface.Module.OPCUA.Configuration
{
    /// <summary>
    /// Marker for every entry a connection can be configured with.
    /// </summary>
    public interface IOpcUaConfigurationEntry
    {
    }
}

namespace CYVIVEX.Interface.Module.OPCUA
{
    /// <summary>
    /// defines the quality
    /// </summary>
    public enum OpcUaQuality
    {
        /// <summary>
        /// Unknown is the first member and therefore the enum default.
        /// </summary>
        Unknown,
        Bad,
        Uncertain,
        Good
    }
}

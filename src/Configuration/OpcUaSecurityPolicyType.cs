namespace CYVIVEX.Interface.Module.OPCUA.Configuration
{
    /// <summary>
    /// security policies; each name is the end of its policy URI
    /// (http://opcfoundation.org/UA/SecurityPolicy#Name)
    /// </summary>
    public enum OpcUaSecurityPolicyType
    {
        /// <summary>
        /// 0 is the default, which CreateOPCUAConnection treats as not set.
        /// </summary>
        None = 0,
        Basic128Rsa15 = 1,
        Basic256 = 2,
        Basic256Sha256 = 3
    }
}

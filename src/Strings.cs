namespace CYVIVEX.Interface.Module.OPCUA
{
    /// <summary>
    /// Texts shown to the user.
    /// </summary>
    internal static class Strings
    {
        public const string TxtNullValue = "<Null>";
    }
}

namespace CYVIVEX.Interface.Module.OPCUA.Internal
{
    /// <summary>
    /// What changed in an OpcUaVariableCollection.
    /// </summary>
    internal enum VariableChangeKind
    {
        Add,
        Remove,
        Reset
    }

    /// <summary>
    /// What changed in an OpcUaSubscriptionItemCollection.
    /// </summary>
    internal enum SubscriptionChangeKind
    {
        Add,
        Update,
        Remove,
        Reset
    }
}

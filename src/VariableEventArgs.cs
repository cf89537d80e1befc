using System;

namespace CYVIVEX.Interface.Module.OPCUA
{
    /// <summary>Provides information about a variable.</summary>
    /// <seealso cref="EventArgs" />
    public class VariableEventArgs : EventArgs
    {
        /// <summary>Gets the variable.</summary>
        /// <value>An <see cref="OpcUaVariable"/> object, which represents a node in the <see href="https://reference.opcfoundation.org/v104/Core/docs/Part4/7.1.2/">address space</see> and is an instance of the <i>VariableType</i> NodeClass.</value>
        public OpcUaVariable Variable { get; private set; }

        /// <summary>Initializes an instance of the <see cref="VariableEventArgs"/> class.</summary>
        /// <param name="variable">The <see cref="OpcUaVariable">variable</see> to access the changed value.</param>
        public VariableEventArgs(OpcUaVariable variable)
        {
            // Stored as given; null is not checked.
            Variable = variable;
        }
    }
}

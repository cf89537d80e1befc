using System.Collections.Specialized;

namespace CYVIVEX.Interface.Module.OPCUA
{
    /// <summary>The description of units and their symbols.</summary>
    /// <remarks>See <see href="https://reference.opcfoundation.org/v104/UA/part8/5.5/">UnitInformation</see>.</remarks>
    public class OpcUaUnitInformation
    {
        /// <summary>A bit vector containing flags indicating which properties were modified.</summary>
        public BitVector32 Modified;

        /// <summary>Identifies the properties whose modification is tracked in <see cref="Modified"/>.</summary>
        public enum Properties
        {
            /// <summary>
            /// Each value is a bit index into Modified, not a BitVector32 mask.
            /// </summary>
            UnitId = 0,
            DisplayName = 1,
            Description = 2,
            NamespaceUri = 3
        }

        /// <summary>Gets/sets the unit ID as defined by UN/CEFACT.</summary>
        /// <value>An integer identifying the measurement unit.</value>
        public int UnitId
        {
            get
            {
                return _unitId;
            }
            set
            {
                _unitId = value;

                // BitVector32 indexed with an int takes a mask, so the bit index is shifted into one.
                Modified[1 << (int)Properties.UnitId] = true;
            }
        }

        /// <summary>Gets/sets the unit's display name.</summary>
        /// <value>The name used to display the unit.</value>
        public string DisplayName
        {
            get { return _displayName; }
            set
            {
                // A null input is stored as an empty string so the getter never returns null after
                // a set.
                _displayName = value ?? string.Empty;

                Modified[1 << (int)Properties.DisplayName] = true;
            }
        }

        /// <summary>Gets/sets a description of the unit.</summary>
        /// <value>The description of the unit.</value>
        public string Description
        {
            get { return _description; }
            set
            {
                _description = value ?? string.Empty;

                Modified[1 << (int)Properties.Description] = true;
            }
        }

        /// <summary>Gets/sets a URI that identifies the organization that defines the semantics of the unit.</summary>
        /// <value>A URI that identifies the organization that defines the semantics of the unit.</value>
        public string NamespaceUri
        {
            get { return _namespaceUri; }
            set
            {
                _namespaceUri = value ?? string.Empty;

                Modified[1 << (int)Properties.NamespaceUri] = true;
            }
        }

        private int _unitId;
        private string _displayName = string.Empty;
        private string _description = string.Empty;
        private string _namespaceUri = string.Empty;

        /// <summary>Initializes an instance of the <see cref="OpcUaUnitInformation"/> class.</summary>
        public OpcUaUnitInformation()
        {
        }

        /// <summary>Initializes an instance of the <see cref="OpcUaUnitInformation"/> class.</summary>
        /// <param name="unitId">The integer identifying the measurement unit.</param>
        /// <param name="displayName">The name used to display the unit.</param>
        /// <param name="description">A description of the unit.</param>
        /// <param name="namespaceUri">A URI that identifies the organization that defines the semantics of the unit.</param>
        public OpcUaUnitInformation(int unitId, string displayName, string description, string namespaceUri)
        {
            // Unlike the setters, these fields take nulls as given and leave Modified untouched.
            _unitId = unitId;
            _namespaceUri = namespaceUri;
            _displayName = displayName;
            _description = description;
        }

        /// <summary>Returns a string representation of the unit's <see cref="DisplayName"/>.</summary>
        /// <returns>A string containing the unit's display name.</returns>
        public override string ToString()
        {
            // May be null when the constructor with parameters got a null display name.
            return DisplayName;
        }
    }
}

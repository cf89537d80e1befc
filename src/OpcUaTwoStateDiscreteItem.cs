/*
 * Maps a two-state discrete server variable onto a bool value with text labels for its true and
 * false states. Initialize resolves the FalseState and TrueState child nodes, RegisterReadValueIds
 * queues reads of both, and StoreReadValue routes each result back by its PropertyDescriptor
 * handle. Setting a label marks it in _modified, and RegisterWriteValueIds writes only marked
 * labels. A good read or a good write result clears the mark.
 */
using System;
using System.Collections.Specialized;
using CYVIVEX.Interface.Module.OPCUA.Client;
using CYVIVEX.Interface.Module.OPCUA.Helpers;
using Opc.Ua;

namespace CYVIVEX.Interface.Module.OPCUA
{
    /// <summary>A variable with a <see cref="bool"/> value and representations for the true/false state.</summary>
    public class OpcUaTwoStateDiscreteItem : OpcUaVariable
    {
        /// <summary>
        /// Values serve both as PropertyDescriptor tags and as bit positions in _modified, so
        /// FalseState uses mask 1 and TrueState uses mask 2.
        /// </summary>
        private enum Properties
        {
            FalseState = 0,
            TrueState = 1
        }

        private ExpandedNodeId _trueStateId;
        private ExpandedNodeId _falseStateId;
        /// <summary>
        /// Holds one flag per label: a set flag means a local value still has to be written to the
        /// server.
        /// </summary>
        private BitVector32 _modified;
        private string _trueState;
        private string _falseState;

        /// <summary>The string representing the value if true.</summary>
        public string TrueState
        {
            get
            {
                return _trueState;
            }
            set
            {
                _trueState = value;

                // BitVector32's int indexer takes a mask, so the bit position 1 is shifted into
                // mask 2.
                _modified[1 << (int)Properties.TrueState] = true;
            }
        }

        /// <summary>The string representing the value if false.</summary>
        public string FalseState
        {
            get
            {
                return _falseState;
            }
            set
            {
                _falseState = value;

                _modified[1 << (int)Properties.FalseState] = true;
            }
        }

        /// <summary>Initializes an instance of the <see cref="OpcUaTwoStateDiscreteItem"/> class.</summary>
        /// <param name="browseName">The name by which the variable will be browsed (e.g. "MyVariable" or "1:MyVariable").</param>
        public OpcUaTwoStateDiscreteItem(string browseName) : base(browseName)
        {
            // The defaults go through the setters, so both labels start marked as modified until a
            // good read or write clears them.
            TrueState = "True";
            FalseState = "False";

            _value = false;
        }

        /// <summary>Initializes an instance of the <see cref="OpcUaTwoStateDiscreteItem"/> class.</summary>
        /// <param name="nodeID">The <see cref="NodeId"/> identifying the variable.</param>
        public OpcUaTwoStateDiscreteItem(NodeId nodeID) : base(nodeID)
        {
            TrueState = "True";
            FalseState = "False";

            _value = false;
        }

        /// <summary>Returns a <see cref="string"/> with the item's current state representation.</summary>
        /// <returns>A string containing the <see cref="TrueState"/> or <see cref="FalseState"/> depending on the <see cref="OpcUaVariable.Value">value</see>.</returns>
        public override string ToString()
        {
            var value = Value;

            if (value == null)
            {
                return "<Null>";
            }

            bool boolValue;

            // Convert.ToBoolean turns numbers into bools as well, for example 0 gives false and 5
            // gives true.
            try
            {
                boolValue = Convert.ToBoolean(value);
            }
            catch (InvalidCastException)
            {
                return "<Invalid: " + value + ">";
            }

            // A null label falls back to "<True>" or "<False>", so the result is never null.
            if (boolValue)
            {
                return TrueState ?? "<True>";
            }
            else
            {
                return FalseState ?? "<False>";
            }
        }

        internal override void Initialize(ServerConnection connection)
        {
            base.Initialize(connection);

            // The relative names are resolved from this variable's own node, and the code relies
            // on the results coming back in the same order as the names.
            var result = connection.TranslateBrowsePaths(connection.ExpandedNodeIdToNodeId(NodeId), new[] { "FalseState", "TrueState" });

            _falseStateId = result[0];
            _trueStateId = result[1];
        }

        internal override void RegisterReadValueIds(ReadValueIdCollection valueIds, ServerConnection connection)
        {
            base.RegisterReadValueIds(valueIds, connection);

            // The handle tags the read so that StoreReadValue can tell the label reads apart from
            // the base class's reads.
            Util.ValidateAndAdd(valueIds, new ReadValueId
            {
                NodeId = connection.ExpandedNodeIdToNodeId(_falseStateId),
                AttributeId = Attributes.Value,
                Handle = new PropertyDescriptor(typeof(OpcUaTwoStateDiscreteItem), Properties.FalseState)
            });

            Util.ValidateAndAdd(valueIds, new ReadValueId
            {
                NodeId = connection.ExpandedNodeIdToNodeId(_trueStateId),
                AttributeId = Attributes.Value,
                Handle = new PropertyDescriptor(typeof(OpcUaTwoStateDiscreteItem), Properties.TrueState)
            });
        }

        internal override void StoreReadValue(ReadValueId valueId, DataValue dataValue)
        {
            // A label result with a bad status is dropped here without reaching the base class, so
            // the local label is kept.
            if (PropertyDescriptor.Is(valueId.Handle, typeof(OpcUaTwoStateDiscreteItem), Properties.FalseState))
            {
                if (Opc.Ua.StatusCode.IsGood(dataValue.StatusCode))
                {
                    // The server returns the label as LocalizedText, and only its Text is kept.
                    FalseState = ((LocalizedText)dataValue.Value).Text;

                    // The setter has just marked the label, so the mark is cleared because this
                    // value came from the server.
                    _modified[1 << (int)Properties.FalseState] = false;

                    return;
                }
            }
            else if (PropertyDescriptor.Is(valueId.Handle, typeof(OpcUaTwoStateDiscreteItem), Properties.TrueState))
            {
                if (Opc.Ua.StatusCode.IsGood(dataValue.StatusCode))
                {
                    TrueState = ((LocalizedText)dataValue.Value).Text;

                    _modified[1 << (int)Properties.TrueState] = false;

                    return;
                }
            }
            else
            {
                // Results without a label handle belong to the base class.
                base.StoreReadValue(valueId, dataValue);
            }
        }

        internal override void RegisterWriteValueIds(WriteValueCollection valuesToWrite, ServerConnection connection)
        {
            base.RegisterWriteValueIds(valuesToWrite, connection);

            // Only labels changed locally since the last good read or write are sent, each as
            // LocalizedText.
            if (_modified[1 << (int)Properties.FalseState])
            {
                var v = new WriteValue
                {
                    NodeId = connection.ExpandedNodeIdToNodeId(_falseStateId),
                    AttributeId = Attributes.Value,
                    Value = new DataValue
                    {
                        Value = new LocalizedText(_falseState)
                    },
                    Handle = new PropertyDescriptor(typeof(OpcUaTwoStateDiscreteItem), Properties.FalseState)
                };

                valuesToWrite.Add(v);
            }

            if (_modified[1 << (int)Properties.TrueState])
            {
                var v = new WriteValue
                {
                    NodeId = connection.ExpandedNodeIdToNodeId(_trueStateId),
                    AttributeId = Attributes.Value,
                    Value = new DataValue
                    {
                        Value = new LocalizedText(_trueState)
                    },
                    Handle = new PropertyDescriptor(typeof(OpcUaTwoStateDiscreteItem), Properties.TrueState)
                };

                valuesToWrite.Add(v);
            }
        }

        internal override void VerifyWriteResult(WriteValue value, StatusCode statusCode)
        {
            // A good write result clears that label's mark, so the next write batch leaves it out.
            if (Opc.Ua.StatusCode.IsGood(statusCode) && PropertyDescriptor.Is(value.Handle, typeof(OpcUaTwoStateDiscreteItem), Properties.FalseState))
            {
                _modified[1 << (int)Properties.FalseState] = false;

                return;
            }

            if (Opc.Ua.StatusCode.IsGood(statusCode) && PropertyDescriptor.Is(value.Handle, typeof(OpcUaTwoStateDiscreteItem), Properties.TrueState))
            {
                _modified[1 << (int)Properties.TrueState] = false;

                return;
            }

            // A bad result for a label handle also reaches the base class, and the label's mark
            // stays set.
            base.VerifyWriteResult(value, statusCode);
        }
    }
}

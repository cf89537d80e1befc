using Opc.Ua;
using System;
using System.Activities;
using CYVIVEX.Interface.Module.OPCUA.Designers;
using CYVIVEX.WorkflowBase;
using CYVIVEX.WorkflowBase.Attributes;
using CYVIVEX.WorkflowBase.Services;

namespace CYVIVEX.Interface.Module.OPCUA.Activities
{
    /// <summary>
    /// access of OPCUA variable
    /// </summary>
    [System.ComponentModel.Designer(typeof(OPCUADefaultDesigner))]
    [Category("CYVIVEX OPC UA Interface")]
    [DisplayName("AccessOPCUAVariable<T>")]
    public class AccessOPCUAVariable<T> : NativeActivity<bool>, IUBIKActivity where T:OpcUaVariable
    {
        /// <summary>
        /// is the OPCUA server connection
        /// </summary>
        public InArgument<OpcUaServerConnection> Connection { get; set; }

        /// <summary>
        /// the variable
        /// </summary>
        public InArgument<T> Variable { get; set; }

        /// <summary>
        /// the value
        /// </summary>
        public InOutArgument<object> Value { get; set; }

        /// <summary>
        /// quality of the value
        /// </summary>
        public OutArgument<OpcUaQuality> Quality { get; set; }

        /// <summary>
        /// timestamp of the source
        /// </summary>
        public InArgument<DateTime?> SourceTimeStamp { get; set; }

        /// <summary>
        /// timestamp of the server
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public InArgument<DateTime?> ServerTimeStamp { get; set; }

        /// <summary>
        /// the OPCUA status code
        /// </summary>
        public InArgument<uint?> StatusCode { get; set; }

        public AccessOPCUAVariable()
        {

        }

        /// <summary>
        /// the main functionality
        /// </summary>
        /// <param name="context">the activity context</param>
        protected override void Execute(NativeActivityContext context)
        {
            bool success = false;
            object variableValue = null;

            //get the server connection
            OpcUaServerConnection conn = this.Connection.Get(context);
            // With no explicit connection given, falls back to the one published by an enclosing
            // CreateOPCUAScope.
            if (conn == null)
            {
                OPCUAConnectionProperty p = context.Properties.Find("OPCUAConnectionProperty") as OPCUAConnectionProperty;
                if (p != null)
                {
                    conn = p.Connection;
                }
            }

            //use it if there is one
            if (conn != null)
            {
                OpcUaVariable variable = this.Variable.Get(context);
                if (variable != null)
                {
                    var useValue = Value.Get(context);
                    // A null Value means read. Any non-null Value means write, and status code and
                    // timestamps are copied from the inputs.
                    if (useValue == null)
                    {
                        conn.ReadVariable(variable);
                    }
                    else
                    {
                        variable.Value = useValue;
                        variable.StatusCode = this.StatusCode.Get(context);
                        variable.SourceTimeStamp = this.SourceTimeStamp.Get(context);
                        variable.ServerTimeStamp = this.ServerTimeStamp.Get(context);
                        conn.WriteVariable(variable);
                    }
                    // After either a read or a write, Value is replaced with what the variable now
                    // holds.
                    variableValue = variable.Value;
                    success = true;
                    // Quality stays unset when there is no connection or no variable.
                    Quality.Set(context, variable.Quality);
                }
            }
            // On failure this overwrites the incoming Value with null, so a caller's write value
            // is lost and Result is false.
            Value.Set(context, variableValue);
            Result.Set(context, success);
        }
    }
}

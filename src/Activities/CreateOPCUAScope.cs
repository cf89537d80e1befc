using System;
using System.Activities;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq;
using CYVIVEX.Injection;
using CYVIVEX.Interface.Module.OPCUA.Designers;
using CYVIVEX.WorkflowBase;
using CYVIVEX.WorkflowBase.Attributes;
using CYVIVEX.WorkflowBase.Services;

namespace CYVIVEX.Interface.Module.OPCUA.Activities
{
    [System.ComponentModel.Designer(typeof(OPCUAScopeDesigner))]
    [Category("CYVIVEX OPC UA Interface")]
    [Export(typeof(ICyvivexPlugin))]
    [ExportMetadata("ID", "39B7C98C-BC63-450C-B088-55381B980AAA")]
    [ExportMetadata("Type", typeof(CreateOPCUAScope))]
    [ExportMetadata("Name", "CreateOPCUAScope")]
    [ExportMetadata("Description", "Creation of OPCUA Scope")]
    [ExportMetadata("Version", 1)]
    [ExportMetadata("Company", "Fentalin GmbH")]
    public class CreateOPCUAScope : NativeActivity<bool>, IUBIKActivity, IUBIKNestableActivity, ICyvivexPlugin
    {
        /// <summary>
        /// the activities that are to be processed
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public Collection<Activity> Activities { get; set; }

        /// <summary>
        /// the variables
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public Collection<Variable> Variables { get; set; }

        /// <summary>
        /// the OPCUA server connection to be used
        /// </summary>
        public InArgument<OpcUaServerConnection> Connection { get; set; }

        private Variable<int> current = new Variable<int>() { Default = 0 };

        private Guid m_uid = Guid.Empty;

        public Guid ExecutionId
        {
            get { return m_uid; }
            private set { m_uid = value; }
        }

        public CreateOPCUAScope()
        {
            this.Activities = new Collection<Activity>();
            this.Variables = new Collection<Variable>();
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            metadata.SetChildrenCollection(this.Activities);
            metadata.SetVariablesCollection(this.Variables);
            metadata.AddImplementationVariable(current);
            base.CacheMetadata(metadata);
        }

        /// <summary>
        /// the main function
        /// </summary>
        protected override void Execute(NativeActivityContext context)
        {
            // Kept per execution: the activity is shared by every run of its definition.
            OPCUAConnectionProperty config = new OPCUAConnectionProperty();

            //connection has to be given
            OpcUaServerConnection connection = this.Connection.Get(context);
            // With no connection, children still run, but nothing is published for Access
            // activities to fall back on.
            if (connection != null)
            {
                config.Connection = connection;
                // Published under the name AccessOPCUAVariable looks up, then started before any
                // child runs.
                context.Properties.Add("OPCUAConnectionProperty", config);
                connection.Startup();
            }

            // schedule the first child
            if (this.Activities.Count > 0)
            {
                context.ScheduleActivity(this.Activities[0], OnChildCompleted, OnChildFaulted);
            }
            else
            {
                // with no children the connection is shut down at once
                OnChildCompleted(context, null);
            }

        }

        /// <summary>
        /// forwarding
        /// </summary>
        private void OnChildCompleted(NativeActivityContext context, ActivityInstance completed)
        {
            bool success = false;
            int idx = this.current.Get(context);
            int next = idx + 1;
            // Children run sequentially; the connection is shut down only after the last one
            // completes.
            if (next < this.Activities.Count)
            {
                context.ScheduleActivity(this.Activities[next], OnChildCompleted, OnChildFaulted);
                current.Set(context, next);
                return;
            }

            //close OPCUA connection here
            OpcUaServerConnection connection = this.Connection.Get(context);
            if (connection != null)
            {
                connection.Shutdown();
                success = true;
            }

            // Result is true only when a connection was started and shut down again.
            Result.Set(context, success);
        }

        /// <summary>
        /// A faulted child ends the scope: the connection is shut down and the fault goes on.
        /// </summary>
        private void OnChildFaulted(NativeActivityFaultContext context, Exception propagatedException, ActivityInstance propagatedFrom)
        {
            this.Connection.Get(context)?.Shutdown();
        }
    }
}

using CYVIVEX.Interface.Module.OPCUA.Configuration;
using CYVIVEX.WorkflowBase.Attributes;
using Opc.Ua;
using System;
using System.Activities;
using System.Reflection;
using CYVIVEX.Interface.Module.OPCUA.Designers;
using CYVIVEX.WorkflowBase;
using CYVIVEX.WorkflowBase.Services;

namespace CYVIVEX.Interface.Module.OPCUA.Activities
{
    /// <summary>
    /// is used to configure a OPCUA Variable
    /// </summary>
    [System.ComponentModel.Designer(typeof(OPCUAVariableConfigDesigner))]
    [Category("CYVIVEX OPC UA Interface")]
    [DisplayName("ConfigureOPCUAVariable<T>")]
    public class ConfigureOPCUAVariable<T> : NativeActivity<bool>, IUBIKActivity where T : OpcUaVariable
    {
        /// <summary>
        /// the browsepath of the variable
        /// </summary>
        [RequiredArgument]
        [OverloadGroup("ByBrowsePath")]
        public InArgument<string> BrowsePath { get; set; }

        /// <summary>
        /// the nodeid of the variable
        /// </summary>
        [RequiredArgument]
        [OverloadGroup("ByNodeID")]
        public InArgument<string> NodeID { get; set; }

        /// <summary>
        /// the access parameter
        /// </summary>
        public InArgument<OpcUaIndexRange> IndexRange { get; set; }

        /// <summary>
        /// automatic read after every step
        /// </summary>
        public InArgument<bool> AutoRead { get; set; }

        /// <summary>
        /// shall a subscription be added?
        /// </summary>
        public InArgument<bool> Subscribe { get; set; }

        /// <summary>
        /// the interval of the subscription
        /// </summary>
        public InArgument<TimeSpan> Interval { get; set; }

        public ConfigureOPCUAVariable()
        {
            // Designer default; a new instance starts with this browse path until it is
            // overwritten.
            this.BrowsePath = "/2:TestData/2:Static/2:FC1001/2:Measurement";
        }

        public string TypeName
        {
            get
            {
                return typeof(T).Name;
            }
        }

        /// <summary>
        /// Walks up the workflow tree by reflection on the internal Parent property of Activity.
        /// That property is not public API, so a runtime change that removes it would make
        /// GetProperty return null here.
        /// </summary>
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            bool isInside = false;
            Activity p = this;

            //check if the current ativity is a child of the configure activity that creates the server connection
            do
            {
                p = p.GetType().GetProperty("Parent", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(p, null) as System.Activities.Activity;
                // Stops at the first CreateOPCUAConnection ancestor, or when the root is passed
                // and p becomes null.
                isInside = p as CreateOPCUAConnection != null;
            } 
            while (p != null && !isInside);
            if (!isInside)
            {
                metadata.AddValidationError(string.Format("{0} has to be embedded into a {1} activity", this.GetType().Name, typeof(CreateOPCUAConnection).Name));
            }

            base.CacheMetadata(metadata);
        }

        /// <summary>
        /// all configurations are sotred inside the 'OPCUAConfigProperty'
        /// </summary>
        protected override void Execute(NativeActivityContext context)
        {
            bool success = false;

            string browsePath = this.BrowsePath.Get(context);
            string nodeId = this.NodeID.Get(context);
            OpcUaIndexRange idxRange = this.IndexRange.Get(context);
            bool autoRead = this.AutoRead.Get(context);
            bool subscribe = this.Subscribe.Get(context);
            TimeSpan interval = this.Interval.Get(context);
            

            // The config property exists only beneath a CreateOPCUAConnection. Outside one,
            // nothing is registered and Result is false.
            OPCUAConfigProperty p = context.Properties.Find("OPCUAConfigProperty") as OPCUAConfigProperty;
            if (p != null)
            {
                OpcUaVariableConfiguration cfg = new OpcUaVariableConfiguration();
                cfg.BrowsePath = browsePath;
                // NodeId is built from the string argument even when the browse-path overload is
                // used, so that case passes whatever NodeID holds.
                cfg.NodeID = new NodeId(nodeId);
                cfg.IndexRange = idxRange;
                cfg.Type = typeof(T);
                cfg.AutoRead = autoRead;
                cfg.Subscribe = subscribe;
                // Publishing interval is the given Interval, or 1 second when none is given.
                cfg.PublishingInterval = interval != TimeSpan.Zero ? interval : TimeSpan.FromSeconds(1);

                // Entries pile up in the shared property and are only consumed when the parent
                // builds the connection after its last child.
                p.VariableEntries.Add(cfg);
                success = true;
            }

            Result.Set(context, success);
        }
    }
}

/*
 * Plugs OPC UA into the live-value service as an exported plugin targeted at LiveValueService.
 * Each overridden hook returns the OPC-specific piece. The server and data point meta classes are
 * found by the wrapper UIDs, content objects are wrapped in OPCServerWrapper or
 * OPCDataPointWrapper, and an OPCService is built from one server configuration and its data point
 * configurations.
 */
using System;
using System.Collections.Generic;

using System.ComponentModel.Composition;

using CYVIVEX.Injection;
using CYVIVEX.Content;
using CYVIVEX.Kernel;

using CYVIVEX.LiveValues;

namespace CYVIVEX.Interface.Module.OPCUA
{
    [Export(typeof(ICyvivexPlugin))]
    [ExportMetadata("ID", "4AD25939-C2F3-4E25-88F8-D1143E3D566B")]
    [ExportMetadata("Type", typeof(OPCLiveValueServer))]
    [ExportMetadata("Name", "OPCLiveValueServer")]
    [ExportMetadata("Description", "OPCUA Live Value Server")]
    [ExportMetadata("Version", 1)]
    [ExportMetadata("Company", "Fentalin GmbH")]
    [ExportMetadata("MinimumKernelVersion", "2.5.0.0")]
    [ExportMetadata("TargetApplication", TargetApplication.LiveValueService)]
    public class OPCLiveValueServer : LiveValueServer
    {
        protected override DataService CreateDataService(ILiveValueServerConfiguration server, List<IDataPointConfiguration> dataPoints)
        {
            // The cast expects the configuration produced by CreateServerConfiguration.
            // OPCServerWrapper implements IOPCServer; any other configuration type throws
            // InvalidCastException.
            return new OPCService((IOPCServer)server, dataPoints);
        }

        protected override MetaClass GetServerMetaClass()
        {
            // The lookup uses this plugin's Environment, so it needs the environment to be set
            // first.
            return OPCServerWrapper.OPCServerMetaClass(Environment);
        }

        protected override MetaClass GetDataPointMetaClass()
        {
            return OPCDataPointWrapper.OPCDataPointMetaClass(Environment);
        }

        protected override IDataPointConfiguration CreateDataPointConfigurationInstance(ContentClass item)
        {
            // The wrapper's IsValidInstance decides whether the content really is an OPC data
            // point.
            return new OPCDataPointWrapper(item);
        }

        protected override ILiveValueServerConfiguration CreateServerConfiguration(ContentClass server)
        {
            return new OPCServerWrapper(server);
        }
    }
}

/*
 * Provides a designer panel that connects to an OPC UA server using the activity's property
 * values, shows a browsable node tree and resolves a typed browse path. Expanding the panel turns
 * the properties into configuration entries, opens a connection and lists the root nodes as
 * NodeViewModel items whose children load on demand; collapsing it shuts the connection down.
 * Setting BrowsePath restarts a one-second timer whose tick translates the path on the connection
 * held in m_connection. Status, Detail and IsConnected are dependency properties for binding, and
 * failures are shown in them rather than thrown.
 */
namespace CYVIVEX.Interface.Module.OPCUA.Designers
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Security.Cryptography.X509Certificates;
    using System.Windows;
    using System.Windows.Threading;
    using Opc.Ua;
    using CYVIVEX.Interface.Module.OPCUA.Configuration;
    using System.Activities.Presentation.Model;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for OpcUaConnectionDesigner.xaml
    /// </summary>
    public partial class OPCUAConnectionDesigner
    {
        /// <summary>
        /// Rebuilt on each connection attempt; its entry list is what the connection receives.
        /// </summary>
        private OPCUAConfigProperty m_config;
        /// <summary>
        /// Replaced on each expand and shut down on collapse; ResolveBrowsePath uses whichever
        /// connection was made last.
        /// </summary>
        private OpcUaServerConnection m_connection;
        private string _browsePath;

        /// <summary>
        /// Debounce timer: the BrowsePath setter restarts it, so the path is resolved only after
        /// edits pause for its interval.
        /// </summary>
        DispatcherTimer _bindingTimer = new DispatcherTimer();

        /// <summary>
        /// The default text matches what Expander_Collapsed writes back, so the panel reads the
        /// same before the first expand and after a collapse.
        /// </summary>
        public static readonly DependencyProperty StatusProperty = DependencyProperty.Register(
            nameof(Status),
            typeof(string),
            typeof(OPCUAConnectionDesigner),
            new PropertyMetadata("Not Connected - Expand to attempt")
            );
        /// <summary>
        /// Holds extra failure text built by PrintExceptionDetails or ResolveBrowsePath; cleared at
        /// the start of each attempt.
        /// </summary>
        public static readonly DependencyProperty DetailProperty = DependencyProperty.Register(
            nameof(Detail),
            typeof(string),
            typeof(OPCUAConnectionDesigner),
            new PropertyMetadata(null)
            );
        public static readonly DependencyProperty IsConnectedProperty = DependencyProperty.Register(
            nameof(IsConnected),
            typeof(bool),
            typeof(OPCUAConnectionDesigner),
            new PropertyMetadata(false)
            );
        ObservableCollection<NodeViewModel> _rootNodes = new ObservableCollection<NodeViewModel>();

        public OPCUAConnectionDesigner()
        {
            InitializeComponent();

            // One second passes between the last BrowsePath change and the path lookup.
            _bindingTimer.Interval = TimeSpan.FromMilliseconds(1000);
            _bindingTimer.Tick += _bindingTimer_Tick;

        }



        private void _bindingTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes each burst of edits trigger a single lookup rather than one per
            // second.
            _bindingTimer.Stop();

            ResolveBrowsePath();
        }

        private void StartBrowsing()
        {
            CreateConnection();
        }

        /// <summary>
        /// Builds configuration entries from the designer's properties, connects and fills
        /// RootNodes; any exception is caught and shown instead of thrown.
        /// </summary>
        private void CreateConnection()
        {
            try
            {
                Detail = null;

                m_config = new OPCUAConfigProperty();


                // Convert.ToString turns a null property into an empty string, so unset text
                // properties add no entry at all.
                if (!string.IsNullOrEmpty(Convert.ToString(ModelItem.Properties["SessionName"].Value)))
                {
                    m_config.ConfigurationEntries.Add(new OpcUaSessionName { Value = Convert.ToString(ModelItem.Properties["SessionName"].Value) });
                }
                if (!string.IsNullOrEmpty(Convert.ToString(ModelItem.Properties["URL"].Value)))
                {
                    m_config.ConfigurationEntries.Add(new OpcUaSessionUrl { Value = Convert.ToString(ModelItem.Properties["URL"].Value) });
                }
                if (!string.IsNullOrEmpty(Convert.ToString(ModelItem.Properties["ApplicationName"].Value)))
                {
                    m_config.ConfigurationEntries.Add(new OpcUaApplicationName { Value = Convert.ToString(ModelItem.Properties["ApplicationName"].Value) });
                }
                if (!string.IsNullOrEmpty(Convert.ToString(ModelItem.Properties["ProductURI"].Value)))
                {
                    m_config.ConfigurationEntries.Add(new OpcUaProductUri { Value = Convert.ToString(ModelItem.Properties["ProductURI"].Value) });
                }
                if (!string.IsNullOrEmpty(Convert.ToString(ModelItem.Properties["ApplicationURI"].Value)))
                {
                    m_config.ConfigurationEntries.Add(new OpcUaApplicationUri { Value = Convert.ToString(ModelItem.Properties["ApplicationURI"].Value) });
                }


                // Transport profile and security policy are always added, with their property
                // values unboxed straight to the enum types.
                m_config.ConfigurationEntries.Add(
                     new OpcUaTransportProfile
                     {
                         Value = (OpcUaTransportProfileType)ModelItem.Properties["TransportProfile"].Value.GetCurrentValue()
                     });

                // Only a non-null property adds an entry, and its current value is then cast to
                // the option's value type.
                if (ModelItem.Properties["OperationTimeOut"].Value != null)
                {
                    m_config.ConfigurationEntries.Add(
                        new OpcUaOperationTimeout
                        {
                            Value = (TimeSpan)ModelItem.Properties["OperationTimeOut"].Value.GetCurrentValue()
                        });
                }
                if (ModelItem.Properties["UseBinaryEncoding"].Value != null)
                {
                    m_config.ConfigurationEntries.Add(
                        new OpcUaUseBinaryEncoding
                        {
                            Value = (bool)ModelItem.Properties["UseBinaryEncoding"].Value.GetCurrentValue()
                        });
                }
                if (ModelItem.Properties["ClientCertificate"].Value != null)
                {
                    m_config.ConfigurationEntries.Add(
                        new OpcUaClientCertificate
                        {
                            Value = (X509Certificate2)ModelItem.Properties["ClientCertificate"].Value.GetCurrentValue()
                        });
                }

                if (!string.IsNullOrEmpty(Convert.ToString(ModelItem.Properties["CertificateStoreType"].Value)))
                {
                    m_config.ConfigurationEntries.Add(
                        new OpcUaCertificateStoreType
                        {
                            Value = Convert.ToString(ModelItem.Properties["CertificateStoreType"].Value)
                        });
                }
                if (!string.IsNullOrEmpty(Convert.ToString(ModelItem.Properties["CertificateStorePath"].Value)))
                {
                    m_config.ConfigurationEntries.Add(
                        new OpcUaCertificateStorePath
                        {
                            Value = Convert.ToString(ModelItem.Properties["CertificateStorePath"].Value)
                        });
                }
                if (!string.IsNullOrEmpty(Convert.ToString(ModelItem.Properties["CertificateSubject"].Value)))
                {
                    m_config.ConfigurationEntries.Add(
                        new OpcUaCertificateSubject
                        {
                            Value = Convert.ToString(ModelItem.Properties["CertificateSubject"].Value)
                        });
                }


                m_config.ConfigurationEntries.Add(
                    new OpcUaSecurityPolicy
                    {
                        Value = (OpcUaSecurityPolicyType)ModelItem.Properties["SecurityPolicy"].Value.GetCurrentValue()
                    });
                // Skipping None leaves no entry, which Translate also maps to
                // MessageSecurityMode.None, so both give the same mode.
                if ((OpcUaMessageSecurityMode)ModelItem.Properties["MessageSecurity"].Value.GetCurrentValue() != OpcUaMessageSecurityMode.None)
                {
                    m_config.ConfigurationEntries.Add(
                        new OpcUaMessageSecurity
                        {
                            Value = (OpcUaMessageSecurityMode)ModelItem.Properties["MessageSecurity"].Value.GetCurrentValue()
                        });
                }



                // A password identity is added only when both name and password are non-empty;
                // otherwise no identity entry is added.
                if (!string.IsNullOrEmpty(Convert.ToString(ModelItem.Properties["UserName"].Value)) && !string.IsNullOrEmpty(Convert.ToString(ModelItem.Properties["Password"].Value)))
                {
                    var identity = new OpcUaPasswordIdentity
                    {
                        Username = Convert.ToString(ModelItem.Properties["UserName"].Value),
                        Password = Convert.ToString(ModelItem.Properties["Password"].Value)
                    };
                    m_config.ConfigurationEntries.Add(identity);
                }

                // This is the same list object as m_config.ConfigurationEntries, so AddRange
                // appends the variable entries to the configuration itself.
                List<IOpcUaConfigurationEntry> configurationEntries = m_config.ConfigurationEntries;
                configurationEntries.AddRange(m_config.VariableEntries);

                m_connection = new OpcUaServerConnection(configurationEntries);


                // Status and IsConnected change only after Connect returns; a throw goes straight
                // to the catch.
                m_connection.Connect();

                Status = "Connected";
                IsConnected = true;

                RootNodes.Clear();

                // The entries from Browse(null) become the root items; deeper levels are browsed
                // only when a NodeViewModel's ChildNodes is read.
                foreach (var browsedNode in m_connection.Browse(null))
                {
                    NodeViewModel node = new NodeViewModel(browsedNode, m_connection);
                    RootNodes.Add(node);
                }
            }
            catch (Exception ex)
            {
                // Clearing keeps a tree from an earlier connection from showing next to the error.
                RootNodes.Clear();

                IsConnected = false;

                Status = ex.Message;

                PrintExceptionDetails(ex);
            }
        }

        /// <summary>
        /// Fills Detail only when there is an inner exception: its message, a blank line, for a
        /// ServiceResultException the inner result and its AdditionalInfo, then the inner stack
        /// trace; otherwise Detail is left as the caller set it.
        /// </summary>
        private void PrintExceptionDetails (Exception ex)
        {
            if (ex.InnerException != null)
            {
                Detail = ex.InnerException.Message + System.Environment.NewLine;
                Detail += System.Environment.NewLine;


                if (ex.InnerException is ServiceResultException)
                {
                    ServiceResultException serviceResultException = (ServiceResultException)ex.InnerException;
                    // The null-conditional appends nothing when there is no inner result, and the
                    // block below is skipped too.
                    Detail += ((serviceResultException.InnerResult)?.ToString()); 

                    if (serviceResultException.InnerResult != null)
                    {
                        Detail += System.Environment.NewLine;

                        // More debug information
                        Detail += serviceResultException.InnerResult.AdditionalInfo;
                    }

                    Detail += System.Environment.NewLine;
                }

                Detail += ex.InnerException.StackTrace;
            }
        }

        /// <summary>
        /// Splits _browsePath into a starting node and a relative path, asks the server to
        /// translate it and writes the status code and each target id into Detail, as status -&gt;
        /// target -&gt; target.
        /// </summary>
        private void ResolveBrowsePath()
        {
            try
            {
                Detail = null;

                BrowsePathCollection pathsToTranslate = new BrowsePathCollection();

                // An empty path leaves Detail cleared and makes no server call.
                if (!string.IsNullOrEmpty(_browsePath))
                {
                    NodeId root;


                    // Passed by ref, so the call may rewrite _browsePath before it is parsed
                    // below.
                    m_connection.Server.RootNodeForBrowsePath(ref _browsePath, out root);

                    pathsToTranslate.Add(
                        new BrowsePath
                        {
                            Handle = null,
                            StartingNode = root,
                            RelativePath = m_connection.Server.ParseBrowsePath(_browsePath)
                        });




                    // With one path submitted, Detail ends up holding the text of the last result
                    // returned.
                    foreach (BrowsePathResult resultPath in m_connection.Server.TranslateBrowsePaths(pathsToTranslate))
                    {
                        Detail = resultPath.StatusCode.ToString();

                        foreach (BrowsePathTarget pathResult in resultPath.Targets)
                        {
                            Detail += " -> " + pathResult.TargetId?.ToString();
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // an exception with no inner exception shows its own message
                Detail = ex.Message;
                // With an inner exception, this overwrites the outer message just set with the
                // inner details.
                PrintExceptionDetails(ex);
            }
        }

        public ObservableCollection<NodeViewModel> RootNodes
        {
            get { return _rootNodes; }
            set { _rootNodes = value; }
        }

        /// <summary>
        /// Each expand builds a new configuration and connection, replacing m_connection.
        /// </summary>
        private void Expander_Expanded(object sender, RoutedEventArgs e)
        {
            StartBrowsing();
        }

        private void Expander_Collapsed(object sender, RoutedEventArgs e)
        {
            // Before any expand there is nothing to shut down, and the status stays as it is.
            if (m_connection != null)
            {
                m_connection.Shutdown();

                IsConnected = false;
                Status = "Not Connected - Expand to attempt";
            }
        }


        public string Status
        {
            get { return (string)GetValue(StatusProperty); }
            set { SetValue(StatusProperty, value); }
        }

        public string Detail
        {
            get { return (string)GetValue(DetailProperty); }
            set
            {
                SetValue(DetailProperty, value);
            }
        }

        public bool IsConnected
        {
            get { return (bool)GetValue(IsConnectedProperty); }
            set { SetValue(IsConnectedProperty, value); }
        }

        /// <summary>
        /// The setter is the only place the lookup timer starts; _browsePath changes at once but
        /// the server is asked only when the timer fires.
        /// </summary>
        public string BrowsePath {
            get
            {
                return _browsePath;
            }
            set
            {

                // Stopping before Start resets the countdown, so rapid changes keep postponing the
                // lookup.
                _bindingTimer.Stop();

                _browsePath = value;

                _bindingTimer.Start();
            }
        }

    }
}

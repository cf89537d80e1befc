// Stand-in for the CYVIVEX platform's live-value service, the host part that loads live-value
// server plug-ins and cannot be had here: the content classes of live-value servers and data
// points, and the base classes of the plug-in and its data service, which read the data points'
// values every update interval.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CYVIVEX.Content;
using CYVIVEX.Interface.LiveValues;
using CYVIVEX.Kernel;

namespace CYVIVEX.Interface.LiveValues
{
    public enum QualityTypes
    {
        Unknown,
        Bad,
        Uncertain,
        Good
    }

    /// <summary>Content of a live-value server: its URL, whether it is active, its update interval in seconds and its login.</summary>
    public class LiveValueServer : ContentClass
    {
        public virtual string URL { get { return TryGetPropertyValue<string>("URL", out var value) ? value : null; } set { TrySetPropertyValue("URL", value); } }
        public virtual bool ACTIVE { get { return TryGetPropertyValue<bool>("ACTIVE", out var value) && value; } set { TrySetPropertyValue("ACTIVE", value); } }
        public virtual int UPDATE_INTERVAL { get { return TryGetPropertyValue<int>("UPDATE_INTERVAL", out var value) ? value : 0; } set { TrySetPropertyValue("UPDATE_INTERVAL", value); } }
        public virtual CYVIVEX.LiveValues.ServiceLogin ServiceLogin { get { return TryGetPropertyValue<CYVIVEX.LiveValues.ServiceLogin>("SERVICE_LOGIN", out var value) ? value : null; } set { TrySetPropertyValue("SERVICE_LOGIN", value); } }
    }

    /// <summary>Content of a data point of a live-value server.</summary>
    public class LiveValueDataPoint : ContentClass { }
}

namespace CYVIVEX.LiveValues
{
    /// <summary>How the service logs in to a live-value server.</summary>
    public abstract class ServiceLogin { }

    /// <summary>
    /// A user name and password. The stand-in keeps the password as given; the platform stores
    /// it encrypted.
    /// </summary>
    public class BasicAuthServiceLogin : ServiceLogin
    {
        readonly string _password;

        public BasicAuthServiceLogin(string userName, string password)
        {
            UserName = userName;
            _password = password;
        }

        public string UserName { get; private set; }

        public string GetDecryptedPassword()
        {
            return _password;
        }
    }

    public interface ILiveValueServerConfiguration
    {
        Guid UID { get; }
        string Name { get; }
        string LoginName { get; }
        string Password { get; }
        bool Active { get; }

        /// <summary>Seconds between two reads of the data points.</summary>
        int UpdateInterval { get; }
    }

    public interface IDataPointConfiguration
    {
        Guid UID { get; }

        /// <summary>The UID of the live-value server content the data point belongs to.</summary>
        Guid Server { get; }
        bool Subscribe { get; }
        TimeSpan PublishingInterval { get; }
        bool AutoRead { get; }
    }

    public interface ILiveValueInformation
    {
        object Value { get; }
        DateTime? ReadTimeStamp { get; }
        int Age { get; }
        QualityTypes Quality { get; }
    }

    /// <summary>A live value: value, read time stamp, age and quality.</summary>
    public class LiveValue264 : ILiveValueInformation
    {
        public object Value { get; set; }
        public DateTime? ReadTimeStamp { get; set; }
        public int Age { get; set; }
        public QualityTypes Quality { get; set; }
    }

    /// <summary>
    /// The service's state of one data point: its last live value and that value's age. An age of
    /// ObsoleteAge or more marks the value as obsolete.
    /// </summary>
    public class VariableInfo
    {
        public const int ObsoleteAge = 1000;

        public VariableInfo(IDataPointConfiguration dataPoint)
        {
            DataPoint = dataPoint;
        }

        public IDataPointConfiguration DataPoint { get; private set; }
        public ILiveValueInformation Value { get; set; }
        public int Age { get; set; }

        /// <summary>
        /// Drops the cached value so that it is read from the server again; with keepFreshValue a
        /// value that is not obsolete is kept.
        /// </summary>
        public void SyncFromServer(bool keepFreshValue)
        {
            if (!keepFreshValue || Age >= ObsoleteAge)
                Value = null;
        }
    }

    /// <summary>
    /// Reads the data points of one live-value server. Once started it reads every data point,
    /// then again every UpdateInterval seconds while Active; a data point whose age marks it
    /// obsolete is skipped for one round.
    /// </summary>
    public abstract class DataService
    {
        readonly List<VariableInfo> _variables;
        Timer _timer;

        protected DataService(ILiveValueServerConfiguration server, List<IDataPointConfiguration> dataPoints)
        {
            Server = server;
            _variables = dataPoints.Select(p => new VariableInfo(p)).ToList();
        }

        public ILiveValueServerConfiguration Server { get; private set; }
        public bool Active { get; protected set; }

        /// <summary>Raised for every error the service reports, with its message.</summary>
        public event Action<string, Exception> ServiceError;

        public IEnumerable<VariableInfo> GetAllVariableInfos()
        {
            return _variables;
        }

        public abstract bool OpenConnection();
        public abstract bool CloseConnection();
        public abstract bool TryGetValue(IDataPointConfiguration dataPoint, out ILiveValueInformation value);
        protected abstract ILiveValueInformation ReadValue(VariableInfo value);

        public virtual void Startup()
        {
            Active = true;
            Refresh();
            int interval = Server.UpdateInterval * 1000;
            _timer = new Timer(_ => Refresh(), null, interval, interval);
        }

        public virtual void Shutdown()
        {
            Active = false;
        }

        protected void InternalOnServiceError(string message, Exception e)
        {
            ServiceError?.Invoke(message, e);
        }

        void Refresh()
        {
            if (!Active)
            {
                _timer?.Dispose();
                return;
            }
            foreach (VariableInfo variable in _variables)
            {
                if (variable.Age >= VariableInfo.ObsoleteAge)
                {
                    variable.Age = 0;
                    continue;
                }
                ILiveValueInformation value = ReadValue(variable);
                if (value != null)
                {
                    variable.Value = value;
                    variable.Age = 0;
                }
            }
        }
    }

    /// <summary>
    /// A live-value server plug-in. Start finds the active server content of its server meta
    /// class and each server's data points, creates the data service, opens and starts it; Stop
    /// shuts the services down.
    /// </summary>
    public abstract class LiveValueServer : Injection.ICyvivexPlugin
    {
        readonly List<DataService> _services = new List<DataService>();

        public CYVIVEXEnvironment Environment { get; set; }

        public IEnumerable<DataService> Services
        {
            get { return _services; }
        }

        /// <summary>Raised for every error a data service reports.</summary>
        public event Action<string, Exception> ServiceError;

        protected abstract DataService CreateDataService(ILiveValueServerConfiguration server, List<IDataPointConfiguration> dataPoints);
        protected abstract MetaClass GetServerMetaClass();
        protected abstract MetaClass GetDataPointMetaClass();
        protected abstract IDataPointConfiguration CreateDataPointConfigurationInstance(ContentClass item);
        protected abstract ILiveValueServerConfiguration CreateServerConfiguration(ContentClass server);

        public void Start()
        {
            MetaClass serverClass = GetServerMetaClass();
            MetaClass dataPointClass = GetDataPointMetaClass();
            if (serverClass == null || dataPointClass == null)
                return;

            List<IDataPointConfiguration> dataPoints = Environment.GetObjects(dataPointClass).OfType<ContentClass>()
                .Select(CreateDataPointConfigurationInstance).ToList();
            foreach (ContentClass content in Environment.GetObjects(serverClass).OfType<ContentClass>())
            {
                ILiveValueServerConfiguration server = CreateServerConfiguration(content);
                if (!server.Active)
                    continue;

                DataService service = CreateDataService(server, dataPoints.Where(p => p.Server == server.UID).ToList());
                service.ServiceError += (message, e) => ServiceError?.Invoke(message, e);
                _services.Add(service);
                service.OpenConnection();
                service.Startup();
            }
        }

        public void Stop()
        {
            foreach (DataService service in _services)
            {
                service.Shutdown();
                service.CloseConnection();
            }
            _services.Clear();
        }
    }
}

extern alias service;

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using IBackupManager = service::IBackupManager;

namespace Tests.VELVIVIOService
{
    /// <summary>
    /// The service tests share the data folder setting (XDG_DATA_HOME) of the process, so they
    /// run one after the other.
    /// </summary>
    [CollectionDefinition("VELVIVIOService")]
    public class ServiceCollection
    {
    }

    static class Rules
    {
        /// <summary>
        /// An enabled rule that includes path for a user.
        /// </summary>
        public static service::VELVIVIO.BackupRule Rule(int userID, string path, string destination, params service::VELVIVIO.FileExtension[] extensions)
        {
            service::VELVIVIO.BackupRule rule = new service::VELVIVIO.BackupRule();
            rule.UserID = userID;
            rule.Path = path;
            rule.Destination = destination;
            rule.Include = true;
            rule.Enabled = true;
            rule.Extensions = extensions;
            return rule;
        }
    }

    /// <summary>
    /// The service as mono-service runs it, through its own OnStart and OnStop.
    /// </summary>
    class TestService : service::VELVIVIO.ZALTAFENWinService
    {
        public void CallOnStart()
        {
            OnStart(new string[0]);
        }

        public void CallOnStop()
        {
            OnStop();
        }

        public void Register(string volume)
        {
            RegisterDeviceNotificationW(volume);
        }
    }

    /// <summary>
    /// Runs the service in an application domain of its own, so its singletons start afresh and
    /// its configuration file can name the port.
    /// </summary>
    public class ServiceRunner : MarshalByRefObject
    {
        TestService _service;

        public void Start()
        {
            // Mounts and destination folders are looked at, and the scheduler ticks, more often
            // than in the service, so the tests need not wait long.
            service::NativeMethods.MountWatchInterval = 300;
            service::Scheduler.TickInterval = 1000;
            _service = new TestService();
            _service.CallOnStart();
        }

        public void Stop()
        {
            _service.CallOnStop();
        }

        /// <summary>
        /// Registers the running service for a volume and delivers its arrival.
        /// </summary>
        public int Arrive(string volume)
        {
            _service.Register(volume);
            return service::NativeMethods.DeviceChange(service::NativeMethods.DBT_DEVICEARRIVAL, volume);
        }
    }

    /// <summary>
    /// The log of a service, read while the service writes it.
    /// </summary>
    static class Log
    {
        public static string Read(RunningService running)
        {
            using (StreamReader reader = new StreamReader(new FileStream(Path.Combine(running.DataFolder, "VELVIVIO.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// A started service with a data folder and a port of its own, and a WCF client of it.
    /// </summary>
    sealed class RunningService : IDisposable
    {
        public readonly string DataHome;
        readonly AppDomain _domain;
        readonly ServiceRunner _runner;
        readonly ChannelFactory<IBackupManager> _factory;
        bool _stopped;

        readonly bool _ownsDataHome;

        public static string NewDataHome()
        {
            string dataHome = Path.Combine(Path.GetTempPath(), "velvivio-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dataHome);
            return dataHome;
        }

        /// <summary>
        /// Starts the service with its data in dataHome, or in a new folder that Dispose removes.
        /// </summary>
        public RunningService(string dataHome = null)
        {
            _ownsDataHome = null == dataHome;
            DataHome = dataHome ?? NewDataHome();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);

            int port = FreePort();
            string baseDirectory = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            string config = File.ReadAllText(Path.Combine(baseDirectory, "VELVIVIOService.exe.config"));
            string endpoint = Regex.Match(config, "net\\.tcp://127\\.0\\.0\\.1:\\d+/[^\"]*").Value;
            Assert.NotEmpty(endpoint);
            string address = Regex.Replace(endpoint, ":\\d+/", ":" + port + "/");
            string configFile = Path.Combine(DataHome, "VELVIVIOService.exe.config");
            File.WriteAllText(configFile, config.Replace(endpoint, address));

            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = baseDirectory;
            setup.ConfigurationFile = configFile;
            _domain = AppDomain.CreateDomain("VELVIVIOService " + port, null, setup);
            _runner = (ServiceRunner)_domain.CreateInstanceAndUnwrap(typeof(ServiceRunner).Assembly.FullName, typeof(ServiceRunner).FullName);
            _runner.Start();

            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            _factory = new ChannelFactory<IBackupManager>(binding, new EndpointAddress(address));
        }

        public string DataFolder
        {
            get { return Path.Combine(Path.Combine(DataHome, "Example Vendor"), "VELVIVIO"); }
        }

        public ServiceRunner Runner
        {
            get { return _runner; }
        }

        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A client of the service, once the service has opened its host.
        /// </summary>
        public IBackupManager Client()
        {
            DateTime until = DateTime.Now.AddSeconds(30);
            for (;;)
            {
                IBackupManager client = null;
                try
                {
                    client = _factory.CreateChannel();
                    client.GetUsers();
                    return client;
                }
                catch (CommunicationException)
                {
                    ((ICommunicationObject)client).Abort();
                }
                catch (SocketException)
                {
                }
                if (DateTime.Now > until)
                {
                    throw new TimeoutException("The service did not open its WCF host");
                }
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Waits until the service has taken the rules a client sent: SetRules only queues them.
        /// </summary>
        public static void Eventually(Func<bool> done)
        {
            DateTime until = DateTime.Now.AddSeconds(20);
            while (!done() && DateTime.Now < until)
            {
                Thread.Sleep(100);
            }
        }

        public void Stop()
        {
            if (!_stopped)
            {
                _stopped = true;
                _factory.Abort();
                _runner.Stop();
            }
        }

        public void Dispose()
        {
            Stop();
            if (_ownsDataHome)
            {
                Directory.Delete(DataHome, true);
            }
        }
    }
}

/*
 * Tests for the enterprise service host. The constructor points PUBLIC at a fresh temporary folder
 * and Dispose deletes it, so settings and repository folders land there. The tests run the service
 * on a free port and call InitializeCore over net.tcp, check how the XML settings store reads and
 * writes values, check that the application path is saved on first use, and check the installer's
 * settings.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceProcess;
using TA.TAES.CmsService;
using TA.TAES.EnterpriseServiceHost;
using Xunit;

// PUBLIC, read by the shell32 stand-in, is process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TA.TAES.EnterpriseServiceHost.Tests
{
    public class EnterpriseServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own random folder.
        /// </summary>
        private readonly string publicFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public EnterpriseServiceTests()
        {
            Directory.CreateDirectory(publicFolder);
            // The expected paths below sit under this folder, which shows the service derives its
            // Documents path from PUBLIC.
            Environment.SetEnvironmentVariable("PUBLIC", publicFolder);
        }

        public void Dispose()
        {
            // Recursive delete also removes the settings files and repository folder the test
            // created.
            Directory.Delete(publicFolder, true);
        }

        /// <summary>
        /// OnStart and OnStop are protected, so this subclass exposes them and the service can run
        /// without the service control manager.
        /// </summary>
        private class StartableService : EnterpriseService
        {
            public void Start() { OnStart(new string[0]); }
            public void Stop() { OnStop(); }
        }

        /// <summary>
        /// The channel opens on the first call, so a refused connection surfaces at InitializeCore
        /// rather than at CreateChannel.
        /// </summary>
        private static ICMSService Connect(int port)
        {
            NetTcpBinding binding = new NetTcpBinding();
            binding.Security.Mode = SecurityMode.None;
            binding.TransferMode = TransferMode.Streamed;
            return new ChannelFactory<ICMSService>(binding,
                "net.tcp://" + Environment.MachineName + ":" + port + "/CMSService").CreateChannel();
        }

        /// <summary>
        /// Single throws unless exactly one section has this name, so it also checks for
        /// duplicates.
        /// </summary>
        private static string Value(string path, string name)
        {
            return EnterpriseService.ReadFromXmlFile(path).Sections.Single(s => s.Name == name).Value;
        }

        [Fact]
        public void StartServesInitializeCoreAndStopClosesTheEndpoint()
        {
            // Port 0 lets the OS choose a free port; the listener is stopped so the service can
            // bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            StartableService service = new StartableService();
            string applicationPath = service.GetApplicationPath();
            string settingPath = applicationPath + @"\Setting.xml";
            Directory.CreateDirectory(applicationPath);
            // The port is stored before Start so the service listens where the client connects.
            service.SetConfigSetting(settingPath, new ConfigSection { Name = "ServerServicePort", Value = port.ToString() });

            service.Start();
            ICMSService client = Connect(port);
            client.InitializeCore();
            ((IClientChannel)client).Close();
            service.Stop();

            Assert.Equal(port.ToString(), Value(settingPath, "ServerServicePort"));
            // ParseExact throws on any other format, so this line works as an assertion.
            DateTime.ParseExact(Value(settingPath, "ServerServiceDateTime"), "MMMM dd, yyyy hh:mm:ss tt", CultureInfo.CurrentCulture);
            // After Stop, nothing listens on the port and the call fails with a socket error.
            Assert.ThrowsAny<SocketException>(() => Connect(port).InitializeCore());
        }

        [Fact]
        public void SettingsStoreDefaultsMatchesReplacesAndAppends()
        {
            EnterpriseService service = new EnterpriseService();
            string path = Path.Combine(publicFolder, "Setting.xml");

            // An unknown name gives an empty string and creates no file.
            Assert.Equal("", service.GetConfigSetting(path, "Unknown"));
            Assert.False(File.Exists(path));

            // ServerServicePort has a default of 9998, and reading it writes that value to the
            // file.
            Assert.Equal("9998", service.GetConfigSetting(path, "ServerServicePort"));
            Assert.Equal("9998", Value(path, "ServerServicePort"));

            // Matching ignores case and surrounding spaces, so this replaces the port entry and
            // keeps the stored name, while a new name is appended.
            Assert.True(service.SetConfigSetting(path, new ConfigSection { Name = " serverserviceport ", Value = "9000" }));
            Assert.True(service.SetConfigSetting(path, new ConfigSection { Name = "Other", Value = "x" }));
            Assert.Equal("9000", service.GetConfigSetting(path, "SERVERSERVICEPORT "));
            Assert.Equal(new[] { " serverserviceport ", "Other" },
                EnterpriseService.ReadFromXmlFile(path).Sections.Select(s => s.Name));

            // Content that isn't the settings format makes ReadFromXmlFile return null.
            File.WriteAllText(path, "not the settings");
            Assert.Null(EnterpriseService.ReadFromXmlFile(path));
        }

        [Fact]
        public void ApplicationPathIsSavedOnFirstCallAndReadAfter()
        {
            EnterpriseService service = new EnterpriseService();
            string documents = publicFolder + "/Documents";
            string serverSetting = documents + @"\Testing Anywhere Server\Setting.xml";
            string repository = documents + @"\Testing Anywhere Files";

            // The first call saves the default path but doesn't create the folder; InitializeCore
            // creates it.
            Assert.Equal(repository, service.GetApplicationPath());
            Assert.Equal(repository, Value(serverSetting, "ApplicationPath"));
            Assert.False(Directory.Exists(repository));

            new CMSService().InitializeCore();
            Assert.True(Directory.Exists(repository));

            // Once a value is stored, it wins over the default.
            service.SetConfigSetting(serverSetting, new ConfigSection { Name = "ApplicationPath", Value = publicFolder });
            Assert.Equal(publicFolder, service.GetApplicationPath());
        }

        [Fact]
        public void InstallerInstallsTheServiceAsItRuns()
        {
            // The installer is found by its RunInstaller attribute.
            Type installerType = typeof(EnterpriseService).Assembly.GetTypes()
                .Single(t => t.GetCustomAttributes(typeof(System.ComponentModel.RunInstallerAttribute), false).Length > 0);
            ProjectInstaller installer = (ProjectInstaller)Activator.CreateInstance(installerType);

            ServiceInstaller serviceInstaller = installer.Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal(new EnterpriseService().ServiceName, serviceInstaller.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, serviceInstaller.StartType);
            Assert.Equal(ServiceAccount.LocalSystem, installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);
        }
    }
}

/*
 * Runs a WCF service over net.tcp inside a Windows service, and keeps its settings as name/value
 * pairs in small XML files. Main hands an EnterpriseService to the service control manager.
 * OnStart finds the application folder, reads the port from the Setting.xml in that folder, opens
 * the host, stamps the time and initializes the core. GetConfigSetting and SetConfigSetting each
 * load the whole file through ReadFromXmlFile. SetConfigSetting then rewrites the whole file
 * through WriteXmlFile. GetApplicationPath reads a second Setting.xml under a fixed subfolder of a
 * shell folder, so every OnStart and every timestamp write repeats that lookup and may create the
 * folder or file.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceProcess;
using System.Text;
using System.Xml.Serialization;
using TA.TAES.CmsService;

namespace TA.TAES.EnterpriseServiceHost
{
    /// <summary>
    /// Entry point; it only hands one service instance to the service control manager.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
			{
				new EnterpriseService()
			};
            // Blocks while the service control manager drives OnStart and OnStop on the instance.
            ServiceBase.Run(ServicesToRun);
        }
    }

    /// <summary>
    /// Owns the ServiceHost for the service's lifetime and the helpers that read and write
    /// Setting.xml.
    /// </summary>
    public class EnterpriseService : ServiceBase
    {
        /// <summary>
        /// The name of the service.
        /// </summary>
        private const string constServiceName = "TAServerService";

        /// <summary>
        /// The setting for the server service port number.
        /// </summary>
        private const string constServerPortSetting = "ServerServicePort";

        /// <summary>
        /// Setting name that holds the time of the last start or stop, shared by both events.
        /// </summary>
        private const string constServerDateTimeSetting = "ServerServiceDateTime";

        /// <summary>
        /// Full month name, two-digit day, four-digit year, then a 12-hour clock with an AM/PM
        /// designator. It is formatted with the current culture.
        /// </summary>
        private const string constDateTimeformat = "MMMM dd, yyyy hh:mm:ss tt";

        /// <summary>
        /// The default server port number.
        /// </summary>
        private const string constServerPort = "9998";

        /// <summary>
        /// The setting for the application path.
        /// </summary>
        private const string constApplicationPathSetting = "ApplicationPath";

        /// <summary>
        /// The service host.
        /// </summary>
        public ServiceHost ServiceHost;

        /// <summary>
        /// Gets the folder path by using the specified parameters.
        /// </summary>
        /// <param name="hwndOwner">The owner.</param>
        /// <param name="nFolder">The folder id.</param>
        /// <param name="hToken">The token.</param>
        /// <param name="dwFlags">The flagg setting.</param>
        /// <param name="pszPath">The path of the folder.</param>
        [DllImport("shell32.dll", EntryPoint = "SHGetFolderPath")]
        private static extern int SHGetFolderPath(
        IntPtr hwndOwner,
        int nFolder,
        IntPtr hToken,
        uint dwFlags,
        [Out] StringBuilder pszPath);

        /// <summary>
        /// Disposes the designer container only on an explicit dispose. The open ServiceHost is
        /// left to OnStop.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "Service1";
        }

        /// <summary>
        /// Represents an IContainer component.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #endregion

        /// <summary>
        /// Initializes a new instance of the EnterpriseService class.
        /// </summary>
        public EnterpriseService()
        {
            //Set up the service name
            InitializeComponent();
            // Replaces the "Service1" set by InitializeComponent. It must equal the ServiceName
            // given in ProjectInstaller, or the installed service will not match this one.
            ServiceName = constServiceName;
        }

        /// <summary>
        /// Called when the service starts; opens the service host.
        /// </summary>
        /// <param name="args">The arguments.</param>
        protected override void OnStart(string[] args)
        {
            // Closes any host left from an earlier start before a new one replaces it.
            if (ServiceHost != null)
            {
                ServiceHost.Close();
            }

            //Set up the service host with the base address
            string serverPort = GetConfigSetting(GetApplicationPath() + @"\" + "Setting.xml", constServerPortSetting);
            // When the port setting is missing, GetConfigSetting writes the default 9998 into the
            // file and returns it. The host then listens on this machine's name at that port.
            ServiceHost = new ServiceHost(typeof(CMSService), new Uri("net.tcp://" + System.Environment.MachineName + ":" + serverPort));

            // 1 hour 59 minutes, or 7140 seconds, applied to all four binding timeouts below.
            TimeSpan serverTimeout = new TimeSpan(1, 59, 0);
            // Larger than Int32.MaxValue, so it needs a long.
            long maximumSentMessageSize = 4147483648;

            //Set up the binding portocol
            NetTcpBinding netTcpBinding = new NetTcpBinding();
            netTcpBinding.Security.Mode = SecurityMode.None;
            // Streamed transfer does not buffer whole messages, which lets MaxReceivedMessageSize
            // go past the int-sized buffer limit.
            netTcpBinding.TransferMode = TransferMode.Streamed;
            netTcpBinding.MaxReceivedMessageSize = maximumSentMessageSize;

            netTcpBinding.ReceiveTimeout = serverTimeout;
            netTcpBinding.OpenTimeout = serverTimeout;
            netTcpBinding.SendTimeout = serverTimeout;
            netTcpBinding.CloseTimeout = serverTimeout;

            //Add the endpoint and open the connection
            ServiceHost.AddServiceEndpoint(typeof(ICMSService), netTcpBinding, "CMSService");
            // The endpoint opens before InitializeCore runs, so clients can connect while core
            // initialization is still in progress.
            ServiceHost.Open();
            // The start time is written only after Open succeeds, so a failed Open leaves the
            // previous timestamp in place.
            SetServiceStartStopDateTime();

            // If core initialization throws, the host is closed and cleared and the exception is
            // rethrown, so the start fails. The start timestamp has already been written by then.
            try
            {
                //Initialize the core
                new CMSService().InitializeCore();
            }
            catch
            {
                ServiceHost.Close();
                ServiceHost = null;
                throw;
            }
        }

        /// <summary>
        /// Called when the service stops; closes the service host.
        /// </summary>
        protected override void OnStop()
        {
            // A stop with no open host records no timestamp.
            if (ServiceHost != null)
            {
                ServiceHost.Close();
                SetServiceStartStopDateTime();
                ServiceHost = null;
            }
        }

        /// <summary>
        /// Overwrites the single shared timestamp entry, so the file only tells when the service
        /// last started or stopped, not which of the two happened.
        /// </summary>
        private void SetServiceStartStopDateTime()
        {
            ConfigSection newConfigSection = new ConfigSection();
            newConfigSection.Name = constServerDateTimeSetting;
            newConfigSection.Value = DateTime.Now.ToString(constDateTimeformat);
            SetConfigSetting(GetApplicationPath() + @"\" + "Setting.xml", newConfigSection);
        }

        /// <summary>
        /// Reads the object from the XML file.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>The object. <c>Null</c> otherwise</returns>
        public static ConfigSettings ReadFromXmlFile(string path)
        {
            // Returns null for a null path, a missing file, or any read or deserialization error.
            // Callers cannot tell these cases apart.
            TextReader reader = null;
            try
            {
                if ((path == null))
                {
                    return null;
                }
                else
                {
                    if (!System.IO.File.Exists(path))
                    {
                        return null;
                    }

                    XmlSerializer deserializer = new XmlSerializer(typeof(ConfigSettings));

                    reader = new StreamReader(path);

                    return (ConfigSettings)deserializer.Deserialize(reader);
                }
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                // Runs on every exit path, including the early returns, so the file handle is
                // always released.
                if (reader != null) reader.Close();
            }
        }

        /// <summary>
        /// Writes the XML file.
        /// </summary>
        /// <param name="configSettings">The config settings.</param>
        /// <param name="path">The path.</param>
        /// <returns>True of the write was successful; otherwise it returns False.</returns>
        public static bool WriteXmlFile(ConfigSettings configSettings, string path)
        {
            // Returns false for a null path or any serialization or IO error.
            TextWriter writer = null;
            try
            {
                if ((path == null))
                {
                    return false;
                }
                else
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(ConfigSettings));

                    // The StreamWriter creates or truncates the file before serialization. If
                    // Serialize throws, the file is left truncated or partly written and false is
                    // returned.
                    writer = new StreamWriter(path);
                    try
                    {
                        // Grants FullControl on the file to the current user name. Any failure
                        // here is swallowed so the write still goes ahead.
                        FileSecurity fileSecurity = File.GetAccessControl(path);
                        fileSecurity.AddAccessRule(new FileSystemAccessRule(Environment.UserName,
                            FileSystemRights.FullControl, AccessControlType.Allow));
                        File.SetAccessControl(path, fileSecurity);
                    }
                    catch { }

                    serializer.Serialize(writer, configSettings);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (writer != null) writer.Close();
            }
        }

        /// <summary>
        /// Gets the config setting.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="configSectionName">Name of the config section.</param>
        public string GetConfigSetting(string path, string configSectionName)
        {
            // Section names are matched after trimming and lower-casing, and the first match wins.
            // For example, " serverserviceport" finds "ServerServicePort".
            try
            {
                ConfigSection configSection = null;

                ConfigSettings configSettings = ReadFromXmlFile(path);
                if (configSettings != null && configSettings.Sections != null &&
                    configSettings.Sections.Count > 0)
                {
                    foreach (ConfigSection section in configSettings.Sections)
                    {
                        // A section with a null Name throws here, and the catch below turns that
                        // into an empty string.
                        if (section.Name.Trim().ToLower() == configSectionName.Trim().ToLower())
                        {
                            configSection = section;
                            break;
                        }
                    }

                    if ((configSection != null))
                    {
                        return configSection.Value;
                    }
                }

                // Only the port and timestamp settings have defaults; each default is written to
                // the file before it is returned.
                ConfigSection newConfigSection;
                switch (configSectionName)
                {
                    case constServerPortSetting:
                        {
                            newConfigSection = new ConfigSection();
                            newConfigSection.Name = constServerPortSetting;
                            newConfigSection.Value = constServerPort;
                            SetConfigSetting(path, newConfigSection);
                            return constServerPort;
                        }
                    // The stored value and the returned value are formatted from two separate
                    // DateTime.Now calls, so they can differ across a second boundary.
                    case constServerDateTimeSetting:
                        {
                            newConfigSection = new ConfigSection();
                            newConfigSection.Name = constServerDateTimeSetting;
                            newConfigSection.Value = System.DateTime.Now.ToString(constDateTimeformat);
                            SetConfigSetting(path, newConfigSection);
                            return System.DateTime.Now.ToString(constDateTimeformat);
                        }
                }
                // Any other unknown name yields an empty string and nothing is written. Callers
                // also get an empty string on errors, so they cannot tell the two apart.
                return string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Sets the config setting.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="configSection">The config section.</param>
        public bool SetConfigSetting(string path, ConfigSection configSection)
        {

            try
            {
                // A missing file is created with this one section. An existing file is updated in
                // place and rewritten whole.
                ConfigSettings configSettings = ReadFromXmlFile(path);
                // A file that exists but cannot be parsed is left as it is and false is returned,
                // so bad content is never overwritten.
                if (configSettings == null && File.Exists(path)) return false;

                if ((configSettings == null))
                {
                    configSettings = new ConfigSettings();
                    configSettings.Sections = new System.Collections.Generic.List<ConfigSection>();
                    configSettings.Sections.Add(configSection);
                    return WriteXmlFile(configSettings, path);
                }
                else if (configSettings != null && configSettings.Sections != null)
                {
                    // Replaces the first section whose trimmed, lower-cased name matches, keeping
                    // the order of the others. A new name is appended at the end.
                    int index = configSettings.Sections.FindIndex(p => p.Name.Trim().ToLower() == configSection.Name.Trim().ToLower());
                    if (index >= 0)
                    {
                        configSettings.Sections[index] = configSection;
                    }
                    else
                    {
                        configSettings.Sections.Add(configSection);
                    }
                    return WriteXmlFile(configSettings, path);
                }
                // Reached only when the file parsed but Sections is null; nothing is written and
                // true is returned.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the application path.
        /// </summary>
        public string GetApplicationPath()
        {
            // Resolves the folder that holds the service's Setting.xml, using a bootstrap
            // Setting.xml kept under a fixed subfolder of a shell folder.
            string appFolderPath = string.Empty;
            try
            {
                // Shell folder id passed to SHGetFolderPath. Its return code is ignored, so on
                // failure strPath stays empty and the paths built below become relative to the
                // root.
                int csidl = 0x2e;
                StringBuilder strPath = new StringBuilder(500);
                SHGetFolderPath(IntPtr.Zero, csidl, IntPtr.Zero, 0, strPath);
                appFolderPath = strPath.ToString();

                // This bootstrap file is separate from the Setting.xml that OnStart reads in the
                // folder this method returns.
                if (System.IO.File.Exists(appFolderPath + @"\" + "Testing Anywhere Server" + @"\" + "Setting.xml"))
                {
                    string applicationPath = this.GetConfigSetting(appFolderPath + @"\" + "Testing Anywhere Server" + @"\" + "Setting.xml", constApplicationPathSetting);
                    // A stored ApplicationPath wins. An empty result, from a missing entry or an
                    // unreadable file, falls back to the repository folder under the shell folder.
                    appFolderPath = applicationPath != string.Empty ? applicationPath : appFolderPath + @"\" + PRODUCT_REPOSITORY_DIR;
                }
                else
                {
                    // First-run path: create the subfolder, store the default path, then read it
                    // back. If the write fails, GetConfigSetting has no default for this name and
                    // the result is an empty string.
                    System.IO.DirectoryInfo directoryToCreate = new System.IO.DirectoryInfo(appFolderPath + @"\" + "Testing Anywhere Server");
                    if (directoryToCreate.Exists == false)
                    {
                        directoryToCreate.Create();
                    }
                    ConfigSection newConfigSection = new ConfigSection();
                    newConfigSection.Name = constApplicationPathSetting;
                    newConfigSection.Value = appFolderPath + @"\" + PRODUCT_REPOSITORY_DIR;
                    this.SetConfigSetting(appFolderPath + @"\" + "Testing Anywhere Server" + @"\" + "Setting.xml", newConfigSection);

                    appFolderPath = this.GetConfigSetting(appFolderPath + @"\" + "Testing Anywhere Server" + @"\" + "Setting.xml", constApplicationPathSetting);
                }
            }
            catch
            {
                // On any exception, the repository folder name is appended to whatever
                // appFolderPath held at that point. That may still be the bare shell folder or an
                // empty string.
                appFolderPath += @"\" + PRODUCT_REPOSITORY_DIR;
            }
            return appFolderPath;
        }

        /// <summary>
        /// Folder name under the shell folder used as the default application path.
        /// </summary>
        private static string PRODUCT_REPOSITORY_DIR = "Testing Anywhere Files";
    }

    /// <summary>
    /// RunInstaller(true) lets installer tools find this class and register the service.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller process;

        private ServiceInstaller service;

        public ProjectInstaller()
        {
            process = new ServiceProcessInstaller();
            // Under LocalSystem, the account name that WriteXmlFile grants access to is the
            // service's own account.
            process.Account = ServiceAccount.LocalSystem;
            service = new ServiceInstaller();

            // Must equal constServiceName in EnterpriseService.
            service.ServiceName = "TAServerService";
            service.DisplayName = "Testing Anywhere Server Service";
            service.Description = "Provides Testing Anywhere Server functionality";

            // Starts the service automatically when the system boots.
            service.StartType = ServiceStartMode.Automatic;

            Installers.Add(process);
            Installers.Add(service);
        }
    }

    /// <summary>
    /// Root object for XmlSerializer. It relies on the implicit public parameterless constructor
    /// and the read/write Sections property.
    /// </summary>
    public class ConfigSettings
    {
        private System.Collections.Generic.List<ConfigSection> _sections;
        public System.Collections.Generic.List<ConfigSection> Sections
        {
            get { return _sections; }
            set { _sections = value; }
        }
    }

    /// <summary>
    /// One name/value pair. Lookups compare Name after trimming and lower-casing, and Value is
    /// always stored as a string, including the port.
    /// </summary>
    [Serializable]
    public class ConfigSection
    {
        private string _name;
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        private string _value;
        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }
    }
}

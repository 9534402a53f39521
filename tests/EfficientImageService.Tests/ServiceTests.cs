using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using EfficientImage;
using EfficientImageService;
using Xunit;

namespace EfficientImageService.Tests
{
    /// <summary>
    /// Every job of the service, through ServiceMain's own members; each test has its own folder
    /// and its own file event log.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        private readonly string Root = Path.Combine(Path.GetTempPath(), "EfficientImageServiceTests", Guid.NewGuid().ToString());

        public ServiceTests()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Root, "log"));
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        /// <summary>
        /// Writes Settings.xml into Root and gives a service that reads it; the profile is Small,
        /// 100x100, Max unless others are given.
        /// </summary>
        private ServiceMain Service(object Folders, object Profiles = null, bool Debug = false, bool Existing = false, bool SizeInName = false)
        {
            new XElement("Settings", new XElement("DebugMode", Debug), new XElement("ProcessExistingFiles", Existing),
                new XElement("IncludeSizeInFileName", SizeInName), new XElement("Folders", Folders),
                new XElement("Profiles", Profiles ?? Profile("Small", 100, 100, "Max"))).Save(Path.Combine(Root, "Settings.xml"));
            return new ServiceMain { supportfunctions = new SupportFunctions(Root) };
        }

        private XElement Folder(string Name, bool IncludeSubFolders = false, bool DeleteAfterResize = false)
        {
            Directory.CreateDirectory(Path.Combine(Root, Name, "sub"));
            return new XElement("Folder", new XAttribute("Name", Path.Combine(Root, Name)),
                new XAttribute("IncludeSubFolders", IncludeSubFolders), new XAttribute("DeleteAfterResize", DeleteAfterResize));
        }

        private static XElement Profile(string Name, int Width, int Height, string FitMode)
        {
            return new XElement("Profile", new XAttribute("Name", Name), new XAttribute("Width", Width),
                new XAttribute("Height", Height), new XAttribute("FitMode", FitMode));
        }

        private EventLogEntry[] Log(string Message)
        {
            return new EventLog("Application").Entries.Cast<EventLogEntry>().Where(e => e.Message == Message).ToArray();
        }

        /// <summary>
        /// Calls a private or protected member of ServiceMain, as the host does.
        /// </summary>
        private static object Call(ServiceMain Service, string Method, params object[] Args)
        {
            return typeof(ServiceMain).GetMethod(Method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Service, Args);
        }

        private static FieldInfo Field(string Name)
        {
            return typeof(ServiceMain).GetField(Name, BindingFlags.Instance | BindingFlags.NonPublic);
        }

        [Fact]
        public void OnStartRefusesWithoutValidLicenceAndStartsNoWatcher()
        {
            var Service = this.Service(Folder("in"), Debug: true);
            Call(Service, "OnStart", new object[] { new string[0] });

            Assert.Equal(EventLogEntryType.Error, Log("Invalid Authentication Code or Trial Expired").Single().EntryType);
            Assert.Single(Log("Monitored folder count : 1"));
            Assert.Null(Field("startupThread").GetValue(Service));
        }

        [Fact]
        public void SettingsReachFoldersProfilesAndFlags()
        {
            var Settings = Service(new[] { Folder("a", IncludeSubFolders: true), Folder("b", DeleteAfterResize: true) },
                Profile("Big", 800, 600, "Crop"), Existing: true).supportfunctions;

            Assert.Equal(new[] { false, true, false }, new[] { Settings.DebugMode, Settings.ProcessExistingFiles, Settings.IncludeSizeInFileName });
            Assert.Equal(new[] { Path.Combine(Root, "a"), Path.Combine(Root, "b") }, Settings.Folders.Select(f => f.ToString()));
            Assert.Equal(new[] { true, false }, Settings.Folders.Select(f => f.IncludeSubFolders));
            Assert.Equal(new[] { false, true }, Settings.Folders.Select(f => f.DeleteAfterResize));
            var Big = Settings.Profiles.Single();
            Assert.Equal(("Big", 800, 600, Imazen.LightResize.FitMode.Crop), (Big.Name, Big.Width, Big.Height, Big.FitMode));
        }
    }
}

/*
 * Drives the image-resizing service through ServiceMain's own members, calling its private and
 * protected ones by reflection as the host would. Each test instance makes a fresh folder under
 * the temp path, writes Settings.xml there with Service, and hands the service a SupportFunctions
 * that reads it. Test images are drawn with System.Drawing, and outputs are checked by size,
 * format and pixel colour. Event log entries go to a local store under the same folder, where Log
 * searches them by message text.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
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
        /// <summary>
        /// A new GUID per instance keeps each test's settings, images and log apart, since xUnit
        /// builds a new instance for every test.
        /// </summary>
        private readonly string Root = Path.Combine(Path.GetTempPath(), "EfficientImageServiceTests", Guid.NewGuid().ToString());

        public ServiceTests()
        {
            Directory.CreateDirectory(Root);
            // Mono's EventLog reads this variable to keep entries in files under the given path,
            // so what Log reads comes from this folder.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Root, "log"));
        }

        public void Dispose()
        {
            // An IOException, such as a file still held open, is swallowed so that cleanup never
            // fails a test.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        /// <summary>
        /// Writes Settings.xml into Root and gives a service that reads it; the profile is Small,
        /// 100x100, Max unless others are given.
        /// </summary>
        private ServiceMain Service(object Folders, object Profiles = null, bool Debug = false, bool Existing = false, bool SizeInName = false)
        {
            // Bools are written as "true" or "false", which the bool casts in SupportFunctions
            // parse back. Folders may be one element or an array, because XElement flattens
            // enumerable content.
            new XElement("Settings", new XElement("DebugMode", Debug), new XElement("ProcessExistingFiles", Existing),
                new XElement("IncludeSizeInFileName", SizeInName), new XElement("Folders", Folders),
                new XElement("Profiles", Profiles ?? Profile("Small", 100, 100, "Max"))).Save(Path.Combine(Root, "Settings.xml"));
            // Settings are read once, here, so anything that changes Settings.xml must come before
            // this call.
            return new ServiceMain { supportfunctions = new SupportFunctions(Root) };
        }

        private XElement Folder(string Name, bool IncludeSubFolders = false, bool DeleteAfterResize = false)
        {
            // The "sub" child always exists, so subfolder and watcher tests can drop files into it
            // at once; Name holds the full path, which is what Folder.ToString gives back.
            Directory.CreateDirectory(Path.Combine(Root, Name, "sub"));
            return new XElement("Folder", new XAttribute("Name", Path.Combine(Root, Name)),
                new XAttribute("IncludeSubFolders", IncludeSubFolders), new XAttribute("DeleteAfterResize", DeleteAfterResize));
        }

        private static XElement Profile(string Name, int Width, int Height, string FitMode)
        {
            return new XElement("Profile", new XAttribute("Name", Name), new XAttribute("Width", Width),
                new XAttribute("Height", Height), new XAttribute("FitMode", FitMode));
        }

        /// <summary>
        /// Draws a red image whose left quarter is blue.
        /// </summary>
        private string MakeImage(string Name, int Width = 400, int Height = 300)
        {
            string FilePath = Path.Combine(Root, Name);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            using (var Img = new Bitmap(Width, Height))
            using (var G = Graphics.FromImage(Img))
            {
                G.Clear(Color.Red);
                // For the default 400x300 image the blue band covers x from 0 to 99, which the
                // fit-mode test uses to tell Crop from Stretch.
                G.FillRectangle(Brushes.Blue, 0, 0, Width / 4, Height);
                Img.Save(FilePath, Name.EndsWith(".png") ? ImageFormat.Png : ImageFormat.Jpeg);
            }
            return FilePath;
        }

        /// <summary>
        /// The size of a finished output image, or Size.Empty when there is none (yet).
        /// </summary>
        private Size Output(string Name)
        {
            try
            {
                // FromFile throws while the file is missing or half written, which gives
                // Size.Empty; disposing at once releases the file again.
                using (var Img = Image.FromFile(Path.Combine(Root, Name))) { return Img.Size; }
            }
            catch (Exception) { return Size.Empty; }
        }

        /// <summary>
        /// Polls for an output image for at most ten seconds.
        /// </summary>
        private Size WaitFor(string Name)
        {
            // At most 100 waits of 100 ms each, which makes the ten seconds; the loop stops as
            // soon as an image can be read.
            for (int i = 0; i < 100 && Output(Name).IsEmpty; i++) { Thread.Sleep(100); }
            return Output(Name);
        }

        private EventLogEntry[] Log(string Message)
        {
            // Only an exact match on the whole message counts, so Single in a test asserts exactly
            // one such entry.
            return new EventLog("Application").Entries.Cast<EventLogEntry>().Where(e => e.Message == Message).ToArray();
        }

        /// <summary>
        /// Calls a private or protected member of ServiceMain, as the host does.
        /// </summary>
        private static object Call(ServiceMain Service, string Method, params object[] Args)
        {
            // Invoke wraps anything the method throws in a TargetInvocationException.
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
            // The args array is wrapped in object[] because a bare string[] would itself become
            // Args and OnStart would be called with no argument.
            Call(Service, "OnStart", new object[] { new string[0] });

            Assert.Equal(EventLogEntryType.Error, Log("Invalid Authentication Code or Trial Expired").Single().EntryType);
            Assert.Single(Log("Monitored folder count : 1"));
            // startupThread staying null shows that the refused licence stopped the start before
            // any watching began.
            Assert.Null(Field("startupThread").GetValue(Service));
        }

        [Fact]
        public void SettingsReachFoldersProfilesAndFlags()
        {
            var Settings = Service(new[] { Folder("a", IncludeSubFolders: true), Folder("b", DeleteAfterResize: true) },
                Profile("Big", 800, 600, "Crop"), Existing: true).supportfunctions;

            // The flags come back just as Service wrote them: Debug and SizeInName default to
            // false, and Existing is true.
            Assert.Equal(new[] { false, true, false }, new[] { Settings.DebugMode, Settings.ProcessExistingFiles, Settings.IncludeSizeInFileName });
            Assert.Equal(new[] { Path.Combine(Root, "a"), Path.Combine(Root, "b") }, Settings.Folders.Select(f => f.ToString()));
            Assert.Equal(new[] { true, false }, Settings.Folders.Select(f => f.IncludeSubFolders));
            Assert.Equal(new[] { false, true }, Settings.Folders.Select(f => f.DeleteAfterResize));
            var Big = Settings.Profiles.Single();
            // "Crop" reaches FitMode.Crop through Enum.Parse, so the attribute must spell a member
            // name exactly.
            Assert.Equal(("Big", 800, 600, Imazen.LightResize.FitMode.Crop), (Big.Name, Big.Width, Big.Height, Big.FitMode));
        }

        [Fact]
        public void ResizeThreadResizesLargeImagesForEveryProfileAndLeavesTheRest()
        {
            var Service = this.Service(Folder("in"), new[] { Profile("Small", 100, 100, "Max"), Profile("Tiny", 50, 50, "Max") });
            File.WriteAllText(Path.Combine(Root, "in", "notes.txt"), "not an image");
            foreach (string File in new[] { MakeImage("in/a.png"), MakeImage("in/b.jpg"), MakeImage("in/c.png", 80, 60), Path.Combine(Root, "in", "notes.txt"), MakeImage("in/Small/d.png") })
            {
                Service.ResizeThread(File);
            }

            // Max scales by min(100/400, 100/300) = 0.25, giving 100x75; Tiny uses 0.125, and 300
            // x 0.125 = 37.5, which Math.Round sends to the even 38.
            Assert.Equal(new Size(100, 75), Output("in/Small/a.png"));
            Assert.Equal(new Size(50, 38), Output("in/Tiny/a.png"));
            using (var Jpeg = Image.FromFile(Path.Combine(Root, "in/Small/b.jpg"))) { Assert.Equal(ImageFormat.Jpeg, Jpeg.RawFormat); }
            // c.png is 80x60: Tiny scales it by 0.625 to 50x37.5, rounded to 38, while the test
            // expects no Small copy because the image already fits 100x100.
            Assert.Equal(new Size(50, 38), Output("in/Tiny/c.png"));
            Assert.False(File.Exists(Path.Combine(Root, "in/Small/c.png")));
            Assert.False(File.Exists(Path.Combine(Root, "in/Small/notes.txt")));
            // d.png already lies in a profile folder, and the test expects it not to be resized
            // again into Small/Small.
            Assert.False(Directory.Exists(Path.Combine(Root, "in/Small/Small")));
            Assert.True(File.Exists(Path.Combine(Root, "in/a.png")));
        }

        [Fact]
        public void ResizeThreadNamesBySizeAndDeletesTheOriginalWhenItsFolderSaysSo()
        {
            var Service = this.Service(new[] { Folder("in", DeleteAfterResize: true), Folder("inbox") }, SizeInName: true);
            foreach (string File in new[] { MakeImage("in/a.png"), MakeImage("in/small.png", 80, 60), MakeImage("inbox/b.png") })
            {
                Service.ResizeThread(File);
            }

            // The suffix is the profile's box, 100x100, not the 100x75 the image actually gets.
            Assert.Equal(new Size(100, 75), Output("in/Small/a_100x100.png"));
            Assert.False(File.Exists(Path.Combine(Root, "in/a.png")));
            // An image that no profile resized, and one in a folder whose name only starts like
            // "in", are kept.
            Assert.True(File.Exists(Path.Combine(Root, "in/small.png")));
            Assert.True(File.Exists(Path.Combine(Root, "inbox/b.png")));
        }

        [Fact]
        public void FitModesPadCropAndStretchFillTheWholeBox()
        {
            // Each profile is named after its mode, so the outputs land in the Pad, Crop and
            // Stretch folders.
            var Service = this.Service(Folder("in"), new[] { "Pad", "Crop", "Stretch" }.Select(Mode => Profile(Mode, 100, 100, Mode)));
            Service.ResizeThread(MakeImage("in/a.png"));

            using (var Pad = new Bitmap(Path.Combine(Root, "in/Pad/a.png")))
            using (var Crop = new Bitmap(Path.Combine(Root, "in/Crop/a.png")))
            using (var Stretch = new Bitmap(Path.Combine(Root, "in/Stretch/a.png")))
            {
                Assert.All(new[] { Pad, Crop, Stretch }, b => Assert.Equal(new Size(100, 100), b.Size));
                // Pad leaves a border above the image; Crop cuts away half of the blue quarter that
                // Stretch keeps whole.
                Assert.Equal(Color.White.ToArgb(), Pad.GetPixel(50, 5).ToArgb());
                // Crop scales by max(0.25, 0.333), giving 133x100 drawn from x = -16, so the
                // 33-pixel blue band ends near x = 17 and x = 20 is red; Stretch makes the band 25
                // pixels wide, so x = 20 is still blue.
                Assert.True(Crop.GetPixel(20, 50).R > 200 && Crop.GetPixel(20, 50).B < 50);
                Assert.True(Stretch.GetPixel(20, 50).B > 200 && Stretch.GetPixel(20, 50).R < 50);
            }
        }

        [Fact]
        public void ProcessExistingFilesWalksSubfoldersButNotProfileFolders()
        {
            var Service = this.Service(Folder("in"));
            MakeImage("in/a.png");
            MakeImage("in/sub/b.png");
            MakeImage("in/sub/Small/c.png");
            // Outputs are polled with WaitFor rather than read at once.
            Service.ProcessExistingFiles(Path.Combine(Root, "in"));

            Assert.Equal(new Size(100, 75), WaitFor("in/Small/a.png"));
            Assert.Equal(new Size(100, 75), WaitFor("in/sub/Small/b.png"));
            Assert.False(Directory.Exists(Path.Combine(Root, "in/sub/Small/Small")));
        }

        [Fact]
        public void WatcherResizesNewFilesUntilOnStop()
        {
            var Service = this.Service(new[] { Folder("flat"), Folder("deep", IncludeSubFolders: true) });
            // The private Active flag is set by hand before StartupThread runs on its own thread,
            // since OnStart would be refused by the licence check.
            Field("Active").SetValue(Service, true);
            var Startup = new Thread(() => Call(Service, "StartupThread"));
            Startup.Start();
            Thread.Sleep(500);
            // Collecting garbage before any file appears checks that the watchers stay alive when
            // no test code holds them.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            MakeImage("flat/sub/a.png");
            MakeImage("deep/sub/b.png");
            MakeImage("flat/c.png");
            Assert.Equal(new Size(100, 75), WaitFor("flat/Small/c.png"));
            Assert.Equal(new Size(100, 75), WaitFor("deep/sub/Small/b.png"));
            // flat does not include subfolders, so its sub/a.png is left alone while
            // deep/sub/b.png is resized.
            Assert.False(File.Exists(Path.Combine(Root, "flat/sub/Small/a.png")));

            Call(Service, "OnStop");
            // OnStop must end StartupThread; a Join that times out after five seconds fails the
            // test.
            Assert.True(Startup.Join(5000));
        }

        [Fact]
        public void InstallerRegistersTheServiceAsLocalSystemStartingAutomatically()
        {
            var Installers = new ProjectInstaller().Installers;

            // The installers are expected in this order: the process installer first, then the
            // service installer.
            Assert.Equal(ServiceAccount.LocalSystem, Assert.IsType<ServiceProcessInstaller>(Installers[0]).Account);
            var Installer = Assert.IsType<ServiceInstaller>(Installers[1]);
            // The name is taken from a new ServiceMain, so both sides must agree on the name the
            // service registers.
            Assert.Equal(new ServiceMain().ServiceName, Installer.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, Installer.StartType);
        }

        [Fact]
        public void DebugLogWritesOnlyInDebugModeAndErrorLogAlways()
        {
            SupportFunctions.DebugLog("quiet", false);
            SupportFunctions.DebugLog("loud", true);
            SupportFunctions.ErrorLog("failed");

            // With the flag false, DebugLog writes nothing, so no entry at all carries this
            // message.
            Assert.Empty(Log("quiet"));
            Assert.Equal(EventLogEntryType.Information, Log("loud").Single().EntryType);
            Assert.Equal(EventLogEntryType.Error, Log("failed").Single().EntryType);
        }
    }
}

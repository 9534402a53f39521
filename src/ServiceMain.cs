using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.ServiceProcess;
using System.Drawing;
using Imazen.LightResize;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Diagnostics;
using EfficientImage;

namespace EfficientImageService
{
    /// <summary>
    /// Watches every configured folder and resizes new PNG or JPEG files into one subfolder per
    /// profile, while the licence check passes.
    /// </summary>
    public class ServiceMain : System.ServiceProcess.ServiceBase
    {
        public EfficientImage.SupportFunctions supportfunctions = new EfficientImage.SupportFunctions(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// 'True' if the service is still active
        /// </summary>
        private Boolean Active;
        /// <summary>
        /// Threads
        /// </summary>
        private Thread startupThread;

        private System.ComponentModel.IContainer components = null;

        public ServiceMain()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            //Create the event source - add it to the event log
            try
            {
                // Creating an event source needs administrative rights, so any failure here is
                // swallowed and startup continues.
                if (!EventLog.SourceExists("EfficientImageService"))
                {
                    EventLog.CreateEventSource("EfficientImageService", "Application");
                }
            }
            catch { }

            try
            {
                SupportFunctions.DebugLog("OnStart", supportfunctions.DebugMode);
                SupportFunctions.DebugLog("Monitored folder count : " + supportfunctions.Folders.Count, supportfunctions.DebugMode);
                SupportFunctions.DebugLog("Profile count : " + supportfunctions.Profiles.Count, supportfunctions.DebugMode);

                // Check the authentication code
                string Msg = "";
                // The watcher thread is started only when authentication succeeds; otherwise the
                // service logs the reason and stops itself.
                if (supportfunctions.CheckAuthentication(ref Msg, true))
                {
                    //Set service mode to active
                    Active = true;
                    //Start the Startup Thread
                    startupThread = new Thread(new ThreadStart(StartupThread));
                    // As a background thread it cannot keep the process alive once the service
                    // stops.
                    startupThread.IsBackground = true;
                    startupThread.Start();
                }
                else
                {
                    SupportFunctions.ErrorLog("Invalid Authentication Code or Trial Expired");
                    Stop();
                }
            }
            catch (Exception ex)
            {
                SupportFunctions.ErrorLog("Service:OnStart : " + ex.Message);
            }
        }

        /// <summary>
        /// Stop this service.
        /// </summary>
        protected override void OnStop()
        {
            // Clearing Active ends the polling loop in StartupThread within about one second.
            try
            {
                // Mark service as inactive
                Active = false;
            }
            catch (Exception ex)
            {
                SupportFunctions.ErrorLog("Service:OnStop : " + ex.Message);
            }
        }


        /// <summary>
        /// Thread for starting up service
        /// </summary>
        private void StartupThread()
        {
            try
            {
                SupportFunctions.DebugLog("In Startup Thread", supportfunctions.DebugMode);
                var Watchers = new List<FileSystemWatcher>();

                foreach(Folder FolderToMonitor in supportfunctions.Folders)
                {
                    SupportFunctions.DebugLog("Creating watcher for folder " + FolderToMonitor, supportfunctions.DebugMode);

                    // Each watcher is kept in Watchers and disposed once the service stops.
                    var w = new FileSystemWatcher(FolderToMonitor.Name);
                    Watchers.Add(w);
                    //Watch for all file and directory name changes, changes to lastwrite timestamps and changes to lastaccess timestamps
                    w.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.LastAccess | NotifyFilters.CreationTime;
                    w.IncludeSubdirectories = FolderToMonitor.IncludeSubFolders;
                    w.Filter = "*.*";
                    // Only Created is handled, so files renamed or moved into a folder are not
                    // resized.
                    w.Created += OnNewFileAdded; //We only need to know created events.
                    w.EnableRaisingEvents = true; //Start watching.

                    // Existing files are queued only after the watcher is enabled, so a file
                    // arriving in between may be processed twice.
                    if (supportfunctions.ProcessExistingFiles)
                    {
                        ProcessExistingFiles(FolderToMonitor.Name);
                    }

                }

                // Keeps the thread alive until OnStop clears Active.
                while (Active == true) { Thread.Sleep(1000); }
                foreach (var Watcher in Watchers) { Watcher.Dispose(); }
                SupportFunctions.DebugLog("No longer active", supportfunctions.DebugMode);
            }
            catch (Exception ex)
            {
                SupportFunctions.ErrorLog("Service:StartupThread : " + ex.Message);
            }
        }

        /// <summary>
        /// Walks a folder tree and starts one resize thread per file, skipping any folder whose
        /// last path segment matches a profile name, because that holds resized output.
        /// </summary>
        public void ProcessExistingFiles(string Folder)
        {
            try
            {
                Boolean IsResized = false;
                // A trailing separator leaves an empty last segment, so a path like "C:\in\" never
                // matches a profile name.
                String CurrentFolderName = Folder.Split(Path.DirectorySeparatorChar).Last();

                foreach (Profile ResizeProfile in supportfunctions.Profiles)
                {
                    if (CurrentFolderName.Equals(ResizeProfile.Name, StringComparison.InvariantCultureIgnoreCase))
                    {
                        IsResized = true;
                    }
                }

                if (!IsResized)
                {
                    // One thread per file with no limit, so a large folder starts many threads at
                    // once.
                    String[] Files = Directory.GetFiles(Folder);

                    foreach (string NewFile in Files)
                    {
                        var ResizeThread = new Thread(new ParameterizedThreadStart(this.ResizeThread));
                        ResizeThread.IsBackground = true;
                        ResizeThread.Start(NewFile);
                    }

                    String[] Folders = Directory.GetDirectories(Folder);

                    foreach (string NewFolder in Folders)
                    {
                        ProcessExistingFiles(NewFolder);
                    }

                }

            }
            catch (Exception ex)
            {
                SupportFunctions.ErrorLog("ProcessExistingFiles : " + ex.Message + Environment.NewLine + "Folder : " + Folder);
            }
        }

        /// <summary>
        /// Each created file is handed to its own background thread so the watcher callback returns
        /// quickly.
        /// </summary>
        public void OnNewFileAdded(Object source, FileSystemEventArgs e)
        {
            try
            {
                SupportFunctions.DebugLog("New file added " + e.FullPath, supportfunctions.DebugMode);

                var ResizeThread = new Thread(new ParameterizedThreadStart(this.ResizeThread));
                ResizeThread.IsBackground = true;
                ResizeThread.Start(e.FullPath);
            }
            catch (Exception ex)
            {
                SupportFunctions.ErrorLog("NewFileAdded : " + ex.Message);
            }
        }



        /// <summary>
        /// Resizes a new image file for every profile
        /// </summary>
        public void ResizeThread(object NewFile)
        {
            try
            {
                //Do work
                SupportFunctions.DebugLog("ResizeThread : Start", supportfunctions.DebugMode);
                string File = (string)NewFile;

                String FileName = Path.GetFileNameWithoutExtension(File);
                String Folder = Path.GetDirectoryName(File);
                string Ext = System.IO.Path.GetExtension(File);

                // Files in a folder named after a profile are output from an earlier resize;
                // skipping them stops the service from resizing its own results.
                String CurrentFolderName = Folder.Split(Path.DirectorySeparatorChar).Last();

                Boolean IsResized = false;
                // Set once a profile has written a resized copy.
                Boolean CopyMade = false;
                // Check if the file has already been resized.
                foreach (Profile ResizeProfile in supportfunctions.Profiles)
                {
                    if (CurrentFolderName.Equals(ResizeProfile.Name, StringComparison.InvariantCultureIgnoreCase))
                    {
                        IsResized = true;
                    }
                }

                if (IsResized == false)
                {
                    // Check extension of file - is it supported
                    // PNG, JPG, JPEG
                    if ((Ext.IndexOf("png", StringComparison.InvariantCultureIgnoreCase) > 0) ||
                        (Ext.IndexOf("jpg", StringComparison.InvariantCultureIgnoreCase) > 0) ||
                        (Ext.IndexOf("jpeg", StringComparison.InvariantCultureIgnoreCase) > 0))
                    {
                        // Wait while file is locked
                        while (IsFileLocked(File)) { Thread.Sleep(100); }

                        SupportFunctions.DebugLog("ResizeThread : File not locked", supportfunctions.DebugMode);

                        foreach (Profile ResizeProfile in supportfunctions.Profiles)
                        {
                            SupportFunctions.DebugLog("ResizeThread : checking profile " + ResizeProfile.Name, supportfunctions.DebugMode);

                            // 1. Open the file as an image
                            using (Image img = Image.FromFile(File))
                            {
                                // 2. Test if the image needs to be resized:
                                if ((img.Height > ResizeProfile.Height) || (img.Width > ResizeProfile.Width))
                                {
                                    SupportFunctions.DebugLog("ResizeThread : Image larger - resizing", supportfunctions.DebugMode);

                                    // Resize image
                                    var job = new ResizeJob() { Width = ResizeProfile.Width, Height = ResizeProfile.Height, Mode = ResizeProfile.FitMode };
                                    String DestPath = Path.Combine(Folder, ResizeProfile.Name);

                                    if (supportfunctions.IncludeSizeInFileName)
                                    {
                                        // With sizes in the name, "photo.jpg" under an 800x600
                                        // profile becomes "photo_800x600.jpg".
                                        DestPath = Path.Combine(DestPath, FileName + "_" + ResizeProfile.Width + "x" + ResizeProfile.Height + Ext);
                                    }
                                    else
                                    {
                                        DestPath = Path.Combine(DestPath, FileName + Ext);
                                    }

                                    SupportFunctions.DebugLog("Calling build : NewFile " + File + " DestPath " + DestPath, supportfunctions.DebugMode);
                                    job.Build(File, DestPath, JobOptions.PreserveTargetExtension);
                                    CopyMade = true;
                                }
                                else
                                {
                                    SupportFunctions.DebugLog("ResizeThread : Image smaller - not resizing", supportfunctions.DebugMode);
                                }
                            }
                        }

                        // Once all profiles have run and at least one made a copy, the original is
                        // deleted for every configured folder that holds the file's folder (itself
                        // or a parent, not a sibling whose name only starts the same way) and has
                        // DeleteAfterResize set.
                        foreach (EfficientImage.Folder FolderData in supportfunctions.Folders)
                        {
                            if ((Folder + Path.DirectorySeparatorChar).StartsWith(FolderData.Name.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.InvariantCultureIgnoreCase))
                            {
                                if (FolderData.DeleteAfterResize && CopyMade)
                                {
                                    System.IO.File.Delete(File);
                                }
                            }
                        }
                    }
                }
                        
            }
            catch (Exception ex)
            {
                SupportFunctions.ErrorLog("ResizeThread: " + ex.Message);
            }
        }

        /// <summary>
        /// Treats a file as locked when it cannot be opened exclusively or is still empty, so a
        /// zero-length file keeps the caller waiting; a missing file is not locked.
        /// </summary>
        private bool IsFileLocked(string FileToCheck)
        {
            try
            {
                using (FileStream stream = File.Open(FileToCheck, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    if (stream.Length > 0)
                    {
                        return false;
                    }
                    return true;
                }
            }
            catch (IOException ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException)
            {
                // A file that is gone is not locked; opening it then fails and ends the thread
                return false;
            }
            catch (IOException)
            {
                // File is locked
                return true;
            }
        }


        #region ServiceCode
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "EfficientImageService";
        }

        #endregion
    }
}//end namespace

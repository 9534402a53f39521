using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Imazen.LightResize;

namespace EfficientImage
{
    /// <summary>
    /// The service's settings, read from Settings.xml, with the licence check and the event log.
    /// </summary>
    public class SupportFunctions
    {
        public bool DebugMode;
        public bool ProcessExistingFiles;
        public bool IncludeSizeInFileName;
        public List<Folder> Folders = new List<Folder>();
        public List<Profile> Profiles = new List<Profile>();

        /// <summary>
        /// Reads BaseDirectory/Settings.xml.
        /// </summary>
        public SupportFunctions(string BaseDirectory)
        {
            try
            {
                XElement Settings = XDocument.Load(Path.Combine(BaseDirectory, "Settings.xml")).Root;
                DebugMode = (bool)Settings.Element("DebugMode");
                ProcessExistingFiles = (bool)Settings.Element("ProcessExistingFiles");
                IncludeSizeInFileName = (bool)Settings.Element("IncludeSizeInFileName");
                Folders = Settings.Element("Folders").Elements("Folder").Select(f => new Folder
                {
                    Name = (string)f.Attribute("Name"),
                    IncludeSubFolders = (bool)f.Attribute("IncludeSubFolders"),
                    DeleteAfterResize = (bool)f.Attribute("DeleteAfterResize")
                }).ToList();
                Profiles = Settings.Element("Profiles").Elements("Profile").Select(p => new Profile
                {
                    Name = (string)p.Attribute("Name"),
                    Width = (int)p.Attribute("Width"),
                    Height = (int)p.Attribute("Height"),
                    FitMode = (FitMode)Enum.Parse(typeof(FitMode), (string)p.Attribute("FitMode"))
                }).ToList();
            }
            catch (Exception ex)
            {
                ErrorLog("SupportFunctions : " + ex.Message);
            }
        }

        /// <summary>
        /// The licence check. No authentication code can be checked here, so it always refuses and
        /// says why in Msg.
        /// </summary>
        public bool CheckAuthentication(ref string Msg, bool OnStart)
        {
            Msg = "No valid authentication code";
            return false;
        }

        /// <summary>
        /// Writes an information entry, only in debug mode.
        /// </summary>
        public static void DebugLog(string Message, bool DebugMode)
        {
            if (DebugMode)
            {
                EventLog.WriteEntry("EfficientImageService", Message, EventLogEntryType.Information);
            }
        }

        /// <summary>
        /// Writes an error entry.
        /// </summary>
        public static void ErrorLog(string Message)
        {
            EventLog.WriteEntry("EfficientImageService", Message, EventLogEntryType.Error);
        }
    }
}

namespace EfficientImage
{
    /// <summary>
    /// A monitored folder from Settings.xml.
    /// </summary>
    public class Folder
    {
        public string Name { get; set; }
        public bool IncludeSubFolders { get; set; }
        public bool DeleteAfterResize { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}

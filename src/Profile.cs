using Imazen.LightResize;

namespace EfficientImage
{
    /// <summary>
    /// A size profile from Settings.xml; resized images go to a subfolder named after it.
    /// </summary>
    public class Profile
    {
        public string Name { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public FitMode FitMode { get; set; }
    }
}

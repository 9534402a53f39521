// Stand-in for the NuGet package Imazen.LightResize, which no registry here serves: only the
// members that EfficientImageService calls, resizing for real with System.Drawing.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Imazen.LightResize
{
    /// <summary>
    /// How an image is fitted into the Width x Height box.
    /// </summary>
    public enum FitMode
    {
        /// <summary>Fit inside the box, keeping the aspect ratio.</summary>
        Max,
        /// <summary>As Max, padded to the whole box.</summary>
        Pad,
        /// <summary>Fill the whole box, cropping the overflow.</summary>
        Crop,
        /// <summary>Fill the whole box, ignoring the aspect ratio.</summary>
        Stretch
    }

    [Flags]
    public enum JobOptions
    {
        /// <summary>Save under the destination path as given, extension included.</summary>
        PreserveTargetExtension = 1
    }

    /// <summary>
    /// Resizes one image file into another.
    /// </summary>
    public class ResizeJob
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public FitMode Mode { get; set; }

        /// <summary>
        /// Resizes Source into Dest, creating Dest's folder, saved as PNG or JPEG by Dest's extension.
        /// </summary>
        public void Build(string Source, string Dest, JobOptions Options)
        {
            using (Image Img = Image.FromFile(Source))
            {
                double ScaleX = (double)Width / Img.Width, ScaleY = (double)Height / Img.Height;
                double Scale = Mode == FitMode.Crop ? Math.Max(ScaleX, ScaleY) : Math.Min(ScaleX, ScaleY);
                int DrawWidth = (int)Math.Round(Img.Width * Scale), DrawHeight = (int)Math.Round(Img.Height * Scale);
                if (Mode == FitMode.Stretch)
                {
                    DrawWidth = Width;
                    DrawHeight = Height;
                }
                // Max gives the scaled image itself; the other modes give the whole box.
                int BoxWidth = Mode == FitMode.Max ? DrawWidth : Width, BoxHeight = Mode == FitMode.Max ? DrawHeight : Height;

                using (Bitmap Result = new Bitmap(BoxWidth, BoxHeight))
                using (Graphics G = Graphics.FromImage(Result))
                {
                    G.Clear(Color.White);
                    G.DrawImage(Img, (BoxWidth - DrawWidth) / 2, (BoxHeight - DrawHeight) / 2, DrawWidth, DrawHeight);
                    Directory.CreateDirectory(Path.GetDirectoryName(Dest));
                    bool IsPng = Path.GetExtension(Dest).Equals(".png", StringComparison.OrdinalIgnoreCase);
                    Result.Save(Dest, IsPng ? ImageFormat.Png : ImageFormat.Jpeg);
                }
            }
        }
    }
}

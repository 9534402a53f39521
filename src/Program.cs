using System.ServiceProcess;
using EfficientImage;
using Imazen.LightResize;
using System.Drawing.Imaging;

namespace EfficientImageService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // The Service Control Manager hosts each service in this array; Run blocks until all
            // of them have stopped.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new ServiceMain()
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Windows.Forms;
using log4net;
using log4net.Config;

namespace PresenceService
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Makes relative paths such as "./settings.xml" resolve next to the executable, since
            // a Windows service starts in the system directory.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            log4net.GlobalContext.Properties["BuildNumber"] = typeof(Program).Assembly.GetName().Version;
            log4net.GlobalContext.Properties["ServerTimeZone"] = $"{TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow)}{Environment.NewLine}";
            XmlConfigurator.Configure();
            // The platform is started and waited on before settings load or any mode is chosen.
            LyncConnection.StartPlatform().Wait();

            XmlConfigurationManager.Initialize("./settings.xml");

            // "--config" opens the settings window instead of running the service.
            if (args.FirstOrDefault() == "--config")
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new ConfigForm());
                return;
            }

            // Runs under the service control manager when not interactive. Otherwise it runs as a
            // console app until Enter is pressed.
            if (!Environment.UserInteractive)
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[]
                {
                    new PresenceService()
                };
                ServiceBase.Run(ServicesToRun);
                return;
            }
            var service = new PresenceService();
            service.Start();

            Console.WriteLine("Press enter to terminate...");
            Console.ReadLine();
            Console.WriteLine("Terminating");
            service.End();
            Console.WriteLine("Terminated, press enter to exit");
            Environment.Exit(0);
        }
    }
}

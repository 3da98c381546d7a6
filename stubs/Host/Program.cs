// Stand-in for the touch-screen desktop host that loads the smartlet. It installs the smartlet's
// files into the host's smartlet folder, loads ExternalWeatherLibrary.dll, creates its
// [ExtensionsEntry] class and drives it from typed commands: active, inactive, refresh, quit.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Hp.TouchSmart.SmartletShared;

namespace Host
{
    class Controller : IControllerExtension
    {
        public void ExecuteCmd(string cmd, object[] args)
        {
            Console.WriteLine(cmd + " " + string.Join(" ", args));
        }
    }

    class Setting : ISmartletSetting
    {
        public string ResFile { get; set; }
    }

    static class Program
    {
        static void Main()
        {
            string output = AppDomain.CurrentDomain.BaseDirectory;
            string installed = Path.Combine(TsUtility.SmartletPath(), "Weather");
            string dataFile = Path.Combine(installed, "weather.xml");
            if (!File.Exists(dataFile))
            {
                Directory.CreateDirectory(installed);
                foreach (string name in new[] { "Resources.xaml", "weather.xml" })
                    File.Copy(Path.Combine(output, "Weather", name), Path.Combine(installed, name));
            }

            Assembly library = Assembly.LoadFrom(Path.Combine(output, "ExternalWeatherLibrary.dll"));
            Type entry = library.GetExportedTypes().First(t =>
                t.IsDefined(typeof(ExtensionsEntryAttribute), false) && typeof(IExternalLibrary).IsAssignableFrom(t));
            IExternalLibrary smartlet = (IExternalLibrary)Activator.CreateInstance(entry);
            smartlet.Register(new Controller(), new Setting { ResFile = Path.Combine(installed, "Resources.xaml") });
            Console.WriteLine(File.ReadAllText(dataFile));

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                switch (line.Trim())
                {
                    case "active":
                        smartlet.IsActive = true;
                        break;
                    case "inactive":
                        smartlet.IsActive = false;
                        break;
                    case "refresh":
                        object cmdArgs = "refresh";
                        smartlet.Execute(ref cmdArgs);
                        Console.WriteLine(File.ReadAllText(dataFile));
                        break;
                    default:
                        Console.WriteLine("commands: active, inactive, refresh, quit");
                        break;
                }
            }
            smartlet.Unregister();
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace EasyFolder.Tests
{
	// A service folder as it is installed: the service's build output, with its config (App.config), made the current
	// folder, where AppConfig.LoadConfig looks for the service.
	public class ServiceFolder : IDisposable
	{
		public readonly string Dir = Platform.TempDir();
		private readonly string _previous = Environment.CurrentDirectory;

		public ServiceFolder(params string[] settings)
		{
			foreach (string file in Directory.GetFiles(Path.Combine(Platform.Root, "AlraNia.EasyfolderService", "bin", "Debug", "net48")))
				File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
			Config(settings);
			// The current folder is switched only after the copy and the config are done, because
			// AppConfig.LoadConfig reads from here.
			Environment.CurrentDirectory = Dir;
		}

		// Sets these appSettings (key, value pairs) in the service's config.
		public void Config(params string[] settings)
		{
			string file = Path.Combine(Dir, "EasyfolderService.exe.config");
			XDocument config = XDocument.Load(file);
			for (int i = 0; i < settings.Length; i += 2)
				config.Descendants("add").First(a => (string)a.Attribute("key") == settings[i]).SetAttributeValue("value", settings[i + 1]);
			config.Save(file);
		}

		public void Dispose()
		{
			Environment.CurrentDirectory = _previous;
		}
	}
}

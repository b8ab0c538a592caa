using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace EasyFolder.Tests
{
	// A service folder as it is installed: EasyfolderService.exe and its config (App.config, with the values given
	// as key, value pairs), made the current folder, where AppConfig.LoadConfig looks for the service.
	public class ServiceFolder : IDisposable
	{
		public readonly string Dir = Platform.TempDir();
		private readonly string _previous = Environment.CurrentDirectory;

		public ServiceFolder(params string[] settings)
		{
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EasyfolderService.exe"), Path.Combine(Dir, "EasyfolderService.exe"));
			XDocument config = XDocument.Load(Path.Combine(Platform.Root, "004_EasyfolderService", "App.config"));
			for (int i = 0; i < settings.Length; i += 2)
				config.Descendants("add").First(a => (string)a.Attribute("key") == settings[i]).SetAttributeValue("value", settings[i + 1]);
			config.Save(Path.Combine(Dir, "EasyfolderService.exe.config"));
			Environment.CurrentDirectory = Dir;
		}

		public void Dispose()
		{
			Environment.CurrentDirectory = _previous;
		}
	}
}

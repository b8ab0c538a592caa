/*
 * Builds the application settings by starting from the field defaults and overriding each one from
 * an appSettings section. When the command line's file name does not start with EASYFOLDERSERVICE,
 * it locates the service executable in the current directory, opens that executable's
 * configuration and reads its assembly version. The current directory is first remapped for two
 * fixed development folders. If the process is the service, or opening that configuration fails,
 * the process's own appSettings are read instead. Each helper keeps the default when a key is
 * missing, empty or does not parse.
 */
using System;
using System.IO;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Reflection;
using System.Configuration;

namespace AlraNia.EasyFolderLib
{
	public class AppConfig
	{
		public string UserConfigFile             = @"C:\ProgramData\AlraNia\easyfolder.settings";
		public string ApiPath                    = @"http://localhost/So.Platform.WebServices/";
		public string LogFilePath                = @"C:\SoLogs\";
		public int LogPurgeDays                  = 30;
		public int PollInterval                  = 16;
		public bool MultiUser                    = false;
		public string EFServiceVersion           = null;
		public bool ApiTrace                     = false;
		public bool RemoveGuid                   = false;
		public string VersionCheckCompatibility  = string.Empty; // The version of the service SO Platform will is compatible with.
		public string UserName                   = "easy.folder";  // The web services account, from the (protectable) appSettings.
		public string Password                   = string.Empty;

		public static AppConfig LoadConfig()
		{
			AppSettingsSection AppSet = null;
			// Quotes are stripped so that GetFileName sees a plain path; any arguments stay
			// appended, which the StartsWith test below tolerates.
			string MonCmd = Path.GetFileName(Environment.CommandLine.Replace("\"", ""));
			string ServiceVersion = null;

			if (!MonCmd.ToUpper().StartsWith("EASYFOLDERSERVICE"))
			{
				// Try also seeing the standard EasyFolderService config files customizations
				string EFServiceName = "EasyfolderService.exe";
				string EfFolderRoot = Environment.CurrentDirectory;
				if (EfFolderRoot.ToUpper().StartsWith(@"C:\EASY.FORWARD\EASY.FOLDER\EASYFOLDERMONITOR\BIN"))
				{
					// The whole path is uppercased, e.g.
					// C:\Easy.Forward\Easy.Folder\EasyFolderMonitor\bin\Debug becomes
					// C:\EASY.FORWARD\EASY.FOLDER\EASYFOLDERSERVICE\BIN\DEBUG.
					EfFolderRoot = EfFolderRoot.ToUpper().Replace("EASYFOLDERMONITOR", "EASYFOLDERSERVICE");
				}
				else if (EfFolderRoot.ToUpper().StartsWith(@"C:\EASY.FORWARD\EASY.FOLDER\TESTAPP\BIN"))
				{
					EfFolderRoot = @"C:\EASY.FORWARD\EASY.FOLDER\EASYFOLDERSERVICE\BIN\DEBUG";
				}
					

				string EFServicePath = Path.Combine(EfFolderRoot, EFServiceName);
				try
				{
					// On failure AppSet stays null, so every helper below falls back to this
					// process's own appSettings.
					AppSet = ConfigurationManager.OpenExeConfiguration(EFServicePath).AppSettings;
				}
				catch (Exception)
				{
				}
				// Get the version of the service to return to client
				try
				{
					// ServiceVersion stays null if the executable cannot be loaded, and
					// EFServiceVersion is then null.
					ServiceVersion = Assembly.LoadFile(EFServicePath).GetName().Version.ToString();
				}
				catch (Exception)
				{
				}
			}
			AppConfig Cfg = new AppConfig();
			GetSafeAppString(AppSet, ref Cfg.UserConfigFile, "UserSettings");
			GetSafeAppString(AppSet, ref Cfg.LogFilePath, "LogFilePath");
			GetSafeAppString(AppSet, ref Cfg.ApiPath, "ApiPath");
			// Values are clamped to a minimum, e.g. a PollInterval of "0" or "-5" becomes 1, and a
			// negative LogPurgeDays becomes 0.
			GetSafeAppInt(AppSet,    ref Cfg.PollInterval, "PollInterval", 1, null);
			GetSafeAppInt(AppSet,    ref Cfg.LogPurgeDays, "LogPurgeDays", 0, null);
			GetSafeAppBool(AppSet,   ref Cfg.MultiUser, "MultiUser");
			GetSafeAppBool(AppSet,   ref Cfg.ApiTrace, "ApiTrace");
			GetSafeAppBool(AppSet,   ref Cfg.RemoveGuid, "RemoveGuid");
			GetSafeAppString(AppSet, ref Cfg.VersionCheckCompatibility, "VersionCheckCompatibility");
			GetSafeAppString(AppSet, ref Cfg.UserName, "UserName");
			GetSafeAppString(AppSet, ref Cfg.Password, "Password");
			Cfg.EFServiceVersion = ServiceVersion;
			return Cfg;
		}
		private static void GetSafeAppString(AppSettingsSection AppSet, ref string Param, string ParamName)
		{
			try
			{
				string Temp;
				// A missing key in the supplied section makes Settings[ParamName] null, so .Value
				// throws, the catch swallows it and Param keeps its default.
				if (AppSet == null)
					Temp = ConfigurationManager.AppSettings[ParamName];
				else
					Temp = AppSet.Settings[ParamName].Value;
				
				// An empty or missing value never overwrites the default.
				if ((Temp != null) && (Temp.Length > 0))
					Param = Temp;
			}
			catch
			{
			}
		}
		private static void GetSafeAppInt(AppSettingsSection AppSet, ref int Param, string ParamName, int? MinVal = null, int? MaxVal = null)
		{
			int Temp;
			try
			{
				string Val;
				if (AppSet == null)
					Val = ConfigurationManager.AppSettings[ParamName];
				else
					Val = AppSet.Settings[ParamName].Value;

				// Non-numeric text keeps the default; the clamps apply only to a parsed value.
				if (Int32.TryParse(Val, out Temp))
				{
					Param = Temp;
					if (MinVal != null) Param = Math.Max(Param, (int)MinVal);
					if (MaxVal != null) Param = Math.Min(Param, (int)MaxVal);
				}
			}
			catch
			{
			}
		}

		private static void GetSafeAppBool(AppSettingsSection AppSet, ref bool Param, string ParamName)
		{
			bool Temp;
			try
			{
				string Val;
				if (AppSet == null)
					Val = ConfigurationManager.AppSettings[ParamName];
				else
					Val = AppSet.Settings[ParamName].Value;

				// Boolean.TryParse accepts only "true" or "false" in any letter case, so values
				// such as "1" or "yes" leave the default.
				if (Boolean.TryParse(Val, out Temp))
				{
					Param = Temp;
				}
			}
			catch
			{
			}
		}
	}
}

/*
 * Gives tests an API client that is already logged in, temporary folders and a polling wait. It
 * finds the repository root by climbing from the build folder, so the storage connection can be
 * read from the platform data file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using AlraNia.EasyForward.WebApi;
using Newtonsoft.Json.Linq;
using Xunit;

// The service's log, its current folder and the DUI file are one per process: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EasyFolder.Tests
{
	// What the tests share: the platform stand-in and Azurite that test.sh starts, and the keys of the stand-in's data file.
	public static class Platform
	{
		/// <summary>
		/// The address the platform web services are started on; Api and Login use it unless given
		/// another.
		/// </summary>
		public const string Url = "http://127.0.0.1:5080/";
		public const string Acme = "7f674a95-a037-44d4-b1dc-a26e88cf1f6a";
		public const string Invoices = "fd7dcbab-1f9a-457f-a4af-6b49ebf9c7b4";
		public const string Contracts = "ed36a991-60b1-4ce2-8cbd-cafbb092834c";
		public const string Archive = "4cba0006-eb1e-4e92-951c-1033b1353e83";
		public const string Globex = "b803e2a4-2430-43c4-974b-022a0cd09348";
		public const string Orders = "77678b58-37eb-48ff-82b4-d44f11262e3f";
		public const string Unknown = "628773a2-2b02-4a1f-859a-d99f79be14e2";
		public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
		public static readonly string DataFile = Path.Combine(Root, "stubs", "PlatformWebServices", "platform.json");
		/// <summary>
		/// Read from the same file the web services load, so the tests and the services use one
		/// storage account.
		/// </summary>
		public static readonly string StorageAccess = (string)JObject.Parse(File.ReadAllText(DataFile))["Storage"]["ConnectionString"];
		public static readonly List<string> Log = new List<string>();

		static string FindRoot(string dir)
		{
			// Climbs one parent at a time until a folder holds stubs; TrimEnd makes a path with a
			// trailing slash step to its real parent.
			return Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
		}

		public static EFWebApi Api(string url = Url, bool autoReconnect = true)
		{
			return new EFWebApi(url, autoReconnect, (Msg, Error) => { lock (Log) Log.Add(Msg); }, State => State, false);
		}

		public static EFWebApi Login(string url = Url)
		{
			EFWebApi api = Api(url);
			Assert.True(api.UserLogin("easy.folder", "<password>"));
			return api;
		}

		public static string TempDir()
		{
			string dir = Path.Combine(Path.GetTempPath(), "easyfolder-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>
		/// Polls every 200 ms until the condition holds or the time runs out, then asserts it once
		/// more, so a condition met at the last moment still passes.
		/// </summary>
		public static void WaitFor(Func<bool> condition, int seconds = 20)
		{
			DateTime until = DateTime.Now.AddSeconds(seconds);
			while (!condition() && DateTime.Now < until)
				Thread.Sleep(200);
			Assert.True(condition());
		}
	}
}

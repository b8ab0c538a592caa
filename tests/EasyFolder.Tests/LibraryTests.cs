/*
 * Tests the library parts one at a time: saving and loading settings, reading the service config,
 * the daily log and its purge, blob upload to the storage named in the platform data file, and the
 * DUI shared memory. ReadDui maps that file the way a monitor would, so the DUI test checks the
 * bytes PostDuiInfo writes, not just the writer's own state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using AlraNia.EasyFolderLib;
using AlraNia.LogWriter;
using Azure.Storage.Blobs;
using Xunit;

namespace EasyFolder.Tests
{
	public class LibraryTests
	{
		/// <summary>
		/// Collects settings messages in the shared list instead of a log file.
		/// </summary>
		static void Log(string Msg)
		{
			Platform.Log.Add(Msg);
		}

		[Fact]
		public void UserSettingsSavedAreLoadedBackWithTheirFoldersMadeAndBadOnesMarked()
		{
			string dir = Platform.TempDir(), file = Path.Combine(dir, "cfg", "easyfolder.settings");
			UserConfig cfg = new UserConfig { CreatedByUser = "admin" };
			cfg.HotFolders.Add(new CustSettings { custName = "Acme", custKey = Platform.Acme, docSetList = {
				new DocSettings { docName = "Invoices", ScanFolder = Path.Combine(dir, "Scan"), DoneFolder = Path.Combine(dir, "Done"), ForceFilename = true, DoneFileRetention = 7 },
				new DocSettings { docName = "NoDone", ScanFolder = Path.Combine(dir, "Scan2"), DoneFolder = "" } } });
			cfg.SaveSettings(file, Log);
			Assert.Contains("<docName>Invoices</docName>", cfg.SettingsToXmlString());

			UserConfig loaded = UserConfig.LoadSettings(file, Log);
			Assert.True(loaded.IsValid);
			Assert.Equal("admin", loaded.CreatedByUser);
			DocSettings good = loaded.HotFolders[0].docSetList[0], bad = loaded.HotFolders[0].docSetList[1];
			// Loading marks the Invoices set valid, keeps its flag and retention, and gives its
			// scan folder a trailing slash.
			Assert.Equal(new object[] { true, true, 7, Path.Combine(dir, "Scan") + "/" }, new object[] { good.IsValid, good.ForceFilename, good.DoneFileRetention, good.ScanFolder });
			Assert.Same(loaded.HotFolders[0], good.parentCust);
			Assert.True(Directory.Exists(Path.Combine(dir, "Scan")) && Directory.Exists(Path.Combine(dir, "Done")));
			// The set with an empty Done folder is marked invalid, and its scan folder is not
			// created.
			Assert.False(bad.IsValid);
			Assert.False(Directory.Exists(Path.Combine(dir, "Scan2")));
		}

		[Fact]
		public void UnreadableUserSettingsGiveAnEmptyInvalidConfig()
		{
			// A settings file that does not exist loads as an invalid config with no hot folders
			// rather than throwing.
			UserConfig cfg = UserConfig.LoadSettings(Path.Combine(Platform.TempDir(), "missing.settings"), Log);
			Assert.False(cfg.IsValid);
			Assert.Empty(cfg.HotFolders);
		}

		[Fact]
		public void AppConfigReadsTheServiceConfigWithBoundsAndDefaults()
		{
			// A poll interval of 0 is read as 1, and a purge days value that does not parse falls
			// back to 30.
			using (new ServiceFolder("PollInterval", "0", "LogPurgeDays", "many", "RemoveGuid", "true", "ApiPath", "http://127.0.0.1:5999/"))
			{
				AppConfig cfg = AppConfig.LoadConfig();
				Assert.Equal(1, cfg.PollInterval);
				Assert.Equal(30, cfg.LogPurgeDays);
				Assert.True(cfg.RemoveGuid);
				Assert.Equal("http://127.0.0.1:5999/", cfg.ApiPath);
				Assert.Equal("easyfolder.settings", cfg.UserConfigFile);
				Assert.Equal("1.0.0.0", cfg.EFServiceVersion);
			}
		}

		[Fact]
		public void LoggerWritesTheDaysFileAndRemovesFilesOlderThanPurgeDays()
		{
			string dir = Platform.TempDir();
			Func<int, string> day = Days => "Test_" + DateTime.Today.AddDays(Days).ToString("yyyy-MM-dd") + ".log";
			File.WriteAllText(Path.Combine(dir, day(-10)), "old");
			File.WriteAllText(Path.Combine(dir, day(-3)), "recent");
			Logger.InitLogFile(dir, 5, "Test");
			Logger.Write("hello");
			// With 5 purge days, the file 10 days old is deleted and the one 3 days old is kept,
			// next to today's new file.
			Assert.Equal(new[] { day(-3), day(0) }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f));
			// A line is HH:mm:ss, two spaces, then the message.
			Assert.Matches(@"^\d\d:\d\d:\d\d  hello\r?\n$", File.ReadAllText(Path.Combine(dir, day(0))));
		}

		[Fact]
		public void BlobImageUploadsTheStreamAndReturnsFalseOnAStorageError()
		{
			string name = Guid.NewGuid() + ".UPL";
			EfWorkItem item = new EfWorkItem("a.pdf", "a.pdf|3|x", new DocSettings());
			Assert.True(BlobImage.UploadImage(new MemoryStream(new byte[] { 1, 2, 3 }), name, Platform.StorageAccess, "uploads", item, null));
			Assert.Equal(new byte[] { 1, 2, 3 }, new BlobClient(Platform.StorageAccess, "uploads", name).DownloadContent().Value.Content.ToArray());
			// A container that does not exist, and a port other than the one in the connection
			// string, both make the upload return false.
			Assert.False(BlobImage.UploadImage(new MemoryStream(new byte[] { 1 }), name, Platform.StorageAccess, "no-such-container", item, null));
			Assert.False(BlobImage.UploadImage(new MemoryStream(new byte[] { 1 }), name, Platform.StorageAccess.Replace(":10000/", ":10009/"), "uploads", item, null));
		}

		[Fact]
		public void DuiBlockPostedIsReadBackFromTheSharedFile()
		{
			string errMsg;
			CDuiTransport dui = new CDuiTransport();
			Assert.True(dui.InitWriter(out errMsg));
			DuiDataBlock block = new DuiDataBlock { ProgramState = "Running - Idle", TotalFiles = 4 };
			block.FileStates.Add(new DuiFileState { FileName = "a.pdf", Status = "Completed" });
			dui.PostDuiInfo(block);
			DuiDataBlock read = ReadDui();
			// LastUpdate, set to DateTime.Now when the block was made, must come back equal
			// through the XML round trip.
			Assert.Equal(new object[] { "Running - Idle", 4, "a.pdf", block.LastUpdate }, new object[] { read.ProgramState, read.TotalFiles, read.FileStates[0].FileName, read.LastUpdate });
		}

		// A monitor's reader of the DUI shared memory.
		public static DuiDataBlock ReadDui()
		{
			string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlraNia", "EasyFolder.dui");
			// A capacity of 0 maps the whole existing file; FileMode.Open fails if no writer has
			// made it yet.
			using (MemoryMappedFile mmf = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0))
			using (MemoryMappedViewAccessor view = mmf.CreateViewAccessor())
			{
				// The first Int32 is the byte length of the UTF-8 XML that starts at offset 4.
				byte[] data = new byte[view.ReadInt32(0)];
				view.ReadArray(4, data, 0, data.Length);
				return (DuiDataBlock)new XmlSerializer(typeof(DuiDataBlock)).Deserialize(new StringReader(Encoding.UTF8.GetString(data)));
			}
		}
	}
}

/*
 * Runs EasyFolderLib in-process from a fresh service folder for each test, with a poll interval of
 * 1 second. Each test drives it through a settings file, dropped files and OnStart, OnStop,
 * OnPause and OnResume. It reads results from the folders, the daily log under Logs,
 * GetCurrentStatus, the DUI file and the work items the platform lists. Dispose stops a service
 * that is still running and restores the current folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AlraNia.EasyFolderLib;
using AlraNia.EasyForward.WebApi;
using Azure.Storage.Blobs;
using Xunit;

namespace EasyFolder.Tests
{
	// EasyFolderLib run as the service runs it: from a service folder with the service's config, against the stand-in and Azurite.
	public class ServiceTests : IDisposable
	{
		private readonly ServiceFolder Folder = new ServiceFolder("PollInterval", "1");
		private readonly EasyFolderLib Service = new EasyFolderLib();
		private readonly string Today = DateTime.Now.ToString("yyyy-MM-dd");
		private bool _running;

		/// <summary>
		/// Scan and Done paths are relative, under the service folder that is made the current
		/// folder.
		/// </summary>
		static DocSettings Doc(string name, string key, bool subfolders = false, bool force = false, int retention = 0)
		{
			return new DocSettings { docName = name, docKey = key, ScanFolder = "Scan/" + name, DoneFolder = "Done/" + name, IncludeSubfolders = subfolders, ForceFilename = force, DoneFileRetention = retention };
		}

		static CustSettings Cust(string name, string key, params DocSettings[] docs)
		{
			return new CustSettings { custName = name, custKey = key, docSetList = docs.ToList() };
		}

		// The settings file that the configuration tool writes.
		void Settings(params CustSettings[] customers)
		{
			UserConfig cfg = new UserConfig();
			cfg.HotFolders.AddRange(customers);
			cfg.SaveSettings(Path.Combine(Folder.Dir, "easyfolder.settings"), Platform.Log.Add);
		}

		void Start(params CustSettings[] customers)
		{
			Settings(customers);
			Service.OnStart();
			_running = true;
		}

		string InFolder(string path)
		{
			return Path.Combine(Folder.Dir, path);
		}

		void Drop(params string[] files)
		{
			foreach (string file in files)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(InFolder("Scan/" + file)));
				// Each file holds its own path below Scan, so the blob check can tell which file
				// was uploaded.
				File.WriteAllText(InFolder("Scan/" + file), file);
			}
		}

		string Log()
		{
			// The service writes one log file a day, so the first file is today's.
			return File.ReadAllText(Directory.GetFiles(InFolder("Logs"))[0]);
		}

		static List<WorkItem> PlatformItems()
		{
			// Each call uses a new instance ID, under which the platform lists up to 1000
			// uploaded, undownloaded items that no other instance holds.
			return Platform.Login().SelectItems(Guid.NewGuid().ToString(), 1000).workItems;
		}

		public void Dispose()
		{
			if (_running && !Service.GetCurrentStatus().ProgramState.StartsWith("Stopped"))	// OnStop waits for a live worker
				Service.OnStop();
			Folder.Dispose();
		}

		[Fact]
		public void StartIsRefusedWithNoValidFolder()
		{
			DocSettings noDone = Doc("Invoices", Platform.Invoices);
			noDone.DoneFolder = "";
			// With its only document set invalid for lacking a Done folder, OnStart throws.
			Assert.Throws<Exception>(() => Start(Cust("Acme", Platform.Acme, noDone)));
		}

		[Fact]
		public void FilesAreUploadedMovedToDoneAndShownInTheStatus()
		{
			// Invoices is polled without subfolders and the .tmp file is left alone, so only a.pdf
			// and Contracts/sub/d.pdf make up the total of 2.
			Drop("Invoices/a.pdf", "Invoices/sub/b.pdf", "Invoices/c.tmp", "Contracts/sub/d.pdf");
			Directory.CreateDirectory(InFolder("Done/Invoices/" + Today));
			// A file of the same name already in today's Done folder makes a.pdf move in under a
			// timestamped name.
			File.WriteAllText(InFolder("Done/Invoices/" + Today + "/a.pdf"), "taken");
			Folder.Config("UserName", "easy.forward", "Password", "forward-2026");
			Start(Cust("Acme", Platform.Acme, Doc("Invoices", Platform.Invoices), Doc("Contracts", Platform.Contracts, subfolders: true)));
			Platform.WaitFor(() => Service.GetCurrentStatus().TotalFiles == 2);

			Assert.Contains("userName=easy.forward,", Log());
			Assert.Matches(@"^a-\d{14}0\.pdf$", Path.GetFileName(Directory.GetFiles(InFolder("Done/Invoices/" + Today), "a-*").Single()));
			Assert.True(File.Exists(InFolder("Done/Contracts/" + Today + "/sub/d.pdf")));
			Assert.True(File.Exists(InFolder("Scan/Invoices/sub/b.pdf")) && File.Exists(InFolder("Scan/Invoices/c.tmp")));
			// Last, because the platform keeps items from earlier tests.
			WorkItem item = PlatformItems().Last(w => w.fileName == "Scan/Contracts/sub/d.pdf");
			Assert.Equal("Contracts/sub/d.pdf", new BlobClient(item.StorAccess, item.StorCon, item.blobKey).DownloadContent().Value.Content.ToString());

			DuiDataBlock status = Service.GetCurrentStatus();
			Assert.StartsWith("Running - ", status.ProgramState);
			Assert.Contains(status.FileStates, f => f.FileName == "sub/d.pdf" && f.Status == "Completed");
			Platform.WaitFor(() => LibraryTests.ReadDui().TotalFiles == 2);
		}

		[Fact]
		public void RefusedCustomersAreSuspendedAndInactiveDocumentTypesNotPolled()
		{
			Drop("Orders/o.pdf", "Archive/r.pdf", "Lost/l.pdf");
			Start(Cust("Globex", Platform.Globex, Doc("Orders", Platform.Orders)), Cust("Acme", Platform.Acme, Doc("Archive", Platform.Archive)),
				Cust("Lost", Platform.Unknown, Doc("Lost", Platform.Invoices)));
			Platform.WaitFor(() => Log().Contains("Upload not allowed: Customer"));
			// Over two more 1-second poll intervals, so a repeated refusal would show up in the
			// log.
			Thread.Sleep(2500);

			// Globex is refused, the Archive type is inactive and the Unknown key finds no
			// organization, so none of the three files is processed.
			string log = Log();
			Assert.Single(Regex.Matches(log, "Upload not allowed"));
			Assert.Contains("Document type INACTIVE:  Archive", log);
			Assert.Contains("No information for Customer Lost", log);
			Assert.DoesNotContain("Processing: Scan/Archive", log);
			Assert.DoesNotContain("Processing: Scan/Lost", log);
			Assert.True(new[] { "Orders/o.pdf", "Archive/r.pdf", "Lost/l.pdf" }.All(f => File.Exists(InFolder("Scan/" + f))));
		}

		[Fact]
		public void ForceFilenameRenamesAPdfAndRemoveGuidStripsThePrefixSentToThePlatform()
		{
			// With RemoveGuid on, the Done file keeps this whole name, while the name sent to the
			// platform is report.txt.
			string guidName = Guid.NewGuid() + "g-report.txt";
			Folder.Config("RemoveGuid", "true");
			Drop("Contracts/x.pdf", "Contracts/ACME01-kept.pdf", "Invoices/" + guidName);
			Start(Cust("Acme", Platform.Acme, Doc("Contracts", Platform.Contracts, force: true), Doc("Invoices", Platform.Invoices)));
			Platform.WaitFor(() => Service.GetCurrentStatus().TotalFiles == 3);

			string[] done = Directory.GetFiles(InFolder("Done/Contracts/" + Today)).Select(Path.GetFileName).OrderBy(f => f).ToArray();
			// Digits sort before k, so done[0] is x.pdf renamed with the ACME01 prefix and 17
			// digits, and the name that already has the prefix is kept.
			Assert.Equal("ACME01-kept.pdf", done[1]);
			Assert.Matches(@"^ACME01-\d{17}\.pdf$", done[0]);
			Assert.True(File.Exists(InFolder("Done/Invoices/" + Today + "/" + guidName)));
			Assert.Contains(PlatformItems(), w => w.fileName == "Scan/Invoices/report.txt");
		}

		[Fact]
		public void StopEndsTheWorkerAndAfterARestartPauseHoldsNewFilesAndResumeSendsThem()
		{
			Start(Cust("Acme", Platform.Acme, Doc("Invoices", Platform.Invoices)));
			Platform.WaitFor(() => Service.GetCurrentStatus().HostState == "Connected");
			Service.OnStop();
			Assert.Equal("Stopped", Service.GetCurrentStatus().ProgramState);
			Assert.Contains("Worker thread stopped.", Log());

			Service.OnStart();
			Platform.WaitFor(() => Service.GetCurrentStatus().HostState == "Connected");
			Service.OnPause();
			// Lets the pause take hold before the file is dropped, then waits over two poll
			// intervals.
			Thread.Sleep(1500);
			Drop("Invoices/p.pdf");
			Thread.Sleep(2500);
			Assert.Equal("Paused", Service.GetCurrentStatus().ProgramState);
			Assert.True(File.Exists(InFolder("Scan/Invoices/p.pdf")));

			Service.OnResume();
			Platform.WaitFor(() => File.Exists(InFolder("Done/Invoices/" + Today + "/p.pdf")));
		}

		[Fact]
		public void StopWhileTheLoginIsRetriedEndsTheWorker()
		{
			// The tests start nothing on this port, so the login keeps failing and being retried.
			Folder.Config("ApiPath", "http://127.0.0.1:5999/");
			Start(Cust("Acme", Platform.Acme, Doc("Invoices", Platform.Invoices)));
			Platform.WaitFor(() => Log().Contains("API Login failure."));
			// Run in a task with a time limit, so a stop that hangs fails the test instead of
			// blocking it.
			Assert.True(Task.Run(() => Service.OnStop()).Wait(20000));
			// Already stopped, so Dispose must not call OnStop again.
			_running = false;
			Assert.Contains("Service stopped.", Log());
		}

		[Fact]
		public void PurgeRemovesOldDoneDateFoldersPassingADoneFolderThatIsNotThere()
		{
			// With retention 5, the folder 6 days old is removed, while the one 5 days old and the
			// misc folder stay.
			string[] folders = { DateTime.Today.AddDays(-6).ToString("yyyy-MM-dd"), DateTime.Today.AddDays(-5).ToString("yyyy-MM-dd"), "misc" };
			foreach (string folder in folders)
				Directory.CreateDirectory(InFolder("Done/Invoices/" + folder));
			// A file stands where the Contracts Done folder would be, and the purge still has to
			// reach Invoices.
			File.WriteAllText(InFolder("Done/Contracts"), "a file where the Done folder should be");
			Start(Cust("Acme", Platform.Acme, Doc("Contracts", Platform.Contracts, retention: 5), Doc("Invoices", Platform.Invoices, retention: 5)));
			Platform.WaitFor(() => !Directory.Exists(InFolder("Done/Invoices/" + folders[0])));
			Assert.True(Directory.Exists(InFolder("Done/Invoices/" + folders[1])) && Directory.Exists(InFolder("Done/Invoices/misc")));
		}

		[Fact]
		public void AFileThatCannotBeMovedToDoneIsCountedAsAnErrorAndNotLoggedAsMoved()
		{
			Directory.CreateDirectory(InFolder("Done/Invoices"));
			// A file in place of today's date folder makes the move fail, so m.pdf stays in Scan
			// and counts as one error.
			File.WriteAllText(InFolder("Done/Invoices/" + Today), "a file where the date folder should be");
			Drop("Invoices/m.pdf");
			Start(Cust("Acme", Platform.Acme, Doc("Invoices", Platform.Invoices)));
			Platform.WaitFor(() => Service.GetCurrentStatus().TotalFiles == 1);
			Assert.Equal(1, Service.GetCurrentStatus().FileErrors);
			Assert.DoesNotContain("File Moved to uploaded directory", Log());
			Assert.True(File.Exists(InFolder("Scan/Invoices/m.pdf")));
		}

		[Fact]
		public void RestartRecoveryMovesAFileLeftUploadingBackToTheScanFolder()
		{
			string doneFile = InFolder("Done/Invoices/" + Today + "/r.pdf");
			Directory.CreateDirectory(Path.GetDirectoryName(doneFile));
			File.WriteAllText(doneFile, "restart");
			// A description made of the file's unique ID and today's yyMMdd lets the service match
			// this UPLOADING item to the file in Done, move it back to Scan and upload it again.
			string descript = new FileInfo(doneFile).soGetUniqueId() + "|" + DateTime.Now.ToString("yyMMdd");
			Assert.True(Platform.Login().CreateUploadWorkflow("Scan/Invoices/r.pdf", Platform.Invoices, Platform.Acme, descript).allowed);
			Start(Cust("Acme", Platform.Acme, Doc("Invoices", Platform.Invoices)));
			Platform.WaitFor(() => Log().Contains("reset back to Scan/Invoices/r.pdf"));
			Platform.WaitFor(() => Service.GetCurrentStatus().TotalFiles == 1);
		}

		[Fact]
		public void AVersionBelowThePlatformsMinimumStopsTheService()
		{
			Folder.Config("VersionCheckCompatibility", "0.9");
			Settings(Cust("Acme", Platform.Acme, Doc("Invoices", Platform.Invoices)));
			// Runs the built service under mono-service in the foreground from the service folder,
			// so the test can wait for the process to exit on its own.
			ProcessStartInfo host = new ProcessStartInfo("mono-service", "-d:. -l:service.lock --no-daemon EasyfolderService.exe") { UseShellExecute = false, RedirectStandardError = true, WorkingDirectory = Folder.Dir };
			using (Process service = Process.Start(host))
			{
				Assert.True(service.WaitForExit(60000));
			}
			Assert.Contains("Version check failure.", Log());
			// The service posts its final state to the DUI file before it exits.
			Assert.Equal("Stopped - Version Expired", LibraryTests.ReadDui().ProgramState);
		}
	}
}

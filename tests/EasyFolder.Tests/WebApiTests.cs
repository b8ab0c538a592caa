/*
 * Exercises the EasyForward web API client against the platform: login, version check, the upload
 * workflow, selection and download of items by instance, zip and image break-outs, look-ups and
 * the static helpers. The shared client logs in once per test, and most tests first create items
 * through the upload side, then drive them through the download side, so the calls in each test
 * depend on their order. One test starts its own local server with a changed data file to make the
 * token expire.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AlraNia.EasyForward.WebApi;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EasyFolder.Tests
{
	public class WebApiTests
	{
		/// <summary>
		/// xUnit builds a new class instance for every test, so each test gets its own freshly
		/// logged-in client.
		/// </summary>
		private readonly EFWebApi Api = Platform.Login();

		// An item that the upload side has finished: what the download side hands out.
		string Uploaded(string name)
		{
			string wiKey = Api.CreateUploadWorkflow("/scan/" + name, Platform.Invoices, Platform.Acme, name).WIKey;
			// Updating the status with the key plus ".UPL" finishes the upload; after that the
			// item leaves the uploading list and the download side can select it.
			Assert.True(Api.UpdateUploadStatus(wiKey + ".UPL", wiKey, 10));
			return wiKey;
		}

		static List<string> Keys(SelectItemsRsp rsp)
		{
			return rsp.workItems.Select(w => w.wiKey).ToList();
		}

		[Fact]
		public void LoginFailsOnAWrongPasswordOrAnErrorAnswerWithoutAutoReconnect()
		{
			// Each call builds a new client, so no login from the shared field or an earlier call
			// can make either attempt succeed.
			Assert.False(Platform.Api(Platform.Url, false).UserLogin("easy.folder", "wrong"));
			Assert.False(Platform.Api(Platform.Url, false).UserLogin("old.folder", "retired-2020"));
		}

		[Fact]
		public void AnExpiredTokenMakesTheCallLogInAgainAndRepeat()
		{
			JObject data = JObject.Parse(File.ReadAllText(Platform.DataFile));
			data["TokenLifetimeSeconds"] = 12;	// longer than the 10 s that the client waits after logging in again
			string file = Path.Combine(Platform.TempDir(), "platform.json");
			File.WriteAllText(file, data.ToString());
			string dll = Path.Combine(Platform.Root, "stubs", "PlatformWebServices", "bin", "Debug", "net10.0", "PlatformWebServices.dll");
			// Starts the web services on port 5081 with the edited data file; the process is
			// killed in finally so the port is freed even when an assertion fails.
			using (Process standIn = Process.Start(new ProcessStartInfo("dotnet", string.Format("\"{0}\" --urls http://127.0.0.1:5081 --data \"{1}\"", dll, file)) { UseShellExecute = false }))
			{
				try
				{
					EFWebApi api = Platform.Api("http://127.0.0.1:5081");
					Platform.WaitFor(() => api.UserLogin("easy.folder", "<password>"));
					// Waiting 12.5 s outlasts the 12 s token lifetime, so GetCustomers meets an
					// expired token and must log in again and repeat to return both customers.
					System.Threading.Thread.Sleep(12500);
					Assert.Equal(2, api.GetCustomers().Count);
				}
				finally
				{
					standIn.Kill();
				}
			}
		}

		[Fact]
		public void VersionCheckAllowsTheMinimumVersionAndRefusesAnOlderOne()
		{
			VersionRspDto ok = Api.VersionCheck("easy.folder", "1.0.0");
			Assert.True(ok.allowtoRun);
			Assert.Equal("uploads", ok.storageContainer);
			// 1.0.0 passes and 0.9.9 fails, so 1.0.0 is the lowest version allowed to run.
			Assert.False(Api.VersionCheck("easy.folder", "0.9.9").allowtoRun);
		}

		[Fact]
		public void UploadWorkflowIsListedWhileUploadingAndRefusedForABadCustomerOrDocumentType()
		{
			string name = Path.Combine(Platform.TempDir(), "a.pdf");
			BeginUploadRsp rsp = Api.CreateUploadWorkflow(name, Platform.Invoices, Platform.Acme, "a.pdf|3|x|261211");
			Assert.True(rsp.allowed);
			Assert.Equal("uploads", rsp.StorCon);
			// While the upload is unfinished, the item is listed under Acme with its soKey equal
			// to the workflow key.
			UploadingDto listed = Api.Get_UploadingWorkItems(Platform.Acme).Single(u => u.soKey == rsp.WIKey);
			Assert.Equal(new[] { name, "a.pdf|3|x|261211", Platform.Invoices }, new[] { listed.soFileName, listed.Descript, listed.soFormTypesKey });
			Assert.True(Api.UpdateUploadStatus(rsp.WIKey + ".UPL", rsp.WIKey, 12.5));
			Assert.DoesNotContain(Api.Get_UploadingWorkItems(Platform.Acme), u => u.soKey == rsp.WIKey);
			// An unknown key makes the status update return false rather than throw.
			Assert.False(Api.UpdateUploadStatus("x.UPL", Guid.NewGuid().ToString(), 1));

			Assert.True(Api.CreateUploadWorkflow(name, Platform.Contracts, Platform.Acme, "z", "easy.forward", EFWebApi.DownloadTypes.Zip).allowed);
			BeginUploadRsp globex = Api.CreateUploadWorkflow(name, Platform.Orders, Platform.Globex, "x");
			Assert.False(globex.allowed);
			// A refused workflow reports the reason in Status: the customer for Globex, the
			// document type for Archive.
			Assert.StartsWith("Customer", globex.Status);
			BeginUploadRsp archive = Api.CreateUploadWorkflow(name, Platform.Archive, Platform.Acme, "x");
			Assert.False(archive.allowed);
			Assert.StartsWith("Document", archive.Status);
		}

		[Fact]
		public void DownloadSideHoldsItemsForOneInstanceAndRecordsDownloads()
		{
			string a = Uploaded("a.pdf"), b = Uploaded("b.pdf"), inPE = Uploaded("c.pdf"), one = Guid.NewGuid().ToString(), two = Guid.NewGuid().ToString();
			SelectItemsRsp held = Api.SelectItems(one, 1000);
			// Assert.Subset passes only when every key held by instance one is one of the three
			// new items.
			Assert.Subset(new HashSet<string>(Keys(held)), new HashSet<string> { a, b, inPE });
			WorkItem copy = held.workItems[0].Copy();
			Assert.Equal(new[] { "Azure Blob", Platform.StorageAccess, "uploads" }, new[] { copy.StorModel, copy.StorAccess, copy.StorCon });
			// Items held by one instance are not handed to another until ClearSelections releases
			// them.
			Assert.DoesNotContain(a, Keys(Api.SelectItems(two, 1000)));
			Api.ClearSelections(one);
			Api.WorkItemInPE(inPE);
			// After the release, instance two gets a but not inPE, which WorkItemInPE removed from
			// selection.
			List<string> second = Keys(Api.SelectItems(two, 1000));
			Assert.Contains(a, second);
			Assert.DoesNotContain(inPE, second);

			string hash = Guid.NewGuid().ToString();
			DownloadedRsp first = Api.WorkItemDownloaded(a, EFWebApi.DownloadTypes.Image, 2, hash);
			Assert.True(first.Success && !first.Duplicate);
			// Reusing the hash of an earlier download marks the second record as a duplicate.
			Assert.True(Api.WorkItemDownloaded(b, EFWebApi.DownloadTypes.Image, 1, hash, "again").Duplicate);
			Assert.False(Api.WorkItemDownloaded(Guid.NewGuid().ToString(), EFWebApi.DownloadTypes.Zip, 1, "h").Success);
			// Downloads are listed in the order they were recorded; ClearDownloaded then removes
			// just that item.
			Assert.Equal(new[] { a, b }, Api.Get_DownloadedWorkItems(two).Select(d => d.wiKey));
			Api.ClearDownloaded(a);
			Assert.Equal(b, Api.Get_DownloadedWorkItems(two).Single().wiKey);

			Func<int> failures = () => Platform.Log.Count(m => m.StartsWith("Web Services failure"));
			int before = failures();
			Api.setFileException(b, "unreadable");
			// A known key logs no failure; an unknown one adds exactly one "Web Services failure"
			// line.
			Assert.Equal(before, failures());
			Api.setFileException(Guid.NewGuid().ToString(), "unknown");
			Assert.Equal(before + 1, failures());
		}

		[Fact]
		public void BreakOutsMakeChildItems()
		{
			string zip = Uploaded("z.zip"), hash = Guid.NewGuid().ToString(), instance = Guid.NewGuid().ToString();
			List<ExtractItem> children = Api.ZipFileBreakout(new ZipBreakoutDto { parentWIKey = zip, childItems = new List<ExtractItem> {
				new ExtractItem { fileName = "1.pdf", fileTypID = EFWebApi.DownloadTypes.Image, FileHash = hash },
				new ExtractItem { fileName = "2.pdf", fileTypID = EFWebApi.DownloadTypes.Image, FileHash = hash } } });
			// The second child shares the first's hash, so only it is marked as a duplicate.
			Assert.Equal(new[] { false, true }, children.Select(c => c.Duplicate));
			Assert.All(children, c => Assert.Equal("uploads", c.StorCon));
			// Children stay out of selection until UpdateZipUploadStatus finishes the parent zip;
			// the duplicate child is still selectable afterwards.
			Assert.DoesNotContain(children[0].wiKey, Keys(Api.SelectItems(instance, 1000)));
			Assert.NotNull(Api.UpdateZipUploadStatus(zip));
			Assert.Contains(children[1].wiKey, Keys(Api.SelectItems(instance, 1000)));

			List<DocBreakOutResp> docs = Api.ImageFileBreakOut(new ImageFileDocs { WIParentKey = Uploaded("i.tif"), children = new List<docChild> {
				new docChild { docType = Platform.Invoices, count = 2, sequenceNum = 1 }, new docChild { docType = Platform.Invoices, count = 1, sequenceNum = 2 } } });
			// One response comes back per child, in sequence order, each with its own work item
			// key.
			Assert.Equal(new[] { 1, 2 }, docs.Select(d => d.sequenceNum));
			Assert.Equal(2, docs.Select(d => d.WIKey).Distinct().Count());
		}

		[Fact]
		public void LookUpsAnswerFromThePlatform()
		{
			Assert.Equal(new[] { "Invoices", "Contracts", "Archive" }, Api.GetDocTypes(Platform.Acme).Select(d => d.Name));
			Assert.Equal("GLBX", Api.GetOrganizationsInfo(new List<string> { Platform.Acme, Platform.Globex })[Platform.Globex].OtherAccountNbr);
			// A single unknown organization makes the whole result null, not a partial dictionary.
			Assert.Null(Api.GetOrganizationsInfo(new List<string> { Platform.Acme, Platform.Unknown }));
			Assert.Equal(new[] { "Acme", "Globex" }, Api.GetCustomers().Select(c => c.Name));
			CustEmailInfoRsp dateOnly = Api.GetCustEmailInfo(true);
			Assert.Equal(new DateTime(2026, 12, 1, 8, 0, 0), dateOnly.LastUpdate);
			// Passing true asks only for the last-update time, so no customer list comes back.
			Assert.Null(dateOnly.Customers);
			List<DocEmailInfo> acme = Api.GetCustEmailInfo(false).Customers[0].DocTypes;
			Assert.Equal(new[] { false, true, false }, acme.Select(d => d.IsDup));
		}

		[Fact]
		public void HelpersNameTypesMakeUniqueIdsAndSurviveBadJson()
		{
			Assert.Equal("ZIP", EFWebApi.NameOfDownloadType(EFWebApi.DownloadTypes.Zip));
			// A value outside the enum gives a bracketed text holding its number instead of
			// throwing.
			Assert.Equal("<Invalid dlType 9>", EFWebApi.NameOfDownloadType((EFWebApi.DownloadTypes)9));
			string file = Path.Combine(Platform.TempDir(), "a.pdf");
			File.WriteAllText(file, "abc");
			File.SetLastWriteTime(file, new DateTime(2026, 12, 11, 9, 8, 7, 6));
			// The id joins the file name, its length in bytes (3 for "abc") and its last-write
			// time down to the millisecond.
			Assert.Equal("a.pdf|3|261211-090807.006000", new FileInfo(file).soGetUniqueId());
			// Bad JSON yields null and a warning naming the target DTO type, not an exception.
			Assert.Null(Api.SafeDeserialize<VersionRspDto>("{not json"));
			Assert.Contains(Platform.Log, m => m.StartsWith("Warning: Unable to deserialize JSON string to DTO type VersionRspDto"));
		}
	}
}

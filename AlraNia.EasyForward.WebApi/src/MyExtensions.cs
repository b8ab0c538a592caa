/*
 * Holds a file-identity helper and a set of field-only data-transfer types for work items, upload
 * and download results, zip and document breakouts, document-type definitions and customer email
 * data. The only behaviour is in the FileInfo extension, which builds a key from file metadata,
 * and in WorkItem.Copy, which duplicates a work item field by field. DownloadTypes is used without
 * qualification through the static import of EFWebApi. The other types hold no logic or
 * validation, so callers fill and read their public fields directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using static AlraNia.EasyForward.WebApi.EFWebApi;

namespace AlraNia.EasyForward.WebApi
{
	public static class MyExtensions
	{
		/// <summary>
		/// Joins name, byte length and local last-write time to the microsecond with pipes; a file
		/// a.pdf of 2048 bytes yields "a.pdf|2048|" followed by the yyMMdd-HHmmss.ffffff stamp.
		/// Contents are never read, so two files with equal name, size and timestamp share a key,
		/// while rewriting a file changes it. Fi must not be null, and reading Length throws
		/// FileNotFoundException when the file does not exist.
		/// </summary>
		public static string soGetUniqueId(this FileInfo Fi)
		{
			return string.Format("{0}|{1}|{2}", Fi.Name, Fi.Length, Fi.LastWriteTime.ToString("yyMMdd-HHmmss.ffffff"));
		}
	}

	public class VersionRspDto
	{
		public bool allowtoRun;
		public string Status;
		public string StorMod;
		public string storageAccess;
		public string storageContainer;
	}

	public class ClearSelectionsDto
	{
		public string InstanceID;
	}

	public class SelectItemsRsp
	{
		public DateTime CacheTime;
		public List<WorkItem> workItems;
	}

	public class WorkItem
	{
		public string wiKey, orgKey, blobKey, docTypKey, fileName;
		public string StorModel, StorAccess, StorCon;
		public string parentOrgKey, privateKey;
		/// <summary>
		/// Returns a new WorkItem with all ten fields assigned from this one; since every field is
		/// a string, reassigning a field on the copy leaves the original unchanged.
		/// </summary>
		public WorkItem Copy()
		{
			return new WorkItem()
			{
				wiKey = this.wiKey,
				orgKey = this.orgKey,
				blobKey = this.blobKey,
				docTypKey = this.docTypKey,
				fileName = this.fileName,
				StorModel = this.StorModel,
				StorAccess = this.StorAccess,
				StorCon = this.StorCon,
				parentOrgKey = this.parentOrgKey,
				privateKey = this.privateKey
			};
		}
	}

	public class DownloadedDto
	{
		public string wiKey;
		public DownloadTypes fileTypID;
		/// <summary>
		/// Nullable, so a missing count stays distinct from an explicit zero.
		/// </summary>
		public int? count;
		public string FileHash;
		public string description;
	}
	public class DownloadedRsp
	{
		public bool Success;
		public bool Duplicate;
		public string Message;
	}

	public class ZipBreakoutDto
	{
		public string parentWIKey;
		public List<ExtractItem> childItems;
	}
	public class ExtractItem
	{
		public string fileName;
		public DownloadTypes fileTypID;
		/// <summary>
		/// Nullable like DownloadedDto.count, so an omitted count is not read as zero.
		/// </summary>
		public int? count;
		public string comment;
		public string wiKey;
		public string StorCon;
		public string Descript;
		public string FileHash;
		public bool Duplicate;
	}

	public class DocTypDTO
	{
		public int Id;
		public string Name;
		public string Descript;
		public int OrgId;
		public string orgName;  // additional
		public string Status;
		public short? SubmissionOpt;
		public bool RemoveBlank;
		public bool NeedHelp;
		public string SampleImageName;
		public byte[] SampleImage;
		public short? PageCount;
		public string Disposition;
		public bool RouteToBW;
		public DateTime CreateDate;
		public string CreatedUserName;
		public DateTime ModifiedDate;
		public string ModifiedUserName;
		public DateTime InactiveDate;
		public string InactivatedUserName;
		public bool Approved;
		public string soKey;
		public int ParentId;
		public bool ImageCleanUp;
		public bool Show;
		public int SLAInHours;
		public byte[] SepSheetImg;

		public DocTypStatusDTO DocTypStatus;
		public ICollection<DataElmDTO> DataElms;
	}
	public class DocTypStatusDTO
	{
		public int Id;
		public string StatusCd;
		public string DisplayText;
	}
	public class DataElmDTO
	{
		public int Id;
		public string Name;
		public string Descript;
		public short PageNbr;
		public int? DataElmTypId;
		public DataElmTypDTO DataElmTyp;
		public DateTime InActiveDate;
		public bool DoubleKey;
		public bool IndexField;
	}
	public class DataElmTypDTO
	{
		public int Id;
		public string Name;
		public string Descript;
		public string DataElmTypCd;
	}

	public class ImageFileDocs
	{
		public string WIParentKey;
		public List<docChild> children;
	}
	public class docChild
	{
		public string docType;
		public int count;
		public int blankCount;
		public int sepCount;
		public int sequenceNum;
		public string destination;
		public int startIndex;
		public int endIndex;
	}
	public class DocBreakOutResp
	{
		public string WIKey;
		public int sequenceNum;
	}

	public class WorkItemInPeDTO
	{
		public string wiKey;
	}

	public class CustDTO
	{
		public string soKey;
		public string Name;
	}

	public class CustEmailInfoRsp
	{
		/// <summary>
		/// Nullable, so a response can carry no update time at all instead of a default DateTime.
		/// </summary>
		public DateTime? LastUpdate;
		public List<CustEmailInfo> Customers;
	}

	public class CustEmailInfo
	{
		public string CustKey;
		public string  Name;
		public List<string> WhiteList;
		public List<DocEmailInfo> DocTypes;
	}
	public class DocEmailInfo
	{
		public string  DocTypeKey;
		public string  Name;
		public string EmailAddress;
		public string  Priority;
		public bool    IsDup;
	}

	public class BeginUploadRsp
	{
		public bool allowed;
		public string Status;
		public string WIKey;
		public string StorMod;
		public string StorAcc;
		public string StorCon;
		public string parentOrgKey;
		public string publicKey;
	}
	public class UploadingDto
	{
		public string soFileName;   // ORIG_FILENAME
		public string Descript;
		public string soFormTypesKey;
		public string soKey;
	}
}

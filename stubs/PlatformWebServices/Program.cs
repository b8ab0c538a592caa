// Stand-in for the platform's web services ("So.Platform.WebServices"), which can't be had here: the endpoints that
// EFWebApi calls, doing their work on in-memory state seeded from a data file (platform.json, or --data FILE).
// Start: dotnet PlatformWebServices.dll --urls http://127.0.0.1:5080 [--data platform.json]
using AlraNia.EasyForward.WebApi;
using Azure.Storage.Blobs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// Serves the platform calls over HTTP from in-memory state. Users, apps, storage and organizations
// come from the data file, while login tokens and work items live only in process memory, so a
// restart forgets every token and work item. A login hands out a bearer token that the
// InternalApps group checks on each call. Work items change status only as the upload, download
// and break-out calls report it.
var builder = WebApplication.CreateBuilder(args);
var data = JsonConvert.DeserializeObject<PlatformData>(File.ReadAllText(builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "platform.json")));
// The platform provisions the storage that it hands out.
new BlobContainerClient(data.Storage.ConnectionString, data.Storage.Container).CreateIfNotExists();

var tokens = new Dictionary<string, DateTime>();
var items = new List<Item>();
var app = builder.Build();

IResult Json(object o) => Results.Content(JsonConvert.SerializeObject(o), "application/json");
T Body<T>(HttpRequest req) => JsonConvert.DeserializeObject<T>(new StreamReader(req.Body).ReadToEndAsync().Result);
Org FindOrg(string key) => data.Organizations.Find(o => string.Equals(o.soKey, key, StringComparison.OrdinalIgnoreCase));
bool IsActive(DocTypeSeed d) => d.InactiveDate == DateTime.MinValue || d.InactiveDate > DateTime.Now;
// A new work item: its file still to be uploaded, unless it is made from a file that is up already.
Item NewItem(Item item, string statusCode = "UPLOADING") {
    item.WIKey = Guid.NewGuid().ToString();
    item.StatusCode = statusCode;
    items.Add(item);
    return item;
}
IResult WithItem(string wiKey, Func<Item, IResult> action) {
    lock (items) {
        var item = items.Find(i => i.WIKey == wiKey);
        return item == null ? Results.NotFound() : action(item);
    }
}

app.MapPost("/api/PlatformAuth/UserLogin", (HttpRequest req) => {
    var login = Body<JObject>(req);
    var user = data.Users.Find(u => u.Email == (string)login["email"] && u.Password == (string)login["password"]);
    if (user == null) {
        return Results.Unauthorized();
    }
    if (user.Disabled) {
        return Json(new { error = string.Format("The account {0} is disabled.", user.Email) });
    }
    var token = Guid.NewGuid().ToString("N");
    lock (tokens) {
        tokens[token] = DateTime.Now.AddSeconds(data.TokenLifetimeSeconds);
    }
    return Json(new { data = new { access_token = token, token_type = "Bearer", expires_in = data.TokenLifetimeSeconds } });
});

var api = app.MapGroup("/api/InternalApps").AddEndpointFilter(async (ctx, next) => {
    var auth = ctx.HttpContext.Request.Headers.Authorization.ToString();
    DateTime expires;
    lock (tokens) {
        if (!auth.StartsWith("Bearer ") || !tokens.TryGetValue(auth.Substring(7), out expires) || expires < DateTime.Now) {
            return Results.Unauthorized();
        }
    }
    return await next(ctx);
});

api.MapGet("/VersionCheck", (string appName, string version) => {
    var rsp = new VersionRspDto {
        StorMod = data.Storage.StorMod, storageAccess = data.Storage.ConnectionString, storageContainer = data.Storage.Container
    };
    Version given;
    if (!data.Apps.TryGetValue(appName ?? "", out var minimum)) {
        rsp.Status = string.Format("Application {0} is not known to the platform.", appName);
    }
    else if (!Version.TryParse((version ?? "").Split('+', '-')[0], out given) || given < Version.Parse(minimum)) {
        rsp.Status = string.Format("Version {0} of {1} has expired; the minimum version is {2}.", version, appName, minimum);
    }
    else {
        rsp.allowtoRun = true;
        rsp.Status = string.Format("Version {0} of {1} is allowed to run.", version, appName);
    }
    return Json(rsp);
});

api.MapGet("/GetOrganizationInfo", (string soOrgKey) => {
    var org = FindOrg(soOrgKey);
    return org == null ? Results.NotFound() : Json(new EFWebApi.OrgInfo { soKey = org.soKey, OtherAccountNbr = org.OtherAccountNbr });
});

api.MapGet("/GetDocTyps", (string soOrgKey) => {
    var org = FindOrg(soOrgKey);
    return org == null ? Results.NotFound() : Json(org.DocTypes.Select(d => new DocTypDTO {
        soKey = d.soKey, Name = d.Name, orgName = org.Name, InactiveDate = d.InactiveDate, Status = IsActive(d) ? "Active" : "Inactive"
    }).ToList());
});

api.MapGet("/GetCustomers", () => Json(data.Organizations.Select(o => new CustDTO { soKey = o.soKey, Name = o.Name }).ToList()));

api.MapGet("/GetCustEmailInfo", (bool dateOnly) => {
    var all = data.Organizations.SelectMany(o => o.DocTypes).Where(d => !string.IsNullOrEmpty(d.EmailAddress)).ToList();
    return Json(new CustEmailInfoRsp {
        LastUpdate = data.EmailInfoLastUpdate,
        Customers = dateOnly ? null : data.Organizations.Select(o => new CustEmailInfo {
            CustKey = o.soKey, Name = o.Name, WhiteList = o.WhiteList,
            DocTypes = o.DocTypes.Where(d => !string.IsNullOrEmpty(d.EmailAddress)).Select(d => new DocEmailInfo {
                DocTypeKey = d.soKey, Name = d.Name, EmailAddress = d.EmailAddress, Priority = d.Priority,
                IsDup = all.Exists(x => x != d && string.Equals(x.EmailAddress, d.EmailAddress, StringComparison.OrdinalIgnoreCase))
            }).ToList()
        }).ToList()
    });
});

// Upload side.
api.MapPost("/CreateUploadWorkflow", (HttpRequest req) => {
    var doc = Body<JObject>(req);
    var org = FindOrg((string)doc["OrgKey"]);
    if (org == null || !org.Allowed) {
        return Json(new BeginUploadRsp { Status = string.Format("Customer {0} is not allowed to upload.", (string)doc["OrgKey"]) });
    }
    var docType = org.DocTypes.Find(d => string.Equals(d.soKey, (string)doc["soFormTypesKey"], StringComparison.OrdinalIgnoreCase));
    if (docType == null || !IsActive(docType)) {
        return Json(new BeginUploadRsp { Status = string.Format("Document type {0} is not active for customer {1}.", (string)doc["soFormTypesKey"], org.Name) });
    }
    lock (items) {
        var item = NewItem(new Item {
            OrgKey = org.soKey, DocTypKey = docType.soKey, FileName = (string)doc["FileName"], InstanceID = (string)doc["InstanceID"],
            Descript = (string)doc["Descript"], FileType = (EFWebApi.DownloadTypes)(int)doc["FileTypeID"]
        });
        return Json(new BeginUploadRsp {
            allowed = true, Status = "Upload allowed.", WIKey = item.WIKey,
            StorMod = data.Storage.StorMod, StorAcc = data.Storage.ConnectionString, StorCon = data.Storage.Container
        });
    }
});

api.MapPost("/UpdateUploadStatus", (HttpRequest req) => {
    var doc = Body<JObject>(req);
    return WithItem((string)doc["WIKey"], item => {
        item.StatusCode = (string)doc["StatusCode"];
        item.BlobKey = (string)doc["StorageKey"];
        return Results.Ok();
    });
});

api.MapGet("/UploadingWorkItems", (string CustGuid, string InstanceID) => {
    lock (items) {
        return Json(items.Where(i => i.OrgKey == CustGuid && i.InstanceID == InstanceID && i.StatusCode == "UPLOADING")
            .Select(i => new UploadingDto { soFileName = i.FileName, Descript = i.Descript, soFormTypesKey = i.DocTypKey, soKey = i.WIKey }).ToList());
    }
});

// Download side.
api.MapGet("/SelectWorkItems", (string InstanceID, int MaxNumber) => {
    lock (items) {
        var selected = items.Where(i => i.StatusCode == "UPLOADED" && !i.Downloaded && (i.HeldBy == null || i.HeldBy == InstanceID)).Take(MaxNumber).ToList();
        selected.ForEach(i => i.HeldBy = InstanceID);
        return Json(new SelectItemsRsp {
            CacheTime = DateTime.Now,
            workItems = selected.Select(i => new WorkItem {
                wiKey = i.WIKey, orgKey = i.OrgKey, blobKey = i.BlobKey, docTypKey = i.DocTypKey, fileName = i.FileName,
                StorModel = data.Storage.StorMod, StorAccess = data.Storage.ConnectionString, StorCon = data.Storage.Container
            }).ToList()
        });
    }
});

api.MapPost("/ClearSelections", (HttpRequest req) => {
    var dto = Body<ClearSelectionsDto>(req);
    lock (items) {
        items.Where(i => i.HeldBy == dto.InstanceID && !i.Downloaded).ToList().ForEach(i => i.HeldBy = null);
    }
    return Results.Ok();
});

api.MapPost("/WorkItemDownloaded", (HttpRequest req) => {
    var dto = Body<DownloadedDto>(req);
    lock (items) {
        var item = items.Find(i => i.WIKey == dto.wiKey);
        if (item == null) {
            return Json(new DownloadedRsp { Message = string.Format("Unknown work item {0}.", dto.wiKey) });
        }
        var original = string.IsNullOrEmpty(dto.FileHash) ? null : items.Find(i => i != item && i.Downloaded && i.FileHash == dto.FileHash);
        item.Downloaded = true;
        item.StatusCode = "DOWNLOADED";
        item.FileHash = dto.FileHash;
        item.FileType = dto.fileTypID;
        item.Count = dto.count;
        item.Description = dto.description;
        return Json(new DownloadedRsp {
            Success = true, Duplicate = original != null,
            Message = original == null ? "Download recorded." : string.Format("Duplicate of work item {0}.", original.WIKey)
        });
    }
});

api.MapGet("/DownloadedWorkItems", (string InstanceID) => {
    lock (items) {
        return Json(items.Where(i => i.Downloaded && !i.DownloadCleared && i.HeldBy == InstanceID).Select(i => new DownloadedDto {
            wiKey = i.WIKey, fileTypID = i.FileType, count = i.Count, FileHash = i.FileHash, description = i.Description
        }).ToList());
    }
});

api.MapGet("/ClearDownloaded", (string wiKey) => WithItem(wiKey, item => {
    item.DownloadCleared = true;
    return Results.Ok();
}));

api.MapPost("/WorkItemInPE", (HttpRequest req) => WithItem(Body<WorkItemInPeDTO>(req).wiKey, item => {
    item.StatusCode = "INPE";
    return Results.Ok();
}));

api.MapPut("/setFileException", (HttpRequest req) => {
    var dto = Body<DownloadedDto>(req);
    return WithItem(dto.wiKey, item => {
        item.StatusCode = "EXCEPTION";
        item.Description = dto.description;
        return Results.Ok();
    });
});

// Break-outs: a child work item for each file extracted from a zip, or each document found in an image file.
api.MapPost("/ZipFileBreakOut", (HttpRequest req) => {
    var dto = Body<ZipBreakoutDto>(req);
    return WithItem(dto.parentWIKey, parent => {
        foreach (var child in dto.childItems) {
            child.Duplicate = !string.IsNullOrEmpty(child.FileHash) && items.Exists(i => i.FileHash == child.FileHash);
            child.wiKey = NewItem(new Item {
                ParentWIKey = parent.WIKey, OrgKey = parent.OrgKey, DocTypKey = parent.DocTypKey, InstanceID = parent.InstanceID,
                FileName = child.fileName, FileType = child.fileTypID, Count = child.count, Descript = child.Descript, FileHash = child.FileHash
            }).WIKey;
            child.StorCon = data.Storage.Container;
        }
        return Json(dto.childItems);
    });
});

api.MapPut("/UpdateZipUploadStatus", (HttpRequest req) => WithItem((string)Body<JObject>(req)["ParentWIKey"], parent => {
    items.Where(i => i.ParentWIKey == parent.WIKey).ToList().ForEach(i => i.StatusCode = "UPLOADED");
    return Results.Ok();
}));

api.MapPost("/ImageFileBreakOut", (HttpRequest req) => {
    var dto = Body<ImageFileDocs>(req);
    return WithItem(dto.WIParentKey, parent => Json(dto.children.Select(child => new DocBreakOutResp {
        WIKey = NewItem(new Item {
            ParentWIKey = parent.WIKey, OrgKey = parent.OrgKey, DocTypKey = child.docType ?? parent.DocTypKey, InstanceID = parent.InstanceID,
            FileName = parent.FileName, FileType = EFWebApi.DownloadTypes.Image, Count = child.count, Descript = parent.Descript
        }, "UPLOADED").WIKey,
        sequenceNum = child.sequenceNum
    }).ToList()));
});

app.Run();

class PlatformData {
    public List<User> Users;
    public int TokenLifetimeSeconds;
    public Dictionary<string, string> Apps;
    public StorageInfo Storage;
    public DateTime? EmailInfoLastUpdate;
    public List<Org> Organizations;
}
class User {
    public string Email, Password;
    public bool Disabled;
}
class StorageInfo {
    public string StorMod, ConnectionString, Container;
}
class Org {
    public string soKey, Name, OtherAccountNbr;
    public bool Allowed;
    public List<string> WhiteList;
    public List<DocTypeSeed> DocTypes;
}
class DocTypeSeed {
    public string soKey, Name, EmailAddress, Priority;
    public DateTime InactiveDate;
}
class Item {
    public string WIKey, ParentWIKey, OrgKey, DocTypKey, FileName, InstanceID, Descript, StatusCode, BlobKey, HeldBy, FileHash, Description;
    public EFWebApi.DownloadTypes FileType;
    public int? Count;
    public bool Downloaded, DownloadCleared;
}

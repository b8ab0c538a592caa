/*
 * Wraps an HTTP JSON web service in blocking methods. Each public call builds a query string or
 * serializes a DTO with Json.NET, then sends it through CallRestApps and CallRest. The response
 * text comes back as objects via SafeDeserialize, and null stands for failure. UserLogin must run
 * first, because it stores the authorization header that CallRest attaches to every later request.
 * CallRestApps coordinates threads that share one instance: in auto-reconnect mode an unauthorized
 * reply makes one thread pause the others, log in again and release them to retry. One
 * cancellation token, fired by Cancel, ends waits and cancellable requests.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Net;

namespace AlraNia.EasyForward.WebApi {
    /// <summary>
    /// Logging callback used for every trace, warning and failure message; Error marks the message
    /// as a failure.
    /// </summary>
    public delegate void LogWriter(string Msg, bool Error = false);
    /// <summary>
    /// Status callback; doLogin keeps the string it returns as the prior state and passes it back
    /// after a successful login to restore the display.
    /// </summary>
    public delegate string DuiStateSetter(string NewState);

    /// <summary>
    /// Client for one web service endpoint; one instance is meant to be shared by worker threads,
    /// which is why the error state and thread counter are volatile and changed with Interlocked.
    /// </summary>
    public class EFWebApi {
        /// <summary>
        /// Numeric values are sent to the server as-is in the DTOs and double as indexes into
        /// DownloadTypeNames, so they must stay 1 to 5 and contiguous.
        /// </summary>
        public enum DownloadTypes {
            Zip = 1,
            Image = 2,
            Invalid = 3,
            Email = 4,
            Unknown = 5
        };
        /// <summary>
        /// Slot 0 is a filler so that each enum value indexes its own name directly, e.g. Email (4)
        /// maps to "EMAIL".
        /// </summary>
        private static readonly string[] DownloadTypeNames = new string[] { "dummy", "ZIP", "IMAGE", "INVALID", "EMAIL", "Unknown" };

        private string m_UserName;
        private string m_Password;
        private string m_appName;
        private string m_appVersion;
        /// <summary>
        /// Access token and scheme from the last successful login; doLogin combines them into
        /// m_authHeaders.
        /// </summary>
        private string m_securityToken;
        private string m_token_type;
        /// <summary>
        /// Header copied onto each HttpClient in CallRest; doLogin sets it to null while a login
        /// request is in flight.
        /// </summary>
        private AuthenticationHeaderValue m_authHeaders;
        private string m_apiUrl;
        private LogWriter m_pfnLog;
        private DuiStateSetter m_pfnSetState;
        private bool m_Trace;
        /// <summary>
        /// Owned by this instance and fired only by Cancel; m_Token is its token, read by every
        /// wait and every cancellable request.
        /// </summary>
        private CancellationTokenSource m_CancellationTokenSource;
        private CancellationToken m_Token;
        /// <summary>
        /// 0 while calls flow normally, 1 while one thread is re-logging in; other threads in
        /// CallRestApps wait on m_MreRecovery until it returns to 0.
        /// </summary>
        private volatile int m_ErrorState;
        /// <summary>
        /// Never set by this class, so Wait on it simply sleeps for the retry delay unless the
        /// token is cancelled first.
        /// </summary>
        private ManualResetEventSlim m_LoginRetryMre = new ManualResetEventSlim(false);
        private bool m_autoReconnectMode = true;
        private Random m_Rand = new Random();
        /// <summary>
        /// Number of threads currently inside CallRest via CallRestApps; the recovering thread
        /// waits for it to reach zero before logging in again.
        /// </summary>
        private volatile int m_ThreadsInCallRest;

        /// <summary>
        /// Identifies this workstation to the server as "domain.machine"; sent by
        /// CreateUploadWorkflow and Get_UploadingWorkItems.
        /// </summary>
        private string m_InstanceID = (Environment.UserDomainName + '.' + Environment.MachineName);
        /// <summary>
        /// Starts unsignalled; it is set only after a re-login completes, so threads that see a
        /// nonzero m_ErrorState block here until then.
        /// </summary>
        private ManualResetEventSlim m_MreRecovery = new ManualResetEventSlim(false);

        /// <summary>
        /// Stores settings only; no network call happens until UserLogin or another API method
        /// runs.
        /// </summary>
        public EFWebApi(
                        string apiUrl,
                        bool autoReconnectMode,
                        LogWriter dlgtLog,
                        DuiStateSetter dlgtSetState,
                        bool Trace
                        ) {
            m_apiUrl = apiUrl;
            if (!m_apiUrl.EndsWith("/")) {
                m_apiUrl = m_apiUrl + "/";
            }

            m_autoReconnectMode = autoReconnectMode;
            m_pfnLog = dlgtLog;
            m_pfnSetState = dlgtSetState;
            m_Trace = Trace;

            m_CancellationTokenSource = new CancellationTokenSource();
            m_Token = m_CancellationTokenSource.Token;

        }

        /// <summary>
        /// Cancels the shared token, which breaks out of login retry waits and recovery waits and
        /// aborts requests made with AllowCancellation true.
        /// </summary>
        public void Cancel() {
            m_CancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Finalizer releases the token source; Cancel must not be called after the object has been
        /// collected.
        /// </summary>
        ~EFWebApi() {
            m_CancellationTokenSource.Dispose();
        }

        /// <summary>
        /// Returns the name for an enum value, or a placeholder for out-of-range casts, e.g.
        /// (DownloadTypes)7 yields "&lt;Invalid dlType 7&gt;" instead of throwing on the array
        /// index.
        /// </summary>
        public static string NameOfDownloadType(DownloadTypes dlType) {
            int k = (int)dlType;
            if (k < (int)DownloadTypes.Zip || k > (int)DownloadTypes.Unknown) {
                return string.Format("<Invalid dlType {0}>", k);
            }
            return EFWebApi.DownloadTypeNames[k];
        }


        /// <summary>
        /// Credentials are kept in fields so that CallRestApps can log in again with them after an
        /// authorization failure.
        /// </summary>
        public bool UserLogin(string UserName, string Password) {
            this.m_UserName = UserName;
            this.m_Password = Password;
            return doLogin(true);

        }

        /// <summary>
        /// Posts the credentials until a response with a data block arrives. Without auto-reconnect
        /// it returns false after the first failure. With auto-reconnect it retries indefinitely,
        /// until success or cancellation.
        /// </summary>
        bool doLogin(bool AllowCancellation) {
            RestFailureType FailureCode;
            var authInfoJson = new {
                email = m_UserName,
                password = m_Password
            };
            var body = JsonConvert.SerializeObject(authInfoJson);

            UserLoginRsp rspLogin = null;
            int NumAttempts = 0;
            string OrigState = m_pfnSetState("Logging in to Web Service...");
            while (true) {
                // CallRest copies this header into the request, so it is cleared so that the login
                // post goes out without the old token.
                m_authHeaders = null;
                var rspText = CallRest(RestType.POST, USERLOGIN, body, AllowCancellation,out FailureCode);
                if (rspText != null) {
                    // A response that is not JSON or lacks data counts as a failed attempt, the
                    // same as an HTTP failure.
                    rspLogin = SafeDeserialize<UserLoginRsp>(rspText);
                    if (rspLogin != null && rspLogin.data != null) {
                        break;
                    }
                    m_pfnLog(string.Format("API Login failure. json deserialize failure: {0}.",rspText), true );
                }

                // Logged on every failed attempt; a response that arrived but did not parse also
                // produced the message above.
                m_pfnLog(string.Format("API Login failure. userName={0}.", m_UserName), true);
                if (!m_autoReconnectMode) {
                    return false;
                }

                NumAttempts++;

                m_pfnSetState(string.Format("Retrying Login to Web Service (Attempt: {0})", NumAttempts) );

                try {
                    // Delay is 10 to 30 seconds (10000 ms plus 0 to 19999 ms of jitter), so
                    // several instances do not retry in step.
                    int Jitter = m_Rand.Next(0, 20000);
                    // Uses m_Token even when AllowCancellation is false, so Cancel always
                    // interrupts the retry loop; cancellation throws here and lands in the catch.
                    m_LoginRetryMre.Wait(10000 + Jitter, m_Token);
                    m_LoginRetryMre.Reset();
                }
                catch {
                    string strErr = "Cancellation signalled when retrying Web Service Login.";
                    m_pfnLog(strErr);
                    m_pfnSetState(strErr);
                    // Cancellation during retry surfaces to the caller as a plain Exception rather
                    // than a false result.
                    throw new Exception(strErr);
                }

            }

            m_securityToken = rspLogin.data.access_token;
            m_token_type = rspLogin.data.token_type;
            // Built from the returned scheme and token; every later CallRest sends it as the
            // Authorization header.
            this.m_authHeaders = new AuthenticationHeaderValue(m_token_type, m_securityToken);
            m_pfnLog(string.Format("Logged in to Web Services. userName={0}, url={1}.", m_UserName, m_apiUrl));
            m_pfnSetState(OrigState);
            return true;
        }



        /// <summary>
        /// Shape of the login JSON; only data is read, and a null data block is treated as failure.
        /// </summary>
        private class UserLoginRsp {
            public authInfo data;
            public string error;
        }

        private class authInfo {
            public string access_token;
            public string token_type;
            public int? expires_in;
        }

        /* Get App Version */

        /// <summary>
        /// Call an Apps version check.
        /// </summary>
        public VersionRspDto VersionCheck(string appName, string version) {
            // The app name and version are remembered here only; CreateUploadWorkflow sends them,
            // so they stay null unless VersionCheck ran first.
            m_appName = appName;
            m_appVersion = version;

            RestFailureType FailureCode;
            // Query values are placed into the string as given; CallRest appends it after "?".
            var parameters = string.Format("appName={0}&version={1}", appName, version);
            var rspText = CallRestApps(RestType.GET, VERSIONCHECK, parameters, true, out FailureCode);

            if (rspText == null) return null;

            return SafeDeserialize<VersionRspDto>(rspText);
        }

        /* Clear Selections */

        public void ClearSelections(string centralInstance) {
            RestFailureType FailureCode;
            var dto = new ClearSelectionsDto
            {
                InstanceID = centralInstance
            };

            var json = JsonConvert.SerializeObject(dto);

            CallRestApps(RestType.POST, CLEARSELECTIONS, json, true, out FailureCode);
        }

        /* select items to download */

        public SelectItemsRsp SelectItems(string centralInstance, int maxItems) {
            RestFailureType FailureCode;
            var parameters = string.Format("InstanceID={0}&MaxNumber={1}", centralInstance, maxItems);

            var jszSelect = CallRestApps(RestType.GET, SELECTITEMS, parameters, false, out FailureCode);
            // The server may answer with a bare JSON array or a wrapped object. A leading "["
            // selects the array form and wraps it with a minimum CacheTime. A null response
            // becomes " " for the test and then falls through to SafeDeserialize, which returns
            // null.
            if ((jszSelect ?? " ").StartsWith("[")) {
                List<WorkItem> l = SafeDeserialize<List<WorkItem>>(jszSelect);
                return new SelectItemsRsp {
                    CacheTime = DateTime.MinValue,
                    workItems = l
                };
            }
            else {
                return SafeDeserialize<SelectItemsRsp>(jszSelect);
            }
        }



        //WorkItem Downloaded
        public DownloadedRsp WorkItemDownloaded(string WiKey, DownloadTypes dlType, int? Count, string fileHash, string Message = null) {
            RestFailureType FailureCode;
            var dto = new DownloadedDto
            {
                wiKey = WiKey,
                fileTypID = dlType,
                count = Count,
                FileHash = fileHash,
                description = Message
            };

            var json = JsonConvert.SerializeObject(dto);

            var rspText = CallRestApps(RestType.POST, WORKITEMDOWNLOADED, json, false, out FailureCode);

            DownloadedRsp rsp = SafeDeserialize<DownloadedRsp>(rspText);

            if (rsp == null) {
                m_pfnLog(string.Format("API failure in WorkItemDownloaded(). Json deserialization failure: {0}.", rspText), true);
            }
            else if (!rsp.Success) {
                m_pfnLog(string.Format("Failure in WorkItemDownloaded(): {0}.", rsp.Message), true);
            }
            return rsp;
        }

        //Downloaded WorkItems
        public List<DownloadedDto> Get_DownloadedWorkItems(string InstanceID) {
            RestFailureType FailureCode;
            var parameters = string.Format("InstanceID={0}", InstanceID);
            var rspText = CallRestApps(RestType.GET, DOWNLOADEDWORKITEMS, parameters, false, out FailureCode);

            return SafeDeserialize<List<DownloadedDto>>(rspText);
        }

        /// <summary>
        /// Returns the raw response text, or null on failure, without parsing it.
        /// </summary>
        public string ClearDownloaded(string wiKey) {
            RestFailureType FailureCode;
            var parameters = string.Format("wiKey={0}", wiKey);
            return CallRestApps(RestType.GET, CLEARDOWNLOADED, parameters,true,out FailureCode);
        }


        /// <summary>
        /// Breakout a Zip file
        /// </summary>
        /// <param name="ZipData"></param>
        public List<ExtractItem> ZipFileBreakout(ZipBreakoutDto ZipData) {
            RestFailureType FailureCode;
            var json = JsonConvert.SerializeObject(ZipData);

            var rspText = CallRestApps(RestType.POST, ZIPFILEBREAKOUT, json, false, out FailureCode);

            return SafeDeserialize<List<ExtractItem>>(rspText);
        }

        /// <summary>
        /// Update Zip Upload Status
        /// </summary>
        public string UpdateZipUploadStatus(string parentWIKey) {
            RestFailureType FailureCode;
            var zipUploadStatus = new {
                ParentWIKey = parentWIKey
            };

            var json = JsonConvert.SerializeObject(zipUploadStatus);
            return CallRestApps(RestType.PUT, UPDATEZIPUPLOADSTATUS, json, false, out FailureCode);
        }

        /// <summary>
        /// Breakout an Image file
        /// </summary>
        public List<DocBreakOutResp> ImageFileBreakOut(ImageFileDocs DocData) {
            RestFailureType FailureCode;
            var json = JsonConvert.SerializeObject(DocData);

            var rspText = CallRestApps(RestType.POST, IMAGEFILEBREAKOUT, json, false, out FailureCode);

            return SafeDeserialize<List<DocBreakOutResp>>(rspText);
        }


        /// <summary>
        /// GetOrgDocTypes()
        /// </summary>
        public List<DocTypDTO> GetDocTypes(string orgKey) {
            RestFailureType FailureCode;
            var parameters = string.Format("soOrgKey={0}", orgKey);
            var rspText = CallRestApps(RestType.GET, GETDOCTYPES, parameters, false, out FailureCode);
            // Null means either the call failed or the body did not parse; both are logged
            // together with the response text.
            var docs = SafeDeserialize<List<DocTypDTO>>(rspText);
            if (docs == null) {
                m_pfnLog(string.Format("API failure in GetOrgDocTypes(), orgKey={0}. Json deserialization failure: {1}.", orgKey, rspText), true);
            }
            return docs;
        }

        /// <summary>
        /// Fetches each organization in turn and keys the result by the soKey the server returns,
        /// not by the requested key. Any single failure returns null for the whole batch, and a
        /// duplicate soKey keeps the first entry. An empty list gives an empty dictionary.
        /// </summary>
        public Dictionary<string, OrgInfo> GetOrganizationsInfo(List<string> OrgList) {
            Dictionary<string, OrgInfo> dict = new Dictionary<string, OrgInfo>();
            foreach (var orgKey in OrgList) {
                var info = GetOrganizationInfo(orgKey);
                if (info == null) {
                    return null;
                }
                if (!dict.ContainsKey(info.soKey)) {
                    dict.Add(info.soKey, info);
                }
            }
            return dict;
        }

        public class OrgInfo {
            public string soKey;
            public string OtherAccountNbr;
        }

        /// <summary>
        /// GetOrganizationInfo()
        /// </summary>
        public OrgInfo GetOrganizationInfo(string orgKey) {
            RestFailureType FailureCode;
            var parameters = string.Format("soOrgKey={0}", orgKey);
            // Unlike most lookups this one is cancellable, so Cancel can end a long
            // GetOrganizationsInfo loop.
            var rspText = CallRestApps(RestType.GET, GETORGANIZATIONINFO, parameters, true, out FailureCode);
            var orgInfo = SafeDeserialize<OrgInfo>(rspText);
            if (orgInfo == null) {
                m_pfnLog(string.Format("API failure in GetOrganizationInfo(), orgKey={0}. Json deserialization failure: {1}.", orgKey, rspText), true);
            }
            return orgInfo;
        }

        /// <summary>
        /// WorkItemInPE()
        /// </summary>
        public void WorkItemInPE(string WiKey) {
            RestFailureType FailureCode;
            var d = new WorkItemInPeDTO {
                wiKey = WiKey,
            };
            var jsonDto = JsonConvert.SerializeObject(d);
            CallRestApps(RestType.POST, WORKITEMINPE, jsonDto, false, out FailureCode);
        }

        /// <summary>
        /// Reuses DownloadedDto with only the key and description filled; every other field
        /// serializes with its default value.
        /// </summary>
        public void setFileException(string wiKey, string description) {
            RestFailureType FailureCode;
            var dto = new DownloadedDto {
                wiKey = wiKey,
                description = description
            };
            var dJSON = JsonConvert.SerializeObject(dto);

            CallRestApps(RestType.PUT, SETFILEEXCEPTION, dJSON, false ,out FailureCode);
        }


        /// <summary>
        /// Create Upload Work Flow
        /// </summary>
        public BeginUploadRsp CreateUploadWorkflow(string FileName, string DocKey, string OrgKey, string Descript) {
            // Shortcut that uses method "easy.folder" and file type Unknown.
            return CreateUploadWorkflow(FileName, DocKey, OrgKey, Descript, "easy.folder", DownloadTypes.Unknown);
        }

        /// <summary>
        /// Fills the upload DTO from the arguments, this machine's identity and the app name and
        /// version saved by VersionCheck. Storage type and location are fixed values. Returns null
        /// when the call fails or the reply does not parse.
        /// </summary>
        public BeginUploadRsp CreateUploadWorkflow(string FileName, string DocKey, string OrgKey, string Descript, string Method, DownloadTypes fileTypID) {
            RestFailureType FailureCode;
            var readyForUpload = new DocumentDTO {
                Method = Method,
                WorkStation = Environment.MachineName,
                UserID = Environment.UserName,
                InstanceID = m_InstanceID,
                CustomerID = string.Empty,
                OrgKey = OrgKey,
                UserData = null,
                FileName = FileName,
                FileTypeID = fileTypID,
                soFormTypesKey = DocKey,
                FormType = "",
                StorageType = "Azure Blob",
                StorageLocation = "Primary",
                Descript = Descript,
                soUploadApp = m_appName,
                soUploadAppVersion = m_appVersion
            };

            var dJSON = JsonConvert.SerializeObject(readyForUpload);
            var rspText = CallRestApps(RestType.POST, CREATEUPLOADWORKFLOW, dJSON, false, out FailureCode);
            return SafeDeserialize<BeginUploadRsp>(rspText);
        }

        /// <summary>
        /// Update Upload workflow
        /// </summary>
        public bool UpdateUploadStatus(string blobKey, string WIKey, double MS) {
            RestFailureType FailureCode;
            // Only the upload-completion fields are set; the rest of the shared DocumentDTO
            // serializes with its default value.
            var uploadStatus = new DocumentDTO {
                StorageKey = blobKey,
                WIKey = WIKey,
                duration = Convert.ToInt32(MS),
                StatusCode = "UPLOADED"
            };

            var dJSON = JsonConvert.SerializeObject(uploadStatus);
            var rspText = CallRestApps(RestType.POST, UPDATEUPLOADSTATUS, dJSON, false, out FailureCode);
            // Success means only that some response body came back; its contents are not
            // inspected.
            if (rspText == null) return false;
            return true;
        }

        public List<UploadingDto> Get_UploadingWorkItems(string CustID) {
            RestFailureType FailureCode;
            var parameters = string.Format("CustGuid={0}&InstanceID={1}", CustID, m_InstanceID);
            var rspText = CallRestApps(RestType.GET, UPLOADINGWORKITEMS, parameters, false, out FailureCode);

            return SafeDeserialize<List<UploadingDto>>(rspText);
        }

        public List<CustDTO> GetCustomers() {
            RestFailureType FailureCode;
            // No query parameters, so the request URL ends with a bare "?".
            var rspText = CallRestApps(RestType.GET, GETCUSTOMERS, "", false, out FailureCode);
            var custList = SafeDeserialize<List<CustDTO>>(rspText);
            if (custList == null) {
                m_pfnLog(string.Format("API failure in GetCustomers(). Json deserialization failure: {0}.", rspText), true);
            }

            return custList;
        }

        public CustEmailInfoRsp GetCustEmailInfo(bool dateOnly) {
            RestFailureType FailureCode;
            // The bool is formatted by string.Format, so the query reads dateOnly=True or
            // dateOnly=False.
            var parameters = string.Format("dateOnly={0}", dateOnly);
            var rspText = CallRestApps(RestType.GET, GETCUSTEMAILINFO, parameters, false, out FailureCode);
            var rspData = SafeDeserialize<CustEmailInfoRsp>(rspText);
            if (rspData == null) {
                m_pfnLog(string.Format("API failure in GetCustEmailInfo(). Json deserialization failure: {0}.", rspText), true);
            }

            return rspData;
        }

        /// <summary>
        /// Set by CallRest to classify why it returned null; CallRestApps acts only on
        /// Authorization.
        /// </summary>
        enum RestFailureType {
            None,
            Authorization,
            Timeout,
            Cancellation,
            NotFound,
            Other
        }

        enum RestType { POST, GET, DELETE, PUT }
        /// <summary>
        /// Runs CallRest and returns its text, or null for a non-authorization failure or when
        /// auto-reconnect is off. An authorization failure in auto-reconnect mode triggers a
        /// re-login and then a retry of the same call. Cancellation is raised as an Exception.
        /// </summary>
        string CallRestApps(RestType restType, string Method, string Params, bool AllowCancellation, out RestFailureType FailureCode) {
            while (true) {

                // While another thread is recovering, new calls block here, then loop back and
                // check the state again before entering CallRest.
                if (m_ErrorState != 0) {
                    m_MreRecovery.Wait(m_Token);
                    continue;
                }
                // The counter brackets only the CallRest call, so it tells the recovering thread
                // how many requests are still in flight.
                Interlocked.Increment(ref m_ThreadsInCallRest);

                var strRsp = CallRest(restType, Method, Params, AllowCancellation, out FailureCode);

                Interlocked.Decrement(ref m_ThreadsInCallRest);
                if (strRsp != null) {
                    return strRsp;
                }

                // Checked before the failure code so that a cancelled token always ends the loop,
                // even when auto-reconnect would retry.
                if (m_Token.IsCancellationRequested) {
                    throw new Exception(string.Format("API call {0} Cancelled.", Method));
                }

                if (!m_autoReconnectMode) {
                    return null;
                }

                if (FailureCode != RestFailureType.Authorization) {
                    return null;
                }
                // Only the thread that changes the state from 0 to 1 performs recovery; any thread
                // that finds it already 1 loops back and waits on m_MreRecovery instead.
                if (Interlocked.Exchange(ref m_ErrorState, 1) != 1) {
                    m_MreRecovery.Reset();
                    // Wait for all (other) threads to exit.
                    while (m_ThreadsInCallRest != 0) {
                        Thread.Sleep(1000);
                    }

                    // The result is not checked: after the pause the state is cleared, waiting
                    // threads are released, and the original call is retried.
                    doLogin(AllowCancellation);
                    // Pause after login before releasing the waiting threads.
                    Thread.Sleep(10000);
                    Interlocked.Exchange(ref m_ErrorState, 0);
                    m_MreRecovery.Set();
                }
            }
        }




        /// <summary>
        /// Makes one blocking request with a fresh HttpClient and returns the body on a 2xx status.
        /// Otherwise it logs, sets FailureCode and returns null; it does not throw for HTTP or
        /// network errors.
        /// </summary>
        string CallRest(RestType restType, string Method, string Params, bool AllowCancellation, out RestFailureType FailureCode) {
            FailureCode = RestFailureType.None;
            // Requests marked non-cancellable use CancellationToken.None, so Cancel does not
            // interrupt them.
            CancellationToken Token = AllowCancellation ? m_Token : CancellationToken.None;


            using (HttpClient client = new HttpClient()) {

                // A request can block the calling thread for up to 200 seconds before it fails.
                client.Timeout = TimeSpan.FromSeconds(200);
                DateTime dtEntered = DateTime.Now;
                if (m_Trace) {
                    m_pfnLog(string.Format("<APITRACE> CallTo {0}.", Method), false);
                }
                // Attached on every call, so a request made before login, or while doLogin has
                // cleared it, carries no Authorization header.
                client.DefaultRequestHeaders.Authorization = m_authHeaders;
                Task<HttpResponseMessage> rspTask = null;

                try {
                    if (restType == RestType.POST) {
                        rspTask = client.PostAsync(
                                                m_apiUrl + Method,
                                                new StringContent(Params, System.Text.Encoding.UTF8,
                                                "application/json"
                                                ),
                                                Token);
                    }
                    else if (restType == RestType.PUT) {
                        rspTask = client.PutAsync(
                                                  m_apiUrl + Method,
                                                  new StringContent(Params, System.Text.Encoding.UTF8,
                                                     "application/json"
                                                  ),
                                                  Token);

                    }
                    else if (restType == RestType.GET) {
                        // Params is appended after "?" as given, e.g. "wiKey=123" yields base URL
                        // + method + "?wiKey=123".
                        string url = m_apiUrl + Method + "?" + Params;
                        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        rspTask = client.GetAsync(url, Token);
                    }
                    else if (restType == RestType.DELETE) {
                        string url = m_apiUrl + Method + "?" + Params;
                        rspTask = client.DeleteAsync(url, Token);
                    }


                    // Blocks the calling thread until the request finishes; failures come out of
                    // .Result wrapped in AggregateException.
                    var rspHttp = rspTask.Result;


                    if (m_Trace) {
                        m_pfnLog(string.Format("<APITRACE> Return {0}, Success={1}, Time={2,1:N2}s",
                            Method, rspHttp.IsSuccessStatusCode,
                            (DateTime.Now - dtEntered).TotalSeconds
                            ), false);
                    }

                    if (rspHttp.IsSuccessStatusCode) {
                        return rspHttp.Content.ReadAsStringAsync().Result;
                    }

                    // The password value in Params is masked by CleanForLog before the parameters
                    // are logged.
                    m_pfnLog(
                        string.Format("Web Services failure in {0} method {1}.  StatusCode={2}, ReasonPhrase={3}.\r\nURL={4}.\r\nParams={5}.",
                           restType == RestType.POST ? "POST" : "GET", Method, rspHttp.StatusCode, rspHttp.ReasonPhrase, this.m_apiUrl, CleanForLog(Params)),
                        true);

                    // Only 401 is reported as Authorization, which is the one code that makes
                    // CallRestApps log in again.
                    if (rspHttp.StatusCode == HttpStatusCode.Unauthorized) {
                        FailureCode = RestFailureType.Authorization;
                    }
                    else if (rspHttp.StatusCode == HttpStatusCode.NotFound) {
                        FailureCode = RestFailureType.NotFound;
                    }
                    else {
                        FailureCode = RestFailureType.Other;
                    }


                    return null;
                }
                catch (TaskCanceledException ex) {
                    string s = string.Format(
                                "TaskCanceledException in {0} {1}, Message={2}, hresult={3}.\r\nURL={4}.\r\nParams={5}.",
                                restType == RestType.POST ? "POST" : "GET", Method, ex.Message, ex.HResult, m_apiUrl, CleanForLog(Params));
                    m_pfnLog(s,true);
                    FailureCode = RestFailureType.Cancellation;
                    return null;
                }
                catch (HttpRequestException ex) {
                    string s = string.Format(
                                "HttpRequestException in {0} {1}, Message={2}, hresult={3}.\r\nURL={4}.\r\nParams={5}.",
                                restType == RestType.POST ? "POST" : "GET", Method, ex.Message, ex.HResult, m_apiUrl, CleanForLog(Params));
                    m_pfnLog(s, true);
                    FailureCode = RestFailureType.Other;

                    return null;
                }
                catch (Exception ex) {

                    // Since .Result wraps task failures, most request errors arrive here. The
                    // inner exception's message is checked to tell a cancellation from other
                    // errors.
                    string s = string.Format(
                                "Exception in {0} {1}, Message={2}, hresult={3}.\r\nURL={4}.\r\nParams={5}.",
                                restType == RestType.POST ? "POST" : "GET", Method, ex.Message, ex.HResult, m_apiUrl, CleanForLog(Params));
                    m_pfnLog(s, true);
                    FailureCode = RestFailureType.Other;
                    if (ex.InnerException != null && ex.InnerException.Message != null && ex.InnerException.Message.ToUpper().Contains("CANCELED")) {
                        FailureCode = RestFailureType.Cancellation;
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns default(DtoType) for null or whitespace input and for any parse error, logging
        /// the latter. Callers of reference types therefore treat null as any failure.
        /// </summary>
        public DtoType SafeDeserialize<DtoType>(string JString) {
            DtoType result = default(DtoType);
            if (string.IsNullOrWhiteSpace(JString)) {
                return result;
            }
            try {
                result = JsonConvert.DeserializeObject<DtoType>(JString);
            }
            catch (Exception ex) {
                string msg = string.Format("Warning: Unable to deserialize JSON string to DTO type {0}.\r\nJSON={1}.\r\nMsg={2}.",
                    typeof(DtoType).Name, JString, ex.Message);
                m_pfnLog(msg, true);
            }
            return result;
        }



        /// <summary>
        /// Relative endpoint paths appended to m_apiUrl, which always ends in "/".
        /// </summary>
        private const string USERLOGIN = "api/PlatformAuth/UserLogin";
        /* Get App Version */
        private const string VERSIONCHECK = "api/InternalApps/VersionCheck";
        /* Clear Selections */
        private const string CLEARSELECTIONS = "api/InternalApps/ClearSelections";
        /* select items to download */
        private const string SELECTITEMS = "api/InternalApps/SelectWorkItems";

        /* WorkItem Downloaded */
        private const string WORKITEMDOWNLOADED = "api/InternalApps/WorkItemDownloaded";
        /* Downloaded WorkItems*/
        private const string DOWNLOADEDWORKITEMS = "api/InternalApps/DownloadedWorkItems";
        /* Clear Downloaded */
        private const string CLEARDOWNLOADED = "api/InternalApps/ClearDownloaded";
        /* Breakout Zip file */
        private const string ZIPFILEBREAKOUT = "api/InternalApps/ZipFileBreakOut";
        /* Update Zip Upload Status */
        private const string UPDATEZIPUPLOADSTATUS = "api/InternalApps/UpdateZipUploadStatus";
        /* Breakout Image file */
        private const string IMAGEFILEBREAKOUT = "api/InternalApps/ImageFileBreakOut";
        /* GetOrgDocTypes()*/
        private const string GETDOCTYPES = "api/InternalApps/GetDocTyps";
        /* GetOrganizationInfo()*/
        private const string GETORGANIZATIONINFO = "api/InternalApps/GetOrganizationInfo";
        /* WorkItemInPE() */
        private const string WORKITEMINPE = "api/InternalApps/WorkItemInPE";
        /* setFileException */
        private const string SETFILEEXCEPTION = "api/InternalApps/setFileException";

        /* Create Upload Work Flow */
        private const string CREATEUPLOADWORKFLOW = "api/InternalApps/CreateUploadWorkflow";
        /* Update Upload status */
        private const string UPDATEUPLOADSTATUS = "api/InternalApps/UpdateUploadStatus";

        private const string GETCUSTOMERS = "api/InternalApps/GetCustomers";

        private const string UPLOADINGWORKITEMS = "api/InternalApps/UploadingWorkItems";
        private const string GETCUSTEMAILINFO = "api/InternalApps/GetCustEmailInfo";


        /// <summary>
        /// Shared body for creating an upload workflow and reporting upload status; each caller
        /// fills only the fields its endpoint needs.
        /// </summary>
        class DocumentDTO {
            public string Method;
            public string WorkStation;
            public string UserID;
            public string InstanceID;
            public string CustomerID;
            public string UserData;
            public string FileName;
            public DownloadTypes FileTypeID;
            public string FormType;
            public string soFormTypesKey;
            public string StorageType;
            public string StorageLocation;
            public string StorageKey;
            public string OrgKey;
            public string WIKey;
            public int duration;
            public string StatusCode;
            public string Descript;
            public string soUploadApp;
            public string soUploadAppVersion;
        }

        /// <summary>
        /// Masks the first "password" value in a JSON body for logging, e.g.
        /// {"email":"a","password":"xyz"} becomes {"email":"a","password":"*"}.
        /// </summary>
        private static string CleanForLog(string Param) {
            int passwordKey = Param.IndexOf("\"password\"", 0, StringComparison.InvariantCultureIgnoreCase);
            if (passwordKey > -1) {
                // Searches from just past the 10-character quoted key "\"password\"" to find the
                // quote that opens the value.
                int valueStart = Param.IndexOf('"', passwordKey + 10);
                if (valueStart > -1) {
                    int valueEnd = Param.IndexOf('"', valueStart + 1);
                    // An empty value ("") has its closing quote right after the opening one, so it
                    // is left unchanged.
                    if (valueEnd > valueStart + 1) {
                        Param = Param.Substring(0, valueStart + 1) + '*' + Param.Substring(valueEnd);
                    }
                }
            }
            return Param;
        }

    }
}

/*
 * Runs a folder-polling upload service. OnStart loads the configuration, checks that scan folders
 * exist, initialises the status transport and starts a worker thread. The worker logs in to the
 * web API, checks the version and document types, and moves back any files whose upload was
 * interrupted. It then keeps scanning the scan folders; each due file is uploaded to blob storage
 * through an API-issued workflow, moved to a dated Done folder and reported. A second thread posts
 * a status snapshot every four seconds, or sooner when DuiMre is signalled. Volatile fields and
 * two reset events link the worker, the status thread and the OnStop, OnPause and OnResume
 * callers, and OnStop may only follow a successful OnStart.
 */
namespace AlraNia.EasyFolderLib
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Diagnostics;
    using System.Reflection;
    using System.IO;
    using System.Windows.Forms;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Cryptography;

    using AlraNia.LogWriter;
    using AlraNia.EasyForward.WebApi;

    /// <summary>
    /// Its state is touched from three sides: the caller's thread (OnStart, OnStop, OnPause,
    /// OnResume), the worker thread and the status thread. That is why the shared flags are
    /// volatile and DuiFileInfo is only used under a lock.
    /// </summary>
    public class EasyFolderLib
    {
        //
        // Application states.
        //
        private enum AppState
        {
            /// <summary>
            /// OnStart sets RUNNING only after the worker has been launched. ShutdownDUIServices
            /// and a normal worker exit set STOPPED. GetCurrentStatus picks the displayed program
            /// state from this value.
            /// </summary>
            STOPPED,
            RUNNING
        }

        // Processing states.
        private enum SubState
        {
            /// <summary>
            /// The worker sets these as it moves between login, waiting, folder scanning and
            /// uploading. They are read only by GetCurrentStatus, which turns them into the
            /// "Running - ..." text.
            /// </summary>
            CONNECTING,
            IDLE,
            POLLING,
            UPLOADING
        }

        // Results of processing a single file.
        private enum ProcessState
        {
            /// <summary>
            /// The worker loop reacts to each result. FOLDERFAILURE schedules a retry with a
            /// growing delay. CUSTNOTALLOWED suspends the whole customer and DOCTYPENOTACTIVE marks
            /// that document setting inactive. APIFAILURE and BLOBFAILURE stop the service, and
            /// SUCCESS needs no action.
            /// </summary>
            SUCCESS,
            BLOBFAILURE,
            APIFAILURE,
            FOLDERFAILURE,
            CUSTNOTALLOWED,
            DOCTYPENOTACTIVE
        }

        private Thread _workerThread;

        /// <summary>
        /// ServiceStartTime is reported to the status display as UpSince while the service runs.
        /// </summary>
        private DateTime ServiceStartTime;
        private DateTime ServiceStartDate;
        private ManualResetEventSlim _MreWorkerWaitForApi = new ManualResetEventSlim();
        /// <summary>
        /// OnStop and OnResume set this event to wake the worker from its paused wait or its
        /// poll-interval wait. The worker resets it after each wake so that the next wait blocks
        /// again.
        /// </summary>
        private ManualResetEventSlim _MreWorkerWaitOnQueue = new ManualResetEventSlim();
        /// <summary>
        /// Each OnStart creates a new source and OnStop cancels and disposes it. The worker loop
        /// and both waits observe the token, and RunWorkerThread uses it to tell a requested stop
        /// from a failure.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private CancellationToken _cancellationToken;
        private volatile AppState _appState;
        private volatile SubState _subState;

        /// <summary>
        /// Set only when the version check refuses to run, so that a stopped service is shown as
        /// "Stopped - Version Expired".
        /// </summary>
        private volatile bool _VersionExpired;
        private volatile bool _Paused;
        /// <summary>
        /// _CurrentFile, _TotalFiles, _LoggedMsg and _FileErrors are written by the worker and only
        /// read by GetCurrentStatus for the status block.
        /// </summary>
        private volatile string _CurrentFile;
        private volatile int _TotalFiles;
        private volatile string _LoggedMsg;
        private volatile int _FileErrors;
        /// <summary>
        /// This is static because SetServiceStateFunc is static and is handed to EFWebApi as a
        /// callback, so both the API and the worker write the host-state text shown on the status
        /// display.
        /// </summary>
        private volatile static string _ApiStateMessage = null;
        /// <summary>
        /// True from the start of WorkerThread until it finishes or fails. OnStop spins on this
        /// flag, so every worker exit path must clear it.
        /// </summary>
        private volatile bool _WorkerThreadAlive;

        // 
        // DUI stuff.
        //
        private CDuiTransport DuiInf;
        /// <summary>
        /// Each state change signals this event so the status thread posts at once instead of
        /// waiting out its 4000 ms timeout. It is public and static, so any code can prod the
        /// status thread.
        /// </summary>
        public static ManualResetEventSlim DuiMre = new ManualResetEventSlim(false);
        /// <summary>
        /// Handshake between ShutdownDUIServices and DuiRunThread: the first flag asks the status
        /// thread to leave its loop, and the second confirms that it has posted its last block.
        /// </summary>
        private volatile bool DuiRequestShutdown;
        private volatile bool DuiShutdownAck;
        /// <summary>
        /// Holds the most recent per-file states, capped at five by UpdateFileStats. Both the
        /// worker and the status thread lock it.
        /// </summary>
        private Queue<DuiFileState> DuiFileInfo = new Queue<DuiFileState>();

        //
        // Easy Folder Stuff:
        //
        private Int32 PollInterval = 16;
        private EFWebApi _WebApi;
        /// <summary>
        /// Updated only after a successful version check. The poll loop compares the elapsed hours
        /// against it to decide when to check the version again.
        /// </summary>
        private DateTime _VerCheckTime = DateTime.MinValue;
        /// <summary>
        /// Besides the run permission, the response supplies the storage access value and the
        /// fallback container used by ProcessFile.
        /// </summary>
        private VersionRspDto _VersionInfo;
        public AppConfig _appCfg;
        public UserConfig _userCfg;

        /// <summary>
        /// Holds files that were uploaded but could not be moved to Done. MakeWorkList skips them,
        /// so a file left in the scan folder is not uploaded again.
        /// </summary>
        public CLockedFileList _BadFileList = new CLockedFileList();
        //
        // Constructor.
        //
        public EasyFolderLib()
        {
        }

        /// <summary>
        /// Any failure here throws before the worker starts: a repeat start while RUNNING, missing
        /// valid scan folders, or a status transport error. The token source is recreated on every
        /// start because OnStop disposes the old one.
        /// </summary>
        public void OnStart()
        {
            String errMsg;

            Logger.Write("START command received");

            //
            // Check to avoid multiple start commands.
            //
            if (this._appState == AppState.RUNNING)
            {
                // Only RUNNING is rejected, so a start after a completed stop is accepted.
                throw new Exception("START command ignored, service is already started.");
            }

            _cancellationTokenSource = new CancellationTokenSource();
            _cancellationToken = _cancellationTokenSource.Token;

            this.ServiceStartTime = DateTime.Now;
            this.ServiceStartDate = DateTime.Now.Date;

            //
            // Name the main thread:
            //
            if (Thread.CurrentThread.Name == null)
            {
                // Only an unnamed thread is named, because a thread's name can be set only once.
                Thread.CurrentThread.Name = "EasyFolder";
            }

            //
            // Get the application configuation file (XML/json).
            //
            _appCfg = AppConfig.LoadConfig();

            // The configuration is loaded first because it supplies the log path and the purge
            // days. The logger must be initialised before any of the banner lines below are
            // written.
            Logger.InitLogFile(_appCfg.LogFilePath, _appCfg.LogPurgeDays, "EasyFolder");

            Logger.Write("AlraNia " + "EasyFolder" + "(tm) Service start-up. " + DateTime.Now.ToString("yyyy/MM/dd"));
            Logger.Write(String.Format("Product Name:   {0}.", Application.ProductName));
            Logger.Write(String.Format("Version:        {0}.", Application.ProductVersion));
            Logger.Write(String.Format("Process Path:   {0}.", Process.GetCurrentProcess().MainModule.FileName));
            // Logs name and location only for assemblies whose full name contains "EasyFolderLib",
            // compared without regard to case.
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.FullName.IndexOf("EasyFolderLib", StringComparison.InvariantCultureIgnoreCase) != -1)
                {
                    Logger.Write(String.Format("Assembly:       {0}.", a.FullName));
                    Logger.Write(String.Format("Location:       {0}.", a.Location));
                }
            }
            Logger.Write(String.Format("Command Line:   {0}.", Environment.CommandLine));
            Logger.Write(String.Format("Machine Name:   {0}.", Environment.MachineName));
            Logger.Write(String.Format("Domain Name:    {0}.", Environment.UserDomainName));
            Logger.Write(String.Format("User Name:      {0}.", Environment.UserName));
            Logger.Write(String.Format("OS is 64-bit:   {0}.", Environment.Is64BitOperatingSystem));
            Logger.Write(String.Format("Process 64-bit: {0}.", Environment.Is64BitProcess));
            Logger.Write(String.Format("OS Version:     {0}.", Environment.OSVersion.ToString()));
            Logger.Write(String.Format("ProcessorCount: {0}.", Environment.ProcessorCount));
            Logger.Write(String.Format("CLR Version:    {0}.", Environment.Version.ToString()));

            // Settings are loaded after logging starts so that LoadSettings can report through
            // Logger.Write. An invalid result stops start-up before any thread exists.
            _userCfg = UserConfig.LoadSettings(_appCfg.UserConfigFile, Logger.Write);
            if (!_userCfg.IsValid)
            {
                String msg = "There are no valid scan folders defined in the user configuration." + "\n" +
                    "          Uploads cannot be processed until scan folders are configured." + "\n" +
                    "          Service cannot be started.";
                Logger.Write(msg);
                throw new Exception(msg);
            }
            Logger.Write("User Settings:");
            Logger.Write(String.Format("UserID:   {0,-16}  (configured on: {1})", _userCfg.CreatedByUser, _userCfg.CreatedOn.ToString("yyyy-MM-dd HH:mm:ss")));
            foreach (CustSettings cs in _userCfg.HotFolders)
            {
                // Only the first 16 characters of the customer key are logged.
                Logger.Write(String.Format("    Customer: {0,-16} ({1}):", cs.custName, cs.custKey.Substring(0, 16)));
                foreach (DocSettings ds in cs.docSetList)
                {
                    // Each document line is followed by optional markers: "(+SubF)" when
                    // subfolders are scanned, "(Invalid)" and "(Disabled)".
                    Logger.Write(String.Format("        {0,-16} {1,-36} ScanTo={2}. Done={3}{4}{5}{6}.", ds.docName, ds.docKey, ds.ScanFolder, ds.DoneFolder,
                        ds.IncludeSubfolders ? " (+SubF)" : "",
                        ds.IsValid ? "" : " (Invalid)",
                        ds.Disabled ? " (Disabled)" : ""));
                }
            }

            Logger.Write("Initializing DUI.");
            DuiInf = new CDuiTransport();
            // The writer must be ready before the worker starts, because the status thread the
            // worker launches posts through DuiInf.
            if (!DuiInf.InitWriter(out errMsg))
            {
                Logger.Write("Cannot initialize DUI:" + "\n          " + errMsg);
                throw new Exception("Cannot initialize DUI:" + "\n" + errMsg);
            }

            //
            // now start the worker thread.
            //
            Logger.Write("Initializing Worker Thread.");
            // Clearing the pause flag means a service paused before an earlier stop starts out
            // running.
            this._Paused = false;
            this._workerThread = new Thread(new ThreadStart(this.RunWorkerThread));
            this._workerThread.Start();

            // The state is set after Start, so for a short time the worker runs while _appState
            // still holds its previous value.
            this._appState = AppState.RUNNING;
            return;
        }

        /// <summary>
        /// The order matters. Cancelling the token, cancelling the API and setting the queue event
        /// each release a different place where the worker may be blocked. The method then spins
        /// with no timeout until the worker clears _WorkerThreadAlive.
        /// </summary>
        public void OnStop()
        {
            //
            // Report when the service is already stopped:
            //
            if (this._appState == AppState.STOPPED)
            {
                // This only logs; the stop sequence below still runs.
                Logger.Write("STOP command received when service is already stopped.");
            }

            Logger.Write("STOP command received - stopping service...");


            // Cancelling makes the worker's Wait calls throw OperationCanceledException, which the
            // worker catches and uses to leave its loop.
            _cancellationTokenSource.Cancel();

            if (_WebApi != null)
            {
                // _WebApi exists only once the worker has created it, hence the null check.
                _WebApi.Cancel();
            }

            //
            // Release wait on queue.
            //
            _MreWorkerWaitOnQueue.Set();

            //
            // Now wait for thread to exit:
            //
            while (_WorkerThreadAlive)
            {
                // Polls every 20 ms. OnStop returns only after the worker has run its shutdown
                // path, which includes waiting for the status thread.
                Thread.Sleep(20);
            }

            Thread.Sleep(100);
            // Resetting after the worker is gone clears the signal OnStop set, so a later start
            // does not begin with a stale wake-up.
            _MreWorkerWaitOnQueue.Reset();

            Logger.Write("AlraNia " + "EasyFolder" + "(tm) Service stopped. " + DateTime.Now.ToString("yyyy/MM/dd"));
            Logger.Write(" ");

            // The next OnStart creates a fresh source to replace this one.
            _cancellationTokenSource.Dispose();

            return;
        }


        /// <summary>
        /// Only the flag is set. The worker notices it at the top of its next loop pass, so an
        /// upload in progress or a running poll-interval wait finishes first. The status thread is
        /// signalled so the display shows "Paused".
        /// </summary>
        public void OnPause()
        {
            this._Paused = true;
            Logger.Write("PAUSE command received.");
            DuiMre.Set();
        }

        /// <summary>
        /// Setting the queue event wakes the worker from its paused wait. If the worker was in a
        /// poll-interval wait instead, that wait ends early and the next poll starts at once.
        /// </summary>
        public void OnResume()
        {
            this._Paused = false;
            _MreWorkerWaitOnQueue.Set();
            Logger.Write("RESUME command received.");
            DuiMre.Set();
        }


        /// <summary>
        /// _appState is set to STOPPED before the request, so the final block the status thread
        /// posts already reads "Stopped". The method then polls every 10 ms for the
        /// acknowledgement.
        /// </summary>
        private void ShutdownDUIServices()
        {
            _appState = AppState.STOPPED;
            DuiRequestShutdown = true;
            DuiMre.Set();
            DateTime timeout = DateTime.Now;

            // If the acknowledgement is already true from an earlier call, this returns at once.
            // That makes a second call from RunWorkerThread harmless.
            while (!DuiShutdownAck)
            {
                Thread.Sleep(10);
                TimeSpan ts = DateTime.Now - timeout;
                if (ts.TotalSeconds > 8)    // 8 - The hold message stays in the dui for 5 seconds.
                {
                    Logger.Write("Timeout waiting for DUI Thread to shutdown.");
                    return;
                }
            }
        }

        //
        // The worker thread: a failure of the worker ends the thread, and the service unless it is being stopped.
        //
        private void RunWorkerThread()
        {
            try
            {
                // WorkerThread throws on every failure path, after calling ShutdownDUIServices
                // itself, so all failure cleanup meets in the catch below.
                WorkerThread();
            }
            catch (Exception ex)
            {
                Logger.Write("Worker thread stopped: " + ex.Message);
                // Repeats the status shutdown for exceptions thrown before WorkerThread could do
                // it, such as the already-running guard.
                ShutdownDUIServices();
                // Clearing the flag lets OnStop's spin loop end.
                this._WorkerThreadAlive = false;
                if (!_cancellationToken.IsCancellationRequested)
                {
                    // The process exits with code 1 only when the failure was not caused by a stop
                    // request, so a failing worker takes the whole service down.
                    Environment.Exit(1);
                }
            }
        }

        private void WorkerThread()
        {
            // Day of year runs from 1 to 366, so a start value of 0 makes the first loop pass
            // always run the purge check.
            Int32 curDay = 0;

            //
            // Check to make sure the thread is not currently running:
            //
            if (this._WorkerThreadAlive)
            {
                // This guard throws before _WorkerThreadAlive is set, so RunWorkerThread's cleanup
                // clears the flag that the running worker still relies on.
                Logger.Write("Worker thread already running.  This thread is stopping.");
                throw new Exception("Cannot start, Worker thread already running.");
            }
            this._WorkerThreadAlive = true;
            Logger.Write("Worker thread started.");

            //
            // Start DUI shared memory:
            //
            DuiRequestShutdown = false;
            // Both flags are reset before the status thread starts. Otherwise an acknowledgement
            // left over from a previous stop would let ShutdownDUIServices return immediately.
            DuiShutdownAck = false;
            // The static entry point receives this instance as the thread's start parameter.
            Thread DuiThread = new Thread(DuiStartThreadStatic);
            DuiThread.Start(this);

            //
            // Connect to the WebServices:
            //
            _subState = SubState.CONNECTING;
            DuiMre.Set();
            // EFWebApi is given LogFunc for logging and SetServiceStateFunc so it can update the
            // host-state text itself.
            _WebApi = new EFWebApi(_appCfg.ApiPath, true, LogFunc, SetServiceStateFunc, _appCfg.ApiTrace);
            // MakeWorkList builds new items on every pass, so this list carries the retry count
            // and retry time of items not yet uploaded from one pass to the next.
            List<EfWorkItem> lastCheckedWorkItems = new List<EfWorkItem>();



            _ApiStateMessage = "Logging in to Web Service...";
            try
            {
                _subState = SubState.CONNECTING;
                // A login failure stops the status thread and rethrows, which ends the process
                // through RunWorkerThread unless a stop was requested.
                _WebApi.UserLogin(_appCfg.UserName, _appCfg.Password);
                _ApiStateMessage = "Logged in to Web Service.";
            }
            catch (Exception ex)
            {
                _ApiStateMessage = String.Format("Failure logging in to Web Services. Msg={0}", ex.Message);
                Logger.Write(_ApiStateMessage);
                ShutdownDUIServices();
                throw new Exception(_ApiStateMessage, ex);
            }

            // The first version check also loads customer and document-type information. Without
            // that, MakeWorkList would not know which customers are suspended or which settings
            // are inactive.
            if (!CheckVersionAndRefreshOrgDocInfo())
            {
                _ApiStateMessage = "Version check failure.";
                Logger.Write(_ApiStateMessage);
                ShutdownDUIServices();
                throw new Exception(_ApiStateMessage);
            }

            _ApiStateMessage = "Performing restart check.";
            // Recovery runs before polling starts, so files moved back into scan folders are
            // picked up by the first scan.
            CheckRestartRecovery();
            _ApiStateMessage = "Connected";

            //
            // begin polling.
            //
            try
            {
                while (!_cancellationToken.IsCancellationRequested)
                {
                    if (_Paused)
                    {
                        _subState = SubState.IDLE;
                        DuiMre.Set();
                        try
                        {
                            // This wait has no timeout. It ends when OnResume or OnStop sets the
                            // event, and cancellation makes it throw, which breaks out of the
                            // loop.
                            _MreWorkerWaitOnQueue.Wait(_cancellationToken);
                        }
                        catch
                        {
                            break;
                        }
                        _MreWorkerWaitOnQueue.Reset();
                    }
                    else
                    {
                        DateTime timeNow = DateTime.Now;
                        // Because the day of year is compared, the purge runs once per calendar
                        // day, on the first unpaused pass after midnight.
                        if (timeNow.DayOfYear != curDay)
                        {
                            //
                            // Run the purge check.
                            //
                            String prevApiStateMessage = _ApiStateMessage;
                            // The previous host-state text is saved and restored, so the purge
                            // message shows only while the purge runs.
                            _ApiStateMessage = "Performing Purge Check";
                            DoPurgeCheck();
                            timeNow = DateTime.Now;
                            curDay = timeNow.DayOfYear;
                            _ApiStateMessage = prevApiStateMessage;
                        }

                        //
                        // Start the polling process.
                        //
                        _subState = SubState.POLLING;
                        DuiMre.Set();
                        //
                        // Check for files needing processing:
                        //


                        List<EfWorkItem> WorkList = MakeWorkList();

                        bool anyNewFiles = false;
                        bool someAtRetryTime = false;
                        foreach (EfWorkItem i in WorkList)
                        {
                            // Items are matched by both path and unique id. A different file
                            // placed under the same name counts as new and starts with fresh retry
                            // state.
                            EfWorkItem wi = lastCheckedWorkItems.Find(v => v.FileName == i.FileName && v.FileUniqueID == i.FileUniqueID);
                            if (wi != null)
                            {
                                // The retry state of a carried-over item is copied onto the fresh
                                // item. A copied retry time that has already passed makes the item
                                // due.
                                i.UploadAttempt = wi.UploadAttempt;
                                i.DontProcessTill = wi.DontProcessTill;
                                if (i.DontProcessTill <= DateTime.Now)
                                    someAtRetryTime = true;
                            }
                            else
                            {
                                // Any unseen file is due at once and also sets anyNewFiles, which
                                // skips the idle wait at the end of this pass.
                                anyNewFiles = true;
                                someAtRetryTime = true;
                            }
                        }


                        TimeSpan ts = DateTime.Now - _VerCheckTime;
                        // && binds tighter than ||. A re-check therefore runs after more than one
                        // hour if something is due, or after more than 24 hours regardless. For
                        // example, 2 hours with nothing due gives no re-check, but 25 hours does.
                        if (someAtRetryTime && ts.TotalHours > 1 || ts.TotalHours > 24)
                        {
                            // When a re-check runs, this pass uploads nothing and skips the idle
                            // wait. lastCheckedWorkItems is kept, so the loop repeats at once, now
                            // with a fresh _VerCheckTime.
                            if (!CheckVersionAndRefreshOrgDocInfo())
                            {
                                _ApiStateMessage = "Version check failure.";
                                Logger.Write(_ApiStateMessage);
                                ShutdownDUIServices();
                                throw new Exception(_ApiStateMessage);
                            }
                        }
                        else
                        {
                            // The list is rebuilt below from the items that failed with
                            // FOLDERFAILURE or are not yet due.
                            lastCheckedWorkItems.Clear();

                            //
                            // process unprocessed items:
                            //
                            foreach (EfWorkItem item in WorkList)
                            {
                                // Checking between files lets a stop take effect after the current
                                // file rather than after the whole list.
                                if (_cancellationToken.IsCancellationRequested)
                                    break;

                                if (item.DontProcessTill <= DateTime.Now)
                                {
                                    _subState = SubState.UPLOADING;
                                    DuiMre.Set();
                                    Logger.Write("Processing: " + item.FileName);
                                    ProcessState iRtn = ProcessFile(item);
                                    if (iRtn == ProcessState.FOLDERFAILURE)
                                    {
                                        item.UploadAttempt++;
                                        // The delay is min(60, attempts × 10) seconds. The first
                                        // failure waits 10 s, the fourth 40 s, and the sixth and
                                        // later 60 s.
                                        item.DontProcessTill = DateTime.Now + TimeSpan.FromSeconds(Math.Min(60, item.UploadAttempt * 10));
                                        lastCheckedWorkItems.Add(item);
                                    }
                                    else if (iRtn == ProcessState.CUSTNOTALLOWED)
                                    {
                                        // Suspension applies to every document setting of the
                                        // customer. MakeWorkList skips suspended customers, and
                                        // nothing in this class clears the flag.
                                        item.FolderInfo.parentCust.Suspended = true;
                                    }
                                    else if (iRtn == ProcessState.DOCTYPENOTACTIVE)
                                    {
                                        // Only this document setting is marked inactive.
                                        // MakeWorkList skips inactive settings from the next pass
                                        // on.
                                        item.FolderInfo.Inactive = true;
                                    }
                                    else if (iRtn == ProcessState.APIFAILURE || iRtn == ProcessState.BLOBFAILURE)
                                    {
                                        _ApiStateMessage = "Web Service Failure.";
                                        Logger.Write(_ApiStateMessage);
                                        ShutdownDUIServices();
                                        // This throw is caught by the outer catch below, which
                                        // wraps it and rethrows to RunWorkerThread.
                                        throw new Exception(_ApiStateMessage);
                                    }
                                }
                                else
                                {
                                    // Items not yet due are carried forward unchanged, with their
                                    // attempt count and retry time.
                                    lastCheckedWorkItems.Add(item);
                                }
                            }


                            if (_cancellationToken.IsCancellationRequested)
                                break;
                            //
                            // Now wait for either an event - a new file to be processed, or a PollInterval timeout.
                            //
                            if (!anyNewFiles)
                            {
                                // Reached only when no new file appeared in this pass. After new
                                // files the loop polls again at once, so a folder that is still
                                // filling is scanned again quickly.
                                _subState = SubState.IDLE;
                                DuiMre.Set();
                                try
                                {
                                    // The timeout is the configured PollInterval in seconds; a
                                    // value of 30 gives 30000 ms. OnResume or OnStop end the wait
                                    // early, and cancellation throws, which breaks the loop.
                                    _MreWorkerWaitOnQueue.Wait(_appCfg.PollInterval * 1000, _cancellationToken);
                                }
                                catch
                                {
                                    break;
                                }
                                _MreWorkerWaitOnQueue.Reset();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception raised inside the loop ends up here, including the worker's own
                // failure throws. The status thread is stopped again and the message is wrapped
                // once more.
                _ApiStateMessage = "Unhandled exception: " + ex.Message + "\n" + "          Service is stopping.";
                Logger.Write(_ApiStateMessage);
                ShutdownDUIServices();
                throw new Exception(_ApiStateMessage, ex);
            }

            // Reached only by leaving the loop after cancellation. The state is set before the
            // status thread's final post so that the post reads "Stopped".
            _appState = AppState.STOPPED;
            ShutdownDUIServices();
            Logger.Write("Worker thread stopped.");

            _ApiStateMessage = "";
            // The flag is cleared last, so OnStop returns only after the status thread has
            // acknowledged shutdown or timed out.
            this._WorkerThreadAlive = false;
            return;
        }

        /// <summary>
        /// Returns false only when the API refuses the version or returns nothing. Otherwise it
        /// refreshes each customer's portal information and marks document settings inactive, and
        /// it returns true even when customers were suspended along the way.
        /// </summary>
        private bool CheckVersionAndRefreshOrgDocInfo()
        {
            //
            // Check the version information Here:
            //
            _ApiStateMessage = "easy.folder" + "™ version validation.";
            // The configured compatibility string is sent when it is not empty; otherwise the
            // product version is sent.
            _VersionInfo = _WebApi.VersionCheck("easy.folder", _appCfg.VersionCheckCompatibility != string.Empty ? _appCfg.VersionCheckCompatibility : Application.ProductVersion);
            if (_VersionInfo != null)
            {
                if (!_VersionInfo.allowtoRun)
                {
                    // _VersionExpired makes GetCurrentStatus append " - Version Expired" once the
                    // service is stopped.
                    _VersionExpired = true;
                    _ApiStateMessage = _VersionInfo.Status;
                    DuiMre.Set();
                    // The 100 ms sleep after signalling leaves the status thread time to post the
                    // refusal text before the caller shuts it down.
                    Thread.Sleep(100);
                    _LoggedMsg = "****EasyFolder NOT allowed to run. " + _VersionInfo.Status;
                    Logger.Write(_LoggedMsg);
                    return false;
                }
                else
                {
                    Logger.Write("VersionCheck status: " + _VersionInfo.Status);
                    // Only a successful check resets the timer the poll loop uses to schedule the
                    // next check.
                    _VerCheckTime = DateTime.Now;
                }
            }
            else
            {
                Logger.Write("Api failed: VersionCheck.");
                return false;
            }

            // Keyed by soKey across all customers; when a key repeats, the first entry seen is
            // kept.
            Dictionary<string, DocTypDTO> activeDocTypes = new Dictionary<string, DocTypDTO>();


            foreach (CustSettings cs in _userCfg.HotFolders)
            {
                // A customer with no portal information or no document types is suspended and adds
                // no active keys. Its settings are then marked inactive below unless another
                // customer supplied the same keys.
                EFWebApi.OrgInfo cif = _WebApi.GetOrganizationInfo(cs.custKey);
                if (cif == null)
                {
                    Logger.Write(String.Format("No information for Customer {0} ({1}) on portal.  Uploads for this customer cannnot be processed.", cs.custName, cs.custKey));
                    cs.Suspended = true;
                    continue;
                }
                else
                {
                    // OtherAccountNbr is used by ProcessFile as the prefix when a file name must
                    // be forced.
                    cs.OtherAccountNbr = cif.OtherAccountNbr;
                }
                List<DocTypDTO> docTypes = _WebApi.GetDocTypes(cs.custKey);

                if (docTypes == null)
                {
                    Logger.Write(String.Format("No document information for Customer {0} ({1}) on portal.  Uploads for this customer cannnot be processed.", cs.custName, cs.custKey));
                    cs.Suspended = true;
                    continue;
                }

                foreach (DocTypDTO dti in docTypes)
                {
                    // A type counts as active when its InactiveDate is MinValue, falls before the
                    // year 2000, or lies in the future. An inactive date in the past since 2000
                    // leaves the type out.
                    if (dti.InactiveDate == DateTime.MinValue || dti.InactiveDate.Year < 2000 || dti.InactiveDate > DateTime.Now)
                    {
                        if (!activeDocTypes.ContainsKey(dti.soKey))
                        {
                            activeDocTypes.Add(dti.soKey, dti);
                        }
                    }
                }
            }


            // Flags are only ever set to true here, so a setting or customer marked earlier stays
            // marked for the life of the worker.
            foreach (CustSettings cs in _userCfg.HotFolders)
            {
                foreach (DocSettings ds in cs.docSetList)
                {
                    if (!activeDocTypes.ContainsKey(ds.docKey))
                    {
                        ds.Inactive = true;
                        Logger.Write(String.Format("Warning: Document type INACTIVE:  {0} ({1}).  Customer {2} ({3}).  Files will not be uploaded for this document type.", ds.docName, ds.docKey, cs.custName, cs.custKey));
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// For each customer, the API is asked for work items still marked as uploading. A
        /// Done-folder file matching each item is moved back into its scan folder so the next poll
        /// uploads it again. Records that fail any check are skipped without a log line.
        /// </summary>
        private void CheckRestartRecovery()
        {
            foreach (CustSettings cs in _userCfg.HotFolders)
            {
                List<UploadingDto> uploadingItems = _WebApi.Get_UploadingWorkItems(cs.custKey);
                if (uploadingItems != null)
                {
                    foreach (UploadingDto dto in uploadingItems)
                    {
                        Logger.Write(String.Format("Processing UploadingWorkItems record, cust={0}, file={1}, Descript={2}.", cs.custName, dto.soFileName, dto.Descript));

                        // The description needs at least four '|' fields: field 1 is the file size
                        // and field 3 a six-digit yyMMdd date. ProcessFile writes the description
                        // as FileUniqueID + "|" + a yyMMdd date.
                        String[] frags = dto.Descript.Split('|');
                        if (frags.Length >= 4)
                        {
                            Int32 iFileSize = 0;
                            if (!Int32.TryParse(frags[1], out iFileSize))
                            {
                                continue;
                            }
                            Int32 iFileDate = 0;
                            // Only values from 100000 to 999999 pass, so the date always has six
                            // digits.
                            if (!Int32.TryParse(frags[3], out iFileDate) ||
                                iFileDate < 100000 || iFileDate > 999999)
                            {
                                continue;
                            }
                            DateTime dtTime;
                            try
                            {
                                // The value is read as yyMMdd: 2000 plus the first two digits
                                // gives the year, the middle two the month and the last two the
                                // day. A month or day out of range, such as 13, makes the
                                // constructor throw and the record is skipped.
                                dtTime = new DateTime(2000 + iFileDate / 10000, (iFileDate % 10000) / 100, iFileDate % 100);
                            }
                            catch
                            {
                                continue;
                            }

                            //
                            // We have recovery information that looks good.  Proceed...
                            //

                            DocSettings ds = cs.docSetList.Find(p => p.docKey == dto.soFormTypesKey);
                            // Records whose form-type key matches no document setting of this
                            // customer are ignored.
                            if (ds != null)
                            {
                                //
                                // First try to find the file in the Done folder, and return to Scan folder for processing:
                                // Look for file in done folder:
                                //
                                List<String> foundFiles = new List<string>();
                                // The search folder follows MoveFileToDone's layout: the Done
                                // folder, then a yyyy-MM-dd subfolder named after the recovered
                                // date.
                                String fileLoc = Path.Combine(ds.DoneFolder, dtTime.ToString("yyyy-MM-dd"));
                                if (Directory.Exists(fileLoc))
                                {
                                    // The relative name is taken by removing as many leading
                                    // characters as the scan folder path has, the same way
                                    // ProcessFile builds SubFileName.
                                    String filename = dto.soFileName.Substring(ds.ScanFolder.Length);
                                    String filenameDone = Path.Combine(fileLoc, filename);
                                    if (File.Exists(filenameDone))
                                    {
                                        foundFiles.Add(filenameDone);
                                    }
                                    // The wildcard matches the collision names MoveFileToDone
                                    // makes. A file named report.pdf finds report-yyyyMMdd*.pdf
                                    // files carrying that date.
                                    String wild = Path.GetFileNameWithoutExtension(filenameDone) + "-" + dtTime.ToString("yyyyMMdd") + "*" + Path.GetExtension(filenameDone);
                                    String[] filelist = Directory.GetFiles(fileLoc, wild, SearchOption.TopDirectoryOnly);
                                    foundFiles.AddRange(filelist);
                                }


                                //
                                // Find file in list with the same size:
                                //
                                String foundFile = null;
                                // The exact name was added first, so it wins when its size
                                // matches. Otherwise the first suffixed file of the recorded size
                                // is chosen.
                                foreach (String candidate in foundFiles)
                                {
                                    FileInfo fi = new FileInfo(candidate);
                                    if (fi.Length == iFileSize)
                                    {
                                        foundFile = candidate;
                                        break;
                                    }
                                }

                                if (foundFile != null)
                                {
                                    // move the file back:
                                    try
                                    {
                                        // The file is moved back to its original scan path. If a
                                        // file already sits there, the move throws and only a log
                                        // line results.
                                        File.Move(foundFile, dto.soFileName);
                                        Logger.Write(String.Format("File {0} reset back to {1}.", foundFile, dto.soFileName));
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Write(String.Format("CheckRestartRecovery: failure moving file {0} to {1}.  Msg={2}.", foundFile, dto.soFileName, ex.Message));
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each enabled document setting with a nonzero retention and an existing Done folder,
        /// deletes the date-named subfolders older than the retention in days.
        /// </summary>
        void DoPurgeCheck()
        {
            DateTime timeNow = DateTime.Now;
            // Today at midnight, so ages count in whole calendar days.
            DateTime today = new DateTime(timeNow.Year, timeNow.Month, timeNow.Day);
            foreach (CustSettings cs in _userCfg.HotFolders)
            {
                foreach (DocSettings ds in cs.docSetList)
                {
                    if (ds.Disabled)
                        continue;
                    if (ds.DoneFileRetention == 0)
                        continue;
                    if (String.IsNullOrWhiteSpace(ds.DoneFolder))
                        continue;
                    if (!Directory.Exists(ds.DoneFolder))
                        continue;
                    foreach (String dirName in Directory.GetDirectories(ds.DoneFolder))
                    {
                        String dn = Path.GetFileName(dirName);
                        DateTime doneDate;
                        // Only ten-character names that parse as dates are considered, such as the
                        // yyyy-MM-dd folders MoveFileToDone creates. Any other subfolder is never
                        // touched.
                        if (dn.Length == 10 && DateTime.TryParse(dn, out doneDate))
                        {
                            // With a retention of 30, a folder 30 days old is kept and one 31 days
                            // old is deleted.
                            Int32 days = (Int32)(today - doneDate).TotalDays;
                            if (days > ds.DoneFileRetention)
                            {
                                Boolean success = false;
                                // Up to five attempts, 200 ms apart. The log adds "Retrying..."
                                // for the first four failures only.
                                for (Int32 attempt = 0; attempt < 5; attempt++)
                                {
                                    try
                                    {
                                        Directory.Delete(dirName, true);
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Write(String.Format("Failure removing Done folder: {0}.\r\n          Message={1}.{2}",
                                            dirName, ex.Message, attempt < 4 ? " Retrying..." : ""));
                                        Thread.Sleep(200);
                                        continue;
                                    }
                                    success = true;
                                    break;
                                }
                                if (success)
                                    Logger.Write("Done folder removed: " + dirName);
                                else
                                    Logger.Write("Unable to remove Done folder: " + dirName);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds new work items on every call, in customer order, then document-setting order,
        /// then the order GetFiles returns. Suspended customers, disabled, invalid or inactive
        /// settings, .tmp files and files on the bad list are skipped.
        /// </summary>
        List<EfWorkItem> MakeWorkList()
        {
            List<EfWorkItem> WorkList = new List<EfWorkItem>();

            foreach (CustSettings cs in _userCfg.HotFolders)
            {
                if (cs.Suspended)
                    continue;

                foreach (DocSettings ds in cs.docSetList)
                {
                    //
                    // Get info from folders:
                    //
                    if (ds.Disabled || !ds.IsValid || ds.Inactive)
                        continue;

                    try
                    {
                        // With IncludeSubfolders the whole tree below the scan folder is listed;
                        // otherwise only its top level.
                        String[] files = Directory.GetFiles(ds.ScanFolder, "*.*", ds.IncludeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);

                        foreach (String fullname in files)
                        {
                            //
                            // Skip temp(tmp) files:
                            //
                            if (String.Compare(Path.GetExtension(fullname), ".tmp", true) == 0)
                                continue;

                            //
                            // Skip locked file:
                            //
                            if (_BadFileList.IsInList(fullname))
                                continue;

                            // The unique id from soGetUniqueId, together with the path, is what
                            // the worker uses to match this file against the previous pass.
                            FileInfo fInfo = new FileInfo(fullname);
                            String uid = fInfo.soGetUniqueId();

                            EfWorkItem nwi = new EfWorkItem(fullname, uid, ds);
                            WorkList.Add(nwi);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error on one scan folder is logged and shown as a fatal abort on the
                        // status display.
                        Logger.Write(String.Format("Exception occurred trying to access input root folder {0}." + "\n" +
                            "          Files cannot be processed until problem resolved." + "\n" +
                            "          Error: " + ex.Message, ds.ScanFolder));
                        _ApiStateMessage = "Fatal abort! See log file.";
                        _LoggedMsg = "Fatal abort! See log file.";
                        // Everything collected so far is dropped and this customer's remaining
                        // settings are skipped. Later customers are still scanned and added to the
                        // list.
                        WorkList.Clear();
                        break;
                    }
                }
            }
            return WorkList;
        }

        /// <summary>
        /// Returns false and adds the file to the bad list when the move fails. ProcessFile does
        /// not check the result; the bad list is what keeps the file from being uploaded again.
        /// </summary>
        private Boolean MoveFileToDone(EfWorkItem item, String SubFileName)
        {
            try
            {
                // The date folder comes from item.DontProcessTill, the same value ProcessFile
                // sends in the workflow description. That shared value lets CheckRestartRecovery
                // look in the same dated folder.
                String dtStr = item.DontProcessTill.ToString("yyyy-MM-dd");

                //
                // Construct path to Done file:
                // Need to ensure that dest file doesn't exist - if it does, append unique identifier:
                //
                String doneFile = Path.Combine(item.FolderInfo.DoneFolder, dtStr, SubFileName);
                // SubFileName can include subfolders below the scan folder, so the full target
                // directory is created when missing.
                String sd = Path.GetDirectoryName(doneFile);
                if (!Directory.Exists(sd))
                {
                    Directory.CreateDirectory(sd);
                }

                // Here we belt-and-brace it.

                if (!File.Exists(doneFile))
                {
                    File.Move(item.FileName, doneFile);
                }
                else
                {
                    //
                    // Try appending a date suffix to the file name: -yyyymmddhhmmssN.ext
                    //
                    Boolean success = false;
                    String ext = Path.GetExtension(doneFile);
                    for (int j = 0; j < 2; j++)
                    {
                        // Collision names take the form name-yyyyMMddHHmmss plus a digit.
                        // report.pdf becomes report-<14 digits>0.pdf, then ...1.pdf, and only
                        // these two are tried.
                        String newname = Path.GetFileNameWithoutExtension(doneFile) + "-" + item.DontProcessTill.ToString("yyyyMMddHHmmss") + j.ToString();  // j appended in case for some bizarre reason time stamps are identical.
                        String newfile = Path.Combine(sd, newname + ext);
                        if (!File.Exists(newfile))
                        {
                            File.Move(item.FileName, newfile);
                            success = true;
                            break;
                        }
                    }
                    if (!success)
                    {
                        // If both suffixed names exist, the file stays in the scan folder and is
                        // bad-listed.
                        _BadFileList.Add(item.FileName);
                        _FileErrors++;
                        _LoggedMsg = "Unable to move file to uploaded location. File added to BadFileList: " + item.FileName;
                        Logger.Write(_LoggedMsg);
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, such as a missing directory or a locked file, also bad-lists the
                // file and counts it as a file error.
                _BadFileList.Add(item.FileName);
                _FileErrors++;
                _LoggedMsg = "Unable to move file : " + SubFileName + e.Message;
                Logger.Write(_LoggedMsg);
                return false;
            }
            _LoggedMsg = "File Moved to uploaded directory : " + SubFileName;
            Logger.Write(_LoggedMsg);
            return true;
        }

        /// <summary>
        /// Steps run in order: an optional rename, an exclusive open, workflow creation, the blob
        /// upload, the move to Done and a status update. Rename and open failures return
        /// FOLDERFAILURE; API answers map to the other results. Exceptions from the three API calls
        /// propagate and stop the service.
        /// </summary>
        private ProcessState ProcessFile(EfWorkItem item)
        {
            // The previous file's message is cleared so the status display does not pair it with
            // this file.
            _LoggedMsg = null;
            _CurrentFile = item.FileName;

            //
            // Rename file, if appropriate.
            //
            if (item.FolderInfo.ForceFilename)
            {
                // Renaming applies only to files whose extension ends in "pdf", compared without
                // regard to case, and whose name does not already start with the account number
                // and "-". With account A12, scan.pdf becomes A12-yyyyMMddHHmmssfff.pdf in the
                // same folder.
                if (!String.IsNullOrWhiteSpace(item.FolderInfo.parentCust.OtherAccountNbr))
                {
                    String expectedAccount = item.FolderInfo.parentCust.OtherAccountNbr;
                    String fn = Path.GetFileName(item.FileName);
                    if (Path.GetExtension(item.FileName).ToLower().EndsWith("pdf"))
                    {
                        if (!fn.ToLower().StartsWith(expectedAccount.ToLower() + "-"))
                        {
                            String newFilename = Path.Combine(Path.GetDirectoryName(item.FileName), expectedAccount + "-" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".pdf");
                            // An existing target is made writable and deleted first, ignoring
                            // errors. If it survives, the move below throws and is reported as a
                            // folder failure.
                            if (File.Exists(newFilename))
                            {
                                try
                                {
                                    File.SetAttributes(newFilename, FileAttributes.Normal);
                                }
                                catch
                                {

                                }
                                try
                                {
                                    File.Delete(newFilename);
                                }
                                catch
                                {

                                }
                            }
                            try
                            {
                                File.Move(item.FileName, newFilename);
                                Logger.Write("Renamed " + fn + " to " + Path.GetFileName(newFilename) + " in folder " + Path.GetDirectoryName(item.FileName));
                                // The rest of the method uses the new path, while FileUniqueID
                                // keeps the value computed before the rename.
                                item.FileName = newFilename;
                                Thread.Sleep(100);
                            }
                            catch (Exception iex)
                            {
                                Logger.Write(String.Format("Failure renaming {0} to {1}, Message={2}.", item.FileName, newFilename, iex.Message));
                                _ApiStateMessage = "Unable to rename file: " + fn;
                                UpdateFileStats(fn, "Unable to rename file.", DateTime.Now.ToString(), "---");
                                // A failed rename is retried later with backoff, like any folder
                                // failure.
                                return ProcessState.FOLDERFAILURE;
                            }
                        }
                    }
                }
            }

            //
            // Start processing, record the start time, and open the file:
            //
            DateTime startTime = DateTime.Now;

            FileStream fsIn = null;
            int rootFolderLen = item.FolderInfo.ScanFolder.Length;
            // SubFileName is the path below the scan folder, subfolders included. It names the
            // file on the status display and inside the Done folder.
            String SubFileName = item.FileName.Remove(0, rootFolderLen);

            UpdateFileStats(SubFileName, "Uploading", "---", "---");

            try
            {
                // FileShare.None makes the open fail while any other process holds the file, for
                // example while it is still being written. That becomes a FOLDERFAILURE, which is
                // retried later.
                fsIn = new FileStream(item.FileName, FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (Exception iex)
            {
                _LoggedMsg = "Unable to open file. " + SubFileName + ": " + iex.Message;
                _ApiStateMessage = "Unable to open file. " + SubFileName;
                Logger.Write(_LoggedMsg);
                UpdateFileStats(SubFileName, "Unable to open file. ", startTime.ToString(), "---");
                return ProcessState.FOLDERFAILURE;
            }


            // 
            // Get Upload LOC
            //

            BeginUploadRsp oWorkFlowAnswers = null;
            DateTime createStartTime = DateTime.Now;

            String filename = item.FileName;
            // Only the name sent to the API is shortened; the file on disk keeps its name. A name
            // longer than 40 characters whose first 36 parse as a GUID and are followed by "g-"
            // keeps only what comes after, e.g. <guid>g-invoice.pdf is sent as invoice.pdf.
            if (_appCfg.RemoveGuid)
            {
                String shortName = Path.GetFileName(item.FileName);
                Guid gRand;
                if (shortName.Length > 40 && Guid.TryParse(shortName.Substring(0, 36), out gRand) && shortName.Substring(36, 2) == "g-")
                {
                    filename = Path.Combine(Path.GetDirectoryName(item.FileName), shortName.Substring(38));
                }
            }

            try
            {
                // The description is FileUniqueID, "|" and DontProcessTill as yyMMdd. The API
                // later returns it to CheckRestartRecovery for recovery.
                oWorkFlowAnswers = _WebApi.CreateUploadWorkflow(filename, item.FolderInfo.docKey, item.FolderInfo.parentCust.custKey, item.FileUniqueID + "|" + item.DontProcessTill.ToString("yyMMdd"));
            }
            catch (Exception ex)
            {
                // The stream is closed before rethrowing, because the exception leaves through the
                // worker loop and ends the service.
                fsIn.Close();
                throw new Exception("Exception in CreateUploadWorkflow, Msg=" + ex.Message);
            }
            TimeSpan createDuration = DateTime.Now - createStartTime;

            // A null answer is treated as an API failure, which stops the service.
            if (oWorkFlowAnswers == null)
            {
                fsIn.Close();
                _LoggedMsg = "CreateUploadWorkflow API failure for file: " + SubFileName;
                _ApiStateMessage = _LoggedMsg;
                UpdateFileStats(SubFileName, "CreateUploadWorkflow API failure", startTime.ToString(), "---");
                Logger.Write(_LoggedMsg);
                return ProcessState.APIFAILURE;
            }

            if (!oWorkFlowAnswers.allowed || String.IsNullOrWhiteSpace(oWorkFlowAnswers.WIKey))
            {
                fsIn.Close();
                _LoggedMsg = "Upload not allowed: " + (oWorkFlowAnswers.Status ?? "<no message>");
                _ApiStateMessage = _LoggedMsg;
                UpdateFileStats(SubFileName, _LoggedMsg, startTime.ToString(), "---");
                Logger.Write(_LoggedMsg);
                // A refusal whose status starts with "DOCUMENT", ignoring case, disables only this
                // document type. Any other refusal, including an empty status or a missing WIKey,
                // suspends the whole customer.
                if (!String.IsNullOrWhiteSpace(oWorkFlowAnswers.Status) && oWorkFlowAnswers.Status.ToUpper().StartsWith("DOCUMENT"))
                {
                    return ProcessState.DOCTYPENOTACTIVE;
                }
                return ProcessState.CUSTNOTALLOWED;
            }

            if (String.IsNullOrWhiteSpace(oWorkFlowAnswers.StorCon))
            {
                // When the workflow names no container, the one from the version response is used.
                oWorkFlowAnswers.StorCon = _VersionInfo.storageContainer;
            }


            // The work-item key plus ".UPL" is the blob name, and the same name is reported back
            // in UpdateUploadStatus.
            String blobName = oWorkFlowAnswers.WIKey + ".UPL";
            /******************
             * Start Timer Here *
             * ****************/
            DateTime startTimer = DateTime.Now;
            Boolean bRet = false;
            try
            {
                // The open stream is passed along with the storage access value from the version
                // response, the chosen container, the work item and the public key from the
                // workflow answer.
                bRet = BlobImage.UploadImage(fsIn, blobName, _VersionInfo.storageAccess, oWorkFlowAnswers.StorCon, item, oWorkFlowAnswers.publicKey);

            }
            catch (Exception ex)
            {
                fsIn.Close();
                throw new Exception("Exception in UploadImage, Msg=" + ex.Message);
            }

            // copyTime covers only the blob upload and is reported to the API in milliseconds.
            TimeSpan copyTime = DateTime.Now - startTimer;
            /******************
             * End Timer Here *
             * ****************/
            //
            // Close file - we're done with it.
            //
            fsIn.Close();

            if (!bRet)
            {
                _LoggedMsg = "Blob storage failure - Unable to upload file. " + SubFileName;
                _ApiStateMessage = "File upload failure. " + SubFileName;
                UpdateFileStats(SubFileName, "Blob Error-Uploading File", startTime.ToString(), "---");
                Logger.Write(_LoggedMsg);
                // A failed upload leaves the file in the scan folder and stops the service.
                return ProcessState.BLOBFAILURE;
            }

            //
            // File was uploaded to blob - now move it to the Done folder:
            //
            MoveFileToDone(item, SubFileName);


            //
            // Record the total upload time:
            //
            DateTime statusStartTime = DateTime.Now;
            Boolean success;
            try
            {
                // The file has already been moved to Done by this point. If the status call fails,
                // the API may still list the item as uploading, and CheckRestartRecovery can move
                // the file back on the next start.
                success = _WebApi.UpdateUploadStatus(blobName, oWorkFlowAnswers.WIKey, copyTime.TotalMilliseconds);
            }
            catch (Exception ex)
            {
                throw new Exception("Exception in UpdateUploadStatus, Msg=" + ex.Message);
            }

            TimeSpan statusDuration = DateTime.Now - statusStartTime;
            if (!success)
            {

                _ApiStateMessage = "WebService failed - Setting Upload Duration" + item.FileName;
                _LoggedMsg = "Api failed: SetUploadDuration" + blobName;
                Logger.Write(_LoggedMsg);
                UpdateFileStats(SubFileName, "Api Error-Setting Duration", startTime.ToString(), "---");
                // A failed status update is an API failure and stops the service.
                return ProcessState.APIFAILURE;
            }

            TimeSpan uploadDur = DateTime.Now - startTime;
            // Shows the total time followed by the three phase times in seconds: workflow
            // creation, blob copy and status update.
            String msg = "Uploaded:   " + item.FileName + String.Format(" (time:{0,5:N1}s. [{1,5:N1},{2,5:N1},{3,5:N1}])",
                uploadDur.TotalSeconds,
                createDuration.TotalSeconds,
                copyTime.TotalSeconds,
                statusDuration.TotalSeconds);

            Logger.Write(msg);
            _LoggedMsg = msg;

            _TotalFiles++;


            // The duration is trimmed for display: "00:01:23.4567" loses its leading "00:" and
            // everything from the dot, leaving "01:23".
            String duration = uploadDur.ToString();
            if (duration.StartsWith("00:"))
                duration = duration.Substring(3);
            if (duration.IndexOf('.') > 0)
                duration = duration.Substring(0, duration.IndexOf('.'));

            UpdateFileStats(SubFileName, "Completed", DateTime.Now.ToString(), duration);
            return ProcessState.SUCCESS;
        }

        /// <summary>
        /// Static entry point for the parameterised thread start; the instance arrives as the
        /// argument.
        /// </summary>
        public static void DuiStartThreadStatic(Object Inst)
        {
            ((EasyFolderLib)Inst).DuiRunThread();
        }

        public void DuiRunThread()
        {
            if (Thread.CurrentThread.Name == null)
            {
                Thread.CurrentThread.Name = "DUI ";
            }

            Logger.Write("DUI thread started.");

            while (!DuiRequestShutdown)
            {
                // Posts immediately on entry and after each wake-up, so the display is current
                // even before the first change is signalled.
                DuiInf.PostDuiInfo(GetCurrentStatus());
                // Wakes on DuiMre or after 4000 ms at most, then resets the event for the next
                // round.
                DuiMre.Wait(4000);
                DuiMre.Reset();
            }

            // One last post after the shutdown request. ShutdownDUIServices set STOPPED
            // beforehand, so this post shows the stopped state.
            DuiInf.PostDuiInfo(GetCurrentStatus());
            Logger.Write("DUI thread is stopped.");
            // The acknowledgement releases ShutdownDUIServices' wait loop.
            DuiShutdownAck = true;
        }
        /// <summary>
        /// Builds a snapshot from the volatile fields without locking them. Only the file-state
        /// queue is read under its lock, with each entry copied through GetCopy.
        /// </summary>
        public DuiDataBlock GetCurrentStatus()
        {
            DuiDataBlock duiBlock = new DuiDataBlock();
            duiBlock.UpSince    = ServiceStartTime;
            duiBlock.PollInterval = PollInterval;
            // This value is overwritten by the state computed from _appState below.
            duiBlock.ProgramState = _Paused ? "Paused" : "Running";
            duiBlock.CurrentFile = _CurrentFile;
            duiBlock.TotalFiles = _TotalFiles;
            duiBlock.FileErrors = _FileErrors;
            duiBlock.LoggedMessage = _LoggedMsg;
            duiBlock.HostState = _ApiStateMessage;

            duiBlock.FileStates = new List<DuiFileState>();
            lock (DuiFileInfo)
            {
                foreach (DuiFileState d in DuiFileInfo)
                {
                    duiBlock.FileStates.Add(d.GetCopy());
                }
            }

            String programState = null;
            String subStateText = null;
            switch (_appState)
            {
                case AppState.STOPPED:
                    programState = "Stopped";
                    if (_VersionExpired)
                        programState += " - Version Expired";
                    // Zeroing UpSince and LastUpdate marks the stopped state; LastUpdate is not
                    // set on the running path.
                    duiBlock.UpSince = DateTime.MinValue;
                    duiBlock.LastUpdate = DateTime.MinValue;
                    break;
                case AppState.RUNNING:
                    if (_Paused)
                    {
                        programState = "Paused";
                    }
                    else
                    {
                        switch (_subState)
                        {
                            case SubState.CONNECTING: subStateText = "Connecting..."; break;
                            case SubState.IDLE: subStateText = "Idle"; break;
                            case SubState.POLLING: subStateText = "Polling..."; break;
                            case SubState.UPLOADING: subStateText = "Uploading..."; break;
                            default: break;
                        }
                        // Between a stop request and the worker's exit, the state reads "Stop
                        // Pending" instead of the sub-state.
                        if (_cancellationToken.IsCancellationRequested)
                        {
                            programState = "Stop Pending";
                        }
                        else
                        {
                            programState = "Running - " + subStateText;
                        }
                    }
                    break;
            }

            duiBlock.ProgramState = programState;
            return duiBlock;
        }


        /// <summary>
        /// Updates every queued entry whose name matches. Otherwise it adds a new entry, keeping
        /// only the latest five: a sixth distinct file pushes out the oldest.
        /// </summary>
        void UpdateFileStats(String SubFileName, String Status, String FinishTime, String Duration)
        {
            // 
            // update the existing state:
            //
            Boolean found = false;
            // The lock is released between the search and the insert, which is safe here because
            // only the worker thread calls this method.
            lock (DuiFileInfo)
            {
                foreach (DuiFileState dfs in DuiFileInfo)
                {
                    if (dfs.FileName == SubFileName)
                    {
                        dfs.Status = Status;
                        dfs.TimeCompleted = FinishTime;
                        dfs.UploadDuration = Duration;
                        found = true;
                    }
                }
            }

            //
            // or add an interum state:
            //
            if (!found)
            {
                DuiFileState dfs = new DuiFileState();
                dfs.SetAll(SubFileName, Status, FinishTime, Duration);
                lock (DuiFileInfo)
                {
                    if (DuiFileInfo.Count >= 5)
                    {
                        DuiFileInfo.Dequeue();
                    }
                    DuiFileInfo.Enqueue(dfs);
                }
            }
            // Signals the status thread so the change is posted right away.
            DuiMre.Set();
        }

        /// <summary>
        /// Callback handed to EFWebApi that forwards its messages to the service log.
        /// </summary>
        static void LogFunc(String Msg, Boolean Error)
        {
            Logger.Write(Msg);
        }

        /// <summary>
        /// Swaps in the API's new host-state text and returns the old text so the caller can
        /// restore it, then signals the status thread.
        /// </summary>
        static String SetServiceStateFunc(String NewState)
        {
            String rtn = _ApiStateMessage;
            _ApiStateMessage = NewState;
            DuiMre.Set();
            return rtn;
        }
    }

}

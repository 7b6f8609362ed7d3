/*
 * Runs a repeating check, download and apply cycle for one application through a
 * Kjs.AppLife.Update UpdateController. The first Start checks at once, and later calls only arm a
 * one-shot timer. Each tick rebuilds the controller in InitUpdate and walks startCheckForUpdates,
 * the check callback, onCheckForUpdatesComplete, startDownload, the download callback,
 * onDownloadsComplete and ApplyUpdates. startCheckForUpdates, startDownload and ApplyUpdates each
 * refuse to proceed unless mUpdateProcessState holds the value they expect. Normal completion and
 * the handled failures set it back to Idle and rearm the timer. Values set through the wrapper
 * properties are saved, so every rebuilt controller receives them again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using Kjs.AppLife.Update.Controller;

namespace QuabeLor.Core.Updates
{
    public class UpdateServicesUpdateController
    {
        /// <summary>
        /// The logger is static and shared by all instances, so the AppName prefix added by the
        /// helpers below is what tells their lines apart.
        /// </summary>
        private static NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Every log line is prefixed with CUpdateController and AppName, joined to the message by
        /// a bar: for AppName Shop, a message becomes CUpdateController(Shop)|message. The message
        /// always passes through String.Format, so braces in it are read as placeholders.
        /// </summary>
        private void LogInfo(string format, params object[] args)
        {
            Log.Info(String.Join("|", "CUpdateController(" + AppName + ")", String.Format(format, args)));
        }

        private void LogDebug(string format, params object[] args)
        {
            Log.Debug(String.Join("|", "CUpdateController(" + AppName + ")", String.Format(format, args)));
        }
        private void LogTrace(string format, params object[] args)
        {
            Log.Trace(String.Join("|", "CUpdateController(" + AppName + ")", String.Format(format, args)));
        }
        private void LogError(string format, params object[] args)
        {
            Log.Error(String.Join("|", "CUpdateController(" + AppName + ")", String.Format(format, args)));
        }

        /// <summary>
        /// Uses the same prefix as the other helpers and hands the exception to the logger along
        /// with the message.
        /// </summary>
        private void LogErrorException(Exception ex, string format, params object[] args)
        {
            Log.Error(String.Join("|", "CUpdateController(" + AppName + ")", String.Format(format, args)), ex);
        }

        /// <summary>Gets the date and time when the last update check was made.</summary>
        public DateTime LastUpdateCheck { get; private set; }


        /// <summary>The current <see cref="Kjs.AppLife.Update.Controller.UpdateController"/>.</summary>
        private UpdateController Updater = null;

        /// <summary>A state which is set throughout the update process.</summary>
        public UpdateProcessState mUpdateProcessState = UpdateProcessState.Idle;

        /// <summary>The process states used to determine what part of the update process is executing.</summary>
        public enum UpdateProcessState
        {
            /// <summary>The checking and downloading of updates is not taking place.</summary>
            Idle,
            /// <summary>Checking for updates.</summary>
            Checking,
            /// <summary>Checks for updates is complete.</summary>
            CheckComplete,
            /// <summary>Downloading updates.</summary>
            Downloading,
            /// <summary>Downloading updates is complete.</summary>
            DownloadComplete,
            /// <summary>Applying updates.</summary>
            Applying
        };

        /// <summary>Gets the application ID that uniquely identifies the parent application to Kjs.AppLife.Update.</summary>
        public Guid ApplicationId { get { return Updater.ApplicationId; } }

        /// <summary>Gets whether the timer that controls the intervals to check for updates is enabled.</summary>
        public bool TimerEnabled { get { return timer.Enabled; } }

        /// <summary>Gets whether an update is in progress.</summary>
        public Boolean IsRunning { get { return mUpdateProcessState != UpdateProcessState.Idle; } }

        /// <summary>Occurs when an update is being applied. This is where an app with the UI should occurs</summary>
        public event Action UpdateStart;

        /// <summary>Occurs when an update check is starting. This is where an app with the UI should occurs</summary>
        public event Action StartCheck;

        /// <summary>Occurs when an update is finished.</summary>
        public event Action<bool, string, Version, string> UpdateEnd;

        /// <summary>Controls the interval for checking a new update.</summary>
        private Timer timer = new Timer();

        /// <summary>The Name of the application that will have its updates applied.</summary>
        public string AppName { get; set; }

        /// <summary>
        /// Essa funcao eh chamada quando existe uma atualizacao disponivel.
        /// Essa função recebe como parametro a versão disponível no servidor.
        /// Caso retorne TRUE, faz o download da atualização. Caso retorne FALSE não faz o download
        /// </summary>
        public Func<Version, bool> ExistePedido { get; set; }

        /// <summary>
        /// FolderName is appended to UpdateLocation when InitUpdate builds the controller, so a
        /// change takes effect at the next timer tick, which rebuilds it.
        /// </summary>
        public string FolderName { get; set; }

        /// <summary>
        /// AppID must parse as a GUID: InitUpdate passes it to the Guid constructor, which throws a
        /// FormatException otherwise, and the constructor of this class calls InitUpdate.
        /// </summary>
        private string AppID = "";
        private string UpdateLocation = "";
        private bool BetaUpdates = false;

        /// <summary>
        /// The Saved properties remember values set through the wrapper members. InitUpdate copies
        /// them onto each new controller after its defaults, so they survive the rebuild done on
        /// every tick. A null value leaves the default in place.
        /// </summary>
        public bool? SavedUseHostAssemblyVersion { get; set; }

        public string SavedOverridedHostAssemblyLocation { get; set; }
        public Version SavedVersion { get; set; }

        /// <summary>
        /// The constructor only prepares the controller and the timer; no check runs until Start is
        /// called.
        /// </summary>
        public UpdateServicesUpdateController(string appID, string appName, bool betaUpdates, string updateLocation, string folderName)
        {
            AppID = appID;
            AppName = appName;
            BetaUpdates = betaUpdates;
            UpdateLocation = updateLocation;
            FolderName = folderName;

            SharedProperties = new Dictionary<string, string>();
            // 2 Minutos
            timer.Interval = 2 * 60 * 1000;
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so every timed cycle
            // starts away from the caller's thread.
            timer.Elapsed += timer_Elapsed;
            // With AutoReset off, the timer fires once per start, so each cycle has to rearm it
            // when it ends.
            timer.AutoReset = false;
            
            // InitUpdate runs here while inited is still false, so the location log lines it
            // writes appear for this first build only.
            InitUpdate();
            string logPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            LogInfo("LogPath: {0}", logPath);
        }

        private bool inited = false;
        /// <summary>
        /// Replaces the controller with a new one. The previous instance is disposed, the id, key,
        /// location and flags are set, and then the saved overrides are applied on top.
        /// </summary>
        private void InitUpdate()
        {
            if (Updater != null)
                Updater.Dispose();

            Updater = new UpdateController();
            Updater.ApplicationId = new Guid(AppID);
            Updater.PublicKeyToken = "<RSAKeyValue><Modulus>wg29CvK08B56lMqu8ELn0ZdFoepnximijSP1lMUApKq4vi4Fq5yB4G8F\r\n                                HrL2UvtB48UexKzZpgkB4uSJtfcuSeZuUdCF48qgpv+Zy0lS7N57ttAH\r\n                                8XliB1vA/8SKfC5W8Z2kdGVmCyVS8HYLMnd98d+9qcOGjHbQfu\r\n                                q4u2m82u0=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

            if (!inited)
            {
                LogInfo("UpdateLocation - base : {0}", UpdateLocation);
                LogInfo("UpdateLocation - folder : {0}", FolderName); 
            }

            if(UpdateLocation.EndsWith ("/"))
                Updater.UpdateLocation = UpdateLocation + FolderName;
            else
                Updater.UpdateLocation = UpdateLocation + "/" + FolderName;
            
            if (!inited)
            {
                LogInfo("UpdateLocation: {0}", UpdateLocation); 
            }
            Updater.ElevationType = UpdateElevationType.None;
            // UseHostAssemblyVersion defaults to true here and is replaced below only when a saved
            // value exists.
            Updater.UseHostAssemblyVersion = true;
            Updater.EnableTestUpdates = BetaUpdates;
            Updater.EnableAutoChaining = true;

            if (SavedOverridedHostAssemblyLocation != null)
                Updater.OverrideAssemblyLocation(SavedOverridedHostAssemblyLocation);

            if(SavedUseHostAssemblyVersion.HasValue)
                Updater.UseHostAssemblyVersion = SavedUseHostAssemblyVersion.Value;

            // This test reads the controller's flag as just set above, so a saved Version is
            // applied only when the host assembly version is switched off. The order of these two
            // blocks matters.
            if (SavedVersion != null && !UseHostAssemblyVersion)
                Updater.Version = SavedVersion;

        }

        /// <summary>
        /// Stores the location for later rebuilds and applies it to the current controller at once.
        /// </summary>
        public void OverrideAssemblyLocation(string location)
        {
            SavedOverridedHostAssemblyLocation = location;
            if (Updater != null)
                Updater.OverrideAssemblyLocation(location);
        }

        /// <summary>
        /// Reading goes to the current controller. Writing also records the value, so InitUpdate
        /// reapplies it to each rebuilt controller.
        /// </summary>
        public bool UseHostAssemblyVersion
        {
            get
            {
                return Updater.UseHostAssemblyVersion;
            }
            set
            {
                SavedUseHostAssemblyVersion = value;

                if (Updater != null)
                    Updater.UseHostAssemblyVersion = value;
            }
        }

        public string HostAssemblyLocation
        {
            get
            {
                return Updater.HostAssemblyLocation;
            }
        }

        /// <summary>
        /// Writing records SavedVersion, but InitUpdate applies it to a rebuilt controller only
        /// while UseHostAssemblyVersion is false.
        /// </summary>
        public Version Version
        {
            get
            {
                return Updater.Version;
            }
            set
            {
                SavedVersion = value;
                if (Updater != null)
                    Updater.Version = value;
            }
        }

        public static void KillUpdater()
        {
        }

        /// <summary>
        /// Passed as it is to ApplyUpdate; the constructor starts it as an empty dictionary.
        /// </summary>
        public Dictionary<string, string> SharedProperties { get; set; }

        /// <summary>
        /// Each tick rebuilds the controller before checking, which discards whatever the previous
        /// controller held and reapplies the saved settings.
        /// </summary>
        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            timer.Stop();
            LogDebug("Start checking for update on:" + Updater.UpdateLocation);
            InitUpdate();
            startCheckForUpdates();
        }
        /// <summary>
        /// Start the auto update
        /// </summary>
        public void Start()
        {
            // The first Start checks immediately on the calling thread, setting inited first so
            // the InitUpdate inside skips its location logs. Every later call, including the ones
            // the cycle makes to rearm itself, only arms the timer, so the next check comes one
            // interval later.
            if (!inited)
            {
                inited = true;
                timer_Elapsed(null, null);
            }
            else
            {
                timer.Start();
            }
        }

        public bool SendToMonitor { get; set; }
        /// <summary>
        /// Stop the auto updates
        /// </summary>
        public void Stop()
        {
            timer.Stop();
            if (Updater != null)
            {
                // A check or download still under way must not report back and rearm the timer,
                // and the state goes back to Idle so that the next Start checks again.
                Updater.CheckForUpdateCompleted -= Controller_CheckForUpdateCompleted;
                Updater.DownloadUpdateCompleted -= Controller_DownloadUpdateCompleted;
                // The disposed controller stays referenced. A later Start arms the timer, and that
                // tick builds a fresh controller through InitUpdate before checking.
                Updater.Dispose();
            }
            mUpdateProcessState = UpdateProcessState.Idle;
        }

        /// <summary>
        /// StartCheck fires before the state test, so listeners hear of every tick, even one that
        /// is skipped below.
        /// </summary>
        private void startCheckForUpdates()
        {
            if (StartCheck != null)
                StartCheck();
            LogTrace("startCheckForUpdates -> mUpdateProcessState:{0}", mUpdateProcessState);

            // A tick that arrives while a check, download or apply is still under way starts no
            // second check; it only rearms the timer through Start.
            if (mUpdateProcessState != UpdateProcessState.Idle &&
                mUpdateProcessState != UpdateProcessState.CheckComplete)
            {
                Start();
            }
            else
            {
                LastUpdateCheck = DateTime.Now;
                mUpdateProcessState = UpdateProcessState.Checking;
                // The handler serves one call only: Controller_CheckForUpdateCompleted detaches it
                // from the sender, so it fires once per check.
                Updater.CheckForUpdateCompleted += Controller_CheckForUpdateCompleted;
                Updater.CheckForUpdateAsync();
            }
        }

        /// <summary>
        /// On error, the message of the inner exception is logged when there is one, else the outer
        /// message. The cycle then ends with Idle and a rearmed timer, and no UpdateEnd is raised
        /// for a failed check.
        /// </summary>
        void Controller_CheckForUpdateCompleted(object sender, CheckForUpdateCompletedEventArgs e)
        {
            (sender as UpdateController).CheckForUpdateCompleted -= Controller_CheckForUpdateCompleted;

            if (e.Error != null)
            {
                string erroMsg = "";
                if (e.Error.InnerException != null)
                {
                    erroMsg = e.Error.InnerException.Message;
                }
                else
                {
                    erroMsg = e.Error.Message;
                }
                // The placeholders are out of argument order: {2} takes the update location and
                // {1} the error message.
                LogErrorException(e.Error, "CheckForUpdateCompleted Application ID: {0},Address:{2} ErrorMessage:{1}", (sender as UpdateController).ApplicationId, erroMsg, Updater.UpdateLocation);
                mUpdateProcessState = UpdateProcessState.Idle;
                Start();
            }
            else
                onCheckForUpdatesComplete();
        }

        /// <summary>
        /// Downloads only when the check found an update and ExistePedido is either unset or
        /// returns true for that update's version. For example, a callback that returns false for
        /// version 2.1 leaves the state Idle and waits for the next tick.
        /// </summary>
        private void onCheckForUpdatesComplete()
        {
            mUpdateProcessState = UpdateProcessState.CheckComplete;
            bool existePedido = false;
            if (Updater.CurrentUpdate != null)
            {
                // With no ExistePedido callback assigned, every update the check finds is
                // downloaded.
                if(ExistePedido == null || ExistePedido(Updater.CurrentUpdate.Version))
                {
                    existePedido = true;
                }
            }

            if (existePedido)
            {
                LogDebug("onCheckForUpdatesComplete -> Updates Available -> ApplicationId:{0}, New Version Available:{1}", Updater.ApplicationId, Updater.CurrentUpdate.Version);
                startDownload();
            }
            else
            {
                LogTrace("onCheckForUpdatesComplete -> No Updates -> ApplicationId:{0}, Version:{1}", Updater.ApplicationId, Updater.Version);
                mUpdateProcessState = UpdateProcessState.Idle;
                timer.Start();
            }
        }

        private void startDownload()
        {
            // Downloading is allowed only straight after a completed check; otherwise the cycle is
            // reset to Idle and the timer rearmed.
            if (mUpdateProcessState != UpdateProcessState.CheckComplete)
            {
                LogError("startDownload -> download started with checks for update not complete");
                mUpdateProcessState = UpdateProcessState.Idle;
                Start();
            }
            else
            {
                mUpdateProcessState = UpdateProcessState.Downloading;
                LogTrace("startDownload -> mUpdateProcessState:{0}", mUpdateProcessState);
                if (Updater.CurrentUpdate != null)
                {
                    // Uses the same one-shot subscription as the check;
                    // Controller_DownloadUpdateCompleted detaches it.
                    Updater.DownloadUpdateCompleted += Controller_DownloadUpdateCompleted;
                    Updater.DownloadUpdateAsync();
                }
                else
                {
                    LogError("startDownload -> Current Update not available (SHOULD NOT ENTER HERE)");
                    mUpdateProcessState = UpdateProcessState.Idle;
                    if (UpdateEnd != null)
                        UpdateEnd(false, "Current Update not available (SHOULD NOT ENTER HERE)", Updater.Version, "");
                    Start();
                }
            }
        }

        /// <summary>
        /// A failed download reports UpdateEnd with false and the controller's current version,
        /// then returns to Idle and rearms the timer.
        /// </summary>
        void Controller_DownloadUpdateCompleted(object sender, AsyncCompletedEventArgs e)
        {
            (sender as UpdateController).DownloadUpdateCompleted -= Controller_DownloadUpdateCompleted;
            if (e.Error != null)
            {
                string erroMsg = "";
                if (e.Error.InnerException != null)
                {
                    erroMsg = e.Error.InnerException.Message;
                }
                else
                {
                    erroMsg = e.Error.Message;
                }
                LogErrorException(e.Error, "DownloadUpdateCompleted Application ID: {0}, ErrorMessage:{1}", (sender as UpdateController).ApplicationId, erroMsg);
                mUpdateProcessState = UpdateProcessState.Idle;
                if (UpdateEnd != null)
                    UpdateEnd(false, "Error on download update", Updater.Version, "");
                Start();
            }
            else
                onDownloadsComplete();
        }

        /// <summary>
        /// Applying follows the download directly, in the same callback, with no wait for the
        /// timer.
        /// </summary>
        private void onDownloadsComplete()
        {
            mUpdateProcessState = UpdateProcessState.DownloadComplete;
            LogDebug("onDownloadsComplete -> mUpdateProcessState:{0}", mUpdateProcessState);
            ApplyUpdates();
        }

        /// <summary>
        /// Applies the downloaded update and reports the outcome through UpdateEnd. The outcome is
        /// taken from ReadLastUpdateInformation, not from the ApplyUpdate call itself.
        /// </summary>
        private void ApplyUpdates()
        {
            if (mUpdateProcessState != UpdateProcessState.DownloadComplete)
            {
                LogError("ApplyUpdates -> Apply update started with download not complete");
                mUpdateProcessState = UpdateProcessState.Idle;
                timer.Start();
                if (UpdateEnd != null)
                    UpdateEnd(false, "Try to apply update but download no completed", Updater.Version, "");
                Start();
            }
            else
            {
                mUpdateProcessState = UpdateProcessState.Applying;
                LogDebug("ApplyUpdates -> mUpdateProcessState:{0}", mUpdateProcessState);
                try
                {
                    if (Updater.CurrentUpdate != null)
                    {
                        if (Updater.CurrentUpdate.IsDownloaded)
                        {
                            // ApplyOnStart and LaunchApplication are always set. ApplyVersion is
                            // added only when UseHostAssemblyVersion is false, and
                            // WaitToFinishApply is added last, so in that case all four flags are
                            // passed.
                            ApplyUpdateOptions applyUpdateOptions = ApplyUpdateOptions.ApplyOnStart |
                                                               ApplyUpdateOptions.LaunchApplication;

                            if (!UseHostAssemblyVersion)
                            {
                                applyUpdateOptions |= ApplyUpdateOptions.ApplyVersion;
                            }

                            applyUpdateOptions |= ApplyUpdateOptions.WaitToFinishApply;

                            // UpdateStart fires only when a downloaded update is about to be
                            // applied, right before the ApplyUpdate call.
                            if (UpdateStart != null)
                                UpdateStart();

                            LogDebug("ApplyUpdates -> Start applying update.");
                            Updater.ApplyUpdate(applyUpdateOptions, SharedProperties);
                            LogTrace("ApplyUpdate end");
                        }
                    }
                    // The result is read even when nothing was applied above, such as when
                    // CurrentUpdate is null or not downloaded. A null result is reported as Not
                    // updated.
                    LastUpdate lastUpdate = Updater.ReadLastUpdateInformation();
                    LogTrace("ReadLastUpdateInformation end");
                    if (lastUpdate == null)
                    {
                        LogError("ApplyUpdates -> {0} was not updated.", AppName);
                        if (UpdateEnd != null)
                            UpdateEnd(false, "Not updated", Updater.Version, "");
                    }
                    else
                    {
                        if (lastUpdate.Result != UpdateResult.Success)
                        {
                            LogError("ApplyUpdates -> Error Applying update from {0} to {1}: {2}. LogPath: {3}", lastUpdate.StartingVersion, lastUpdate.UpdateVersion, lastUpdate.ErrorText, lastUpdate.LogPath);
                            if (UpdateEnd != null)
                                UpdateEnd(false, string.Format("Error Applying update from {0} to {1}. Error Message: {2}", lastUpdate.StartingVersion, lastUpdate.UpdateVersion, lastUpdate.ErrorText), Updater.Version, lastUpdate.LogPath);
                        }
                        else
                        {
                            LogInfo("ApplyUpdates -> Result = Success");
                            // When the host assembly version is not used, storing the new version
                            // through the Version property also saves it, so the controller built
                            // on the next tick starts from it.
                            if (!Updater.UseHostAssemblyVersion)
                                Version = Updater.CurrentUpdate.Version;

                            // The success report and rearm happen here only when UpdateEnd has a
                            // listener. Without one, control falls through to the shared Idle and
                            // Start at the end of the method, with the same final state.
                            if (UpdateEnd != null)
                            {
                                mUpdateProcessState = UpdateProcessState.Idle;

                                // The reported version is the applied update's while CurrentUpdate
                                // is set, else the controller's own version.
                                UpdateEnd(true, "", Updater.CurrentUpdate != null ? Updater.CurrentUpdate.Version : Updater.Version, lastUpdate.LogPath);
                                Start();
                                return;
                            }
                        }
                    }
                }
                catch (UpdateException ex)
                {
                    // Only UpdateException and ValidationException become a failed UpdateEnd;
                    // after either one, the method continues to the reset below.
                    LogErrorException(ex, "ApplyUpdates -> {0} UpdateException:{1}.", AppName, ex.Message);
                    if (UpdateEnd != null)
                        UpdateEnd(false, "Error Applying update: " + ex.Message, Updater.Version, "");
                }
                catch (ValidationException ex)
                {
                    LogErrorException(ex, "ApplyUpdates -> {0} ValidationException:{1}.", AppName, ex.Message);
                    if (UpdateEnd != null)
                        UpdateEnd(false, "Error Applying update: " + ex.Message, Updater.Version, "");
                }
                // Common exit for the handled failures and for success without an UpdateEnd
                // listener: the state goes back to Idle and the timer is rearmed.
                mUpdateProcessState = UpdateProcessState.Idle;
                Start();
            }
        }


    }
}

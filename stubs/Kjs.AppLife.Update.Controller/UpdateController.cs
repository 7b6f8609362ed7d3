// Stand-in for the AppLife Update controller, which no package registry serves. It holds only the
// members that UpdateServicesUpdateController calls and does their work on local folders: the
// update location is a folder (or a file: URI) of zip packages named by version, "2.0.0.0.zip", or
// "2.1.0.0.test.zip" for a test update. PublicKeyToken is kept but no package signature is checked,
// since no signed package can be made here, and no process is started for LaunchApplication or
// ApplyOnStart: ApplyUpdate unpacks the package into the host's folder and returns.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Kjs.AppLife.Update.Controller
{
    public enum UpdateElevationType
    {
        None
    }

    [Flags]
    public enum ApplyUpdateOptions
    {
        None = 0,
        ApplyOnStart = 1,
        LaunchApplication = 2,
        ApplyVersion = 4,
        WaitToFinishApply = 8
    }

    public enum UpdateResult
    {
        Success,
        Failure
    }

    public class UpdateException : Exception
    {
        public UpdateException(string message) : base(message)
        {
        }
    }

    /// <summary>Thrown by ApplyUpdate when the downloaded package is not a readable zip.</summary>
    public class ValidationException : Exception
    {
        public ValidationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class CheckForUpdateCompletedEventArgs : AsyncCompletedEventArgs
    {
        public CheckForUpdateCompletedEventArgs(Exception error) : base(error, false, null)
        {
        }
    }

    /// <summary>An update package found by a check.</summary>
    public class Update
    {
        public Version Version { get; internal set; }

        public bool IsDownloaded { get; internal set; }

        internal string PackagePath { get; set; }

        internal string DownloadedPath { get; set; }
    }

    /// <summary>The outcome of the last ApplyUpdate.</summary>
    public class LastUpdate
    {
        public UpdateResult Result { get; internal set; }

        public Version StartingVersion { get; internal set; }

        public Version UpdateVersion { get; internal set; }

        public string ErrorText { get; internal set; }

        public string LogPath { get; internal set; }
    }

    public class UpdateController : IDisposable
    {
        private const string PackageExtension = ".zip";
        private const string TestSuffix = ".test";

        private Version version;
        private string hostAssemblyLocation;
        private LastUpdate lastUpdate;

        public Guid ApplicationId { get; set; }

        public string PublicKeyToken { get; set; }

        /// <summary>A folder path or a file: URI holding the update packages.</summary>
        public string UpdateLocation { get; set; }

        public UpdateElevationType ElevationType { get; set; }

        public bool UseHostAssemblyVersion { get; set; }

        /// <summary>Whether packages named "version.test.zip" are offered.</summary>
        public bool EnableTestUpdates { get; set; }

        /// <summary>With chaining the newest package above the current version is offered, else the lowest.</summary>
        public bool EnableAutoChaining { get; set; }

        public Update CurrentUpdate { get; private set; }

        public event EventHandler<CheckForUpdateCompletedEventArgs> CheckForUpdateCompleted;

        public event AsyncCompletedEventHandler DownloadUpdateCompleted;

        /// <summary>
        /// The current version: the assembly version of the host when UseHostAssemblyVersion is
        /// set, else the version given here.
        /// </summary>
        public Version Version
        {
            get
            {
                return UseHostAssemblyVersion ? AssemblyName.GetAssemblyName(HostAssemblyLocation).Version : version;
            }
            set
            {
                version = value;
            }
        }

        public string HostAssemblyLocation
        {
            get
            {
                return hostAssemblyLocation ?? Assembly.GetEntryAssembly().Location;
            }
        }

        public void OverrideAssemblyLocation(string location)
        {
            hostAssemblyLocation = location;
        }

        /// <summary>Runs work on a worker thread, then hands its error, or null, to completed.</summary>
        private static void RunAsync(Action work, Action<Exception> completed)
        {
            Task.Run(() =>
            {
                Exception error = null;
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                completed(error);
            });
        }

        public void CheckForUpdateAsync()
        {
            RunAsync(() => CurrentUpdate = FindUpdate(),
                error => CheckForUpdateCompleted?.Invoke(this, new CheckForUpdateCompletedEventArgs(error)));
        }

        private Update FindUpdate()
        {
            Version current = Version;
            var found = new List<Update>();
            foreach (string file in Directory.GetFiles(PackageFolder(), "*" + PackageExtension))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                bool test = name.EndsWith(TestSuffix, StringComparison.OrdinalIgnoreCase);
                if (test)
                    name = name.Substring(0, name.Length - TestSuffix.Length);

                Version packageVersion;
                if (Version.TryParse(name, out packageVersion) && packageVersion > current && (!test || EnableTestUpdates))
                    found.Add(new Update { Version = packageVersion, PackagePath = file });
            }
            var ordered = found.OrderBy(u => u.Version);
            return EnableAutoChaining ? ordered.LastOrDefault() : ordered.FirstOrDefault();
        }

        private string PackageFolder()
        {
            Uri uri;
            if (Uri.TryCreate(UpdateLocation, UriKind.Absolute, out uri) && uri.IsFile)
                return uri.LocalPath;
            return UpdateLocation;
        }

        /// <summary>Copies the current update's package into a download folder under the temp folder.</summary>
        public void DownloadUpdateAsync()
        {
            RunAsync(() =>
            {
                string folder = Path.Combine(Path.GetTempPath(), "Kjs.AppLife.Update", ApplicationId.ToString());
                Directory.CreateDirectory(folder);
                string target = Path.Combine(folder, Path.GetFileName(CurrentUpdate.PackagePath));
                File.Copy(CurrentUpdate.PackagePath, target, true);
                CurrentUpdate.DownloadedPath = target;
                CurrentUpdate.IsDownloaded = true;
            }, error => DownloadUpdateCompleted?.Invoke(this, new AsyncCompletedEventArgs(error, false, null)));
        }

        /// <summary>
        /// Unpacks the downloaded package into the host assembly's folder and records the outcome
        /// for ReadLastUpdateInformation, with a log of the files and shared properties.
        /// </summary>
        public void ApplyUpdate(ApplyUpdateOptions options, Dictionary<string, string> sharedProperties)
        {
            if (CurrentUpdate == null || !CurrentUpdate.IsDownloaded)
                throw new UpdateException("No downloaded update to apply.");

            ZipArchive archive;
            try
            {
                archive = ZipFile.OpenRead(CurrentUpdate.DownloadedPath);
            }
            catch (Exception ex)
            {
                throw new ValidationException(String.Format("The update package {0} can't be read.", CurrentUpdate.DownloadedPath), ex);
            }

            var result = new LastUpdate { StartingVersion = Version, UpdateVersion = CurrentUpdate.Version, Result = UpdateResult.Success };
            var log = new List<string> { String.Format("Update {0} from {1} to {2}", ApplicationId, result.StartingVersion, result.UpdateVersion) };
            using (archive)
            {
                try
                {
                    archive.ExtractToDirectory(Path.GetDirectoryName(Path.GetFullPath(HostAssemblyLocation)), true);
                    log.AddRange(archive.Entries.Select(e => "File: " + e.FullName));
                    if ((options & ApplyUpdateOptions.ApplyVersion) != 0)
                        Version = CurrentUpdate.Version;
                }
                catch (Exception ex)
                {
                    result.Result = UpdateResult.Failure;
                    result.ErrorText = ex.Message;
                    log.Add("Error: " + ex.Message);
                }
            }
            if (sharedProperties != null)
                log.AddRange(sharedProperties.Select(p => String.Format("Property: {0}={1}", p.Key, p.Value)));
            log.Add("Result: " + result.Result);

            string logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Kjs.AppLife.Update");
            Directory.CreateDirectory(logFolder);
            result.LogPath = Path.Combine(logFolder, String.Format("{0}_{1}_{2:yyyyMMddHHmmssfff}.log", ApplicationId, result.UpdateVersion, DateTime.Now));
            File.WriteAllLines(result.LogPath, log);
            lastUpdate = result;
        }

        /// <summary>The outcome of the last ApplyUpdate, or null when none was applied.</summary>
        public LastUpdate ReadLastUpdateInformation()
        {
            return lastUpdate;
        }

        /// <summary>Detaches the listeners, so a pending check or download reports to no one.</summary>
        public void Dispose()
        {
            CheckForUpdateCompleted = null;
            DownloadUpdateCompleted = null;
        }
    }
}

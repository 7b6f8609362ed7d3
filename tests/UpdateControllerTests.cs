/*
 * Drives one update cycle per test and checks its events, its result and the files left behind.
 * Each test gets a fresh temp root holding a package folder and an app folder with an empty
 * App.dll. Zip packages are named by version, and each holds a readme.txt carrying that name. Run
 * wires the events, calls Start, waits for UpdateEnd or for the controller to stop running, and
 * then calls Stop. Assertions read the captured UpdateEnd arguments, the raised event names and
 * the app folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using QuabeLor.Core.Updates;
using Xunit;

namespace Updates.Tests
{
    /// <summary>
    /// Runs one update cycle through UpdateServicesUpdateController as a host does, against the
    /// stand-in controller and packages in a temp update folder.
    /// </summary>
    public class UpdateControllerTests
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string packages;
        private readonly string appFolder;
        private readonly List<string> raised = new List<string>();
        /// <summary>
        /// Set by the UpdateEnd handler, which runs off the test thread, so Run can block until the
        /// cycle reports.
        /// </summary>
        private readonly ManualResetEventSlim ended = new ManualResetEventSlim();
        /// <summary>
        /// Holds the arguments of the last UpdateEnd.
        /// </summary>
        private (bool Success, string Message, Version Version, string LogPath) end;

        public UpdateControllerTests()
        {
            // Packages sit in updates/App, under the location NewController passes along with the
            // update folder "App".
            packages = Directory.CreateDirectory(Path.Combine(root, "updates", "App")).FullName;
            appFolder = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
            // Only the file's path matters: its folder is where packages are unpacked, and with
            // UseHostAssemblyVersion off it is never loaded.
            File.WriteAllText(Path.Combine(appFolder, "App.dll"), "");
        }

        private void Package(string name)
        {
            // The readme's text is the package file name, e.g. "2.0.0.0.zip", so the app folder
            // shows which package was applied.
            using (ZipArchive zip = ZipFile.Open(Path.Combine(packages, name), ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(zip.CreateEntry("readme.txt").Open()))
                    writer.Write(name);
            }
        }

        /// <summary>A controller for the app at version 1.0.0.0, reading packages from location or the temp update folder.</summary>
        private UpdateServicesUpdateController NewController(string location = null)
        {
            // A new Guid per controller keeps its download folder and logs apart from other runs.
            var controller = new UpdateServicesUpdateController(Guid.NewGuid().ToString(), "App", false, location ?? Path.Combine(root, "updates"), "App");
            controller.OverrideAssemblyLocation(Path.Combine(appFolder, "App.dll"));
            controller.UseHostAssemblyVersion = false;
            controller.Version = new Version(1, 0, 0, 0);
            return controller;
        }

        /// <summary>
        /// Runs that end without UpdateEnd pass endExpected false and poll IsRunning instead. Both
        /// waits give up after 10 seconds without throwing, so a hang shows up as failed asserts.
        /// </summary>
        private UpdateServicesUpdateController Run(Func<Version, bool> existePedido = null, string location = null, bool endExpected = true)
        {
            var controller = NewController(location);
            controller.ExistePedido = existePedido;
            controller.StartCheck += () => raised.Add("StartCheck");
            controller.UpdateStart += () => raised.Add("UpdateStart");
            controller.UpdateEnd += (success, message, version, logPath) =>
            {
                end = (success, message, version, logPath);
                ended.Set();
            };
            controller.Start();
            // On success the state is Idle before UpdateEnd runs, so a run that ends with UpdateEnd
            // waits for it.
            if (endExpected)
                ended.Wait(10000);
            else
                SpinWait.SpinUntil(() => !controller.IsRunning, 10000);
            controller.Stop();
            return controller;
        }

        [Fact]
        public void AppliesNewestUpdate()
        {
            Package("1.5.0.0.zip");
            Package("2.0.0.0.zip");

            var controller = Run();

            // Exactly these two events are raised, in this order.
            Assert.Equal(new[] { "StartCheck", "UpdateStart" }, raised);
            Assert.True(end.Success, end.Message);
            Assert.Equal("", end.Message);
            Assert.Equal(new Version(2, 0, 0, 0), end.Version);
            Assert.True(File.Exists(end.LogPath));
            Assert.Equal("2.0.0.0.zip", File.ReadAllText(Path.Combine(appFolder, "readme.txt")));
            Assert.Equal(new Version(2, 0, 0, 0), controller.SavedVersion);
        }

        [Fact]
        public void NoDownloadWithoutPedido()
        {
            Package("2.0.0.0.zip");

            // A filter that refuses every version leaves no download, no UpdateEnd and an Idle
            // state.
            var controller = Run(v => false, endExpected: false);

            Assert.False(ended.IsSet);
            Assert.False(File.Exists(Path.Combine(appFolder, "readme.txt")));
            Assert.Equal(UpdateServicesUpdateController.UpdateProcessState.Idle, controller.mUpdateProcessState);
        }

        [Fact]
        public void MissingLocationEndsCheck()
        {
            // A missing package folder fails the check itself, so no UpdateEnd is raised.
            var controller = Run(location: Path.Combine(root, "missing"), endExpected: false);

            Assert.False(ended.IsSet);
            Assert.Equal(UpdateServicesUpdateController.UpdateProcessState.Idle, controller.mUpdateProcessState);
        }

        [Fact]
        public void PackageGoneBeforeDownload()
        {
            Package("2.0.0.0.zip");

            // Deleting the package after the check found it makes the download's copy fail.
            Run(v =>
            {
                File.Delete(Path.Combine(packages, "2.0.0.0.zip"));
                return true;
            });

            Assert.Equal((false, "Error on download update", new Version(1, 0, 0, 0), ""), end);
        }

        [Fact]
        public void PackageThatIsNoZipIsRefused()
        {
            // The file has a .zip name but can't be opened as an archive, so apply refuses it.
            File.WriteAllText(Path.Combine(packages, "2.0.0.0.zip"), "not a zip");

            Run();

            Assert.False(end.Success);
            Assert.StartsWith("Error Applying update: ", end.Message);
        }

        [Fact]
        public void StopDuringCheckLeavesNoUpdateRunning()
        {
            var controller = NewController();

            // Stop comes while the check started by Start is still under way; a later Start can
            // check again only from Idle.
            controller.Start();
            controller.Stop();

            Assert.False(controller.IsRunning);
        }

        [Fact]
        public void FileThatCannotBeWrittenFailsApply()
        {
            Package("2.0.0.0.zip");
            // A folder named readme.txt blocks extracting the readme entry, so the unpack fails
            // during apply.
            Directory.CreateDirectory(Path.Combine(appFolder, "readme.txt"));

            var controller = Run();

            Assert.False(end.Success);
            Assert.StartsWith("Error Applying update from 1.0.0.0 to 2.0.0.0. Error Message: ", end.Message);
            // A failed apply leaves the saved version at 1.0.0.0.
            Assert.Equal(new Version(1, 0, 0, 0), controller.SavedVersion);
        }
    }
}

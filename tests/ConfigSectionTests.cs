/*
 * Checks that both configuration sections read, default, validate, edit and save as a host would
 * see them. Each test writes its own temporary .config file, reads a section from it, and after
 * Save reopens the file from disk. Comparing the reopened sections shows what the section classes
 * wrote, not what the in-memory objects hold.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using AltaRia.Configs;
using Valnotra.Updater.Config;
using Xunit;

namespace Updates.Tests
{
    /// <summary>
    /// Reads the two sections as a host does: a .config file with both registered under
    /// configSections, opened with OpenMappedExeConfiguration.
    /// </summary>
    public class ConfigSectionTests
    {
        /// <summary>
        /// The section types are registered by assembly-qualified name under "updates" and "repos",
        /// and the body follows configSections; a Guid file name keeps each test's file apart.
        /// </summary>
        private static Configuration Open(string body)
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".config");
            File.WriteAllText(file, String.Format(
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><configSections>" +
                "<section name=\"updates\" type=\"{0}\" /><section name=\"repos\" type=\"{1}\" />" +
                "</configSections>{2}</configuration>",
                typeof(UpdateInfoConfigSection).AssemblyQualifiedName, typeof(LocalRepositoryUpdateConfigSection).AssemblyQualifiedName, body));
            return Reopen(file);
        }

        /// <summary>
        /// Opens the file afresh, so asserts after Save read what was written to disk.
        /// </summary>
        private static Configuration Reopen(string file)
        {
            return ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = file }, ConfigurationUserLevel.None);
        }

        private static string[] Names(Configuration config)
        {
            // Names come back in element order, so order changes after Add and Remove show up.
            return ((UpdateInfoConfigSection)config.GetSection("updates")).Configs.Cast<UpdateInfoConfig>().Select(c => c.Name).ToArray();
        }

        [Fact]
        public void UpdateInfoSectionReadsEditsAndSaves()
        {
            // Both "conf" and "CONF" are read as entries, and the second sets no Tipo.
            Configuration config = Open("<updates><Configs>" +
                "<conf Name=\"a\" Url=\"http://a/\" DataBaseName=\"db\" EstablishmentUpdateUID=\"u1\" Tipo=\"WebService\" />" +
                "<CONF Name=\"b\" Url=\"http://b/\" DataBaseName=\"db\" EstablishmentUpdateUID=\"u2\" Folder=\"apps/b\" />" +
                "</Configs></updates>");
            var configs = ((UpdateInfoConfigSection)config.GetSection("updates")).Configs;

            Assert.Equal(new[] { "a", "b" }, Names(config));
            Assert.Equal(UpdateType.WebService, configs[0].Tipo);
            // An entry with no Tipo reads as WebApplication.
            Assert.Equal(UpdateType.WebApplication, configs[1].Tipo);
            Assert.Equal("apps/b", configs[1].Folder);

            // Removing "a" and appending "c" must save as b then c.
            configs.Add(new UpdateInfoConfig { Name = "c", Url = "http://c/", DataBaseName = "db", EstablishmentUpdateUID = "u3", Tipo = UpdateType.Apps });
            configs.Remove(configs[0]);
            config.Save(ConfigurationSaveMode.Modified);
            Configuration saved = Reopen(config.FilePath);
            Assert.Equal(new[] { "b", "c" }, Names(saved));
            Assert.Equal(UpdateType.Apps, ((UpdateInfoConfigSection)saved.GetSection("updates")).Configs[1].Tipo);

            ((UpdateInfoConfigSection)saved.GetSection("updates")).Configs.Clear();
            // A cleared collection must also save and reopen as empty.
            saved.Save(ConfigurationSaveMode.Modified);
            Assert.Empty(Names(Reopen(config.FilePath)));
        }

        [Fact]
        public void UpdateInfoEntryWithoutUrlIsRefused()
        {
            Configuration config = Open("<updates><Configs>" +
                "<conf Name=\"a\" DataBaseName=\"db\" EstablishmentUpdateUID=\"u1\" />" +
                "</Configs></updates>");

            // Only Url is missing here, so the refusal comes from Url being required, and it is
            // raised when the section is read.
            Assert.Throws<ConfigurationErrorsException>(() => config.GetSection("updates"));
        }

        [Fact]
        public void LocalRepositorySectionReadsDefaultsEditsAndSaves()
        {
            // Both "repo" and "Repo" are read, and r1 leaves Automatic, DataBaseProvider and
            // BackupLocation unset.
            Configuration config = Open("<repos><Repos>" +
                "<repo Name=\"r1\" EstablishmentUpdateUID=\"u1\" DeployFolder=\"deploy/r1\" />" +
                "<Repo Name=\"r2\" EstablishmentUpdateUID=\"u2\" DeployFolder=\"deploy/r2\" Automatic=\"true\" DataBaseProvider=\"Npgsql\" />" +
                "</Repos></repos>");
            var repos = ((LocalRepositoryUpdateConfigSection)config.GetSection("repos")).Repos;

            Assert.Equal(2, repos.Count);
            Assert.Equal("deploy/r1", repos[0].DeployFolder);
            Assert.False(repos[0].Automatic);
            // Unset attributes read as Automatic false, provider "System.Data.SqlClient" and
            // BackupLocation "".
            Assert.Equal("System.Data.SqlClient", repos[0].DataBaseProvider);
            Assert.Equal("", repos[0].BackupLocation);
            Assert.True(repos[1].Automatic);
            Assert.Equal("Npgsql", repos[1].DataBaseProvider);

            // r3 sets no provider, and only its Automatic and DeployFolder are checked after the
            // reload.
            repos.Add(new LocalRepositoryUpdateConfig { Name = "r3", EstablishmentUpdateUID = "u3", DeployFolder = "deploy/r3", Automatic = true });
            repos.Remove(repos[0]);
            config.Save(ConfigurationSaveMode.Modified);
            var saved = ((LocalRepositoryUpdateConfigSection)Reopen(config.FilePath).GetSection("repos")).Repos;
            Assert.Equal(new[] { "r2", "r3" }, saved.Cast<LocalRepositoryUpdateConfig>().Select(r => r.Name).ToArray());
            Assert.True(saved[1].Automatic);
            Assert.Equal("deploy/r3", saved[1].DeployFolder);
        }
    }
}

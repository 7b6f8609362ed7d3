/*
 * Checks Utils.ClearOldFiles on a temp tree: a file dated eight days back is deleted, along with
 * the subfolder it leaves empty, while a fresh file and the root folder stay. A folder that
 * doesn't exist must pass without an exception.
 */
using System;
using System.IO;
using Updates.Common;
using Xunit;

namespace Updates.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void ClearOldFilesDeletesOldFilesAndEmptyFolders()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string sub = Directory.CreateDirectory(Path.Combine(folder, "old")).FullName;
            string oldFile = Path.Combine(sub, "old.log");
            string newFile = Path.Combine(folder, "new.log");
            File.WriteAllText(oldFile, "old");
            File.WriteAllText(newFile, "new");
            // Only the creation time is set back, so it is what marks the file as old.
            File.SetCreationTime(oldFile, DateTime.Now.AddDays(-8));

            Utils.ClearOldFiles(folder);

            Assert.False(File.Exists(oldFile));
            Assert.False(Directory.Exists(sub));
            Assert.True(File.Exists(newFile));
            Assert.True(Directory.Exists(folder));
        }

        [Fact]
        public void ClearOldFilesIgnoresMissingFolder()
        {
            // The test passes as long as no exception is thrown.
            Utils.ClearOldFiles(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
        }
    }
}

/*
 * Holds file maintenance helpers. ClearOldFiles deletes files older than a given number of days
 * anywhere under a directory tree, then prunes folders left empty. LogsPath gives the
 * Kjs.AppLife.Update folder under the user's local application data.
 */
using System;
using System.IO;

namespace Updates.Common
{
    public static class Utils
    {
        private static NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Works depth first: subfolders are pruned before their parent is tested, so a chain of
        /// empty folders is removed in one call, while startLocation itself is never deleted. An
        /// exception at one level stops the remaining siblings there and is only logged.
        /// </summary>
        static void DeleteEmptyDirs(string startLocation)
        {
            try
            {
                foreach (var directory in Directory.GetDirectories(startLocation))
                {
                    DeleteEmptyDirs(directory);
                    if (Directory.GetFiles(directory).Length == 0 &&
                        Directory.GetDirectories(directory).Length == 0)
                    {
                        Directory.Delete(directory, false);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("DeleteEmptyDirs", ex);
            }
        }

        public static string LogsPath
        {
            get
            {
                string logPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(logPath, "Kjs.AppLife.Update");
            }
        }
        public static void ClearOldFiles(string directory, int dias = 7)
        {
            try
            {
                string[] files = Directory.GetFiles(directory, "*.*", SearchOption.AllDirectories);
                foreach (string file in files)
                {
                    try
                    {
                        System.Console.WriteLine("File:" + file);
                        FileInfo info = new FileInfo(file);
                        // Age is measured from creation time: with the default of 7, a file
                        // created 8 days ago is deleted and one exactly 7 days old is kept. A file
                        // that fails is printed to the console and skipped, and the outer catch
                        // discards any error from listing the tree.
                        if ((DateTime.Now - info.CreationTime).TotalDays > dias)
                        {
                            System.Console.WriteLine("Delete");
                            info.Delete();
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine(ex.ToString());
                    }
                }
                
                DeleteEmptyDirs(directory);
            }
            catch (Exception) { }
        }
    }
}

using System;
using System.IO;

namespace ObriNo.Core.Infrastructure
{
    /// <summary>
    /// Every path is rooted in an "ObriNo" folder under roaming app data, My Documents or the temp
    /// directory. Nothing here creates the folders.
    /// </summary>
    public static class PrivenexFolders
    {

        public static string GetAppDataPath(string fileName)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObriNo", fileName);
        }
        public static string GetDbPath(string dbName, string dbPath)
        {
            // An empty or whitespace dbPath gives "Data", otherwise "Data_" plus dbPath. For
            // example, ("race.db", "test") gives ObriNo\Data_test\race.db.
            return GetAppDataPath(Path.Combine("Data" + (string.IsNullOrWhiteSpace(dbPath) ? "" : "_" + dbPath), dbName));
        }
        public static string GetGridTemplatesDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObriNo", "gridTemplates");
        }

        public static string GetImageFilePath(string imageName)
        {
            // GetFileName drops any directory part, so "C:\x\logo.png" maps to
            // ObriNo\images\logo.png. A blank name returns "" rather than a path.
            return string.IsNullOrWhiteSpace(imageName) ? "" : Path.Combine(GetAppDataPath("images"), Path.GetFileName(imageName));
        }

        public static string GetSignatureFilePath(string imageName)
        {
            return string.IsNullOrWhiteSpace(imageName) ? "" : Path.Combine(GetAppDataPath("signatures"), Path.GetFileName(imageName));
        }

        public static string GetMyDocumentsPath(string fileName)
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ObriNo");

            // A blank fileName returns the root folder itself. Other names are trimmed first.
            return string.IsNullOrWhiteSpace(fileName) ? root : Path.Combine(root, fileName.Trim());
        }

        public static string GetTempDirectory() 
        {
            return Path.Combine(Path.GetTempPath(), "ObriNo");
        }

        public static string GetTempPath(string fileName)
        {
            return Path.Combine(GetTempDirectory(), fileName);
        }
    }
}

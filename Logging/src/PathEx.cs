using System;
using System.IO;

namespace Logging
{
    public static class PathEx
    {
        /// <summary>
        /// This program's per-user application data folder, named after the application.
        /// </summary>
        /// <param name="create">Creates the folder when it does not exist yet</param>
        public static string GetUserAppDataPath(bool create)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Path.GetFileNameWithoutExtension(TraceListenerBase.AppName));
            if (create)
                Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Puts a relative path under basePath. An absolute path is returned as it is.
        /// </summary>
        public static string ExpandRelativePath(string basePath, string path)
        {
            return Path.IsPathRooted(path) ? path : Path.Combine(basePath, path);
        }
    }
}

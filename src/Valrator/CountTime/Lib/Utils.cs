/*
 * Gives the shared data folder, CommonApplicationData\Valrator\CountTime, and appends a
 * timestamped line per call to log.txt there.
 */
using System;
using System.IO;

namespace Valrator.CountTime.Lib
{
    public static class Utils
    {
        private const string LogFileName = "log.txt";

        private static readonly object _logLock = new object();

        public static string GetAppFolderPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Valrator", "CountTime");
        }

        public static void Log(string text)
        {
            // Serialises log writes from threads of this process.
            lock (_logLock)
            {
                // AppendAllText creates the file but not the folder.
                File.AppendAllText(Path.Combine(GetAppFolderPath(), LogFileName), String.Format("{0:yyyy-MM-dd HH:mm:ss} {1}{2}", DateTime.Now, text, Environment.NewLine));
            }
        }
    }
}

using System;
using System.IO;

namespace com.tornerio
{
    public class Log
    {
        /// <summary>
        /// Appends one timestamped line to log.txt beside the program.
        /// </summary>
        public static void Info(string msg)
        {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.txt"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + msg + Environment.NewLine);
        }
    }
}

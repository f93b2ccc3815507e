using System;
using System.IO;

namespace Log
{
    /// <summary>
    /// The program's log file: each call appends one line.
    /// </summary>
    public class csLog
    {
        public enum LogTypus { INFO, ERROR }

        private string path;

        public csLog(string _path)
        {
            path = _path;
        }

        public void WriteLog(LogTypus typus, Exception ex, string text)
        {
            File.AppendAllText(path, DateTime.Now + " " + typus + " " + ex.Message + (text != null ? " " + text : "") + Environment.NewLine);
        }
    }
}

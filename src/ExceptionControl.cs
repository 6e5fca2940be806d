using System;
using System.IO;

namespace SetupTools
{
    /// <summary>
    /// Logs an exception with the name of the program or step that caught it.
    /// </summary>
    public class ExceptionControl
    {
        private Exception exception;
        private string source;

        public ExceptionControl(Exception e, string source)
        {
            this.exception = e;
            this.source = source;
        }

        /// <summary>
        /// Appends one line to SetupTools.log in the temp folder: the local date and time, the
        /// source and the exception's message.
        /// </summary>
        public void WriteLog()
        {
            string logPath = Path.Combine(Path.GetTempPath(), "SetupTools.log");
            File.AppendAllText(logPath, DateTime.Now.ToString() + " " + source + ": " + exception.Message + Environment.NewLine);
        }
    }
}

using System;
using System.IO;
using ValneZoTechnology.Akin.CommonTypes;

namespace ValneZoTechnology.Akin.CommonWindowsOperations
{
    public static class FileOperationsCommon
    {
        /// <summary>
        /// Writes one entry for the exception to the trace log in the program's folder; append
        /// is the StreamWriter's append flag.
        /// </summary>
        public static void TraceException(Exception ex, string operation, string stage, bool append, string productVersion)
        {
            using (StreamWriter writer = new StreamWriter(Globals.AppDirectory + "tracedata.log", append))
            {
                writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + productVersion + " | " + operation + " | " + stage);
                writer.WriteLine(ex.ToString());
                writer.WriteLine();
            }
        }
    }
}

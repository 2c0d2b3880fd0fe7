using System;
using System.Reflection;

namespace ValneZoTechnology.Akin.CommonTypes
{
    public static class Globals
    {
        /// <summary>
        /// Version of the running program, read from its assembly.
        /// </summary>
        public static string ProductVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        /// <summary>
        /// Folder that holds the running program, ending with the path separator.
        /// </summary>
        public static string AppDirectory
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }
    }
}

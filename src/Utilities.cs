using System.Diagnostics;
using System.Globalization;

namespace ATFRevitRCEHost
{
    /// <summary>
    /// Checks of the program's arguments: the process to watch and the language.
    /// </summary>
    internal static class Utilities
    {
        /// <summary>
        /// The id of the process that the argument names: a number, that process if it runs; else the
        /// first process of that name; else null.
        /// </summary>
        public static int? FindProcess(string process)
        {
            if (int.TryParse(process, out var pid) && FindProcess(pid) is { } running)
            {
                return running.Id;
            }
            return Process.GetProcessesByName(process).FirstOrDefault()?.Id;
        }

        /// <summary>
        /// The running process of that id, else null.
        /// </summary>
        public static Process? FindProcess(int pid)
        {
            try
            {
                var process = Process.GetProcessById(pid);
                return process.HasExited ? null : process;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// The LCID that the argument gives when it is a number naming a known culture, else null.
        /// </summary>
        public static int? ValidateLCID(string lcid)
        {
            if (!int.TryParse(lcid, out var value))
            {
                return null;
            }
            try
            {
                return CultureInfo.GetCultureInfo(value).LCID == value ? value : null;
            }
            catch (CultureNotFoundException)
            {
                return null;
            }
        }
    }
}

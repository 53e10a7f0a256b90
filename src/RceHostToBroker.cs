/*
 * Buffers the output and error lines for the broker in two lists guarded by one lock. Writers
 * append to a list, and RetrieveMessages swaps in fresh lists, so the caller takes the old ones
 * without copying. A DoNotReport line is dropped, and a ReportAsIncreasingIndents line is prefixed
 * with two spaces.
 */
using ATFRevitGrpcInterface;

namespace ATFRevitRCEHost
{
    /// <summary>
    /// Keeps the output and error lines for the broker until Ping hands them over. Thread-safe.
    /// </summary>
    internal static class RceHostToBroker
    {
        private const string Indent = "  ";
        private static readonly object s_lock = new();
        private static List<string> s_output = new();
        private static List<string> s_errors = new();

        public static void WriteLine(string text, ProgressStyle style = ProgressStyle.Relative)
        {
            Keep(ref s_output, text, style);
        }

        public static void ErrorWriteLine(string text, ProgressStyle style = ProgressStyle.Relative)
        {
            Keep(ref s_errors, text, style);
        }

        /// <summary>
        /// Because the list is passed by ref, the field is read inside the lock, so a line written
        /// during a swap goes into the new list.
        /// </summary>
        private static void Keep(ref List<string> lines, string text, ProgressStyle style)
        {
            if (style == ProgressStyle.DoNotReport)
            {
                return;
            }
            lock (s_lock)
            {
                lines.Add(style == ProgressStyle.ReportAsIncreasingIndents ? Indent + text : text);
            }
        }

        /// <summary>
        /// Hands over what was kept, and forgets it.
        /// </summary>
        public static void RetrieveMessages(out List<string> output, out List<string> errors)
        {
            lock (s_lock)
            {
                // The class no longer references the lists it hands over, so the caller owns them.
                output = s_output;
                errors = s_errors;
                s_output = new List<string>();
                s_errors = new List<string>();
            }
        }
    }
}

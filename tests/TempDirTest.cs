using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace ImageClasses.Tests
{
    /// <summary>
    /// a test class with its own temp folder for the files it writes
    /// </summary>
    public abstract class TempDirTest : IDisposable
    {
        /// <summary>
        /// A new folder per instance, so tests do not share or overwrite each other's files.
        /// </summary>
        protected readonly string dir = Path.Combine(Path.GetTempPath(), "imcl" + Guid.NewGuid().ToString("N"));

        protected TempDirTest()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // The recursive delete removes everything a test wrote, subfolders included.
            Directory.Delete(dir, true);
        }

        protected string path(string name)
        {
            return Path.Combine(dir, name);
        }

        /// <summary>
        /// runs the writes and reads of a test under the German culture, with its decimal comma
        /// </summary>
        protected static void underGermanCulture(Action run)
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                run();
            }
            finally
            {
                // Restored in finally, so a failing test does not leave later tests on this thread
                // under the decimal comma.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// writes an ICS header (tab separated lines) for the tests
        /// </summary>
        protected string writeIcs(string name, params string[] lines)
        {
            File.WriteAllText(path(name + ".ics"), "\t\nics_version\t1.0\n" + string.Join("\n", lines) + "\n", Encoding.ASCII);
            // Returns the path without the ".ics" extension that was just written.
            return path(name);
        }
    }
}

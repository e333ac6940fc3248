/*
 * Appends text to a daily log file in the executing assembly's directory, or the base directory,
 * with a per-process fallback file.
 */
using System.Reflection;
using SyriVia.Services.Logging;

namespace NFModeloServicoNacional_lib
{
    public static class Log
    {
        private static readonly string LogPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppContext.BaseDirectory;
        /// <summary>
        /// Inserted after "log" in both file names; as a public static field, it is shared by all
        /// callers.
        /// </summary>
        public static string _nameAdd = string.Empty;


        public static void Write(string texto)
        {
            string primaryPath = Path.Combine(LogPath, $"log{_nameAdd}_{DateTime.Today:yyyyMMdd}.txt");
            string fallbackPath = Path.Combine(LogPath, $"log{_nameAdd}_{DateTime.Today:yyyyMMdd}_fallback_{Environment.ProcessId}.txt");
            ResilientFileLogWriter.AppendLine(primaryPath, texto, fallbackPath);
        }
    }
}

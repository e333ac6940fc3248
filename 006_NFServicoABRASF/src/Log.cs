using System.Reflection;
using SyriVia.Services.Logging;

namespace NFServicoABRASF
{
    /// <summary>
    /// The ABRASF worker's log: one file a day, log{_nameAdd}_yyyyMMdd.txt beside the assembly, also
    /// shown on the console.
    /// </summary>
    public static class Log
    {
        private static readonly string LogPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppContext.BaseDirectory;
        public static string _nameAdd = string.Empty;

        public static void Write(string texto)
        {
            string primaryPath = Path.Combine(LogPath, $"log{_nameAdd}_{DateTime.Today:yyyyMMdd}.txt");
            string fallbackPath = Path.Combine(LogPath, $"log{_nameAdd}_{DateTime.Today:yyyyMMdd}_fallback_{Environment.ProcessId}.txt");
            ResilientFileLogWriter.AppendLine(primaryPath, texto, fallbackPath);
            try { Console.WriteLine(texto); } catch { }
        }
    }
}

using SyriVia.Services.Logging;

namespace NFModelo62_lib
{
    public static class Log
    {
        /// <summary>
        /// The log folder is the one holding the assembly.
        /// </summary>
        private static string _path = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        public static string _nameAdd = "";

        public static void Write(string texto)
        {
            Write(texto, _nameAdd);
        }

        internal static void Write(string texto, string nameAdd)
        {
            try
            {
                // One file per day, named as log{nameAdd}_{yyyyMMdd}.txt; for nameAdd "X" on a day
                // like 20240105 the file is logX_20240105.txt.
                var caminho = Path.Combine(_path, String.Format("log{1}_{0}.txt", DateTime.Today.ToString("yyyyMMdd"), nameAdd));
                // The fallback name carries the process id, so two processes that both fail to
                // reach the main file never write to the same fallback.
                var caminhoFallback = Path.Combine(
                    _path,
                    $"log_fallback_{DateTime.Today:yyyyMMdd}_{Environment.ProcessId}.txt");

                ResilientFileLogWriter.AppendLine(caminho, texto, caminhoFallback);
                try
                {
                    Console.WriteLine(texto);
                }
                catch
                {
                    // O arquivo recebeu o evento; ausência de console não deve gerar loop de log.
                }
            }
            catch (Exception ex)
            {
                // Any logger failure ends here so a logging error never propagates to the caller.
                try
                {
                    Console.Error.WriteLine($"{DateTime.Now:O} - Falha inesperada no logger: {ex.Message}. Mensagem original: {texto}");
                }
                catch
                {
                    // Logging é resiliente: não deve bloquear ou derrubar o fluxo fiscal.
                }
            }
        }
    }
}

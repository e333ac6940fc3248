// Stand-in for the web system's API (the desktop emitter's server): the console program. Starts the
// server on 127.0.0.1 with the settings of EmissorApi.settings.json and runs until Ctrl+C.
namespace EmissorApi
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var configuracao = Configuracao.Carregar(args);
            using var servidor = new ServidorEmissorApi(configuracao);
            servidor.Iniciar();
            Console.WriteLine($"EmissorApi em {servidor.Endereco} (usuários: {configuracao.ArquivoUsuarios}; dados: {configuracao.PastaDados}). Ctrl+C encerra.");

            using var fim = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; fim.Set(); };
            fim.Wait();
            return 0;
        }
    }
}

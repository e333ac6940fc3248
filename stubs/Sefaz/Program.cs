// Stand-in for the tax authorities' web services (SEFAZ and SEFIN Nacional): the console program. Starts
// the server on 127.0.0.1 with the settings of Sefaz.settings.json and runs until Ctrl+C.
namespace Sefaz
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var configuracao = Configuracao.Carregar(args);
            using var servidor = new ServidorSefaz(configuracao);
            servidor.Iniciar();
            Console.WriteLine($"Sefaz (SEFAZ NF-e/NFCom e SEFIN Nacional) em {servidor.Endereco} (dados: {configuracao.PastaDados}). Ctrl+C encerra.");

            using var fim = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; fim.Set(); };
            fim.Wait();
            return 0;
        }
    }
}

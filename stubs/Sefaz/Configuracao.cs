// Stand-in for the tax authorities' web services (SEFAZ and SEFIN Nacional): its settings, read from
// Sefaz.settings.json beside the program. A relative data folder is taken from that folder; the command
// line may override the port (--porta N) and the data folder (--dados PASTA).
using System.Globalization;
using System.Text.Json;

namespace Sefaz
{
    public sealed class Configuracao
    {
        public const string NomeArquivo = "Sefaz.settings.json";

        /// <summary>Port on 127.0.0.1 the server listens on.</summary>
        public int Porta { get; set; } = 8086;

        /// <summary>Folder of what the services keep (Sefaz.estado.json) and of the log (Sefaz.log).</summary>
        public string PastaDados { get; set; } = "dados";

        public static Configuracao Carregar(string[] args)
        {
            string pasta = AppDomain.CurrentDomain.BaseDirectory;
            string arquivo = Path.Combine(pasta, NomeArquivo);
            var configuracao = File.Exists(arquivo)
                ? JsonSerializer.Deserialize<Configuracao>(File.ReadAllText(arquivo), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new Configuracao()
                : new Configuracao();

            for (int i = 0; i + 1 < (args?.Length ?? 0); i++)
            {
                if (args[i] == "--porta") configuracao.Porta = int.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (args[i] == "--dados") configuracao.PastaDados = args[++i];
            }

            configuracao.PastaDados = Path.GetFullPath(Path.Combine(pasta, configuracao.PastaDados));
            return configuracao;
        }
    }
}

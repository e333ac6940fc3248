// Stand-in for the web system's API (the desktop emitter's server): its settings, read from
// EmissorApi.settings.json beside the program. Relative paths are taken from that folder; the
// command line may override the port (--porta N) and the data folder (--dados PASTA).
using System.Globalization;
using System.Text.Json;

namespace EmissorApi
{
    public sealed class Configuracao
    {
        public const string NomeArquivo = "EmissorApi.settings.json";

        /// <summary>Port on 127.0.0.1 the server listens on.</summary>
        public int Porta { get; set; } = 5080;

        /// <summary>Sistema and Password: the secret the emitter's CriptografiaService shares (its settings' Emissor section).</summary>
        public string Sistema { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;

        /// <summary>JSON list of users (e-mail, password, companies) that may log in.</summary>
        public string ArquivoUsuarios { get; set; } = "usuarios.json";

        /// <summary>Folder of the queues (fila/&lt;EmpresaID&gt;/...), of what the emitter reports (recebidos/) and of the log.</summary>
        public string PastaDados { get; set; } = "dados";

        /// <summary>Idle time after which a session ends and its bearer gets 401.</summary>
        public int SessaoSegundos { get; set; } = 43200;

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

            configuracao.ArquivoUsuarios = Path.GetFullPath(Path.Combine(pasta, configuracao.ArquivoUsuarios));
            configuracao.PastaDados = Path.GetFullPath(Path.Combine(pasta, configuracao.PastaDados));
            return configuracao;
        }
    }
}

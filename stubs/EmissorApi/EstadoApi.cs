// Stand-in for the web system's API (the desktop emitter's server): what it knows and keeps. Users
// come from the users file; sessions, company-choice tokens and send attempts (tentativas) live in
// memory; the queues are files under <dados>/fila/<EmpresaID>/ and everything the emitter reports is
// kept in memory (Recebidos) and written under <dados>/recebidos/<EmpresaID>/.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Emissor.Core.Models;

namespace EmissorApi
{
    public sealed class UsuarioApi
    {
        public string Email { get; set; } = string.Empty;
        public string Senha { get; set; } = string.Empty;
        public string Nome { get; set; } = string.Empty;
        public int UsuarioID { get; set; }
        public List<EmpresaApi> Empresas { get; set; } = new();
    }

    public sealed class EmpresaApi
    {
        public int EmpresaID { get; set; }
        public string RazaoSocial { get; set; } = string.Empty;
        public string NomeFantasia { get; set; } = string.Empty;
        public string Cnpj { get; set; } = string.Empty;
        /// <summary>An A1 certificate on the portal: the server emits, the desktop stays idle.</summary>
        public bool CertificadoA1 { get; set; }
    }

    public sealed class SessaoApi
    {
        public string Token { get; set; } = string.Empty;
        public UsuarioApi Usuario { get; set; }
        public EmpresaApi Empresa { get; set; }
        public DateTime ExpiraEm { get; set; }
    }

    /// <summary>One send attempt of a document (Tipo NFe or NFCom), as the tentativa routes keep it.</summary>
    public sealed class TentativaApi : TentativaEnvioDto
    {
        public string Tipo { get; set; } = string.Empty;
    }

    /// <summary>One report the emitter sent: route, company, body and the fields of its decrypted key.</summary>
    public sealed class RecebidoApi
    {
        public DateTime Quando { get; set; }
        public string Rota { get; set; } = string.Empty;
        public int EmpresaID { get; set; }
        public string Corpo { get; set; } = string.Empty;
        public string[] CamposChave { get; set; } = Array.Empty<string>();
    }

    public sealed class EstadoApi
    {
        /// <summary>Queue folder names under fila/&lt;EmpresaID&gt;/.</summary>
        public const string FilaNFe = "NFe";
        public const string FilaNFCom = "NFCom";
        public const string FilaCancelamentoNFe = "NFe-cancelamento";
        public const string FilaCancelamentoNFCom = "NFCom-cancelamento";
        public const string FilaInutilizacaoNFe = "NFe-inutilizacao";
        public const string FilaCartaCorrecaoNFe = "NFe-carta-correcao";
        public const string FilaNfseNacional = "NFSeNacional";
        public const string FilaCancelamentoNfseNacional = "NFSeNacional-cancelamento";

        private readonly Configuracao _configuracao;
        private readonly ConcurrentDictionary<string, SessaoApi> _sessoes = new(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<string, (UsuarioApi Usuario, EmpresaApi Empresa, DateTime ExpiraEm)> _selecoes = new(StringComparer.Ordinal);
        private readonly List<TentativaApi> _tentativas = new();
        private readonly object _sync = new();
        private long _ultimaTentativaID;
        private long _sequencia;

        public EstadoApi(Configuracao configuracao)
        {
            _configuracao = configuracao;
            Directory.CreateDirectory(configuracao.PastaDados);
        }

        public ConcurrentQueue<RecebidoApi> Recebidos { get; } = new();

        public string PastaDados => _configuracao.PastaDados;

        /// <summary>Read on each log-in, so users added to the file count at once.</summary>
        public List<UsuarioApi> Usuarios()
        {
            if (!File.Exists(_configuracao.ArquivoUsuarios)) return new List<UsuarioApi>();
            return JsonSerializer.Deserialize<List<UsuarioApi>>(
                File.ReadAllText(_configuracao.ArquivoUsuarios),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<UsuarioApi>();
        }

        public static string NovoToken()
        {
            var bytes = new byte[32];
            using (var gerador = RandomNumberGenerator.Create()) gerador.GetBytes(bytes);
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public SessaoApi AbrirSessao(UsuarioApi usuario, EmpresaApi empresa)
        {
            var sessao = new SessaoApi
            {
                Token = NovoToken(),
                Usuario = usuario,
                Empresa = empresa,
                ExpiraEm = DateTime.UtcNow.AddSeconds(_configuracao.SessaoSegundos)
            };
            _sessoes[sessao.Token] = sessao;
            return sessao;
        }

        /// <summary>The live session of a bearer, its idle time renewed; null when unknown or expired.</summary>
        public SessaoApi Sessao(string token)
        {
            if (string.IsNullOrWhiteSpace(token) || !_sessoes.TryGetValue(token.Trim(), out var sessao)) return null;
            if (sessao.ExpiraEm <= DateTime.UtcNow)
            {
                _sessoes.TryRemove(sessao.Token, out _);
                return null;
            }

            sessao.ExpiraEm = DateTime.UtcNow.AddSeconds(_configuracao.SessaoSegundos);
            return sessao;
        }

        public string CriarTokenSelecao(UsuarioApi usuario, EmpresaApi empresa)
        {
            string token = NovoToken();
            _selecoes[token] = (usuario, empresa, DateTime.UtcNow.AddMinutes(10));
            return token;
        }

        /// <summary>A company-choice token is good once, for ten minutes.</summary>
        public bool ConsumirTokenSelecao(string token, out UsuarioApi usuario, out EmpresaApi empresa)
        {
            usuario = null;
            empresa = null;
            if (string.IsNullOrWhiteSpace(token) || !_selecoes.TryRemove(token.Trim(), out var selecao) || selecao.ExpiraEm <= DateTime.UtcNow)
                return false;
            usuario = selecao.Usuario;
            empresa = selecao.Empresa;
            return true;
        }

        #region Filas

        public string PastaFila(int empresaID, string fila)
            => Path.Combine(_configuracao.PastaDados, "fila", empresaID.ToString(), fila);

        /// <summary>Files waiting in a queue (not those moved to processados/), in name order.</summary>
        public IEnumerable<string> ItensFila(int empresaID, string fila, string padrao = "*")
        {
            string pasta = PastaFila(empresaID, fila);
            return Directory.Exists(pasta)
                ? Directory.GetFiles(pasta, padrao).OrderBy(item => item, StringComparer.Ordinal)
                : Enumerable.Empty<string>();
        }

        /// <summary>The ids of a queue: its file names without extension (e.g. fila/7/NFe/15.xml is note 15).</summary>
        public long[] IdsFila(int empresaID, string fila)
            => ItensFila(empresaID, fila)
                .Select(Path.GetFileNameWithoutExtension)
                .Select(nome => long.TryParse(nome, out var id) ? id : 0)
                .Where(id => id > 0)
                .ToArray();

        /// <summary>An item whose outcome arrived leaves its queue: its file goes to processados/.</summary>
        public void ConcluirItemFila(int empresaID, string fila, long id)
        {
            foreach (var arquivo in ItensFila(empresaID, fila, id + ".*"))
            {
                string destino = Path.Combine(Path.GetDirectoryName(arquivo), "processados");
                Directory.CreateDirectory(destino);
                string alvo = Path.Combine(destino, Path.GetFileName(arquivo));
                if (File.Exists(alvo)) File.Delete(alvo);
                File.Move(arquivo, alvo);
            }
        }

        #endregion

        #region Tentativas

        public TentativaApi Tentativa(long id)
        {
            lock (_sync) return _tentativas.FirstOrDefault(item => item.ID == id);
        }

        public List<TentativaApi> Tentativas(string tipo, int empresaID, long notaFiscalID)
        {
            lock (_sync)
                return _tentativas
                    .Where(item => item.Tipo == tipo && item.EmpresaID == empresaID && item.NotaFiscalID == notaFiscalID)
                    .OrderBy(item => item.ID)
                    .ToList();
        }

        /// <summary>
        /// Registers a signed attempt; a note that already has an active attempt in the same
        /// environment and model gets that one back (one active attempt per note), as the emitter expects.
        /// </summary>
        public TentativaApi RegistrarTentativa(TentativaApi nova)
        {
            lock (_sync)
            {
                var ativa = _tentativas.FirstOrDefault(item => item.Ativa && item.Tipo == nova.Tipo && item.EmpresaID == nova.EmpresaID &&
                    item.NotaFiscalID == nova.NotaFiscalID && item.TipoAmbiente == nova.TipoAmbiente && item.Modelo == nova.Modelo);
                if (ativa != null) return ativa;

                nova.ID = ++_ultimaTentativaID;
                nova.Status = "Gerada";
                nova.Ativa = true;
                nova.EnvioPermitido = true;
                nova.DataCriacao = DateTime.Now;
                _tentativas.Add(nova);
                return nova;
            }
        }

        #endregion

        /// <summary>Keeps a report in memory and writes it under recebidos/&lt;EmpresaID&gt;/&lt;route&gt;/.</summary>
        public RecebidoApi Registrar(string rota, int empresaID, string corpo, string[] camposChave)
        {
            var recebido = new RecebidoApi
            {
                Quando = DateTime.Now,
                Rota = rota,
                EmpresaID = empresaID,
                Corpo = corpo ?? string.Empty,
                CamposChave = camposChave ?? Array.Empty<string>()
            };
            Recebidos.Enqueue(recebido);

            string pasta = PastaRecebidos(empresaID, rota.Replace('/', '_'));
            string arquivo = Path.Combine(pasta, $"{recebido.Quando:yyyyMMdd-HHmmss-fff}-{Interlocked.Increment(ref _sequencia)}.json");
            File.WriteAllText(arquivo, JsonSerializer.Serialize(recebido, new JsonSerializerOptions { WriteIndented = true }));
            return recebido;
        }

        public string PastaRecebidos(int empresaID, string nome)
        {
            string pasta = Path.Combine(_configuracao.PastaDados, "recebidos", empresaID.ToString(), nome);
            Directory.CreateDirectory(pasta);
            return pasta;
        }
    }
}

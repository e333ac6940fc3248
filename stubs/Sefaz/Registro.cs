// Stand-in for the tax authorities' web services (SEFAZ and SEFIN Nacional): what they keep. Authorized
// documents with their protocol and events, voided number ranges, batches by receipt number, issued
// NFS-e and the number sequences live in memory and, after every change, in <dados>/Sefaz.estado.json,
// which is read back when the server starts. Each environment (tpAmb) has its own base, as at SEFAZ.
using System.Globalization;
using System.Text.Json;

namespace Sefaz
{
    /// <summary>An authorized NF-e, NFC-e or NFCom, as the authority keeps it.</summary>
    public sealed class DocumentoAutorizado
    {
        public string Chave { get; set; }
        public int Ambiente { get; set; }
        public string Modelo { get; set; }
        public string Recibo { get; set; }
        public string Protocolo { get; set; }
        public string DataAutorizacao { get; set; }
        /// <summary>The protNFe / protNFCom answered at the authorization.</summary>
        public string ProtocoloXml { get; set; }
        /// <summary>The signed NFe / NFCom as received.</summary>
        public string DocumentoXml { get; set; }
        public bool Cancelado { get; set; }
        public List<EventoRegistrado> Eventos { get; set; } = new();
    }

    public sealed class EventoRegistrado
    {
        public string TipoEvento { get; set; }
        public int Sequencia { get; set; }
        public string Protocolo { get; set; }
        /// <summary>The signed evento / eventoNFCom as received, and the retEvento answered.</summary>
        public string EventoXml { get; set; }
        public string RetornoXml { get; set; }
    }

    public sealed class FaixaInutilizada
    {
        public int Ambiente { get; set; }
        public string Cnpj { get; set; }
        public int Modelo { get; set; }
        public int Serie { get; set; }
        public long Inicio { get; set; }
        public long Fim { get; set; }
        public string Protocolo { get; set; }
        public string Data { get; set; }
    }

    /// <summary>A batch received by NFeAutorizacao4: the protNFe of each note, read back by its receipt number.</summary>
    public sealed class LoteRecebido
    {
        public int Ambiente { get; set; }
        public string CUF { get; set; }
        public string Data { get; set; }
        public List<string> Protocolos { get; set; } = new();
    }

    public sealed class NfseEmitida
    {
        public string Chave { get; set; }
        public int Ambiente { get; set; }
        public string IdDps { get; set; }
        public long Numero { get; set; }
        public string Emitente { get; set; }
        public string NfseXml { get; set; }
        /// <summary>The cancellation event (evento with the pedRegEvento inside), once registered.</summary>
        public string EventoCancelamentoXml { get; set; }
    }

    public sealed class Estado
    {
        /// <summary>Keyed "tpAmb:chave".</summary>
        public Dictionary<string, DocumentoAutorizado> Documentos { get; set; } = new();
        public List<FaixaInutilizada> Inutilizacoes { get; set; } = new();
        /// <summary>Keyed "tpAmb:nRec".</summary>
        public Dictionary<string, LoteRecebido> Lotes { get; set; } = new();
        /// <summary>Keyed "tpAmb:chave".</summary>
        public Dictionary<string, NfseEmitida> Nfse { get; set; } = new();
        public Dictionary<string, long> Sequencias { get; set; } = new();
    }

    internal sealed class Registro
    {
        public const string NomeArquivo = "Sefaz.estado.json";

        private readonly string _arquivo;

        public Registro(string pasta)
        {
            Directory.CreateDirectory(pasta);
            _arquivo = Path.Combine(pasta, NomeArquivo);
            Estado = File.Exists(_arquivo)
                ? JsonSerializer.Deserialize<Estado>(File.ReadAllText(_arquivo)) ?? new Estado()
                : new Estado();
        }

        public Estado Estado { get; }

        public static string Id(int ambiente, string chave) => ambiente.ToString(CultureInfo.InvariantCulture) + ":" + chave;

        public static string Agora() => DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);

        public long Proximo(string sequencia)
        {
            Estado.Sequencias.TryGetValue(sequencia, out long atual);
            Estado.Sequencias[sequencia] = ++atual;
            return atual;
        }

        /// <summary>15 digits: type 1, UF code, two-digit year and a 10-digit sequence shared by all services.</summary>
        public string NovoProtocolo(string cUF)
            => "1" + Uf(cUF) + DateTime.Now.ToString("yy", CultureInfo.InvariantCulture) + Proximo("protocolo").ToString("D10", CultureInfo.InvariantCulture);

        /// <summary>15 digits: UF code, two-digit year and an 11-digit sequence.</summary>
        public string NovoRecibo(string cUF)
            => Uf(cUF) + DateTime.Now.ToString("yy", CultureInfo.InvariantCulture) + Proximo("recibo").ToString("D11", CultureInfo.InvariantCulture);

        public void Salvar()
        {
            string temporario = _arquivo + ".tmp";
            File.WriteAllText(temporario, JsonSerializer.Serialize(Estado, new JsonSerializerOptions { WriteIndented = true }));
            if (File.Exists(_arquivo)) File.Delete(_arquivo);
            File.Move(temporario, _arquivo);
        }

        private static string Uf(string cUF) => (cUF ?? string.Empty).PadLeft(2, '0').Substring(0, 2);
    }
}

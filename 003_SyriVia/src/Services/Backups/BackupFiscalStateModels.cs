using Newtonsoft.Json;

namespace SyriVia.Services.Backups;

/// <summary>Estado serializável de um pedido de backup fiscal.</summary>
public sealed class BackupFiscalStatus
{
    /// <summary>Identificador da empresa do pedido.</summary>
    public int EmpresaID { get; set; }
    /// <summary>Modelo fiscal do pedido.</summary>
    public int Modelo { get; set; }
    /// <summary>Solicitada, Agendada, EmProcessamento, Disponivel ou Falha.</summary>
    public string Estado { get; set; }
    /// <summary>Etapa exibida ao usuário.</summary>
    public string Etapa { get; set; }
    /// <summary>Notas estimadas.</summary>
    public long Total { get; set; }
    /// <summary>Notas processadas.</summary>
    public long Processados { get; set; }
    /// <summary>Tentativas consumidas.</summary>
    public int Tentativas { get; set; }
    /// <summary>Artefatos indisponíveis no pacote atual.</summary>
    public long Pendencias { get; set; }
    /// <summary>Instante do pedido.</summary>
    public DateTime DataSolicitacao { get; set; }
    /// <summary>Dia de referência do pedido.</summary>
    public DateTime? DataReferencia { get; set; }
    /// <summary>Início efetivo do período.</summary>
    public DateTime? PeriodoInicio { get; set; }
    /// <summary>Fim efetivo do período.</summary>
    public DateTime? PeriodoFim { get; set; }
    /// <summary>Instante da última publicação.</summary>
    public DateTime? Conclusao { get; set; }
    /// <summary>Primeiro download após a disponibilidade.</summary>
    public DateTime? PrimeiroDownload { get; set; }
    /// <summary>Tamanho do arquivo publicado.</summary>
    public long? Tamanho { get; set; }
    /// <summary>Caminho do pacote, não serializado.</summary>
    [JsonIgnore, System.Text.Json.Serialization.JsonIgnore] public string CaminhoRelativo { get; set; }
    /// <summary>Hash interno do pacote, não serializado.</summary>
    [JsonIgnore, System.Text.Json.Serialization.JsonIgnore] public string Sha256 { get; set; }
    /// <summary>Indica se o pacote está disponível.</summary>
    public bool Disponivel => Estado == "Disponivel";
    /// <summary>Indica pacote disponível ainda não baixado.</summary>
    public bool ExibirAlerta => Disponivel && PrimeiroDownload == null;
}

/// <summary>Pendência por nota e artefato final.</summary>
public sealed class BackupFiscalPendencia
{
    /// <summary>Nota envolvida.</summary>
    public long NotaFiscalID { get; set; }
    /// <summary>Número persistido do documento.</summary>
    public long? Numero { get; set; }
    /// <summary>Série persistida do documento.</summary>
    public int? Serie { get; set; }
    /// <summary>Artefato indisponível.</summary>
    public string Artefato { get; set; }
    /// <summary>Motivo da indisponibilidade no pacote atual.</summary>
    public string Motivo { get; set; }
    /// <summary>Momento da identificação.</summary>
    public DateTime RegistradoEm { get; set; }
    /// <summary>Indica se a pendência é de arquivo complementar.</summary>
    public bool ArquivoComplementar { get; set; }
    /// <summary>Nome do arquivo envolvido.</summary>
    public string NomeArquivo { get; set; }
}

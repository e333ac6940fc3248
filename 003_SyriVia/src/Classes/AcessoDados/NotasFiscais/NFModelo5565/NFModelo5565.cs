using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.Text.Json.Serialization;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565
{
    /// <summary>
    /// Invoice header plus issuer, recipient, carrier, totals, import and export data in one flat
    /// object, with child lists and groups for items, payments, installments, referenced invoices,
    /// places and technical contact. The *_Str members are read-only display text computed from the
    /// stored fields.
    /// </summary>
    public class NFModelo5565
    {
        private long notaFiscalID;
        private Guid? guid;

        private int empresaID;
        private int tipoAmbiente;
        private int natopID;
        private string naturezaOperacao;
        private int formaPagamento;
        private int modelo;
        private int serie;
        private int numero;
        private DateTime dataEmissao;
        private DateTime? dataSaidaOuEntrada;
        private int? tipo;
        private int finalidade;
        private bool consumidorFinal;
        private int presencaComprador;

        private string info_Fisco;

        private string info_ContribuINTe;
        private bool enviada;
        private bool comErro;
        private bool emProcessamento;
        private DateTime? data_Contingencia;
        private string just_Contingencia;

        private string cadastro;

        private int cadastroID;
        private DateTime dataCadastro;

        private bool cancelar;
        private bool? cancelado;

        private int? canceladoID;
        private DateTime? dataCancelado;
        private string motivoCancelamento;

        /// <summary>
        /// Excluded from Newtonsoft and System.Text.Json output and from XML serialization, so the
        /// flag never reaches serialized payloads and is lost on a round-trip. Readers of a
        /// deserialized copy always see false.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
        [XmlIgnore]
        public bool PreservarTotalNFImportacao { get; set; } = false;
        /// <summary>
        /// Key of the stored invoice. GUID below is a nullable second identifier set independently
        /// of it.
        /// </summary>
        public long NotaFiscalID { get => notaFiscalID; set => notaFiscalID = value; }

        public Guid? GUID { get => guid; set => guid = value; }

        public int EmpresaID { get => empresaID; set => empresaID = value; }

        /// <summary>
        /// Read by TipoAmbiente_Str, where only 2 gives the test label.
        /// </summary>
        public int TipoAmbiente { get => tipoAmbiente; set => tipoAmbiente = value; }

        public int NatopID { get => natopID; set => natopID = value; }

        public string NaturezaOperacao { get => naturezaOperacao; set => naturezaOperacao = value; }

        public string CFOP { get; set; }

        public int FormaPagamento { get => formaPagamento; set => formaPagamento = value; }

        public int Modelo { get => modelo; set => modelo = value; }

        public int Serie { get => serie; set => serie = value; }

        public int Numero { get => numero; set => numero = value; }
       
        public DateTime DataEmissao { get => dataEmissao; set => dataEmissao = value; }

        public DateTime? DataSaidaOuEntrada { get => dataSaidaOuEntrada; set => dataSaidaOuEntrada = value; }

        /// <summary>
        /// Nullable, unlike Finalidade and Modelo, so an unset direction stays distinct from 0.
        /// </summary>
        public int? Tipo { get => tipo; set => tipo = value; }

        public int Finalidade { get => finalidade; set => finalidade = value; }
        
        public bool ConsumidorFinal { get => consumidorFinal; set => consumidorFinal = value; }

        public int PresencaComprador { get => presencaComprador; set => presencaComprador = value; }

        public string Info_Fisco { get => info_Fisco; set => info_Fisco = value; }

        public string Info_ContribuINTe { get => info_ContribuINTe; set => info_ContribuINTe = value; }

        public bool Enviada { get => enviada; set => enviada = value; }

        public bool ComErro { get => comErro; set => comErro = value; }

        /// <summary>
        /// ParadaEnvio and EnvioBloqueadoParaParada are independent flags; nothing here keeps them
        /// consistent with Enviada, ComErro or EmProcessamento.
        /// </summary>
        public bool ParadaEnvio { get; set; }

        public bool EnvioBloqueadoParaParada { get; set; }

        public bool EmProcessamento { get => emProcessamento; set => emProcessamento = value; }

        public DateTime? Data_Contingencia { get => data_Contingencia; set => data_Contingencia = value; }

        public string Just_Contingencia { get => just_Contingencia; set => just_Contingencia = value; }
        
        public string Cadastro { get => cadastro; set => cadastro = value; }

        public int CadastroID { get => cadastroID; set => cadastroID = value; }

        public DateTime DataCadastro { get => dataCadastro; set => dataCadastro = value; }

        /// <summary>
        /// Cancelar is a plain bool while Cancelado is nullable, so "not yet known" is kept apart
        /// from false for the cancelled state only.
        /// </summary>
        public bool Cancelar { get => cancelar; set => cancelar = value; }

        public bool? Cancelado { get => cancelado; set => cancelado = value; }

        public int? CanceladoID { get => canceladoID; set => canceladoID = value; }

        public DateTime? DataCancelado { get => dataCancelado; set => dataCancelado = value; }

        public string MotivoCancelamento { get => motivoCancelamento; set => motivoCancelamento = value; }

        /// <summary>
        /// The EnvioCancelamento* fields hold the outcome of the cancellation send and are set
        /// independently of Cancelado.
        /// </summary>
        public int? EnvioCancelamentoStatus { get; set; }

        public string EnvioCancelamentoMotivo { get; set; }

        public string EnvioCancelamentoProtocolo { get; set; }

        public DateTime? EnvioCancelamentoData { get; set; }

        public bool AvisoErroCancelamento { get; set; }

        public string UltimoErroCancelamento { get; set; }

        public string GUIDTorveDor { get => gUIDTorveDor; set => gUIDTorveDor = value; }

        public string CNPJIntermediador { get => cNPJIntermediador; set => cNPJIntermediador = value; }

        public string NomeUsuarioPerfilIntermediador { get => nomeUsuarioPerfilIntermediador; set => nomeUsuarioPerfilIntermediador = value; }

        public bool Intermediador { get => intermediador; set => intermediador = value; }

        /// <summary>
        /// Read-only and derived from DataCadastro. In the format string, '/' and ':' are the
        /// current culture's date and time separators, not fixed characters. Under a culture with
        /// other separators the text changes, e.g. 05/03/2024 14:07:09 could print with dots.
        /// </summary>
        public string GeradoEm { get => dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); }

        /// <summary>
        /// Alias of Cadastro with no setter, so it changes only when Cadastro is set.
        /// </summary>
        public string GeradoPor { get => cadastro; }

        private string gUIDTorveDor;
        private string cNPJIntermediador;
        private string nomeUsuarioPerfilIntermediador;
        private bool intermediador;
        private string razaoSocial;
        private decimal totalProdutos;
        private decimal valorTotal;
        private string cnpjcpf;
        private string cidade;
        private string estado;
        private string tipoEmpresa;
        private string chave;
        private string numeroProtocolo;
        private Guid emitenteGuid;
        private string emitenteRazao;
        private string emitenteCNPJ;
        private string emitenteIE;
        private string emitenteIM;
        private string emitenteLogradouro;
        private string emitenteNumero;
        private string emitenteComplemento;
        private string emitenteBairro;
        private string emitenteMunicipio;
        private string emitenteUF;
        private string emitenteCEP;
        private string emitenteFone;
        private string emitenteIEST;
        private string emitenteCNAE;
        private int? emitenteCodigoMun;
        private int? emitenteCodigoPais;
        private string emitentePais;
        private int? emitenteCRT;
        private string emitenteCadastro;
        private int? emitenteCadastroID;
        private DateTime? emitenteDataCadastro;

        private int destinatarioID;
        private Guid destinatarioGuid;
        private string destinatarioRazao;
        private string destinatarioCNPJ;
        private string destinatarioNomeFantasia;
        private string destinatarioIE;
        private string destinatarioIEST;
        private string destinatarioIM;
        private string destinatarioCNAE;
        private string destinatarioLogradouro;
        private string destinatarioNumero;
        private string destinatarioComplemento;
        private string destinatarioBairro;
        private int? destinatarioCodigoMun;
        private string destinatarioMunicipio;
        private string destinatarioUF;
        private string destinatarioCEP;
        private int? destinatarioCodigoPais;
        private string destinatarioPais;
        private string destinatarioTelefone;
        private string destinatarioISUF;
        private string destinatarioEmail;
        private string destinatarioExportacaoUF;
        private string destinatarioExportacaoLocalEmbarq;
        private string destinatarioIdEstrangeiro;
        private string destinatarioExportacaoLocalDespacho;
        private int? destinatarioIndicadorIE;
        private int? destinatarioCadastroID;
        private DateTime? destinatarioDataCadastro;

        private int transporteID;
        private string transporteRazao;
        private string transporteCNPJ;
        private string transporteIE;
        private string transporteLogradouro;
        private string transporteMunicipio;
        private string transporteUF;
        private string transporteModalidade;
        private string transporteVeiculoPlaca;
        private string transporteVeiculoRTNC;
        private string transporteVeiculoUF;
        private long? transporteVolumeQuantidade;
        private string transporteVolumeEspecie;
        private string transporteVolumeMarca;
        /// <summary>
        /// Volume weights are non-nullable decimals, so absent values read as 0.
        /// </summary>
        private string transporteVolumeNumeracao;
        private decimal transporteVolumeLiquido;
        private decimal transporteVolumeBruto;

        private Guid totaisGuid;
        private decimal baseCalculo_ICMS;
        private decimal valor_ICMS;
        private decimal baseCalculo_ICMSST;
        private decimal valor_ICMSST;
        private decimal total_Prod_Serv;
        private decimal frete;
        private decimal seguro;
        private decimal desconto;
        private decimal outro;
        private decimal ipi;
        private decimal pis;
        private decimal cofins;
        private decimal totTrib;
        private decimal total_NF;

        private decimal total_Servico;
        private decimal base_Calculo_ISSQN;
        private decimal valor_ISSQN;
        private decimal valor_FCP;
        private decimal valor_FCP_ST;
        private decimal valor_FCP_Ret;
        private decimal valor_IPI_Devolvido;
        private decimal valor_ii;

        private decimal tOT_Valor_ICMS_FCP_UF_Destino;
        private decimal tOT_Valor_ICMS_UF_Destino;
        private decimal tOT_Valor_ICMS_UF_Remetente;

        private decimal qtd_Tributada_BC_Mono;
        private decimal valor_Tributado_BC_Mono;
        private decimal qtd_Tributada_BC_Mono_Reten;
        private decimal valor_Tributado_BC_Mono_Reten;
        private decimal qtd_Tributada_BC_Mono_Retido;
        private decimal valor_Tributado_BC_Mono_Retido;

        /// <summary>
        /// Import fields are non-nullable. DataDI and DataDesembaraco default to DateTime.MinValue
        /// when unset, not null.
        /// </summary>
        private string numeroDI;
        private DateTime dataDI;
        private string localDesembaraco;
        private string uFDesembaraco;
        private DateTime dataDesembaraco;
        private string viaTransporte;
        private decimal valorAFRMM;
        private string tipoIntermedio;
        private string cNPJ;
        private string uFTerceiro;
        private string exportador;

        //CAPA-----------------------------------------------------------
        public string RazaoSocial { get => razaoSocial; set => razaoSocial = value; }

        /// <summary>
        /// dataEmissao is already a DateTime, so the conversion leaves the value unchanged. The '/'
        /// in the format follows the current culture's date separator, as in GeradoEm.
        /// </summary>
        public string DataEmissao_Str { get => Convert.ToDateTime(dataEmissao).ToString("dd/MM/yyyy"); }

        public decimal TotalProdutos { get => totalProdutos; set => totalProdutos = value; }

        /// <summary>
        /// Always formats as Brazilian currency, whatever the thread culture, e.g. 1234.5 gives "R$
        /// 1.234,50". A new CultureInfo is built on every read.
        /// </summary>
        public string TotalProdutos_Str { get => totalProdutos.ToString("C", new CultureInfo("pt-BR")); }

        public decimal ValorTotal { get => valorTotal; set => valorTotal = value; }

        /// <summary>
        /// Same fixed pt-BR currency text as TotalProdutos_Str, from ValorTotal rather than
        /// Total_NF.
        /// </summary>
        public string ValorTotal_Str { get => valorTotal.ToString("C", new CultureInfo("pt-BR")); }

        /// <summary>
        /// A null DataCancelado reaches Convert.ToDateTime as null, which returns
        /// DateTime.MinValue. The text then reads "01/01/0001 00:00:00" instead of being empty, so
        /// callers must check DataCancelado before showing it.
        /// </summary>
        public string DataCancelada_Str { get => Convert.ToDateTime(dataCancelado).ToString("dd/MM/yyyy HH:mm:ss"); }

        public string TipoAmbiente_Str
        {
            get
            {
                // Only 2 maps to the test-environment label. Every other value, including an unset
                // 0, reads as production.
                if (tipoAmbiente == 2) return "Homologação";
                else return "Produção";
            }
        }

        public string CNPJCPF { get => cnpjcpf; set => cnpjcpf = value; }

        public string Cidade { get => cidade; set => cidade = value; }

        public string Estado { get => estado; set => estado = value; }

        public string TipoEmpresa { get => tipoEmpresa; set => tipoEmpresa = value; }

        /// <summary>
        /// Short operation code for display, tried in order: the explicit CFOP, then a code found
        /// inside NaturezaOperacao, then a prefix of it. Never returns null. An empty or
        /// whitespace-only nature with no CFOP gives an empty string.
        /// </summary>
        public string NatuOperacao_Str
        {
            get
            {
                // A non-blank CFOP wins even if NaturezaOperacao holds a different code.
                if (!string.IsNullOrWhiteSpace(CFOP))
                    return CFOP;

                // Se não tiver natureza definida
                if (string.IsNullOrWhiteSpace(naturezaOperacao))
                    return string.Empty;

                // Tenta extrair CFOP via regex
                Match match = Regex.Match(naturezaOperacao, @"\b[1-9]\.?\d{3}\b");
                // Matches four digits whose first is 1 to 9, with an optional dot after the first,
                // as a whole word. Example: "Venda 5.102 mercadoria" gives "5.102", and "5102 -
                // Venda" gives "5102". The value is returned as found, so dotted and undotted
                // forms both occur. Only the first match is used.
                if (match.Success)
                    return match.Value;

                // Se não achar regex, retorna os 5 primeiros caracteres
                if (naturezaOperacao.Length > 5)
                    return naturezaOperacao.Substring(0, 5);

                // Se a string for menor que 5, retorna tudo
                return naturezaOperacao;
            }
        }

        /// <summary>
        /// Not initialized here, so a new instance has null lists until a caller assigns them.
        /// </summary>
        public List<NFModelo5565_Itens> NotaFiscalItem { get; set; }
        /// <summary>
        /// Kept apart from NotaFiscalItem; holds items marked for deletion.
        /// </summary>
        public List<NFModelo5565_Itens> DeletingItens { get; set; }

        public string Chave { get => chave; set => chave = value; }

        //Protocolo de uso na autorização de uso
        public string NumeroProtocolo { get => numeroProtocolo; set => numeroProtocolo = value; }

        //EMITENTE--------------------------------------------------------------
        public Guid EmitenteGuid { get => emitenteGuid; set => emitenteGuid = value; }

        public string EmitenteRazao { get => emitenteRazao; set => emitenteRazao = value; }

        public string EmitenteCNPJ { get => emitenteCNPJ; set => emitenteCNPJ = value; }

        public string EmitenteIE { get => emitenteIE; set => emitenteIE = value; }

        public string EmitenteIM { get => emitenteIM; set => emitenteIM = value; }

        public string EmitenteLogradouro { get => emitenteLogradouro; set => emitenteLogradouro = value; }

        public string EmitenteNumero { get => emitenteNumero; set => emitenteNumero = value; }

        public string EmitenteComplemento { get => emitenteComplemento; set => emitenteComplemento = value; }

        public string EmitenteBairro { get => emitenteBairro; set => emitenteBairro = value; }

        public string EmitenteMunicipio { get => emitenteMunicipio; set => emitenteMunicipio = value; }

        public string EmitenteUF { get => emitenteUF; set => emitenteUF = value; }

        public string EmitenteCEP { get => emitenteCEP; set => emitenteCEP = value; }

        public string EmitenteFone { get => emitenteFone; set => emitenteFone = value; }

        public string EmitenteIEST { get => emitenteIEST; set => emitenteIEST = value; }

        public string EmitenteCNAE { get => emitenteCNAE; set => emitenteCNAE = value; }

        public int? EmitenteCodigoMun { get => emitenteCodigoMun; set => emitenteCodigoMun = value; }

        public int? EmitenteCodigoPais { get => emitenteCodigoPais; set => emitenteCodigoPais = value; }

        public string EmitentePais { get => emitentePais; set => emitentePais = value; }

        public int? EmitenteCRT { get => emitenteCRT; set => emitenteCRT = value; }

        public string EmitenteCadastro { get => emitenteCadastro; set => emitenteCadastro = value; }

        public int? EmitenteCadastroID { get => emitenteCadastroID; set => emitenteCadastroID = value; }

        public DateTime? EmitenteDataCadastro { get => emitenteDataCadastro; set => emitenteDataCadastro = value; }

        //DESTINATÁRIO---------------------------------------------------
        public int DestinatarioID { get => destinatarioID; set => destinatarioID = value; }

        public Guid DestinatarioGuid { get => destinatarioGuid; set => destinatarioGuid = value; }

        public string DestinatarioRazao { get => destinatarioRazao; set => destinatarioRazao = value; }

        public string DestinatarioCNPJ { get => destinatarioCNPJ; set => destinatarioCNPJ = value; }

        public string DestinatarioNomeFantasia { get => destinatarioNomeFantasia; set => destinatarioNomeFantasia = value; }

        public string DestinatarioIE { get => destinatarioIE; set => destinatarioIE = value; }

        public string DestinatarioIEST { get => destinatarioIEST; set => destinatarioIEST = value; }

        public string DestinatarioIM { get => destinatarioIM; set => destinatarioIM = value; }

        public string DestinatarioCNAE { get => destinatarioCNAE; set => destinatarioCNAE = value; }

        public string DestinatarioLogradouro { get => destinatarioLogradouro; set => destinatarioLogradouro = value; }

        public string DestinatarioNumero { get => destinatarioNumero; set => destinatarioNumero = value; }

        public string DestinatarioComplemento { get => destinatarioComplemento; set => destinatarioComplemento = value; }

        public string DestinatarioBairro { get => destinatarioBairro; set => destinatarioBairro = value; }

        public int? DestinatarioCodigoMun { get => destinatarioCodigoMun; set => destinatarioCodigoMun = value; }

        public string DestinatarioMunicipio { get => destinatarioMunicipio; set => destinatarioMunicipio = value; }

        public string DestinatarioUF { get => destinatarioUF; set => destinatarioUF = value; }

        public string DestinatarioCEP { get => destinatarioCEP; set => destinatarioCEP = value; }

        public int? DestinatarioCodigoPais { get => destinatarioCodigoPais; set => destinatarioCodigoPais = value; }

        public string DestinatarioPais { get => destinatarioPais; set => destinatarioPais = value; }

        public string DestinatarioFone { get => destinatarioTelefone; set => destinatarioTelefone = value; }

        public string DestinatarioISUF { get => destinatarioISUF; set => destinatarioISUF = value; }

        public string DestinatarioEmail { get => destinatarioEmail; set => destinatarioEmail = value; }

        public string DestinatarioExportacaoUF { get => destinatarioExportacaoUF; set => destinatarioExportacaoUF = value; }

        public string DestinatarioExportacaoLocalEmbarq { get => destinatarioExportacaoLocalEmbarq; set => destinatarioExportacaoLocalEmbarq = value; }

        public string DestinatarioIdEstrangeiro { get => destinatarioIdEstrangeiro; set => destinatarioIdEstrangeiro = value; }

        public string DestinatarioExportacaoLocalDespacho { get => destinatarioExportacaoLocalDespacho; set => destinatarioExportacaoLocalDespacho = value; }

        public int? DestinatarioIndicadorIE { get => destinatarioIndicadorIE; set => destinatarioIndicadorIE = value; }

        public int? DestinatarioCadastroID { get => destinatarioCadastroID; set => destinatarioCadastroID = value; }

        public DateTime? DestinatarioDataCadastro { get => destinatarioDataCadastro; set => destinatarioDataCadastro = value; }

        //TRANSPORTE------------------------------------------------------
        public int TransporteID { get => transporteID; set => transporteID = value; }

        public string TransporteRazao { get => transporteRazao; set => transporteRazao = value; }

        public string TransporteCNPJ { get => transporteCNPJ; set => transporteCNPJ = value; }

        public string TransporteIE { get => transporteIE; set => transporteIE = value; }

        public string TransporteLogradouro { get => transporteLogradouro; set => transporteLogradouro = value; }

        public string TransporteMunicipio { get => transporteMunicipio; set => transporteMunicipio = value; }

        public string TransporteUF { get => transporteUF; set => transporteUF = value; }

        public string TransporteModalidade { get => transporteModalidade; set => transporteModalidade = value; }

        public string TransporteVeiculoPlaca { get => transporteVeiculoPlaca; set => transporteVeiculoPlaca = value; }

        public string TransporteVeiculoRTNC { get => transporteVeiculoRTNC; set => transporteVeiculoRTNC = value; }

        public string TransporteVeiculoUF { get => transporteVeiculoUF; set => transporteVeiculoUF = value; }

        public long? TransporteVolumeQuantidade { get => transporteVolumeQuantidade; set => transporteVolumeQuantidade = value; }

        public string TransporteVolumeEspecie { get => transporteVolumeEspecie; set => transporteVolumeEspecie = value; }

        public string TransporteVolumeMarca { get => transporteVolumeMarca; set => transporteVolumeMarca = value; }

        public string TransporteVolumeNumeracao { get => transporteVolumeNumeracao; set => transporteVolumeNumeracao = value; }

        public decimal TransporteVolumeLiquido { get => transporteVolumeLiquido; set => transporteVolumeLiquido = value; }

        public decimal TransporteVolumeBruto { get => transporteVolumeBruto; set => transporteVolumeBruto = value; }

        //IMPOSTO --------------------------------------------------
        public Guid TotaisGuid { get => totaisGuid; set => totaisGuid = value; }

        public decimal BaseCalculo_ICMS { get => baseCalculo_ICMS; set => baseCalculo_ICMS = value; }

        public decimal Valor_ICMS { get => valor_ICMS; set => valor_ICMS = value; }

        public decimal BaseCalculo_ICMSST { get => baseCalculo_ICMSST; set => baseCalculo_ICMSST = value; }

        public decimal Valor_ICMSST { get => valor_ICMSST; set => valor_ICMSST = value; }

        /// <summary>
        /// Total_Prod_Serv, TotalProdutos and Total_NF / ValorTotal are separate stored values; no
        /// member here derives one from another.
        /// </summary>
        public decimal Total_Prod_Serv { get => total_Prod_Serv; set => total_Prod_Serv = value; }

        public decimal Frete { get => frete; set => frete = value; }

        public decimal Seguro { get => seguro; set => seguro = value; }

        public decimal Desconto { get => desconto; set => desconto = value; }

        public decimal OUTRO { get => outro; set => outro = value; }

        public decimal IPI { get => ipi; set => ipi = value; }

        public decimal PIS { get => pis; set => pis = value; }

        public decimal COFINS { get => cofins; set => cofins = value; }

        public decimal TotTrib { get => totTrib; set => totTrib = value; }

        //TOTAL-----------------------------------------------------
        public decimal Total_NF { get => total_NF; set => total_NF = value; }

        //ISSQN-TOTAL----------------------------------------------------
        public decimal Total_Servico { get => total_Servico; set => total_Servico = value; }

        public decimal Base_Calculo_ISSQN { get => base_Calculo_ISSQN; set => base_Calculo_ISSQN = value; }

        public decimal Valor_ISSQN { get => valor_ISSQN; set => valor_ISSQN = value; }

        public decimal Valor_FCP { get => valor_FCP; set => valor_FCP = value; }

        public decimal Valor_FCP_ST { get => valor_FCP_ST; set => valor_FCP_ST = value; }

        public decimal Valor_FCP_Ret { get => valor_FCP_Ret; set => valor_FCP_Ret = value; }

        public decimal Valor_IPI_Devolvido { get => valor_IPI_Devolvido; set => valor_IPI_Devolvido = value; }

        public decimal Valor_II { get => valor_ii; set => valor_ii = value; }

        //DEST UF-----------------------------------------------------
        public decimal TOT_Valor_ICMS_FCP_UF_Destino { get => tOT_Valor_ICMS_FCP_UF_Destino; set => tOT_Valor_ICMS_FCP_UF_Destino = value; }

        public decimal TOT_Valor_ICMS_UF_Destino { get => tOT_Valor_ICMS_UF_Destino; set => tOT_Valor_ICMS_UF_Destino = value; }

        public decimal TOT_Valor_ICMS_UF_Remetente { get => tOT_Valor_ICMS_UF_Remetente; set => tOT_Valor_ICMS_UF_Remetente = value; }

        //IBSCBSTOT ----
        public NFModelo5565_Totais_IBSCBS Totais_IBSCBS { get; set; }

        /// <summary>
        /// Payments, installments and referenced invoices start null, like the item lists; check
        /// for null before enumerating.
        /// </summary>
        public List<NFModelo5565_Pagamentos> Pagamentos { get; set; }
        public List<NFModelo5565_Cobranca> Duplicatas { get; set; }
        public List<NFModelo5565_Referenciado> Referenciados { get; set; }

        /// <summary>
        /// LocalRetirada, LocalEntrega and ResponsavelTecnico are optional groups left null by
        /// default.
        /// </summary>
        public NFModelo5565_LocalRetirada LocalRetirada { get; set; }

        public NFModelo5565_LocalEntrega LocalEntrega { get; set; }

        public NFModelo5565_ResponsavelTecnico ResponsavelTecnico { get; set; }
        //OUTROS

        public decimal Qtd_Tributada_BC_Mono { get => qtd_Tributada_BC_Mono; set => qtd_Tributada_BC_Mono = value; }

        public decimal Valor_Tributado_BC_Mono { get => valor_Tributado_BC_Mono; set => valor_Tributado_BC_Mono = value; }

        public decimal Qtd_Tributada_BC_Mono_Reten { get => qtd_Tributada_BC_Mono_Reten; set => qtd_Tributada_BC_Mono_Reten = value; }

        public decimal Valor_Tributado_BC_Mono_Reten { get => valor_Tributado_BC_Mono_Reten; set => valor_Tributado_BC_Mono_Reten = value; }

        public decimal Qtd_Tributada_BC_Mono_Retido { get => qtd_Tributada_BC_Mono_Retido; set => qtd_Tributada_BC_Mono_Retido = value; }

        public decimal Valor_Tributado_BC_Mono_Retido { get => valor_Tributado_BC_Mono_Retido; set => valor_Tributado_BC_Mono_Retido = value; }

        //IMPORTAÇÃO-DUIMP
        public string NumeroDI { get => numeroDI; set => numeroDI = value; }
        public DateTime DataDI { get => dataDI; set => dataDI = value; }
        public string LocalDesembaraco { get => localDesembaraco; set => localDesembaraco = value; }
        public string UFDesembaraco { get => uFDesembaraco; set => uFDesembaraco = value; }
        public DateTime DataDesembaraco { get => dataDesembaraco; set => dataDesembaraco = value; }
        public string ViaTransporte { get => viaTransporte; set => viaTransporte = value; }
        public decimal ValorAFRMM { get => valorAFRMM; set => valorAFRMM = value; }
        public string TipoIntermedio { get => tipoIntermedio; set => tipoIntermedio = value; }
        public string CNPJ { get => cNPJ; set => cNPJ = value; }
        public string UFTerceiro { get => uFTerceiro; set => uFTerceiro = value; }


        //EXPORTAÇÃO
        public string Exportador { get => exportador; set => exportador = value; }
    }

#if NFMODELO5565_COPIAS_EMBUTIDAS
    // Out of the build: these classes stand again, in the shape the DAOs, NFModelo5565GetNFe and 008 read,
    // in their own files (NFModelo5565_Cobranca.cs, _Pagamentos.cs, _Referenciado.cs, _LocalRetirada.cs,
    // _LocalEntrega.cs, _ResponsavelTecnico.cs). The header's child lists above bind to those.
    /// <summary>
    /// One installment of the billing group. NotaFiscalID is nullable, so an installment can exist
    /// before it is tied to a stored invoice.
    /// </summary>
    public class NFModelo5565_Cobranca
    {
        public long ID { get; set; }

        public long? NotaFiscalID { get; set; }

        public Guid Guid { get; set; }
        
        public int Numero { get; set; }
        
        public DateTime DataVencimento { get; set; }
        
        public decimal ValorDuplicata { get; set; }
        
        public string Cadastro { get; set; }

        public int CadastroID { get; set; }

        public DateTime DataCadastro { get; set; }
    }

    /// <summary>
    /// One payment entry. The JsonPropertyName attributes rename fields only for System.Text.Json.
    /// Newtonsoft uses the C# names unless configured otherwise. DataBinding carries the same short
    /// names for the project's own binding.
    /// </summary>
    public class NFModelo5565_Pagamentos
    {

        /// <summary>
        /// Serialized as "formaPagamentoID"; the other renamed members here use the short tags
        /// indPag, vPag, tPag and tpIntegra.
        /// </summary>
        [DataBinding(Value = "formaPagamentoID")]
        [System.Text.Json.Serialization.JsonPropertyName("formaPagamentoID")]
        public int FormaPagamentoID { get; set; }
        
        public string FormaPagamentoDesc { get; set; }


        [DataBinding(Value = "indPag")]
        [System.Text.Json.Serialization.JsonPropertyName("indPag")]
        public int IndicadorPagamento { get; set; }

        [DataBinding(Value = "vPag")]
        [System.Text.Json.Serialization.JsonPropertyName("vPag")]
        public decimal Valor { get; set; }

        /// <summary>
        /// Codigo is text while FormaPagamentoID is numeric; both exist side by side and are set
        /// independently.
        /// </summary>
        [DataBinding(Value = "tPag")]
        [System.Text.Json.Serialization.JsonPropertyName("tPag")]
        public string Codigo { get; set; }
                       
        public string CNPJBenef { get; set; }
        
        public Guid Guid { get; set; }

        public int Tipo { get; set; }

        public int Posicao { get; set; }      

        public string Cadastro { get; set; }
        
        public int CadastroID { get; set; }
        
        public DateTime DataCadastro { get; set; }

        public int ContaBancariaId { get; set; }

        public string TipoIntegracao { get; set; }

        //B19-01 Grupo de Pagamento

        public NFModelo5565_Pagamentos_Card CartaoCred { get; set; }

        /// <summary>
        /// Nullable so "no integration type" stays distinct from 0 when written as "tpIntegra".
        /// </summary>
        [DataBinding(Value = "tpIntegra")]
        [System.Text.Json.Serialization.JsonPropertyName("tpIntegra")]
        public int? TipoIntegrado { get; set; }
    }

    /// <summary>
    /// Points to another fiscal document. Either the access key fields or the split fields (model,
    /// state, year-month, series, number) describe the referenced note.
    /// </summary>
    public class NFModelo5565_Referenciado
    {
        public Guid ReferenciadoGUID  { get; set; }

        public Guid FiscalGUID  { get; set; }

        public string RefNFe { get; set; }

        public string TpNotaFiscalRef { get; set; }

        public string ChaveNotaFiscalRef { get; set; }

        public string CnpjRef { get; set; }

        public long CadastroID { get; set; }

        public int ModeloRef { get; set; }
        public int UfRef { get; set; }
        public int AnoMesRef { get; set; }
        public int SErieRef { get; set; }
        /// <summary>
        /// Stored as decimal, not int, though it is a document number.
        /// </summary>
        public decimal NumeroRef { get; set; }
        public Guid? DevolucaoGuid { get; set; }
        public int? DevolucaoTipoID { get; set; }
        public DateTime DataCadastro { get; set; }
    }
#endif

    /// <summary>
    /// Card details for a payment. Only CNPJ and Idpagamento carry explicit JSON and binding names
    /// ("CNPJ", "itPag"); the rest serialize under their C# names.
    /// </summary>
    public class NFModelo5565_Pagamentos_Card
    {
        [DataBinding(Value = "CNPJ")]
        [System.Text.Json.Serialization.JsonPropertyName("CNPJ")]
        public string CNPJ { get; set; }

        public string Tband { get; set; }

        public string Caut { get; set; }

        public string Nsu { get; set; }

        public string Tid { get; set; }

        [DataBinding(Value = "itPag")]
        [System.Text.Json.Serialization.JsonPropertyName("itPag")]
        public int? Idpagamento { get; set; }
    }

#if NFMODELO5565_COPIAS_EMBUTIDAS
    /// <summary>
    /// Same shape as NFModelo5565_LocalEntrega, including the property named LocalEntregaGuid,
    /// which here identifies the pickup record.
    /// </summary>
    public class NFModelo5565_LocalRetirada
    {
        public Guid LocalEntregaGuid { get; set; }

        public string CNPJ { get; set; }

        public string CPF { get; set; }

        public string XNome { get; set; }

        public string XLogr { get; set; }

        public string Nro { get; set; }

        public string Cpl { get; set; }

        public string XBairro { get; set; }

        /// <summary>
        /// Non-nullable int, so an absent code reads as 0 rather than null; CPais below behaves the
        /// same.
        /// </summary>
        public int CMun { get; set; }

        public string XMun { get; set; }

        public string UF { get; set; }

        public string CEP { get; set; }

        public int CPais { get; set; }

        public string XPais { get; set; }

        public string Email { get; set; }

        public string Fone { get; set; }
    }

    /// <summary>
    /// Delivery place. CNPJ and CPF are separate strings and nothing here enforces that only one is
    /// filled.
    /// </summary>
    public class NFModelo5565_LocalEntrega
    {
        public Guid LocalEntregaGuid { get; set; }

        public string CNPJ { get; set; }

        public string CPF { get; set; }

        public string XNome { get; set; }

        public string XLogr { get; set; }

        public string Nro { get; set; }

        public string Cpl { get; set; }

        public string XBairro { get; set; }

        public int CMun { get; set; }

        public string XMun { get; set; }

        public string UF { get; set; }

        public string CEP { get; set; }

        public int CPais { get; set; }

        public string XPais { get; set; }

        public string Email { get; set; }

        public string Fone { get; set; }
    }

    /// <summary>
    /// Technical contact group. CSRT and IDCSRT are held as plain strings with no formatting
    /// applied here.
    /// </summary>
    public class NFModelo5565_ResponsavelTecnico
    {
        public Guid ResponsavelTecnicoGuid { get; set; }

        public string CNPJ { get; set; }

        public string XContato { get; set; }

        public string Email { get; set; }

        public string Fone { get; set; }

        public string CSRT { get; set; }

        public string IDCSRT { get; set; }
    }
#endif
}

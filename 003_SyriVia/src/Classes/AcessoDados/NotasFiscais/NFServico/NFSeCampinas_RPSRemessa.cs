/*
 * Holds one NFSeCampinas_RPSRemessa record in memory, together with its item lines, the error and
 * alert entries from a response, and one return record. Each of these is a plain property bag. The
 * parent reaches its children through four virtual navigation properties, and each child points
 * back by storing the parent's NFSeCampinas_RPSRemessaID as a plain number. A few read-only
 * properties turn stored dates, the environment code and the activity rate into display text, and
 * GeradoPor mirrors Cadastro. Nothing here validates values or keeps the status flags consistent,
 * so callers set every field and decide what a combination means.
 */
using System;
using System.Collections.Generic;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFServico
{
    /// <summary>
    /// Backing fields start at 0, null, '\0' or false, so a newly constructed object reports those
    /// values until they are assigned. DateTime fields with no initialiser start at
    /// DateTime.MinValue, and that value reaches the formatted *_Str and GeradoEm properties
    /// unchanged.
    /// </summary>
    public class NFSeCampinas_RPSRemessa
    {
        /// <summary>
        /// The key of this record. The child types store this same number in their own
        /// NFSeCampinas_RPSRemessaID, and that number is the only link back to the parent.
        /// </summary>
        private long nFSeCampinas_RPSRemessaID = 0;
        public long NFSeCampinas_RPSRemessaID
        {
            get { return nFSeCampinas_RPSRemessaID; }
            set { nFSeCampinas_RPSRemessaID = value; }
        }
        /// <summary>
        /// Nullable here, so an unset GUID reads as null. The child types instead default theirs to
        /// Guid.Empty, so any code that compares GUIDs across these types must treat both null and
        /// Guid.Empty as "no value".
        /// </summary>
        private System.Nullable<System.Guid> guid;
        public System.Nullable<System.Guid> GUID
        {
            get { return this.guid; }
            set { this.guid = value; }
        }

        private int empresaID = 0;
        public int EmpresaID
        {
            get { return empresaID; }
            set { empresaID = value; }
        }

        /// <summary>
        /// The prestador data is kept in these flat string properties and also, separately, in the
        /// Prestador DTO further down. Assigning one set does not update the other, so code that
        /// reads one must be sure the caller filled that one.
        /// </summary>
        private string cPFCNPJPrestador = null;
        public string CPFCNPJPrestador
        {
            get { return cPFCNPJPrestador; }
            set { cPFCNPJPrestador = value; }
        }

        private string razaoSocialPrestador = null;
        public string RazaoSocialPrestador
        {
            get { return razaoSocialPrestador; }
            set { razaoSocialPrestador = value; }
        }

        private string inscricaoMunicipalPrestador = null;
        public string InscricaoMunicipalPrestador
        {
            get { return inscricaoMunicipalPrestador; }
            set { inscricaoMunicipalPrestador = value; }
        }

        private string dDDPrestador = null;
        public string DDDPrestador
        {
            get { return dDDPrestador; }
            set { dDDPrestador = value; }
        }

        private string telefonePrestador = null;
        public string TelefonePrestador
        {
            get { return telefonePrestador; }
            set { telefonePrestador = value; }
        }

        /// <summary>
        /// The tomador fields follow the same pattern as the prestador ones. They are independent
        /// of the Tomador DTO below, and each string stays null until it is assigned.
        /// </summary>
        private string cPFCNPJTomador = null;
        public string CPFCNPJTomador
        {
            get { return cPFCNPJTomador; }
            set { cPFCNPJTomador = value; }
        }

        private string razaoSocialTomador = null;
        public string RazaoSocialTomador
        {
            get { return razaoSocialTomador; }
            set { razaoSocialTomador = value; }
        }

        private string inscricaoMunicipalTomador = null;
        public string InscricaoMunicipalTomador
        {
            get { return inscricaoMunicipalTomador; }
            set { inscricaoMunicipalTomador = value; }
        }

        /// <summary>
        /// Stored alongside CPFCNPJTomador with no rule tying the two together. The class lets
        /// either, both or neither be set.
        /// </summary>
        private string docTomadorEstrangeiro = null;
        public string DocTomadorEstrangeiro
        {
            get { return docTomadorEstrangeiro; }
            set { docTomadorEstrangeiro = value; }
        }

        private string dDDTomador = null;
        public string DDDTomador
        {
            get { return dDDTomador; }
            set { dDDTomador = value; }
        }

        private string telefoneTomador = null;
        public string TelefoneTomador
        {
            get { return telefoneTomador; }
            set { telefoneTomador = value; }
        }

        private string tipoLogradouroTomador = null;
        public string TipoLogradouroTomador
        {
            get { return tipoLogradouroTomador; }
            set { tipoLogradouroTomador = value; }
        }

        private string logradouroTomador = null;
        public string LogradouroTomador
        {
            get { return logradouroTomador; }
            set { logradouroTomador = value; }
        }

        private string numeroEnderecoTomador = null;
        public string NumeroEnderecoTomador
        {
            get { return numeroEnderecoTomador; }
            set { numeroEnderecoTomador = value; }
        }

        private string complementoEnderecoTomador = null;
        public string ComplementoEnderecoTomador
        {
            get { return complementoEnderecoTomador; }
            set { complementoEnderecoTomador = value; }
        }

        private string tipoBairroTomador = null;
        public string TipoBairroTomador
        {
            get { return tipoBairroTomador; }
            set { tipoBairroTomador = value; }
        }

        private string bairroTomador = null;
        public string BairroTomador
        {
            get { return bairroTomador; }
            set { bairroTomador = value; }
        }

        /// <summary>
        /// CidadeTomador holds a number and CidadeTomadorDescricao holds text. They are set
        /// independently, so changing the code leaves the old description in place unless both are
        /// assigned.
        /// </summary>
        private long cidadeTomador = 0;
        public long CidadeTomador
        {
            get { return cidadeTomador; }
            set { cidadeTomador = value; }
        }

        private string cidadeTomadorDescricao = null;
        public string CidadeTomadorDescricao
        {
            get { return cidadeTomadorDescricao; }
            set { cidadeTomadorDescricao = value; }
        }

        private string cEPTomador = null;
        public string CEPTomador
        {
            get { return cEPTomador; }
            set { cEPTomador = value; }
        }

        /// <summary>
        /// An auto-property placed among the explicit fields. Like the other strings it starts
        /// null.
        /// </summary>
        public string UF { get; set; }

        private string emailTomador = null;
        public string EmailTomador
        {
            get { return emailTomador; }
            set { emailTomador = value; }
        }

        private string codigoAtividade = null;
        public string CodigoAtividade
        {
            get { return codigoAtividade; }
            set { codigoAtividade = value; }
        }

        /// <summary>
        /// Kept as a decimal. AliquotaAtividade_Str formats this value for display with pt-BR
        /// currency rules.
        /// </summary>
        private decimal aliquotaAtividade = 0;
        public decimal AliquotaAtividade
        {
            get { return aliquotaAtividade; }
            set { aliquotaAtividade = value; }
        }

        /// <summary>
        /// The char properties (TipoRecolhimento, Operacao, Tributacao, SituacaoRPS) use '\0' as
        /// their unset value. A caller can therefore test for '\0' to tell whether a code was ever
        /// assigned.
        /// </summary>
        private char tipoRecolhimento = '\0';
        public char TipoRecolhimento
        {
            get { return tipoRecolhimento; }
            set { tipoRecolhimento = value; }
        }

        /// <summary>
        /// MunicipioPrestacao is a long, MunicipioID further down is an int, and the DTOs hold
        /// municipality codes as strings. Copying between them needs a conversion.
        /// </summary>
        private long municipioPrestacao = 0;
        public long MunicipioPrestacao
        {
            get { return municipioPrestacao; }
            set { municipioPrestacao = value; }
        }

        private string municipioPrestacaoDescricao = null;
        public string MunicipioPrestacaoDescricao
        {
            get { return municipioPrestacaoDescricao; }
            set { municipioPrestacaoDescricao = value; }
        }

        private char operacao = '\0';
        public char Operacao
        {
            get { return operacao; }
            set { operacao = value; }
        }

        private char tributacao = '\0';
        public char Tributacao
        {
            get { return tributacao; }
            set { tributacao = value; }
        }

        /// <summary>
        /// The amounts (Valor...) and the rates (Aliquota...) sit side by side with no calculation
        /// between them. For example, ValorPIS stays 0 even when AliquotaPIS is 1.65 and a service
        /// value is known, so callers must set both.
        /// </summary>
        private decimal valorPIS = 0;
        public decimal ValorPIS
        {
            get { return valorPIS; }
            set { valorPIS = value; }
        }

        private decimal valorCOFINS = 0;
        public decimal ValorCOFINS
        {
            get { return valorCOFINS; }
            set { valorCOFINS = value; }
        }

        private decimal valorINSS = 0;
        public decimal ValorINSS
        {
            get { return valorINSS; }
            set { valorINSS = value; }
        }

        private decimal valorIR = 0;
        public decimal ValorIR
        {
            get { return valorIR; }
            set { valorIR = value; }
        }

        private decimal valorCSLL = 0;
        public decimal ValorCSLL
        {
            get { return valorCSLL; }
            set { valorCSLL = value; }
        }

        private decimal aliquotaPIS = 0;
        public decimal AliquotaPIS
        {
            get { return aliquotaPIS; }
            set { aliquotaPIS = value; }
        }

        private decimal aliquotaCOFINS = 0;
        public decimal AliquotaCOFINS
        {
            get { return aliquotaCOFINS; }
            set { aliquotaCOFINS = value; }
        }

        private decimal aliquotaINSS = 0;
        public decimal AliquotaINSS
        {
            get { return aliquotaINSS; }
            set { aliquotaINSS = value; }
        }

        private decimal aliquotaIR = 0;
        public decimal AliquotaIR
        {
            get { return aliquotaIR; }
            set { aliquotaIR = value; }
        }

        private decimal aliquotaCSLL = 0;
        public decimal AliquotaCSLL
        {
            get { return aliquotaCSLL; }
            set { aliquotaCSLL = value; }
        }

        private string descricaoRPS = null;
        public string DescricaoRPS
        {
            get { return descricaoRPS; }
            set { descricaoRPS = value; }
        }

        private string tipoRPS = null;
        public string TipoRPS
        {
            get { return tipoRPS; }
            set { tipoRPS = value; }
        }

        private string serieRPS = null;
        public string SerieRPS
        {
            get { return serieRPS; }
            set { serieRPS = value; }
        }

        /// <summary>
        /// NumeroRPS is a long, while NumeroRPSSubstituido and NumeroNFSeSubstituida are ints.
        /// Moving a number above 2,147,483,647 into the substituted fields therefore needs an
        /// explicit cast.
        /// </summary>
        private long numeroRPS = 0;
        public long NumeroRPS
        {
            get { return numeroRPS; }
            set { numeroRPS = value; }
        }

        /// <summary>
        /// Not nullable and has no initialiser, so it holds DateTime.MinValue until assigned.
        /// DataEmissaoRPS_Str formats whatever value is here.
        /// </summary>
        private System.DateTime dataEmissaoRPS;
        public System.DateTime DataEmissaoRPS
        {
            get { return dataEmissaoRPS; }
            set { dataEmissaoRPS = value; }
        }

        private char situacaoRPS = '\0';
        public char SituacaoRPS
        {
            get { return situacaoRPS; }
            set { situacaoRPS = value; }
        }

        /// <summary>
        /// The substitution details have no null state except the series string. When no
        /// substitution is recorded, they read as null, 0 and DateTime.MinValue.
        /// </summary>
        private string serieRPSSubstituido = null;
        public string SerieRPSSubstituido
        {
            get { return serieRPSSubstituido; }
            set { serieRPSSubstituido = value; }
        }

        private int numeroRPSSubstituido = 0;
        public int NumeroRPSSubstituido
        {
            get { return numeroRPSSubstituido; }
            set { numeroRPSSubstituido = value; }
        }

        private int numeroNFSeSubstituida = 0;
        public int NumeroNFSeSubstituida
        {
            get { return numeroNFSeSubstituida; }
            set { numeroNFSeSubstituida = value; }
        }

        private System.DateTime dataEmissaoNFSeSubstituida;
        public System.DateTime DataEmissaoNFSeSubstituida
        {
            get { return dataEmissaoNFSeSubstituida; }
            set { dataEmissaoNFSeSubstituida = value; }
        }

        private int seriePrestacao = 0;
        public int SeriePrestacao
        {
            get { return seriePrestacao; }
            set { seriePrestacao = value; }
        }

        private string assinatura = null;
        public string Assinatura
        {
            get { return assinatura; }
            set { assinatura = value; }
        }

        private string motCancelamento = null;
        public string MotCancelamento
        {
            get { return motCancelamento; }
            set { motCancelamento = value; }
        }

        private string cpfCnpjINTermediario = null;
        public string CpfCnpjINTermediario
        {
            get { return cpfCnpjINTermediario; }
            set { cpfCnpjINTermediario = value; }
        }

        /// <summary>
        /// CadastroID is an int, while Cadastro further down is a string. The class stores both as
        /// given and does not look one up from the other.
        /// </summary>
        private int cadastroID = 0;
        public int CadastroID
        {
            get { return cadastroID; }
            set { cadastroID = value; }
        }

        /// <summary>
        /// The timestamp that GeradoEm formats.
        /// </summary>
        private DateTime dataCadastro;
        public DateTime DataCadastro
        {
            get { return dataCadastro; }
            set { dataCadastro = value; }
        }

        /// <summary>
        /// Read by TipoAmbiente_Str, where 2 maps to one label and every other number, including
        /// the default 0, maps to the other.
        /// </summary>
        private int tipoAmbiente = 0;
        public int TipoAmbiente
        {
            get { return tipoAmbiente; }
            set { tipoAmbiente = value; }
        }

        /// <summary>
        /// Enviada, ComErro, ParadaEnvio, Cancelar, Cancelada and EmProcessamento are independent
        /// booleans. The class accepts any combination, for example Cancelada true while Enviada is
        /// false, so any ordering between these states has to be enforced by callers.
        /// </summary>
        private bool enviada = false;
        public bool Enviada
        {
            get { return enviada; }
            set { enviada = value; }
        }

        private bool comErro = false;
        public bool ComErro
        {
            get { return comErro; }
            set { comErro = value; }
        }

        private bool paradaEnvio = false;

        public bool ParadaEnvio
        {
            get { return paradaEnvio; }
            set { paradaEnvio = value; }
        }

        private bool cancelar = false;
        public bool Cancelar
        {
            get { return this.cancelar; }
            set { this.cancelar = value; }
        }

        private bool cancelada = false;
        public bool Cancelada
        {
            get { return this.cancelada; }
            set { this.cancelada = value; }
        }

        /// <summary>
        /// The cancellation details are nullable, so a record that was never cancelled can carry
        /// null here instead of 0 or MinValue. Note that DataCancelada_Str turns a null date into
        /// MinValue text.
        /// </summary>
        private int? canceladaID = null;
        public int? CanceladaID
        {
            get { return this.canceladaID; }
            set { this.canceladaID = value; }
        }

        private DateTime? canceladaData = null;
        public DateTime? CanceladaData
        {
            get { return this.canceladaData; }
            set { this.canceladaData = value; }
        }

        private string canceladaMotivo = null;
        public string CanceladaMotivo
        {
            get { return this.canceladaMotivo; }
            set { this.canceladaMotivo = value; }
        }

        private string cancelador = null;
        public string Cancelador
        {
            get { return this.cancelador; }
            set { this.cancelador = value; }
        }

        /// <summary>
        /// Stored as text alongside the other cancellation fields and not checked against them.
        /// </summary>
        private string codigoVerificacaoCancelamento = null;
        public string CodigoVerificacaoCancelamento
        {
            get { return this.codigoVerificacaoCancelamento; }
            set { this.codigoVerificacaoCancelamento = value; }
        }

        /// <summary>
        /// A separate flag from the status booleans above. Nothing in the class sets it from them
        /// or the other way round.
        /// </summary>
        private bool nFSeSyncEnvioAutomatico = false;
        public bool NFSeSyncEnvioAutomatico
        {
            get { return this.nFSeSyncEnvioAutomatico; }
            set { this.nFSeSyncEnvioAutomatico = value; }
        }

        /// <summary>
        /// The auto-properties below start at their type defaults: false, 0 or null. The nullable
        /// dates and ContaReceberID therefore represent "absent" as null.
        /// </summary>
        public bool EmProcessamento { get; set; }
        public string IdDPS { get; set; }
        public DateTime? DataProcessamentoInicio { get; set; }
        public DateTime? DataProcessamentoFim { get; set; }
        public string AvisoErroCancelamento { get; set; }
        public DateTime? CompetenciaFaturamento { get; set; }
        public long? ContaReceberID { get; set; }
        public string EstadoFaturamento { get; set; }
        /// <summary>
        /// EmailEnviado, EmailEnviadoQtde and DataEmailEnviado are separate values. Setting the
        /// flag neither increments the count nor stamps the date.
        /// </summary>
        public bool EmailEnviado { get; set; }
        public int EmailEnviadoQtde { get; set; }
        public DateTime? DataEmailEnviado { get; set; }

        private long pessoaID = 0;
        public long PessoaID
        {
            get { return this.pessoaID; }
            set { this.pessoaID = value; }
        }

        /// <summary>
        /// GeradoPor returns this same field, so both properties always read the same string, null
        /// included.
        /// </summary>
        private string cadastro = null;
        public string Cadastro
        {
            get { return this.cadastro; }
            set { this.cadastro = value; }
        }

        /// <summary>
        /// Formats DataCadastro as day, month and four-digit year followed by 24-hour time. No
        /// culture is passed, so '/' and ':' come out as the current culture's separators. An
        /// unassigned DataCadastro prints as DateTime.MinValue.
        /// </summary>
        public string GeradoEm
        {
            get { return this.dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); }
        }

        /// <summary>
        /// A read-only alias of Cadastro with no fallback, so it is null when Cadastro was never
        /// set.
        /// </summary>
        public string GeradoPor
        {
            get { return this.cadastro; }
        }

        /// <summary>
        /// Date only, without time, formatted under the current culture like GeradoEm. An unset
        /// DataEmissaoRPS yields MinValue's date.
        /// </summary>
        public string DataEmissaoRPS_Str
        {
            get { return dataEmissaoRPS.ToString("dd/MM/yyyy"); }
        }

        private int? canceladaMotivoID = null;
        public int? CanceladaMotivoID
        {
            get { return this.canceladaMotivoID; }
            set { this.canceladaMotivoID = value; }
        }

        /// <summary>
        /// ValorTotal and TotalServico are stored as text here, while each item holds ValorTotal as
        /// a decimal. The class neither sums the items nor parses these strings.
        /// </summary>
        public string ValorTotal { get; set; }
        public string TotalServico { get; set; }
        /// <summary>
        /// Nullable like NumeroNFe on NFSeCampinas_RPSRetorno, so "no number yet" is null. The two
        /// values are not linked automatically.
        /// </summary>
        public long? NumeroNFe { get; set; }
        public int MunicipioID { get; set; }
        public string TipoEmpresa { get; set; }

        /// <summary>
        /// Only the value 2 selects the first label; everything else, including 0 from a fresh
        /// object and any unexpected number, selects the second. Adding a new environment code
        /// therefore needs another branch here.
        /// </summary>
        public string TipoAmbiente_Str
        {
            get
            {
                if (this.tipoAmbiente == 2)
                {
                    return "Homologação";
                }
                else
                {
                    return "Produção";
                }
            }
        }

        /// <summary>
        /// canceladaData is boxed to object and passed to Convert.ToDateTime, which returns
        /// DateTime.MinValue for null. A record that was never cancelled therefore shows the
        /// formatted MinValue instead of empty text, and no exception is thrown.
        /// </summary>
        public string DataCancelada_Str
        {
            get { return Convert.ToDateTime(canceladaData).ToString("dd/MM/yyyy HH:mm:ss"); }
        }

        /// <summary>
        /// Formats the rate with the "C" currency specifier under pt-BR, so 1234.5 becomes R$
        /// followed by 1.234,50, with a dot for grouping and a comma for decimals. A new
        /// CultureInfo is built on every read.
        /// </summary>
        public string AliquotaAtividade_Str
        {
            get
            {
                System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("pt-BR");
                return this.AliquotaAtividade.ToString("C", culture);
            }
        }

        /// <summary>
        /// The navigation properties are virtual so that subclasses can override them. Neither list
        /// is initialised, so callers must assign a list before they add entries.
        /// </summary>
        public virtual List<NFSeCampinas_RPSRemessa_Itens> Itens { get; set; }
        public virtual List<NFSeCampinas_RPSRemessaErrosRetorno> ErrosRetorno { get; set; }
        /// <summary>
        /// A single object, unlike the ErrosRetorno list. More than one alert per record therefore
        /// cannot be held here at once.
        /// </summary>
        public virtual NFSeCampinas_RPSRemessaAlertasRetorno AlertasRetorno { get; set; }
        public virtual NFSeCampinas_RPSRetorno RPSRetorno { get; set; }

        /// <summary>
        /// Initialised to this literal when the object is created, so it is never null unless a
        /// caller assigns null.
        /// </summary>
        public string PadraoEmissao { get; set; } = "ABRASF";

        /// <summary>
        /// Optional grouped views of prestador, tomador and send outcome. All three start null and
        /// are independent of the flat fields with similar names.
        /// </summary>
        public PrestadorDTO Prestador { get; set; }
        public TomadorDTO Tomador { get; set; }
        public EnvioDTO Envio { get; set; }

        /// <summary>
        /// Adds a trade name, IE, address and country code beyond the flat prestador fields.
        /// CodigoMunicipio is text here, unlike the numeric municipality fields on the outer class.
        /// </summary>
        public class PrestadorDTO
        {
            public long ID { get; set; }
            public string CNPJ { get; set; }
            public string RazaoSocial { get; set; }
            public string NomeFantasia { get; set; }
            public string IE { get; set; }
            public string IM { get; set; }
            public string Logradouro { get; set; }
            public string Numero { get; set; }
            public string Complemento { get; set; }
            public string Bairro { get; set; }
            public string CEP { get; set; }
            public string CodigoPais { get; set; }
            public string UF { get; set; }
            public string CodigoMunicipio { get; set; }
        }

        /// <summary>
        /// Mirrors the flat tomador fields but holds CodigoMunicipio as text and adds CodigoPais.
        /// ID is a long, matching PrestadorDTO.
        /// </summary>
        public class TomadorDTO
        {
            public long ID { get; set; }
            public string CNPJCPF { get; set; }
            public string RazaoSocial { get; set; }
            public string IM { get; set; }
            public string TipoLogradouro { get; set; }
            public string Logradouro { get; set; }
            public string Numero { get; set; }
            public string Complemento { get; set; }
            public string TipoBairro { get; set; }
            public string Bairro { get; set; }
            public string CEP { get; set; }
            public string Email { get; set; }
            public string CodigoPais { get; set; }
            public string UF { get; set; }
            public string CodigoMunicipio { get; set; }
        }

        /// <summary>
        /// Every member is a string, including the approval date and the lot number. Callers must
        /// parse them when they need typed values, and empty and null are not distinguished here.
        /// </summary>
        public sealed class EnvioDTO
        {
            public string AprovadaNFSe { get; set; }
            public string DataAprovacaoNFSe { get; set; }
            public string NumeroLoteNFSe { get; set; }
            public string CodVerificacao { get; set; }
            public string ErroEnvioNFSe { get; set; }
            public string ErroCancelamentoNFSe { get; set; }
            public string AlertaEnvioNFSe { get; set; }
        }
    }

    /// <summary>
    /// One alert entry linked to a parent record through NFSeCampinas_RPSRemessaID. NumeroRPS and
    /// DataEmissaoRPS are nullable, so an alert can exist without identifying a specific RPS.
    /// </summary>
    public class NFSeCampinas_RPSRemessaAlertasRetorno
    {
        private long nFSeCampinas_RPSRemessaAlertasRetornoID = 0;
        public long NFSeCampinas_RPSRemessaAlertasRetornoID
        {
            get { return nFSeCampinas_RPSRemessaAlertasRetornoID; }
            set { nFSeCampinas_RPSRemessaAlertasRetornoID = value; }
        }

        /// <summary>
        /// Defaults to Guid.Empty rather than null, unlike the parent's nullable GUID.
        /// </summary>
        private System.Guid guid = System.Guid.Empty;
        public System.Guid GUID
        {
            get { return this.guid; }
            set { this.guid = value; }
        }

        private long nFSeCampinas_RPSRemessaID = 0;
        public long NFSeCampinas_RPSRemessaID
        {
            get { return nFSeCampinas_RPSRemessaID; }
            set { nFSeCampinas_RPSRemessaID = value; }
        }

        /// <summary>
        /// A non-nullable int, so an unset position reads as 0. ErroItem on the error type is
        /// nullable instead.
        /// </summary>
        private int alertaItem = 0;
        public int AlertaItem
        {
            get { return alertaItem; }
            set { alertaItem = value; }
        }

        /// <summary>
        /// Nullable, so a missing code stays null rather than becoming 0.
        /// </summary>
        private int? codigo = null;
        public int? Codigo
        {
            get { return codigo; }
            set { codigo = value; }
        }

        private string descricao = null;
        public string Descricao
        {
            get { return descricao; }
            set { descricao = value; }
        }

        private string inscricaoPrestador = null;
        public string InscricaoPrestador
        {
            get { return inscricaoPrestador; }
            set { inscricaoPrestador = value; }
        }

        private string serieRPS = null;
        public string SerieRPS
        {
            get { return serieRPS; }
            set { serieRPS = value; }
        }

        /// <summary>
        /// A non-nullable long, defaulting to 0 when no lot is recorded.
        /// </summary>
        private long numeroLote = 0;
        public long NumeroLote
        {
            get { return numeroLote; }
            set { numeroLote = value; }
        }

        private long? numeroRPS = null;
        public long? NumeroRPS
        {
            get { return numeroRPS; }
            set { numeroRPS = value; }
        }

        private DateTime? dataEmissaoRPS = null;
        public DateTime? DataEmissaoRPS
        {
            get { return dataEmissaoRPS; }
            set { dataEmissaoRPS = value; }
        }

        private string razaoSocialPrestador = null;
        public string RazaoSocialPrestador
        {
            get { return razaoSocialPrestador; }
            set { razaoSocialPrestador = value; }
        }

        /// <summary>
        /// Starts at DateTime.MinValue and feeds GeradoEm below.
        /// </summary>
        private System.DateTime dataCadastro;
        public System.DateTime DataCadastro
        {
            get { return dataCadastro; }
            set { dataCadastro = value; }
        }

        private string cadastro = null;
        public string Cadastro
        {
            get { return this.cadastro; }
            set { this.cadastro = value; }
        }

        /// <summary>
        /// Uses the same culture-dependent pattern as the parent's GeradoEm, and GeradoPor below
        /// mirrors Cadastro in the same way.
        /// </summary>
        public string GeradoEm
        {
            get { return this.dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); }
        }

        public string GeradoPor
        {
            get { return this.cadastro; }
        }
    }

    /// <summary>
    /// Same shape as the alert type plus CadastroID. ErroItem is nullable here while AlertaItem is
    /// not, so code shared between the two must handle null.
    /// </summary>
    public class NFSeCampinas_RPSRemessaErrosRetorno
    {
        private long nFSeCampinas_RPSRemessaErrosRetornoID = 0;
        public long NFSeCampinas_RPSRemessaErrosRetornoID
        {
            get { return nFSeCampinas_RPSRemessaErrosRetornoID; }
            set { nFSeCampinas_RPSRemessaErrosRetornoID = value; }
        }

        private System.Guid guid = System.Guid.Empty;
        public System.Guid GUID
        {
            get { return this.guid; }
            set { this.guid = value; }
        }

        private long nFSeCampinas_RPSRemessaID = 0;
        public long NFSeCampinas_RPSRemessaID
        {
            get { return nFSeCampinas_RPSRemessaID; }
            set { nFSeCampinas_RPSRemessaID = value; }
        }

        /// <summary>
        /// Null when no position is given, which distinguishes a missing position from position 0.
        /// </summary>
        private int? erroItem = null;
        public int? ErroItem
        {
            get { return erroItem; }
            set { erroItem = value; }
        }

        private int? codigo = null;
        public int? Codigo
        {
            get { return codigo; }
            set { codigo = value; }
        }

        private string descricao = null;
        public string Descricao
        {
            get { return descricao; }
            set { descricao = value; }
        }

        private long numeroLote = 0;
        public long NumeroLote
        {
            get { return numeroLote; }
            set { numeroLote = value; }
        }

        private string inscricaoPrestador = null;
        public string InscricaoPrestador
        {
            get { return inscricaoPrestador; }
            set { inscricaoPrestador = value; }
        }

        private string serieRPS = null;
        public string SerieRPS
        {
            get { return serieRPS; }
            set { serieRPS = value; }
        }

        private long? numeroRPS = null;
        public long? NumeroRPS
        {
            get { return numeroRPS; }
            set { numeroRPS = value; }
        }

        private DateTime? dataEmissaoRPS = null;
        public DateTime? DataEmissaoRPS
        {
            get { return dataEmissaoRPS; }
            set { dataEmissaoRPS = value; }
        }

        private string razaoSocialPrestador = null;
        public string RazaoSocialPrestador
        {
            get { return razaoSocialPrestador; }
            set { razaoSocialPrestador = value; }
        }

        private int cadastroID = 0;
        public int CadastroID
        {
            get { return cadastroID; }
            set { cadastroID = value; }
        }

        private System.DateTime dataCadastro;
        public System.DateTime DataCadastro
        {
            get { return dataCadastro; }
            set { dataCadastro = value; }
        }

        private string cadastro = null;
        public string Cadastro
        {
            get { return this.cadastro; }
            set { this.cadastro = value; }
        }

        /// <summary>
        /// Formats DataCadastro with the same pattern and culture rules as the other GeradoEm
        /// properties.
        /// </summary>
        public string GeradoEm
        {
            get { return this.dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); }
        }

        public string GeradoPor
        {
            get { return this.cadastro; }
        }
    }

    /// <summary>
    /// One item line of a parent record. Quantidade, ValorUnitario and ValorTotal are stored
    /// independently, so a quantity of 2 at 10.00 leaves ValorTotal at 0 unless 20.00 is assigned
    /// explicitly.
    /// </summary>
    public class NFSeCampinas_RPSRemessa_Itens
    {
        private long nFSeCampinas_RPSRemessa_ItensID = 0;
        public long NFSeCampinas_RPSRemessa_ItensID
        {
            get { return nFSeCampinas_RPSRemessa_ItensID; }
            set { nFSeCampinas_RPSRemessa_ItensID = value; }
        }

        private System.Guid guid = System.Guid.Empty;
        public System.Guid GUID
        {
            get { return this.guid; }
            set { this.guid = value; }
        }

        private long nFSeCampinas_RPSRemessaID = 0;
        public long NFSeCampinas_RPSRemessaID
        {
            get { return nFSeCampinas_RPSRemessaID; }
            set { nFSeCampinas_RPSRemessaID = value; }
        }
        private string discriminacaoServico = null;
        public string DiscriminacaoServico
        {
            get { return discriminacaoServico; }
            set { discriminacaoServico = value; }
        }

        private decimal quantidade = 0;
        public decimal Quantidade
        {
            get { return quantidade; }
            set { quantidade = value; }
        }

        private decimal valorUnitario = 0;
        public decimal ValorUnitario
        {
            get { return valorUnitario; }
            set { valorUnitario = value; }
        }

        private decimal valorTotal = 0;
        public decimal ValorTotal
        {
            get { return valorTotal; }
            set { valorTotal = value; }
        }

        /// <summary>
        /// Uses '\0' as its unset value, like the parent's char codes.
        /// </summary>
        private char tributavel = '\0';
        public char Tributavel
        {
            get { return tributavel; }
            set { tributavel = value; }
        }

        /// <summary>
        /// CadastroID and Cadastro are stored separately, and GeradoPor below returns only
        /// Cadastro.
        /// </summary>
        private int cadastroID = 0;
        public int CadastroID
        {
            get { return cadastroID; }
            set { cadastroID = value; }
        }

        private System.DateTime dataCadastro;
        public System.DateTime DataCadastro
        {
            get { return dataCadastro; }
            set { dataCadastro = value; }
        }

        private string cadastro = null;
        public string Cadastro
        {
            get { return this.cadastro; }
            set { this.cadastro = value; }
        }

        public string GeradoEm
        {
            get { return this.dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); }
        }

        public string GeradoPor
        {
            get { return this.cadastro; }
        }
    }

    /// <summary>
    /// Return data for a parent record: lot number and send date, an item index, NumeroNFe, a
    /// verification code, RPS identifiers and an XML string, plus the common audit fields.
    /// </summary>
    public class NFSeCampinas_RPSRetorno
    {
        private long nFSeCampinas_RPSRetornoID = 0;
        public long NFSeCampinas_RPSRetornoID
        {
            get { return nFSeCampinas_RPSRetornoID; }
            set { nFSeCampinas_RPSRetornoID = value; }
        }

        private System.Guid guid = System.Guid.Empty;
        public System.Guid GUID
        {
            get { return this.guid; }
            set { this.guid = value; }
        }

        private long nFSeCampinas_RPSRemessaID = 0;
        public long NFSeCampinas_RPSRemessaID
        {
            get { return nFSeCampinas_RPSRemessaID; }
            set { nFSeCampinas_RPSRemessaID = value; }
        }

        private long numeroLote = 0;
        public long NumeroLote
        {
            get { return numeroLote; }
            set { numeroLote = value; }
        }

        /// <summary>
        /// Not nullable, so an unknown send date reads as DateTime.MinValue.
        /// </summary>
        private DateTime dataEnvioLote;
        public DateTime DataEnvioLote
        {
            get { return dataEnvioLote; }
            set { dataEnvioLote = value; }
        }

        private int retornoItem = 0;
        public int RetornoItem
        {
            get { return retornoItem; }
            set { retornoItem = value; }
        }

        private string inscricaoPrestador = null;
        public string InscricaoPrestador
        {
            get { return inscricaoPrestador; }
            set { inscricaoPrestador = value; }
        }

        /// <summary>
        /// Nullable, so a return without a number holds null. The parent's own NumeroNFe is a
        /// separate value.
        /// </summary>
        private long? numeroNFe = null;
        public long? NumeroNFe
        {
            get { return numeroNFe; }
            set { numeroNFe = value; }
        }

        private string codigoVerificacao = null;
        public string CodigoVerificacao
        {
            get { return codigoVerificacao; }
            set { codigoVerificacao = value; }
        }

        private string razaoSocialPrestador = null;
        public string RazaoSocialPrestador
        {
            get { return razaoSocialPrestador; }
            set { razaoSocialPrestador = value; }
        }

        private string serieRPS = null;
        public string SerieRPS
        {
            get { return serieRPS; }
            set { serieRPS = value; }
        }

        /// <summary>
        /// Non-nullable here, unlike the nullable NumeroRPS on the alert and error types, so an
        /// absent number reads as 0.
        /// </summary>
        private long numeroRPS = 0;
        public long NumeroRPS
        {
            get { return numeroRPS; }
            set { numeroRPS = value; }
        }

        private System.DateTime dataEmissaoRPS;
        public System.DateTime DataEmissaoRPS
        {
            get { return dataEmissaoRPS; }
            set { dataEmissaoRPS = value; }
        }

        private System.DateTime dataCadastro;
        public System.DateTime DataCadastro
        {
            get { return dataCadastro; }
            set { dataCadastro = value; }
        }

        private string cadastro = null;
        public string Cadastro
        {
            get { return this.cadastro; }
            set { this.cadastro = value; }
        }

        public string GeradoEm
        {
            get { return this.dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); }
        }

        public string GeradoPor
        {
            get { return this.cadastro; }
        }

        /// <summary>
        /// A plain auto-property that starts null and is neither parsed nor checked.
        /// </summary>
        public string XmlAutorizado { get; set; }
    }
}

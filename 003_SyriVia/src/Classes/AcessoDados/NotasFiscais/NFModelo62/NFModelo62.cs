/*
 * Holds one telecom-style fiscal note (model 62) as a flat record plus linked child objects,
 * together with the flags that track its submission, errors and cancellation. Header data is kept
 * in private fields behind pass-through properties. Issuer, recipient, items, totals, taxes,
 * submission and errors hang off navigation properties, and the caller must fill these in.
 * Read-only properties build display strings from the fields: timestamps, an environment label, a
 * currency total and a status label chosen by priority. NFModelo62Consulta is a separate flat
 * shape for listings, with the envio and error data collapsed into plain columns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62
{
    public class NFModelo62
    {
        /// <summary>
        /// Nothing is set here. The navigation properties and lists stay null, nullable fields stay
        /// null, and DateTime fields hold DateTime.MinValue. GeradoEm and DataEmissaoStr therefore
        /// format MinValue until the dates are assigned.
        /// </summary>
        public NFModelo62()
        {

        }

        /// <summary>
        /// These fields back the properties below that use get =&gt; field. Properties declared
        /// only as get; set; have compiler-generated storage instead. Status, GeradoEm, GeradoPor,
        /// DataEmissaoStr and TipoAmbiente_Str read these fields directly, so setting the matching
        /// public property changes what they return.
        /// </summary>
        private long notaFiscalID;
        private Guid? guid;
        private int empresaID;
        private int tipoAmbiente;
        private int modelo;
        private int serie;
        private int numeroNF;
        private DateTime dataEmissao;
        private DateTime? dataSaidaOuEntrada;
        private int tipoEmissao;
        private int finalidade;
        private int tipoFaturamento;
        private int codigoMunicipioFatoGerador;
        private bool enviada;
        private bool comErro;
        private DateTime? data_Contingencia;
        private string just_Contingencia;
        private int cadastroID;
        private DateTime dataCadastro;
        private bool cancelar;
        private bool? cancelado;
        private int? canceladoID;
        private DateTime? dataCancelado;
        private string motivoCancelamento;
        private string gUIDTorveDor;
        private string cadastro;
        private string totalnf;
        private string razaosocialdestinatario;
        private string observacao;
        private int indPrePago;
        private string infoAdFisco;
        private string infoAdAnatel;
        private int? compraGov_TipoEnte;
        private decimal? compraGov_pRedutor;
        private long pessoaID;
        private string cnpjCpf;
        private string municipio;
        private string uf;

        private string tipoEmpresa;

        public long NotaFiscalID { get => notaFiscalID; set => notaFiscalID = value; }
        public Guid? GUID { get => guid; set => guid = value; }
        public int EmpresaID { get => empresaID; set => empresaID = value; }
        public string IDIntegracao { get; set; }
        public string IDRequisicao { get; set; }
        public int TipoAmbiente { get => tipoAmbiente; set => tipoAmbiente = value; }
        public int Modelo { get => modelo; set => modelo = value; }
        public int Serie { get => serie; set => serie = value; }
        public int NumeroNF { get => numeroNF; set => numeroNF = value; }

        /// <summary>
        /// The "{0:d}" format shows the current culture's short date pattern. ApplyFormatInEditMode
        /// keeps that format when the value is shown in an editable field.
        /// </summary>
        [DisplayFormat(ApplyFormatInEditMode = true, DataFormatString = "{0:d}")]
        public DateTime DataEmissao { get => dataEmissao; set => dataEmissao = value; }
        public DateTime? DataSaidaOuEntrada { get => dataSaidaOuEntrada; set => dataSaidaOuEntrada = value; }
        public int TipoEmissao { get => tipoEmissao; set => tipoEmissao = value; }
        public int Finalidade { get => finalidade; set => finalidade = value; }
        public int TipoFaturamento { get => tipoFaturamento; set => tipoFaturamento = value; }
        public int CodigoMunicipioFatoGerador { get => codigoMunicipioFatoGerador; set => codigoMunicipioFatoGerador = value; }
        public bool Enviada { get => enviada; set => enviada = value; }
        public bool ComErro { get => comErro; set => comErro = value; }
        public bool EmailEnviado { get; set; }
        public int EmailEnviadoQtde { get; set; }
        /// <summary>
        /// ParadaEnvio feeds Status and is outranked only by Cancelar, so a stopped submission
        /// reports "envio parado" even when the note also has an error or is cancelled.
        /// </summary>
        public bool ParadaEnvio { get; set; }
        public bool EnvioBloqueadoParaParada { get; set;  }
        public bool EmProcessamento { get; set; }
        public DateTime? DataProcessamentoInicio { get; set; }
        public DateTime? DataProcessamentoFim { get; set; }
        public DateTime? Data_Contingencia { get => data_Contingencia; set => data_Contingencia = value; }
        public string Just_Contingencia { get => just_Contingencia; set => just_Contingencia = value; }
        public int CadastroID { get => cadastroID; set => cadastroID = value; }
        public DateTime DataCadastro { get => dataCadastro; set => dataCadastro = value; }
        public bool Cancelar { get => cancelar; set => cancelar = value; }
        public bool? Cancelado { get => cancelado; set => cancelado = value; }
        public int? CanceladoID { get => canceladoID; set => canceladoID = value; }
        public DateTime? DataCancelado { get => dataCancelado; set => dataCancelado = value; }
        public string MotivoCancelamento { get => motivoCancelamento; set => motivoCancelamento = value; }
        /// <summary>
        /// These EnvioCancelamento* values are stored on the note itself. NFModelo62_Envio has its
        /// own Cancelamento* properties, and nothing in this class copies values between the two
        /// sets.
        /// </summary>
        public int? EnvioCancelamentoStatus { get; set; }
        public string EnvioCancelamentoMotivo { get; set; }
        public string EnvioCancelamentoProtocolo { get; set; }
        public DateTime? EnvioCancelamentoData { get; set; }
        public bool AvisoErroCancelamento { get; set; }
        public string UltimoErroCancelamento { get; set; }
        public string GUIDTorveDor { get => gUIDTorveDor; set => gUIDTorveDor = value; }
        public string Cadastro { get => cadastro; set => cadastro = value; }

        public string GeradoEm
        {
            // The slashes and colons in a custom format string are replaced by the current
            // culture's date and time separators. HH gives a 24-hour clock, and day and month are
            // padded to two digits.
            get { return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); }
        }

        public string GeradoPor
        {
            // GeradoPor returns the same cadastro field that Cadastro exposes, so assigning
            // Cadastro also changes GeradoPor.
            get { return cadastro; }
        }

        /// <summary>
        /// The checks run in priority order, and the first match wins. A pending cancellation or a
        /// stopped submission hides every other state, including errors. "pendente" treats a null
        /// Cancelado as not cancelled, so an unsent row with no error and Cancelado null is
        /// reported as "pendente".
        /// </summary>
        public string Status
        {
            get
            {
                // Worked cases: enviada=true, comErro=true gives "com erro". enviada=false,
                // comErro=false, cancelado=true skips "pendente" and gives "cancelada".
                // enviada=true, comErro=false, cancelado=null falls through to "enviada". When
                // Cancelar and ParadaEnvio are both true, the result is "cancelamento pendente".
                if (Cancelar)
                {
                    return "cancelamento pendente";
                }
                else if (ParadaEnvio)
                {
                    return "envio parado";
                }
                else if (!enviada && !comErro && (!cancelado.HasValue || !cancelado.Value))
                {
                    return "pendente";
                }
                else if (comErro)
                {
                    return "com erro";
                }
                else if (cancelado.HasValue && cancelado.Value)
                {
                    return "cancelada";
                }
                else
                {
                    return "enviada";
                }
            }
        }
        public bool PossuiItemSVA { get; set; }
        public decimal ValorSVA { get; set; }

        /// <summary>
        /// Here the note total is a string. NFModelo62Consulta.TotalNF carries it as a decimal.
        /// </summary>
        public string TotalNF { get => totalnf; set => totalnf = value; }
        public string TotalProdutos_Str
        {
            // Totais must be assigned before this is read, because a null Totais throws
            // NullReferenceException. The pt-BR currency format turns 1234.5 into a value shown as
            // R$ 1.234,50, with a dot for thousands and a comma before two decimals.
            get { return Totais.Total_Prod_Serv.ToString("C", new System.Globalization.CultureInfo("pt-BR")); }
        }
        public string CFOP { get; set; }
        public string RazaoSocialDestinatario { get => razaosocialdestinatario; set => razaosocialdestinatario = value; }
        public string Observacao { get => observacao; set => observacao = value; }
        public int IndPrePago { get => indPrePago; set => indPrePago = value; }
        public string InfoAdFisco { get => infoAdFisco; set => infoAdFisco = value; }
        public string InfoAdAnatel { get => infoAdAnatel; set => infoAdAnatel = value; }
        public int? CompraGov_TipoEnte { get => compraGov_TipoEnte; set => compraGov_TipoEnte = value; }
        public decimal? CompraGov_pRedutor { get => compraGov_pRedutor; set => compraGov_pRedutor = value; }
        public Guid GUIDImportacao { get; set; }

        public int? SPEDID { get; set; }

        public int? SintegraID { get; set; }

        public int? DICIID { get; set; }
        public long PessoaID { get => pessoaID; set => pessoaID = value; }
        public string CNPJCPF { get => cnpjCpf; set => cnpjCpf = value; }
        public string Municipio { get => municipio; set => municipio = value; }
        public string UF { get => uf; set => uf = value; }
        public string TipoEmpresa { get => tipoEmpresa; set => tipoEmpresa = value; }

        public string DataEmissaoStr
        {
            // The result depends only on dataEmissao. The "/" separator comes from the current
            // culture, just as it does in GeradoEm.
            get { return dataEmissao.ToString("dd/MM/yyyy"); }
        }

        public string TipoAmbiente_Str
        {
            get
            {
                // Only the value 2 maps to "Homologação". Every other value, including an unset 0,
                // is labelled "Produção".
                if (tipoAmbiente == 2)
                {
                    return "Homologação";
                }
                else
                {
                    return "Produção";
                }
            }
        }

        #region Objetos

        /// <summary>
        /// These are declared virtual so a subclass or proxy can override them. None is created by
        /// the constructor, so code that walks Itens, Erros or the tax lists must handle null.
        /// </summary>
        public virtual NFModelo62_Destinatario Destinatario { get; set; }
        public virtual NFModelo62_Emitente Emitente { get; set; }
        public virtual List<NFModelo62_Itens> Itens { get; set; }
        public virtual NFModelo62_Totais Totais { get; set; }
        public virtual NFModelo62_Totais_IBSCBS Totais_IBSCBS { get; set; }
        public virtual NFModelo62_Faturamento Faturamento { get; set; }
        public virtual NFModelo62_Substituicao Substituicao { get; set; }
        public virtual NFModelo62_Envio Envio { get; set; }
        public virtual List<NFModelo62_Erros> Erros { get; set; }
        public virtual List<NFModelo62_Itens_ICMS> Itens_ICMs { get; set; }
        public virtual List<NFModelo62_itens_PIS_COFINS> Itens_PIS_COFINS { get; set; }
        #endregion
    }

    /// <summary>
    /// The primary constructor takes no parameters. The class carries only auto-properties for a
    /// listing, with no derived properties and no child objects.
    /// </summary>
    public class NFModelo62Consulta()
    {
        public long NotaFiscalID { get; set; }
        public string IDIntegracao { get; set; }
        /// <summary>
        /// Unlike NFModelo62.GUID, which is Guid?, this GUID is a string.
        /// </summary>
        public string GUID { get; set; }
        public int EmpresaID { get; set; }
        public int Modelo { get; set; }
        public int Serie { get; set; }
        public int NumeroNF { get; set; }
        public DateTime DataEmissao { get; set; }
        public bool Enviada { get; set; }
        public bool ComErro { get; set; }
        public bool Cancelada { get; set; }
        public string MotivoCancelamento { get; set; }
        public decimal TotalNF { get; set; }
        /// <summary>
        /// Chave, StatusProtocolo and MotivoProtocolo share their names with properties of
        /// NFModelo62_Envio. They are flattened onto the row here.
        /// </summary>
        public string Chave { get; set; }
        public int StatusProtocolo { get; set; }
        public string MotivoProtocolo { get; set; }
        /// <summary>
        /// Errors arrive as one string rather than as the List&lt;NFModelo62_Erros&gt; used by
        /// NFModelo62.
        /// </summary>
        public string ListaErros { get; set; }


    }
}

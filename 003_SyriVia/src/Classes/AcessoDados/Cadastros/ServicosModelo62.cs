/*
 * Holds one service registration record with identity, company, classification and category ids,
 * PIS/COFINS and retention rates, approximate tax rates, connectivity codes and audit data, mostly
 * as mutable properties with no validation. Read-only properties build display text from these
 * values: currency for the suggested value, two-decimal en-US percentages for PIS and COFINS, and
 * fixed labels for subscriber, usage and unit codes. Classification and category texts are plain
 * settable strings, not derived from their ids, so whoever fills the object must set both the id
 * and its text. Derived properties recompute from the current fields on every read.
 */
using System;

namespace SyriVia.Classes.AcessoDados.Cadastros
{
    public class ServicosModelo62
    {
        //Cadastro
        private long servicoID;
        public long ServicoID
        {
            get { return this.servicoID; }
            set { this.servicoID = value; }
        }
        /// <summary>
        /// Non-nullable, so an unassigned instance reports Guid.Empty rather than null.
        /// </summary>
        private Guid guid;
        public Guid GUID
        {
            get { return guid; }
            set { this.guid = value; }
        }
        private int empresaID;
        public int EmpresaID
        {
            get { return this.empresaID; }
            set { this.empresaID = value; }
        }
        /// <summary>
        /// Plain string with no formatting or check here; null until assigned.
        /// </summary>
        public string CNPJCobrTerc { get; set; }
        private string codigo;
        public string Codigo
        {
            get { return this.codigo; }
            set { this.codigo = value; }
        }
        public string CodigoClassificacao { get; set; }
        private string descricao;
        public string Descricao
        {
            get { return this.descricao; }
            set { this.descricao = value; }
        }
        /// <summary>
        /// Integer unit code translated by UnidadeStr; only 1 to 4 have labels.
        /// </summary>
        private int unidade;
        public int Unidade
        {
            get { return this.unidade; }
            set { this.unidade = value; }
        }
        private decimal valorSugerido;
        public decimal ValorSugerido
        {
            get { return this.valorSugerido; }
            set { this.valorSugerido = value; }
        }
        private int tipoAssinante;
        public int TipoAssinante
        {
            get { return this.tipoAssinante; }
            set { this.tipoAssinante = value; }
        }
        private int tipoUtilizacao;
        public int TipoUtilizacao
        {
            get { return this.tipoUtilizacao; }
            set { this.tipoUtilizacao = value; }
        }
        private bool prePago;
        public bool PrePago
        {
            get { return this.prePago; }
            set { this.prePago = value; }
        }
        private bool servicoTelecom;
        public bool ServicoTelecom
        {
            get { return this.servicoTelecom; }
            set { this.servicoTelecom = value; }
        }
        private int classificacaoID;
        public int ClassificacaoID
        {
            get { return this.classificacaoID; }
            set { this.classificacaoID = value; }
        }
        /// <summary>
        /// Category id as a long; 0 until assigned, and nothing here confirms it refers to an
        /// existing category.
        /// </summary>
        private long categoriaICMSModelo62ID;
        public long CategoriaICMSModelo62ID
        {
            get { return this.categoriaICMSModelo62ID; }
            set { this.categoriaICMSModelo62ID = value; }
        }
        /// <summary>
        /// Nullable id, so null marks that no CBS/IBS category was assigned, which is distinct from
        /// 0.
        /// </summary>
        private long? categoriaCBSIBSID;
        public long? CategoriaCBSIBSID
        {
            get { return this.categoriaCBSIBSID; }
            set { this.categoriaCBSIBSID = value; }
        }
        private decimal aliquotaPISPASEP;
        public decimal AliquotaPISPASEP
        {
            get { return this.aliquotaPISPASEP; }
            set { this.aliquotaPISPASEP = value; }
        }
        private decimal aliquotaCOFINS;
        public decimal AliquotaCOFINS
        {
            get { return this.aliquotaCOFINS; }
            set { this.aliquotaCOFINS = value; }
        }
        /// <summary>
        /// Retention flag and its four rates are independent auto-properties; nothing here zeroes
        /// the rates when the flag is false.
        /// </summary>
        public bool PermiteRetencaoFederal { get; set; }
        public decimal AliquotaPISRetTrib { get; set; }
        public decimal AliquotaCOFINSRetTrib { get; set; }
        public decimal AliquotaCSLLRetTrib { get; set; }
        public decimal AliquotaIRRFRetTrib { get; set; }
        /// <summary>
        /// These connectivity codes are stored as plain ints with no label properties in this
        /// class.
        /// </summary>
        public int TipoBanda { get; set; }
        public int QtdeBanda { get; set; }
        public int TipoProduto { get; set; }
        public int MeioAcesso { get; set; }
        public int TipoAtendimento { get; set; }
        public int TipoTecnologia { get; set; }
        /// <summary>
        /// Approximate tax rates and their source text have no formatting helpers here, unlike PIS
        /// and COFINS.
        /// </summary>
        public decimal AliquotaAproximadaFederal { get; set; }
        public decimal AliquotaAproximadaEstadual { get; set; }
        public decimal AliquotaAproximadaMunicipal { get; set; }
        public string FonteTributosAproximados { get; set; }
        private bool ativo;
        public bool Ativo
        {
            get { return this.ativo; }
            set { this.ativo = value; }
        }
        private int cadastroID;
        public int CadastroID
        {
            get { return this.cadastroID; }
            set { this.cadastroID = value; }
        }
        private DateTime dataCadastro;
        public DateTime DataCadastro
        {
            get { return dataCadastro; }
            set { this.dataCadastro = value; }
        }
        private string cadastro;
        public string Cadastro
        {
            get { return this.cadastro; }
            set { this.cadastro = value; }
        }
        /// <summary>
        /// Formats with the current culture's separators since no culture is given; an unassigned
        /// DataCadastro prints as year 1 at midnight.
        /// </summary>
        public string GeradoEm
        {
            get { return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); }
        }
        /// <summary>
        /// Read-only view of Cadastro; assigning Cadastro is the only way to change it.
        /// </summary>
        public string GeradoPor
        {
            get { return this.cadastro; }
        }

        //Extra
        public string ValorSugeridoStr => valorSugerido.ToString("C", new System.Globalization.CultureInfo("pt-BR"));
        /// <summary>
        /// Same code-to-label mapping as the other service class: 1 to 6 are named, anything else
        /// is "Não possui".
        /// </summary>
        public string TipoAssinanteStr
        {
            get
            {
                string res = "";

                switch (this.tipoAssinante)
                {
                    case 1:
                        {
                            res = "Comercial/Industrial";
                            break;
                        }
                    case 2:
                        {
                            res = "Poder Público";
                            break;
                        }
                    case 3:
                        {
                            res = "Residencial/Pessoa Física";
                            break;
                        }
                    case 4:
                        {
                            res = "Público";
                            break;
                        }
                    case 5:
                        {
                            res = "Semi-Público";
                            break;
                        }
                    case 6:
                        {
                            res = "Outros";
                            break;
                        }
                    default:
                        {
                            res = "Não possui";
                            break;
                        }
                }
                return res;
            }
        }
        /// <summary>
        /// Usage labels 1 to 6, with "Não possui" for 0 and every value outside that range.
        /// </summary>
        public string TipoUtilizacaoStr
        {
            get
            {
                string res = "";

                switch (this.tipoUtilizacao)
                {
                    case 1:
                        {
                            res = "Telefonia";
                            break;
                        }
                    case 2:
                        {
                            res = "Comunicação de Dados";
                            break;
                        }
                    case 3:
                        {
                            res = "TV por Assinatura";
                            break;
                        }
                    case 4:
                        {
                            res = "Provimento de acesso à Internet";
                            break;
                        }
                    case 5:
                        {
                            res = "Multimídia";
                            break;
                        }
                    case 6:
                        {
                            res = "Outros";
                            break;
                        }
                    default:
                        {
                            res = "Não possui";
                            break;
                        }
                }
                return res;
            }
        }
        /// <summary>
        /// Stored text, not computed from ClassificacaoID; it holds whatever was last assigned.
        /// </summary>
        private string classificaoStr;
        public string ClassificaoStr
        {
            get { return this.classificaoStr; }
            set { this.classificaoStr = value; }
        }
        /// <summary>
        /// Stored text independent of CategoriaICMSModelo62ID; changing the id does not update it.
        /// </summary>
        private string categoriaicmsStr;
        public string CategoriaICMSStr
        {
            get { return this.categoriaicmsStr; }
            set { this.categoriaicmsStr = value; }
        }
        public string CategoriaCBSIBSStr { get; set; }
        /// <summary>
        /// Initialized to 1, so a new instance reports 1 rather than the int default 0.
        /// </summary>
        public int TipoCadastro { get; set; } = 1;
        /// <summary>
        /// Unlike the other label properties, this switch has no default branch, so a Unidade of 0,
        /// 5 or a negative value returns an empty string.
        /// </summary>
        public string UnidadeStr
        {
            get 
            {
                string res = "";
                switch (Unidade)
                {
                    case 1:
                        {
                            res = "MINUTO";break;
                        }
                    case 2:
                        {
                            res = "MB"; break;
                        }
                    case 3:
                        {
                            res = "GB"; break;
                        }
                    case 4:
                        {
                            res = "UN"; break;
                        }
                }
                return res;
            }
        }
        /// <summary>
        /// Two decimals with a period plus "%", so 1.65m becomes "1.65%"; a new en-US culture is
        /// built on each read.
        /// </summary>
        public string AliquotaPISPASEPStr => aliquotaPISPASEP.ToString("F", new System.Globalization.CultureInfo("en-US")) + "%";
        public string AliquotaCOFINSStr => aliquotaCOFINS.ToString("F", new System.Globalization.CultureInfo("en-US")) + "%";
    }
}

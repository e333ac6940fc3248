/*
 * Holds one service registration record as mutable fields for identity, company, tax rates,
 * subscriber and usage codes, SICI/DICI grouping codes and audit data, and turns those fields into
 * display text through read-only properties. Every setter stores its value without any check, so
 * any integer or string can reach the formatting properties. Every switch-based property ends in a
 * default text for codes it does not list, including the 0 a new instance starts with. Rates
 * render as two-decimal en-US numbers with a "%" suffix, the suggested value as pt-BR currency,
 * and the creation timestamp as a day-first string. No member depends on call order, because each
 * derived property reads the current field values every time it is accessed.
 */
using System;

namespace SyriVia.Classes.AcessoDados.Cadastros
{
    public class ServicosModelo2122
    {
        //Cadastro
        private long servicoID;
        /// <summary>
        /// Record key as a 64-bit integer; a freshly constructed instance reports 0 until something
        /// assigns it.
        /// </summary>
        public long ServicoID
        {
            get { return this.servicoID; }
            set { this.servicoID = value; }
        }
        /// <summary>
        /// Nullable, so a new instance holds null here rather than Guid.Empty; code reading GUID
        /// must handle the missing case.
        /// </summary>
        private Guid? guid;
        public Guid? GUID
        {
            get { return this.guid; }
            set { this.guid = value; }
        }
        /// <summary>
        /// Company owning the record; a plain int with no range check, defaulting to 0.
        /// </summary>
        private int empresaID;
        public int EmpresaID
        {
            get { return this.empresaID; }
            set { this.empresaID = value; }
        }
        /// <summary>
        /// Stored code only. ModeloStr below does not read this field; it maps
        /// IncideBaseCalculoOrServIsento instead, so changing Modelo has no effect on that text.
        /// </summary>
        private int modelo;
        public int Modelo
        {
            get { return this.modelo; }
            set { this.modelo = value; }
        }
        /// <summary>
        /// Code read by TipoAssinanteStr: 1 to 6 have texts, and anything else, including the
        /// default 0, shows "Não possui".
        /// </summary>
        private int tipoAssinante;
        public int TipoAssinante
        {
            get { return this.tipoAssinante; }
            set { this.tipoAssinante = value; }
        }
        /// <summary>
        /// Code read by TipoUtilizacaoStr: values 1 to 6 are named, and every other value falls to
        /// "Não possui".
        /// </summary>
        private int tipoUtilizacao;
        public int TipoUtilizacao
        {
            get { return this.tipoUtilizacao; }
            set { this.tipoUtilizacao = value; }
        }
        /// <summary>
        /// Free-text code; it is null until assigned, and nothing in this class trims it or checks
        /// its length.
        /// </summary>
        private string codigo;
        public string Codigo
        {
            get { return this.codigo; }
            set { this.codigo = value; }
        }
        private string descricao;
        public string Descricao
        {
            get { return this.descricao; }
            set { this.descricao = value; }
        }
        /// <summary>
        /// Kept as text in this class, with no mapping property; the service class in the next file
        /// stores its unit as an int code instead.
        /// </summary>
        private string unidade;
        public string Unidade
        {
            get { return this.unidade; }
            set { this.unidade = value; }
        }
        /// <summary>
        /// Shown through ValorSugeridoStr as pt-BR currency; the raw decimal keeps full precision,
        /// and only the display string is rounded.
        /// </summary>
        private decimal valorSugerido;
        public decimal ValorSugerido
        {
            get { return this.valorSugerido; }
            set { this.valorSugerido = value; }
        }
        /// <summary>
        /// Selector read by ModeloStr: 1, 2 and 3 each have their own text, and any other value,
        /// including the default 0, reads as an exempt service.
        /// </summary>
        private int incideBaseCalculoOrServIsento;
        public int IncideBaseCalculoOrServIsento
        {
            get { return this.incideBaseCalculoOrServIsento; }
            set { this.incideBaseCalculoOrServIsento = value; }
        }
        /// <summary>
        /// Reduction kept as the percentage number itself, not a fraction: 20m displays through
        /// ReducaoBC_Str as "20.00%". Nothing here converts it before use.
        /// </summary>
        private decimal reducaoBC;
        public decimal ReducaoBC
        {
            get { return this.reducaoBC; }
            set { this.reducaoBC = value; }
        }
        /// <summary>
        /// ICMS rate as a percentage number, displayed by AliquotaICMS_Str; the stored value is not
        /// rounded, only its text form.
        /// </summary>
        private decimal aliquotaICMS;
        public decimal AliquotaICMS
        {
            get { return this.aliquotaICMS; }
            set { this.aliquotaICMS = value; }
        }

        /// <summary>
        /// GetCultureInfo returns a cached, read-only en-US culture, and the "F" format gives two
        /// decimals with a period, so 18m becomes "18.00%" and 3.5m becomes "3.50%", whatever the
        /// thread culture is.
        /// </summary>
        public string AliquotaICMS_Str => aliquotaICMS.ToString("F", System.Globalization.CultureInfo.GetCultureInfo("en-US")) + "%";
        /// <summary>
        /// Integer classification code. Its readable text is not derived here; it lives in
        /// ClassificacaoModelo2122_Desc, which must be assigned separately.
        /// </summary>
        private int classificacaoModelo2122;
        public int ClassificacaoModelo2122
        {
            get { return this.classificacaoModelo2122; }
            set { this.classificacaoModelo2122 = value; }
        }
        /// <summary>
        /// Approximate federal tax rate as a percentage number; AliqValorAproxTribFederaisStr
        /// renders it, for example 4.2m as "4.20%".
        /// </summary>
        private decimal aliqValorAproxTribFederais;
        public decimal AliqValorAproxTribFederais
        {
            get { return this.aliqValorAproxTribFederais; }
            set { this.aliqValorAproxTribFederais = value; }
        }
        /// <summary>
        /// Approximate state tax rate, formatted by AliqValorAproxTribEstaduaisStr with the same
        /// two-decimal en-US rule.
        /// </summary>
        private decimal aliqValorAproxTribEstaduais;
        public decimal AliqValorAproxTribEstaduais
        {
            get { return this.aliqValorAproxTribEstaduais; }
            set { this.aliqValorAproxTribEstaduais = value; }
        }
        /// <summary>
        /// Approximate municipal tax rate, formatted by AliqValorAproxTribMunicipaisStr with the
        /// same rule.
        /// </summary>
        private decimal aliqValorAproxTribMunicipais;
        public decimal AliqValorAproxTribMunicipais
        {
            get { return this.aliqValorAproxTribMunicipais; }
            set { this.aliqValorAproxTribMunicipais = value; }
        }
        /// <summary>
        /// Unit code read by GrupoSiciBandaStr: 1 is Kbps, 2 is Mbps, and anything else reads as
        /// having no SICI/DICI.
        /// </summary>
        private int grupoSiciBanda;
        public int GrupoSiciBanda
        {
            get { return this.grupoSiciBanda; }
            set { this.grupoSiciBanda = value; }
        }
        /// <summary>
        /// Technology code read by GrupoSiciTecnologiaStr, whose named cases start at 2, so a value
        /// of 1 gets the same fallback text as 0.
        /// </summary>
        private int grupoSiciTecnologia;
        public int GrupoSiciTecnologia
        {
            get { return this.grupoSiciTecnologia; }
            set { this.grupoSiciTecnologia = value; }
        }
        /// <summary>
        /// Plain integer with no formatting property in this class; it is shown or used exactly as
        /// stored.
        /// </summary>
        private int qtdeSiciBanda;
        public int QtdeSiciBanda
        {
            get { return this.qtdeSiciBanda; }
            set { this.qtdeSiciBanda = value; }
        }
        /// <summary>
        /// Boolean flag despite its numeric-looking name; QtdeSiciBandaDedicadaStr shows it as
        /// "Sim" or "Não".
        /// </summary>
        private bool qtdeSiciBandaDedicada;
        public bool QtdeSiciBandaDedicada
        {
            get { return this.qtdeSiciBandaDedicada; }
            set { this.qtdeSiciBandaDedicada = value; }
        }
        /// <summary>
        /// Contract number as free text, null until assigned.
        /// </summary>
        private string numeroContrato;
        public string NumeroContrato
        {
            get { return this.numeroContrato; }
            set { this.numeroContrato = value; }
        }
        /// <summary>
        /// Billed quantity; QtdeFaturadaStr prints it with en-US two-decimal formatting and no
        /// percent sign, so 1.5m becomes "1.50".
        /// </summary>
        private decimal qtdeFaturada;
        public decimal QtdeFaturada
        {
            get { return this.qtdeFaturada; }
            set { this.qtdeFaturada = value; }
        }
        /// <summary>
        /// Applied tariff, stored as given; no display property formats it here.
        /// </summary>
        private decimal tarifaAplicada;
        public decimal TarifaAplicada
        {
            get { return this.tarifaAplicada; }
            set { this.tarifaAplicada = value; }
        }
        /// <summary>
        /// PIS/PASEP rate as a percentage number, shown by AliquotaPISPASEP_Str, for example 0.65m
        /// as "0.65%".
        /// </summary>
        private decimal aliquotaPISPASEP;
        public decimal AliquotaPISPASEP
        {
            get { return this.aliquotaPISPASEP; }
            set { this.aliquotaPISPASEP = value; }
        }
        /// <summary>
        /// COFINS rate as a percentage number, shown by AliquotaCOFINS_Str with the same
        /// two-decimal en-US rule.
        /// </summary>
        private decimal aliquotaCOFINS;
        public decimal AliquotaCOFINS
        {
            get { return this.aliquotaCOFINS; }
            set { this.aliquotaCOFINS = value; }
        }
        /// <summary>
        /// Two-character code compared by exact string match in TipoIsencaoStr, so "1" or " 01"
        /// does not match "01", and null falls to the default text.
        /// </summary>
        private string tipoIsencao;
        public string TipoIsencao
        {
            get { return this.tipoIsencao; }
            set { this.tipoIsencao = value; }
        }
        /// <summary>
        /// Free-text indicator with no mapping or validation in this class.
        /// </summary>
        private string indicadorDescontoJudicial;
        public string IndicadorDescontoJudicial
        {
            get { return this.indicadorDescontoJudicial; }
            set { this.indicadorDescontoJudicial = value; }
        }
        /// <summary>
        /// Tax situation code kept as a string, so leading zeros are preserved as entered.
        /// </summary>
        private string cST;
        public string CST
        {
            get { return this.cST; }
            set { this.cST = value; }
        }
        /// <summary>
        /// Product code for TipoProduto texts 1 to 4; other values read as having no SICI/DICI.
        /// </summary>
        private int grupoDiciTipoProduto;
        public int GrupoDiciTipoProduto
        {
            get { return this.grupoDiciTipoProduto; }
            set { this.grupoDiciTipoProduto = value; }
        }
        /// <summary>
        /// Access-medium code mapped 1 to 5 by GrupoDiciMeioAcessoStr.
        /// </summary>
        private int grupoDiciMeioAcesso;
        public int GrupoDiciMeioAcesso
        {
            get { return this.grupoDiciMeioAcesso; }
            set { this.grupoDiciMeioAcesso = value; }
        }
        /// <summary>
        /// Service-area code: 1 is urban, 2 is rural, anything else has no SICI/DICI.
        /// </summary>
        private int grupoDiciTipoAtendimento;
        public int GrupoDiciTipoAtendimento
        {
            get { return this.grupoDiciTipoAtendimento; }
            set { this.grupoDiciTipoAtendimento = value; }
        }
        /// <summary>
        /// Technology code mapped 1 to 34 by GrupoDiciTipoTecnologiaStr; this numbering differs
        /// from GrupoSiciTecnologia's, so the two codes cannot be swapped.
        /// </summary>
        private int grupoDiciTipoTecnologia;
        public int GrupoDiciTipoTecnologia
        {
            get { return this.grupoDiciTipoTecnologia; }
            set { this.grupoDiciTipoTecnologia = value; }
        }
        /// <summary>
        /// Active flag; false by default for a new instance.
        /// </summary>
        private bool ativo;
        public bool Ativo
        {
            get { return this.ativo; }
            set { this.ativo = value; }
        }
        /// <summary>
        /// Backing value for both Cadastro and the read-only GeradoPor, so setting one changes what
        /// the other returns.
        /// </summary>
        private string cadastro;
        public string Cadastro
        {
            get { return this.cadastro; }
            set { this.cadastro = value; }
        }
        private int cadastroID;
        public int CadastroID
        {
            get { return this.cadastroID; }
            set { this.cadastroID = value; }
        }
        /// <summary>
        /// Creation timestamp; when never assigned it stays DateTime.MinValue, and GeradoEm prints
        /// it as year 1 at midnight rather than an empty string.
        /// </summary>
        private DateTime dataCadastro;
        public DateTime DataCadastro
        {
            get { return dataCadastro; }
            set { this.dataCadastro = value; }
        }
        /// <summary>
        /// No culture is passed, so the "/" and ":" in the format take the current culture's date
        /// and time separators; HH gives a 24-hour clock.
        /// </summary>
        public string GeradoEm
        {
            get { return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); }
        }
        /// <summary>
        /// Read-only mirror of Cadastro with no separate storage; there is no setter, so assign
        /// Cadastro to change it.
        /// </summary>
        public string GeradoPor
        {
            get { return this.cadastro; }
        }
        /// <summary>
        /// Description stored independently of ClassificacaoModelo2122; updating the code does not
        /// refresh this text.
        /// </summary>
        private string classificacaoModelo2122_Desc;
        public string ClassificacaoModelo2122_Desc
        {
            get { return this.classificacaoModelo2122_Desc; }
            set { this.classificacaoModelo2122_Desc = value; }
        }

        //Extra
        public string QtdeFaturadaStr => qtdeFaturada.ToString("F", new System.Globalization.CultureInfo("en-US"));
        /// <summary>
        /// pt-BR currency format: the "R$" symbol, a period for thousands and a comma for decimals
        /// with two digits, so 1234.5m shows as "R$ 1.234,50".
        /// </summary>
        public string ValorSugeridoStr => valorSugerido.ToString("C", new System.Globalization.CultureInfo("pt-BR"));
        /// <summary>
        /// Maps the subscriber code to a fixed label on each read; the default branch covers 0 and
        /// any negative or out-of-range value.
        /// </summary>
        public string TipoAssinanteStr
        {
            get
            {
                // This initial value is always overwritten, because every branch of the switch
                // below, including the default, assigns res.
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
        /// Same shape as TipoAssinanteStr but for usage codes; for example 4 yields "Provimento de
        /// acesso à Internet" and 7 yields "Não possui".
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
        /// Switches on IncideBaseCalculoOrServIsento through its property, not on Modelo: 1 gives
        /// the plain base text, 3 the reduced-base text, and 0 or 4 the exempt text.
        /// </summary>
        public string ModeloStr
        {
            get
            {
                string res = "";
                switch (this.IncideBaseCalculoOrServIsento)
                {
                    case 1:
                        {
                            res = "Incide Base Cálculo";
                            break;
                        }
                    case 2:
                        {
                            res = "Base Cálculo Zerada, Serviço Isento Zerada e Valor Total em Outros Valores";
                            break;
                        }
                    case 3:
                        {
                            res = "Incide Base Cálculo com Redução de BC";
                            break;
                        }
                    default:
                        {
                            res = "Serviço Isento de Imposto";
                            break;
                        }
                }
                return res;
            }
        }
        /// <summary>
        /// Creates a new en-US culture on each read, then formats with two decimals and appends
        /// "%", so 33.333m becomes "33.33%".
        /// </summary>
        public string ReducaoBC_Str => reducaoBC.ToString("F", new System.Globalization.CultureInfo("en-US")) + "%";
        public string AliquotaPISPASEP_Str => aliquotaPISPASEP.ToString("F", new System.Globalization.CultureInfo("en-US")) + "%";
        public string AliquotaCOFINS_Str => aliquotaCOFINS.ToString("F", new System.Globalization.CultureInfo("en-US")) + "%";
        /// <summary>
        /// Exact, case-sensitive string switch over two-digit codes "01" to "07" plus "99"; null,
        /// empty or unpadded codes such as "1" return the no-exemption text.
        /// </summary>
        public string TipoIsencaoStr
        {
            get
            {
                string res = "";
                switch (this.tipoIsencao)
                {
                    case "01":
                        {
                            res = "Programa Governo Eletrônico - Serviço de Atendimento ao Cidadão - GESAC (Convênio ICMS 141/07)";
                            break;
                        }
                    case "02":
                        {
                            res = "Programa Internet Popular (Convênio ICMS 38/09)";
                            break;
                        }
                    case "03":
                        {
                            res = "Programa Internet destinado à escolas públicas federais, estaduais, distritais e municipais (Convênio ICMS 47/08)";
                            break;
                        }
                    case "04":
                        {
                            res = "Programa Acesso Individual Classe Especial - AICE (Convênio ICMS 16/12)";
                            break;
                        }
                    case "05":
                        {
                            res = "Prestação de Serviço de Televisão por Assinatura (Convênio ICMS 57/99)";
                            break;
                        }
                    case "06":
                        {
                            res = "Prestação de serviço de monitoramento e rastreamento de veículo e carga (Convênio ICMS 139/06)";
                            break;
                        }
                    case "07":
                        {
                            res = "Prestação de serviço de provimento de acesso à internet (Convênio 78/01)";
                            break;
                        }
                    case "99":
                        {
                            res = "Outras";
                            break;
                        }
                    default:
                        {
                            res = "Não Possui Isenção/Redução de Base de Cálculo";
                            break;
                        }
                }
                return res;
            }
        }

        /// <summary>
        /// Same two-decimal en-US percent rendering as the other rate strings, building a new
        /// culture instance per call.
        /// </summary>
        public string AliqValorAproxTribFederaisStr => aliqValorAproxTribFederais.ToString("F", new System.Globalization.CultureInfo("en-US")) + "%";
        public string AliqValorAproxTribEstaduaisStr => aliqValorAproxTribEstaduais.ToString("F", new System.Globalization.CultureInfo("en-US")) + "%";
        public string AliqValorAproxTribMunicipaisStr => aliqValorAproxTribMunicipais.ToString("F", new System.Globalization.CultureInfo("en-US")) + "%";
        /// <summary>
        /// Only 1 and 2 are named; the fallback text here is "Sem SICI/DICI".
        /// </summary>
        public string GrupoSiciBandaStr
        {
            get
            {
                string res = "";
                switch (this.grupoSiciBanda)
                {
                    case 1:
                        {
                            res = "Kbps - KB";
                            break;
                        }
                    case 2:
                        {
                            res = "Mbps - MB";
                            break;
                        }
                    default:
                        {
                            res = "Sem SICI/DICI";
                            break;
                        }
                }
                return res;
            }
        }
        /// <summary>
        /// Returns "Não" for false and "Sim" otherwise; a bool has no other state to handle.
        /// </summary>
        public string QtdeSiciBandaDedicadaStr
        {
            get
            {
                if (!this.qtdeSiciBandaDedicada)
                {
                    return "Não";
                }
                return "Sim";
            }
        }
        /// <summary>
        /// Named cases run from 2 to 16; the fallback text here is written "Sem DICI/SICI", so
        /// callers matching on these outputs need the exact string for each property.
        /// </summary>
        public string GrupoSiciTecnologiaStr
        {
            get
            {
                string res = "";
                switch (this.grupoSiciTecnologia)
                {
                    case 2:
                        {
                            res = "xDSL";
                            break;
                        }
                    case 3:
                        {
                            res = "Cable Modem";
                            break;
                        }
                    case 4:
                        {
                            res = "Spread Spectrum";
                            break;
                        }
                    case 5:
                        {
                            res = "FWA";
                            break;
                        }
                    case 6:
                        {
                            res = "MMDS";
                            break;
                        }
                    case 7:
                        {
                            res = "DTH";
                            break;
                        }
                    case 8:
                        {
                            res = "SATELITE";
                            break;
                        }
                    case 9:
                        {
                            res = "FIBRA";
                            break;
                        }
                    case 10:
                        {
                            res = "PLC";
                            break;
                        }
                    case 11:
                        {
                            res = "HFC";
                            break;
                        }
                    case 12:
                        {
                            res = "WIMAX";
                            break;
                        }
                    case 13:
                        {
                            res = "LTE";
                            break;
                        }
                    case 14:
                        {
                            res = "ETHERNET";
                            break;
                        }
                    case 15:
                        {
                            res = "FR";
                            break;
                        }
                    case 16:
                        {
                            res = "ATM";
                            break;
                        }
                    default:
                        {
                            res = "Sem DICI/SICI";
                            break;
                        }
                }
                return res;
            }
        }
        /// <summary>
        /// Labels for cases 1 to 4 are lower-case; any other code, including the default 0, reads
        /// "Sem SICI/DICI".
        /// </summary>
        public string GrupoDiciTipoProdutoStr
        {
            get
            {
                string res = "";
                switch (this.grupoDiciTipoProduto)
                {
                    case 1:
                        {
                            res = "internet";
                            break;
                        }
                    case 2:
                        {
                            res = "linha dedicada";
                            break;
                        }
                    case 3:
                        {
                            res = "m2m";
                            break;
                        }
                    case 4:
                        {
                            res = "outros";
                            break;
                        }
                    default:
                        {
                            res = "Sem SICI/DICI";
                            break;
                        }
                }
                return res;
            }
        }
        /// <summary>
        /// Access-medium labels for 1 to 5, with the same fallback as the product type.
        /// </summary>
        public string GrupoDiciMeioAcessoStr
        {
            get
            {
                string res = "";
                switch (this.grupoDiciMeioAcesso)
                {
                    case 1:
                        {
                            res = "cabo coaxial";
                            break;
                        }
                    case 2:
                        {
                            res = "cabo metalico";
                            break;
                        }
                    case 3:
                        {
                            res = "satelite";
                            break;
                        }
                    case 4:
                        {
                            res = "radio";
                            break;
                        }
                    case 5:
                        {
                            res = "fibra";
                            break;
                        }
                    default:
                        {
                            res = "Sem SICI/DICI";
                            break;
                        }
                }
                return res;
            }
        }
        /// <summary>
        /// Two named codes; 0 and every value other than 1 or 2 give the fallback.
        /// </summary>
        public string GrupoDiciTipoAtendimentoStr
        {
            get
            {
                string res = "";
                switch (this.grupoDiciTipoAtendimento)
                {
                    case 1:
                        {
                            res = "Urbano";
                            break;
                        }
                    case 2:
                        {
                            res = "Rural";
                            break;
                        }
                    default:
                        {
                            res = "Sem SICI/DICI";
                            break;
                        }
                }
                return res;
            }
        }
        /// <summary>
        /// Longest mapping: 34 contiguous codes, 1 to 34, each with one label, for example 24 gives
        /// "LTE" and 26 gives "NR"; 0 or 35 returns "Sem DICI/SICI".
        /// </summary>
        public string GrupoDiciTipoTecnologiaStr
        {
            get
            {
                string res = "";
                switch (this.grupoDiciTipoTecnologia)
                {
                    case 1:
                        {
                            res = "ADSL1";
                            break;
                        }
                    case 2:
                        {
                            res = "ADSL2";
                            break;
                        }
                    case 3:
                        {
                            res = "AMPS";
                            break;
                        }
                    case 4:
                        {
                            res = "ATM";
                            break;
                        }
                    case 5:
                        {
                            res = "Cable Modem";
                            break;
                        }
                    case 6:
                        {
                            res = "CDMA IS 95";
                            break;
                        }
                    case 7:
                        {
                            res = "CDMA2000";
                            break;
                        }
                    case 8:
                        {
                            res = "DTH";
                            break;
                        }
                    case 9:
                        {
                            res = "EDGE";
                            break;
                        }
                    case 10:
                        {
                            res = "ETHERNET";
                            break;
                        }
                    case 11:
                        {
                            res = "FR";
                            break;
                        }
                    case 12:
                        {
                            res = "FTTB";
                            break;
                        }
                    case 13:
                        {
                            res = "FTTH";
                            break;
                        }
                    case 14:
                        {
                            res = "FWA";
                            break;
                        }
                    case 15:
                        {
                            res = "GPRS";
                            break;
                        }
                    case 16:
                        {
                            res = "GSM";
                            break;
                        }
                    case 17:
                        {
                            res = "HDSL";
                            break;
                        }
                    case 18:
                        {
                            res = "HFC";
                            break;
                        }
                    case 19:
                        {
                            res = "HSDPA";
                            break;
                        }
                    case 20:
                        {
                            res = "HSPA";
                            break;
                        }
                    case 21:
                        {
                            res = "HSPA+";
                            break;
                        }
                    case 22:
                        {
                            res = "HSPAP";
                            break;
                        }
                    case 23:
                        {
                            res = "HSUPA";
                            break;
                        }
                    case 24:
                        {
                            res = "LTE";
                            break;
                        }
                    case 25:
                        {
                            res = "MMDS";
                            break;
                        }
                    case 26:
                        {
                            res = "NR";
                            break;
                        }
                    case 27:
                        {
                            res = "OFDMA/TDD";
                            break;
                        }
                    case 28:
                        {
                            res = "PLC";
                            break;
                        }
                    case 29:
                        {
                            res = "TDMA";
                            break;
                        }
                    case 30:
                        {
                            res = "VDSL";
                            break;
                        }
                    case 31:
                        {
                            res = "VSAT";
                            break;
                        }
                    case 32:
                        {
                            res = "WCDMA";
                            break;
                        }
                    case 33:
                        {
                            res = "Wi-Fi";
                            break;
                        }
                    case 34:
                        {
                            res = "WIMAX";
                            break;
                        }
                    default:
                        {
                            res = "Sem DICI/SICI";
                            break;
                        }
                }
                return res;
            }
        }
    }
}

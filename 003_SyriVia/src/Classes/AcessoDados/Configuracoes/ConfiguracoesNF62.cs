/*
 * Holds the full NF62 settings of a company as one mutable object. It covers numbering, series and
 * environment, and print layout: model, font, size, orientation, format, and header and footer
 * text. It also holds rules for importing files, including base adjustments and fixed ICMS, PIS,
 * COFINS, FCP and IBS/CBS values with their CSTs and rates. The rest are switches for emitting,
 * automatic e-mail options and a list of partilha entries. Most properties read or write a private
 * field with no checks; the others are auto-properties, several of which start with non-default
 * values.
 */
using System;
using System.Collections.Generic;

namespace SyriVia.Classes.AcessoDados.Configuracoes
{
    public class ConfiguracoesNF62
    {
        //GERAL
        private long configuracaoNF62ID;
        private Guid? guid;
        private int empresaID;
        /// <summary>
        /// tipoAmbiente is a bare int and starts at 0.
        /// </summary>
        private int tipoAmbiente;
        private int numeroInicial;
        private string serie;
        private string observacaoPadrao;
        private int casasDecimaisQtde;
        private int casasDecimaisValorUnit;
        /// <summary>
        /// Both start at 1, so a new instance uses the first option in the summaries below (A4 and
        /// Monoespaçada) rather than 0, which no summary names.
        /// </summary>
        private int modeloImpressao = 1;
        private int fonteImpressao = 1;
        /// <summary>
        /// orientacaoImpressao has no initializer and starts at 0, unlike the model and font fields
        /// above it.
        /// </summary>
        private int orientacaoImpressao;
        private bool servicoCodUnicoImportar;
        private bool servicoCodUnicoSPED;
        /// <summary>
        /// Kept as free text; nothing here adds or checks a leading dot.
        /// </summary>
        private string extensaoSPED;

        private int cadastroID;
        private DateTime dataCadastro;
        private string cadastro;

        /// <summary>
        /// The Importar and Emitir prefixes split the options into two groups. A base flag in one
        /// group does not change the same-named flag in the other, since each property reads its
        /// own field.
        /// </summary>
        private string importarCodificacaoArquivo;
        private bool importarZeraBCServIsento_OutroComTotal;
        private bool importarBCTotal;
        private bool importarZeraBC;

        private bool importarBasePISCOFINSSemICMS;
        private bool importarBasePISValorZero;
        private bool importarBasePISCOFINSSemFCP;
        private bool importarBaseCOFINSValorZero;
        /// <summary>
        /// Every flag in this block starts false, so a new instance applies none of these base
        /// adjustments.
        /// </summary>
        private bool importarBaseIBSCBSSemPISCOFINS;

        private bool emitirBasePISCOFINSSemICMS;
        private bool emitirBasePISCOFINSSemFCP;
        private bool emitirBaseIBSCBSSemPISCOFINS;
        private bool municipioFatoGeradorEmitente;

        /// <summary>
        /// Each tax block pairs an on/off flag with its value and, where present, a CST string. The
        /// value stays 0 and the CST null until set, whatever the flag holds.
        /// </summary>
        private bool importarICMS;
        private string importarICMSCST;
        private decimal importarICMSValor;

        private bool importarPIS;
        private decimal importarPISValor;
        private string importarPISCST;

        private bool importarCOFINS;
        private decimal importarCOFINSValor;
        private string importarCOFINSCST;

        /// <summary>
        /// An int selector paired with a free-text code, defaulting to 0 and null.
        /// </summary>
        private int importarClassificao;
        private string importarClassificaoCodigo;
        
        private bool importarFCP;
        private decimal importarFCPValor;

        private bool importarIBSCBS;
        private string importarIBSCBSCST;
        private string importarIBSCBSClassTrib;

        /// <summary>
        /// Three separate decimal rates for CBS, state IBS and municipal IBS, stored with no range
        /// check. A rate written as 0.5 and one written as 50 are both accepted.
        /// </summary>
        private decimal importarIBSCBSAliqCBS;
        private decimal importarIBSCBSAliqIBSUF;
        private decimal importarIBSCBSAliqIBSMun;
        /// <summary>
        /// possuiFUSTFUNTTEL is a single flag with no paired value field.
        /// </summary>
        private bool possuiFUSTFUNTTEL;

        #region GETSET
        public long ConfiguracaoNF62ID { get => configuracaoNF62ID; set => configuracaoNF62ID = value; }
        public Guid? GUID { get => guid; set => guid = value; }
        public int EmpresaID { get => empresaID; set => empresaID = value; }
        public int TipoAmbiente { get => tipoAmbiente; set => tipoAmbiente = value; }
        public int NumeroInicial { get => numeroInicial; set => numeroInicial = value; }
        public string Serie { get => serie; set => serie = value; }
        public string ObservacaoPadrao { get => observacaoPadrao; set => observacaoPadrao = value; }
        public int CasasDecimaisQtde { get => casasDecimaisQtde; set => casasDecimaisQtde = value; }
        public int CasasDecimaisValorUnit { get => casasDecimaisValorUnit; set => casasDecimaisValorUnit = value; }
        /// <summary>
        /// 1-A4, 2-80mm, 3-58mm
        /// </summary>
        public int ModeloImpressao { get => modeloImpressao; set => modeloImpressao = value; }
        /// <summary>
        /// 1-Monoespaçada, 2-Semi-Condensada, 3-Condensada, 4-Arial, 5-Courrier, 6-Lucida, 7-Roman, 8-Sans, 9-Serif
        /// </summary>
        public int FonteImpressao { get => fonteImpressao; set => fonteImpressao = value; }
        /// <summary>
        /// Font size starts at 8 and all three print toggles start on, so a new instance prints the
        /// logo, observation and additional data until they are switched off.
        /// </summary>
        public int TamanhoFonteImpressao { get; set; } = 8;
        public bool ImprimirLogoEmpresa { get; set; } = true;
        public bool ImprimirObservacaoNota { get; set; } = true;
        public bool ImprimirDadosAdicionais { get; set; } = true;

        public int OrientacaoImpressao { get => orientacaoImpressao; set => orientacaoImpressao = value; }
        public bool OcultarPeriodoDANFE { get; set; }
        public bool ServicoCodUnicoImportar { get => servicoCodUnicoImportar; set => servicoCodUnicoImportar = value; }
        public bool ServicoCodUnicoSPED { get => servicoCodUnicoSPED; set => servicoCodUnicoSPED = value; }
        public string ExtensaoSPED { get => extensaoSPED; set => extensaoSPED = value; }

        public int CadastroID { get => cadastroID; set => cadastroID = value; }
        public DateTime DataCadastro { get => dataCadastro; set => dataCadastro = value; }
        public string Cadastro { get => cadastro; set => cadastro = value; }

        public string ImportarCodificacaoArquivo { get => importarCodificacaoArquivo; set => importarCodificacaoArquivo = value; }
        public bool ImportarZeraBCServIsento_OutroComTotal { get => importarZeraBCServIsento_OutroComTotal; set => importarZeraBCServIsento_OutroComTotal = value; }
        public bool ImportarBCTotal { get => importarBCTotal; set => importarBCTotal = value; }
        public bool ImportarZeraBC { get => importarZeraBC; set => importarZeraBC = value; }

        public bool ImportarBasePISCOFINSSemICMS { get => importarBasePISCOFINSSemICMS; set => importarBasePISCOFINSSemICMS = value; }
        public bool ImportarBasePISValorZero { get => importarBasePISValorZero; set => importarBasePISValorZero = value; }
        public bool ImportarBasePISCOFINSSemFCP { get => importarBasePISCOFINSSemFCP; set => importarBasePISCOFINSSemFCP = value; }
        public bool ImportarBaseCOFINSValorZero { get => importarBaseCOFINSValorZero; set => importarBaseCOFINSValorZero = value; }
        public bool ImportarBaseIBSCBSSemPISCOFINS { get => importarBaseIBSCBSSemPISCOFINS; set => importarBaseIBSCBSSemPISCOFINS = value; }

        public bool EmitirBasePISCOFINSSemICMS { get => emitirBasePISCOFINSSemICMS; set => emitirBasePISCOFINSSemICMS = value; }
        public bool EmitirBasePISCOFINSSemFCP { get => emitirBasePISCOFINSSemFCP; set => emitirBasePISCOFINSSemFCP = value; }
        public bool EmitirBaseIBSCBSSemPISCOFINS { get => emitirBaseIBSCBSSemPISCOFINS; set => emitirBaseIBSCBSSemPISCOFINS = value; }
        public bool MunicipioFatoGeradorEmitente { get => municipioFatoGeradorEmitente; set => municipioFatoGeradorEmitente = value; }

        public bool ImportarICMS { get => importarICMS; set => importarICMS = value; }

        public string ImportarICMSCST { get => importarICMSCST; set => importarICMSCST = value; }
        public decimal ImportarICMSValor { get => importarICMSValor; set => importarICMSValor = value; }

        public bool ImportarPIS { get => importarPIS; set => importarPIS = value; }

        public decimal ImportarPISValor { get => importarPISValor; set => importarPISValor = value; }
        public string ImportarPISCST { get => importarPISCST; set => importarPISCST = value; }
        public bool ImportarCOFINS { get => importarCOFINS; set => importarCOFINS = value; }
        public decimal ImportarCOFINSValor { get => importarCOFINSValor; set => importarCOFINSValor = value; }
        public string ImportarCOFINSCST { get => importarCOFINSCST; set => importarCOFINSCST = value; }

        public int ImportarClassificao { get => importarClassificao; set => importarClassificao = value; }
        public string ImportarClassificaoCodigo { get => importarClassificaoCodigo; set => importarClassificaoCodigo = value; }
        public bool ImportarFCP { get => importarFCP; set => importarFCP = value; }
        public decimal ImportarFCPValor { get => importarFCPValor; set => importarFCPValor = value; }

        public bool ImportarIBSCBS { get => importarIBSCBS; set => importarIBSCBS = value; }
        public string ImportarIBSCBSCST { get => importarIBSCBSCST; set => importarIBSCBSCST = value; }
        public string ImportarIBSCBSClassTrib { get => importarIBSCBSClassTrib; set => importarIBSCBSClassTrib = value; }
        public decimal ImportarIBSCBSAliqCBS { get => importarIBSCBSAliqCBS; set => importarIBSCBSAliqCBS = value; }
        public decimal ImportarIBSCBSAliqIBSUF { get => importarIBSCBSAliqIBSUF; set => importarIBSCBSAliqIBSUF = value; }
        public decimal ImportarIBSCBSAliqIBSMun { get => importarIBSCBSAliqIBSMun; set => importarIBSCBSAliqIBSMun = value; }
        public bool PossuiFUSTFUNTTEL { get => possuiFUSTFUNTTEL; set => possuiFUSTFUNTTEL = value; }

        /// <summary>
        /// Sending and both attachments start on, while the custom subject and body stay null until
        /// set.
        /// </summary>
        public bool EnviarEmailAutomatico { get; set; } = true;
        public bool EmailAnexarPDF { get; set; } = true;
        public bool EmailAnexarXML { get; set; } = true;
        public string EmailAssuntoPersonalizado { get; set; }
        public string EmailCorpoPersonalizado { get; set; }

        /// <summary>
        /// The flag is kept apart from the address string, so an address can be filled while the
        /// flag is off, and the reverse.
        /// </summary>
        public bool EmailCopiaOculta { get; set; }
        public string EmailCopiaOcultaDestinatario { get; set; }

        public string TextoCabecalhoPersonalizado { get; set; }
        public string TextoRodapePersonalizado { get; set; }

        /// <summary>
        /// Not created here, so it is null on a new instance. Each entry's ConfiguracaoID is a
        /// long, the same type as ConfiguracaoNF62ID.
        /// </summary>
        public List<ConfiguracoesNF62Partilha> Partilha62Item { get; set; }

        /// <summary>
        /// GeradoEm gives day/month/year with 24-hour time using current-culture separators, and
        /// GeradoPor gives the raw cadastro text.
        /// </summary>
        public string GeradoEm => dataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
        public string GeradoPor => cadastro;
        /// <summary>
        /// A4, A3, Personalizado
        /// </summary>
        public string FormatoImpressao { get; set; } = "A4";
        #endregion
    }
}

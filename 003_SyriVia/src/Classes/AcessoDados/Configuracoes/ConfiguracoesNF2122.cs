/*
 * Holds NF2122 settings for the company given by EmpresaID as a flat mutable object. It covers
 * numbering and series rules, the print model and default observation, and options for reading
 * imported text files. Those import options include the file encoding, zeroing of the calculation
 * base, the SPED extension, and fixed PIS, COFINS and CST values. Every public property except
 * GeradoEm and GeradoPor reads or writes one private field with no checks, so null strings and
 * negative numbers are stored as given.
 */
using System;

namespace SyriVia.Classes.AcessoDados.Configuracoes
{
    public class ConfiguracoesNF2122
    {
        //GERAL
        private long configuracaoNF2122ID;
        private Guid? guid;
        private int empresaID;

        //GERAL
        private bool zerarNumeroMes;
        private bool tratarNumeroImportada;
        /// <summary>
        /// Kept as a name string rather than an Encoding object, so turning it into an encoding is
        /// up to the caller, and it is null when never set.
        /// </summary>
        private string codificacaoArquivoImportada;
        private string serie;
        private string observacaoPadrao;
        private int telefonesIMP;
        private int modeloImpressao;
        private bool zeraBCImportada;

        #region IMPORTACAO TXT
        private bool discriminacaoServicosPadrao;
        private string discriminacaoServicosPadraoTexto;
        /// <summary>
        /// An int, unlike the long NumeroInicial in ConfiguracoesNFServico, so numbering here
        /// cannot go past int.MaxValue.
        /// </summary>
        private int numeroIncial;
        private bool impressaoSemLinhasItens;
        private string extensaoSPED;
        /// <summary>
        /// Two separate booleans with nothing here making them exclusive, so both can be true at
        /// once.
        /// </summary>
        private bool zeraBCServIsento_OutroComTotalImportada;
        private bool bCTotalImportada;

        /// <summary>
        /// Each Importar flag below is paired with a value field: decimals for PIS and COFINS, a
        /// string for CST. The value defaults to 0 or null and is stored whether or not its flag is
        /// set.
        /// </summary>
        private bool importarPIS;
        private decimal importarPISValor;

        private bool importarCOFINS;
        private decimal importarCOFINSValor;

        private bool importarCST;
        private string importarCSTValor;

        private bool servCodUnico;
        private bool servCodUnicoSPED;

        private bool basePISCOFINSSemICMS;

        #endregion

        /// <summary>
        /// zerarNumeroSerie and zerarNumeroMes are independent flags, and both start false like
        /// every bool in this class.
        /// </summary>
        private bool zerarNumeroSerie;
        private bool dataPrestacaoInicialFinal;

        /// <summary>
        /// cadastro is the text GeradoPor returns unchanged, and dataCadastro feeds GeradoEm.
        /// </summary>
        private string cadastro;
        private int cadastroID;
        private DateTime dataCadastro;

        #region GETSET
        public long ConfiguracaoNF2122ID { get => configuracaoNF2122ID; set => configuracaoNF2122ID = value; }
        public Guid? GUID { get => guid; set => guid = value; }
        public int EmpresaID { get => empresaID; set => empresaID = value; }
        public bool ZerarNumeroMes { get => zerarNumeroMes; set => zerarNumeroMes = value; }
        public bool TratarNumeroImportada { get => tratarNumeroImportada; set => tratarNumeroImportada = value; }
        public string CodificacaoArquivoImportada { get => codificacaoArquivoImportada; set => codificacaoArquivoImportada = value; }
        public string Serie { get => serie; set => serie = value; }
        public string ObservacaoPadrao { get => observacaoPadrao; set => observacaoPadrao = value; }
        public int TelefonesIMP { get => telefonesIMP; set => telefonesIMP = value; }
        public int ModeloImpressao { get => modeloImpressao; set => modeloImpressao = value; }
        public bool ZeraBCImportada { get => zeraBCImportada; set => zeraBCImportada = value; }

        public bool DiscriminacaoServicosPadrao { get => discriminacaoServicosPadrao; set => discriminacaoServicosPadrao = value; }

        public string DiscriminacaoServicosPadraoTexto { get => discriminacaoServicosPadraoTexto; set => discriminacaoServicosPadraoTexto = value; }

        public int NumeroIncial { get => numeroIncial; set => numeroIncial = value; }

        public bool ImpressaoSemLinhasItens { get => impressaoSemLinhasItens; set => impressaoSemLinhasItens = value; }
        public string ExtensaoSPED { get => extensaoSPED; set => extensaoSPED = value; }
        public bool ZeraBCServIsento_OutroComTotalImportada { get => zeraBCServIsento_OutroComTotalImportada; set => zeraBCServIsento_OutroComTotalImportada = value; }
        public bool BCTotalImportada { get => bCTotalImportada; set => bCTotalImportada = value; }

        public bool ImportarPIS { get => importarPIS; set => importarPIS = value; }

        public decimal ImportarPISValor { get => importarPISValor; set => importarPISValor = value; }

        public bool ImportarCOFINS { get => importarCOFINS; set => importarCOFINS = value; }

        public decimal ImportarCOFINSValor { get => importarCOFINSValor; set => importarCOFINSValor = value; }
        public bool ImportarCST { get => importarCST; set => importarCST = value; }
        public string ImportarCSTValor { get => importarCSTValor; set => importarCSTValor = value; }
        public bool ServCodUnico { get => servCodUnico; set => servCodUnico = value; }
        public bool ServCodUnicoSPED { get => servCodUnicoSPED; set => servCodUnicoSPED = value; }

        public bool BasePISCOFINSSemICMS { get => basePISCOFINSSemICMS; set => basePISCOFINSSemICMS = value; }
        public bool ZerarNumeroSerie { get => zerarNumeroSerie; set => zerarNumeroSerie = value; }
        public bool DataPrestacaoInicialFinal { get => dataPrestacaoInicialFinal; set => dataPrestacaoInicialFinal = value; }

        public string Cadastro { get => cadastro; set => cadastro = value; }
        public int CadastroID { get => cadastroID; set => cadastroID = value; }
        public DateTime DataCadastro { get => dataCadastro; set => dataCadastro = value; }

        /// <summary>
        /// Uses a fixed day/month/year pattern with a 24-hour clock, with separators taken from the
        /// current culture; an unset DataCadastro prints DateTime.MinValue.
        /// </summary>
        public string GeradoEm => dataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
        public string GeradoPor => cadastro;

        #endregion

    }

}

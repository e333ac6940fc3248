/*
 * Holds the fuel section of one item: ANP code and description, three GLP percentages,
 * ValorPartida, CODIF, a quantity, the consumption state, the CIDE base, rate and value,
 * NumeroBico, NumeroBomba and NumeroTanque, start and end readings, the biodiesel blend, and
 * import and origin-state fields. Every member stores what it is given. Nothing checks that
 * percentages add up, that the end reading follows the start, or that Valor_CIDE matches base
 * times rate. The item class repeats four of these fields as flat members and reaches this class
 * through Itens_Combustivel, so the two copies are set separately.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_itens_Combustivel
    {
        public long ID
        {
            get { return id; }
            set { id = value; }
        }
        private long id;

        public Guid GUID
        {
            get { return guid; }
            set { guid = value; }
        }
        private Guid guid;

        public long NFItenID
        {
            get { return nFItenID; }
            set { nFItenID = value; }
        }
        private long nFItenID;

        public long NotaFiscalID
        {
            get { return notaFiscalID; }
            set { notaFiscalID = value; }
        }
        private long notaFiscalID;

        /// <summary>
        /// Same name as NFModelo5565_Itens.Codigo_ANP; changing either copy leaves the other
        /// unchanged, and the same holds for Descricao_ANP, UFConsumo and Percentual_Petroleo_GLP.
        /// </summary>
        public string Codigo_ANP
        {
            get { return codigo_ANP; }
            set { codigo_ANP = value; }
        }
        private string codigo_ANP;

        public string Descricao_ANP
        {
            get { return descricao_ANP; }
            set { descricao_ANP = value; }
        }
        private string descricao_ANP;

        /// <summary>
        /// The three Percentual_..._GLP members are independent decimals; values such as 60, 30 and
        /// 30 are kept as given, with no check on their sum.
        /// </summary>
        public decimal Percentual_GasNatural_GLP
        {
            get { return percentual_GasNatural_GLP; }
            set { percentual_GasNatural_GLP = value; }
        }
        private decimal percentual_GasNatural_GLP;

        public decimal Percentual_Petroleo_GLP
        {
            get { return percentual_Petroleo_GLP; }
            set { percentual_Petroleo_GLP = value; }
        }
        private decimal percentual_Petroleo_GLP;

        public decimal Percentual_GasNaturalImportado_GLP
        {
            get { return percentual_GasNaturalImportado_GLP; }
            set { percentual_GasNaturalImportado_GLP = value; }
        }
        private decimal percentual_GasNaturalImportado_GLP;

        public decimal ValorPartida
        {
            get { return valorPartida; }
            set { valorPartida = value; }
        }
        private decimal valorPartida;

        public string CODIF
        {
            get { return cODIF; }
            set { cODIF = value; }
        }
        private string cODIF;

        /// <summary>
        /// A decimal quantity kept apart from the item's Quantidade and QuantidadeTrib; none of
        /// them is copied to another.
        /// </summary>
        public decimal Qtde_Combustivel_Faturada_Temperatura_Ambiente
        {
            get { return qtde_Combustivel_Faturada_Temperatura_Ambiente; }
            set { qtde_Combustivel_Faturada_Temperatura_Ambiente = value; }
        }
        private decimal qtde_Combustivel_Faturada_Temperatura_Ambiente;

        public string UFConsumo
        {
            get { return uFConsumo; }
            set { uFConsumo = value; }
        }
        private string uFConsumo;

        public decimal Base_CIDE
        {
            get { return base_CIDE; }
            set { base_CIDE = value; }
        }
        private decimal base_CIDE;

        public decimal Aliquota_CIDE
        {
            get { return aliquota_CIDE; }
            set { aliquota_CIDE = value; }
        }
        private decimal aliquota_CIDE;

        /// <summary>
        /// Not derived: Base_CIDE 1000 with Aliquota_CIDE 0.1 leaves Valor_CIDE at 0 until it is
        /// set.
        /// </summary>
        public decimal Valor_CIDE
        {
            get { return valor_CIDE; }
            set { valor_CIDE = value; }
        }
        private decimal valor_CIDE;

        /// <summary>
        /// NumeroBico, NumeroBomba and NumeroTanque are strings, so identifiers keep leading zeros
        /// or letters as entered.
        /// </summary>
        public string NumeroBico
        {
            get { return numeroBico; }
            set { numeroBico = value; }
        }
        private string numeroBico;

        public string NumeroBomba
        {
            get { return numeroBomba; }
            set { numeroBomba = value; }
        }
        private string numeroBomba;

        public string NumeroTanque
        {
            get { return numeroTanque; }
            set { numeroTanque = value; }
        }
        private string numeroTanque;

        /// <summary>
        /// Start and end readings are stored independently. Nothing computes their difference or
        /// rejects a pair such as 1500 and 1480.
        /// </summary>
        public decimal Valor_Inicio_Abastecimento
        {
            get { return valor_Inicio_Abastecimento; }
            set { valor_Inicio_Abastecimento = value; }
        }
        private decimal valor_Inicio_Abastecimento;

        public decimal Valor_Final_Abastecimento
        {
            get { return valor_Final_Abastecimento; }
            set { valor_Final_Abastecimento = value; }
        }
        private decimal valor_Final_Abastecimento;

        /// <summary>
        /// Percentual_Mistura_BioDiesel and Percentual_Origem_UF are decimals with no range check
        /// here.
        /// </summary>
        public decimal Percentual_Mistura_BioDiesel
        {
            get { return percentual_Mistura_BioDiesel; }
            set { percentual_Mistura_BioDiesel = value; }
        }
        private decimal percentual_Mistura_BioDiesel;

        /// <summary>
        /// Indicador_Importacao and Cod_UF_Importador are ints that read 0 when unset, which cannot
        /// be told from an assigned 0.
        /// </summary>
        public int Indicador_Importacao
        {
            get { return indicador_Importacao; }
            set { indicador_Importacao = value; }
        }
        private int indicador_Importacao;

        public int Cod_UF_Importador
        {
            get { return cod_UF_Importador; }
            set { cod_UF_Importador = value; }
        }
        private int cod_UF_Importador;

        public decimal Percentual_Origem_UF
        {
            get { return percentual_Origem_UF; }
            set { percentual_Origem_UF = value; }
        }
        private decimal percentual_Origem_UF;

        public string Cadastro
        {
            get { return cadastro; }
            set { cadastro = value; }
        }
        private string cadastro;

        public int CadastroID
        {
            get { return cadastroID; }
            set { cadastroID = value; }
        }
        private int cadastroID;

        public DateTime DataCadastro
        {
            get { return dataCadastro; }
            set { dataCadastro = value; }
        }
        private DateTime dataCadastro;

        /// <summary>
        /// Same culture-dependent text form of DataCadastro as in the other section classes.
        /// </summary>
        public string GeradoEm
        {
            get { return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); }
        }

        public string GeradoPor
        {
            get { return cadastro; }
        }
    }
}

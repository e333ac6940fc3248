/*
 * Describes a fuel item: ANP code and description, GLP percentages, ValorPartida, CODIF, billed
 * quantity, consumption state, CIDE and Encerrante blocks, biodiesel blend and import data. The
 * only behaviour is ICMSST, which decides from Codigo_ANP alone whether the product belongs to a
 * fixed set of codes; every other member simply stores its value. CIDE and Encerrante start null,
 * so callers must create them before setting their fields.
 */
using System.Collections.Generic;

namespace NFModelo5565_lib.ItemNF
{
    [System.Serializable()]
    public class OperacoesCombustiveis
    {
        string _codidgo_anp;
        string descricao_ANP;
        decimal _percentual_gasNatural_glp;
        decimal _percentual_petroleo_glp;
        decimal _percentual_gasnaturalimportado_glp;

        decimal _valorPartida;
        string _codif;
        decimal _qtde_combustivel_faturada_temperatura_ambiente;
        string _ufconsumo;
        /// <summary>
        /// The nested objects are not created here, so reading CIDE.Base_CIDE on a fresh instance
        /// throws NullReferenceException.
        /// </summary>
        CIDE _cide;
        Encerrante _encerrante;

        /// <summary>
        /// The import fields are plain values. Indicador_Importacao and Cod_UF_Importador default
        /// to 0, which is neither of the indicator values listed below.
        /// </summary>
        decimal percentual_Mistura_BioDiesel;
        int indicador_Importacao;
        int cod_UF_Importador;
        decimal percentual_Origem_UF;

        public string Codigo_ANP
        {
            get { return _codidgo_anp; }
            set { _codidgo_anp = value; }
        }

        public string Descricao_ANP
        {
            get { return descricao_ANP; }
            set { descricao_ANP = value; }
        }

        public decimal Percentual_GasNatural_GLP
        {
            get { return _percentual_gasNatural_glp; }
            set { _percentual_gasNatural_glp = value; }
        }

        public decimal Percentual_Petroleo_GLP
        {
            get { return _percentual_petroleo_glp; }
            set { _percentual_petroleo_glp = value; }
        }

        public decimal Percentual_GasNaturalImportado_GLP
        {
            get { return _percentual_gasnaturalimportado_glp; }
            set { _percentual_gasnaturalimportado_glp = value; }
        }


        public decimal ValorPartida
        {
            get { return _valorPartida; }
            set { _valorPartida = value; }
        }

        public string CODIF
        {
            get { return _codif; }
            set { _codif = value; }
        }

        public decimal Qtde_Combustivel_Faturada_Temperatura_Ambiente
        {
            get { return _qtde_combustivel_faturada_temperatura_ambiente; }
            set { _qtde_combustivel_faturada_temperatura_ambiente = value; }
        }

        public string UFConsumo
        {
            get { return _ufconsumo; }
            set { _ufconsumo = value; }
        }

        public CIDE CIDE
        {
            get { return _cide; }
            set { _cide = value; }
        }

        public Encerrante Encerrante
        {
            get { return _encerrante; }
            set { _encerrante = value; }
        }

        /// <summary>
        /// Returns true only when Codigo_ANP exactly matches one entry of the list, using ordinary
        /// case-sensitive string equality with no trimming or padding. For example, "320101001"
        /// returns true, while " 320101001" with a leading space returns false.
        /// </summary>
        public bool ICMSST()
        {
            // The list is local to this method, so editing it is the only way to change which
            // codes ICMSST reports.
            List<string> lstCodigo_ANP = new List<string>(){"210203001", "320101001", "320101002",
                        "320102002", "320102001","320102003",
                        "820101032",  "820101027",  "820101004",  "820101005",  "820101022",
                        "820101031",  "820101030",  "820101018",  "820101020",  "820101021",
                        "420105001", "420101005", "420101004", "420102005",
                        "820101003", "820101012", "420106002", "830101001",
                        "420301004", "420202001", "420301001",
                        "510101002", "510102002", "510201001", "510201003",
                        "510301003", "510103001", "510301001", "820101026",
                        "320102005", "320201001", "320103001", "220102001",
                        "320301001", "320103002", "820101019",  "820101014",
                        "820101006",  "820101016",  "820101015",  "820101025",
                        "820101017",  "820101013", "420102004", "420104001",
                        "820101033",  "820101034", "420106001",
                        "820101011", "510102001", "420301002", "410103001",
                        "410101001",  "410102001", "430101004", "510101001"};
            // List<string>.Contains accepts a null Codigo_ANP without throwing and returns false,
            // because the list holds no null.
            return lstCodigo_ANP.Contains(Codigo_ANP);
        }

        /// <summary>
        /// Percentual de mistura de biodiesel
        /// </summary>
        public decimal Percentual_Mistura_BioDiesel
        {
            get { return percentual_Mistura_BioDiesel; }
            set { percentual_Mistura_BioDiesel = value; }
        }

        /// <summary>
        /// Código do responsável pela importancao 1 - importação direta 2 - importação por conta e ordem
        /// </summary>
        public int Indicador_Importacao
        {
            get { return indicador_Importacao; }
            set { indicador_Importacao = value; }
        }

        /// <summary>
        /// Código da UF da pessoa não domiciliada que efetuou o ato de importação indireta
        /// </summary>
        public int Cod_UF_Importador
        {
            get { return cod_UF_Importador; }
            set { cod_UF_Importador = value; }
        }

        /// <summary>
        /// Percentual originário da UF informada
        /// </summary>
        public decimal Percentual_Origem_UF
        {
            get { return percentual_Origem_UF; }
            set { percentual_Origem_UF = value; }
        }
    }
}

/*
 * Carries one product record as plain backing fields with get/set properties, plus read-only
 * properties that turn stored codes and numbers into display text. The percentage properties
 * format their decimals with a fixed en-US culture and add a "%" sign. The origin, import
 * indicator, state code and unit properties each map a stored code to a Portuguese label through a
 * switch, with a fallback text for any code not listed. GeradoEm and GeradoPor show the creation
 * date and creator. Nothing here validates or loads data, so every derived value reflects whatever
 * the caller last assigned to the fields.
 */
using System;
using System.Globalization;

namespace SyriVia.Classes.AcessoDados.Cadastros
{
    public class ProdutosModelo5565
    {

        #region Conteúdo

        /// <summary>
        /// Each field backs one public property of matching name, and the derived properties below
        /// read these fields directly, so assigning, say, IPI_Aliquota also changes
        /// IPI_AliquotaStr.
        /// </summary>
        private long produtoID;
        /// <summary>
        /// Stays null until GUID is assigned; the numeric ProdutoID is kept separately and does not
        /// depend on it.
        /// </summary>
        private Nullable<Guid> guid = null;
        private int empresaID;

        private int modelo;
        private string codigo;
        private string descricao;
        private string unidade;
        private decimal valorSugerido;

        private string nCM;
        private string eAN;
        private decimal peso;
        private int origem;
        private long iCMSCategoriaID;

        /// <summary>
        /// Nullable, unlike ICMSCategoriaID, which defaults to 0, so a missing CBS/IBS category can
        /// be told apart from the value 0 while a missing ICMS category cannot.
        /// </summary>
        private Nullable<long> categoriaCBSIBSID;

        private decimal iPI_Aliquota;
        private decimal pIS_Aliquota;
        private decimal cOFINS_Aliquota;

        private decimal aliquotaAproximadaTributos;
        private string fonteAproximadaTributos;

        private string codigo_ANP;
        private string descricao_ANP;
        private string cEST;
        private decimal aliqGNP_ANP;
        private decimal aliqGNn_ANP;
        private decimal aliqGNi_ANP;

        private string unidadeTrib;
        /// <summary>
        /// Stored independently: no code in this class sets or checks it against unidadeTrib, and
        /// UnidadeTrib_Descricao is built whether the flag is true or false.
        /// </summary>
        private bool unidadeTribPossui;

        private decimal percentual_Mistura_BioDiesel;

        private string indicador_Importacao;
        /// <summary>
        /// Defaults to 0 when unset, which falls to the default branch of
        /// Indicador_UF_Origem_Descricao.
        /// </summary>
        private int cod_UF_Importador;
        private decimal percentual_Origem_UF;

        private bool ativo;
        private string cadastro;
        private int cadastroID;
        /// <summary>
        /// If never assigned it holds DateTime.MinValue, which GeradoEm then shows as 01/01/0001
        /// 00:00:00.
        /// </summary>
        private DateTime dataCadastro;

        /// <summary>
        /// Plain text slots filled by the caller; they are not looked up from ICMSCategoriaID or
        /// CategoriaCBSIBSID, so they can disagree with those IDs.
        /// </summary>
        private string categoriaICMS_Descricao;
        private string categoriaCBSIBS_Descricao;
        #endregion

        public long ProdutoID { get => produtoID; set => produtoID = value; }
        public Nullable<Guid> GUID { get => guid; set => guid = value; }
        public int EmpresaID { get => empresaID; set => empresaID = value; }

        public int Modelo { get => modelo; set => modelo = value; }
        public string Codigo { get => codigo; set => codigo = value; }
        public string Descricao { get => descricao; set => descricao = value; }
        public string Unidade { get => unidade; set => unidade = value; }
        public decimal ValorSugerido { get => valorSugerido; set => valorSugerido = value; }

        public string NCM { get => nCM; set => nCM = value; }
        public string EAN { get => eAN; set => eAN = value; }
        public decimal Peso { get => peso; set => peso = value; }
        public int Origem { get => origem; set => origem = value; }
        public long ICMSCategoriaID { get => iCMSCategoriaID; set => iCMSCategoriaID = value; }

        public Nullable<long> CategoriaCBSIBSID { get => categoriaCBSIBSID; set => categoriaCBSIBSID = value; }

        public decimal IPI_Aliquota { get => iPI_Aliquota; set => iPI_Aliquota = value; }
        public decimal PIS_Aliquota { get => pIS_Aliquota; set => pIS_Aliquota = value; }
        public decimal COFINS_Aliquota { get => cOFINS_Aliquota; set => cOFINS_Aliquota = value; }

        public decimal AliquotaAproximadaTributos { get => aliquotaAproximadaTributos; set => aliquotaAproximadaTributos = value; }
        public string FonteAproximadaTributos { get => fonteAproximadaTributos; set => fonteAproximadaTributos = value; }

        public string Codigo_ANP { get => codigo_ANP; set => codigo_ANP = value; }
        public string Descricao_ANP { get => descricao_ANP; set => descricao_ANP = value; }
        public string CEST { get => cEST; set => cEST = value; }
        public decimal AliqGNP_ANP { get => aliqGNP_ANP; set => aliqGNP_ANP = value; }
        public decimal AliqGNn_ANP { get => aliqGNn_ANP; set => aliqGNn_ANP = value; }
        public decimal AliqGNi_ANP { get => aliqGNi_ANP; set => aliqGNi_ANP = value; }

        public string UnidadeTrib { get => unidadeTrib; set => unidadeTrib = value; }

        public bool UnidadeTribPossui { get => unidadeTribPossui; set => unidadeTribPossui = value; }

        #region Combustíveis
        public decimal Percentual_Mistura_BioDiesel { get => percentual_Mistura_BioDiesel; set => percentual_Mistura_BioDiesel = value; }
        #endregion

        #region Medicamentos
        public string Indicador_Importacao { get => indicador_Importacao; set => indicador_Importacao = value; }
        public int Cod_UF_Importador { get => cod_UF_Importador; set => cod_UF_Importador = value; }
        public decimal Percentual_Origem_UF { get => percentual_Origem_UF; set => percentual_Origem_UF = value; }
        #endregion

        public bool Ativo { get => ativo; set => ativo = value; }
        public string Cadastro { get => cadastro; set => cadastro = value; }
        public int CadastroID { get => cadastroID; set => cadastroID = value; }
        public DateTime DataCadastro { get => dataCadastro; set => dataCadastro = value; }
        /// <summary>
        /// In a custom format string, "/" and ":" are replaced by the current culture's date and
        /// time separators, so the output depends on the thread culture, unlike the percentage
        /// strings, which fix en-US.
        /// </summary>
        public string GeradoEm { get => dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); }
        /// <summary>
        /// Returns the same text as Cadastro, read-only.
        /// </summary>
        public string GeradoPor { get => cadastro; }

        #region Propriedades externas
        public string CategoriaICMS_Descricao { get => categoriaICMS_Descricao; set => categoriaICMS_Descricao = value; }

        public string CategoriaCBSIBS_Descricao { get => categoriaCBSIBS_Descricao; set => categoriaCBSIBS_Descricao = value; }


        #endregion

        #region PROPRIEDADES COMPOSTAS
        /// <summary>
        /// "F" with en-US gives a "." decimal point, no group separators and the culture's default
        /// of two decimals, and the value is not multiplied by 100 as the "P" format would do: 18m
        /// gives "18.00%", 0.65m gives "0.65%", so rates are stored as percentage points.
        /// </summary>
        public string IPI_AliquotaStr { get => iPI_Aliquota.ToString("F", CultureInfo.GetCultureInfo("en-US")) + "%"; }
        public string PIS_AliquotaStr { get => pIS_Aliquota.ToString("F", CultureInfo.GetCultureInfo("en-US")) + "%"; }
        public string COFINS_AliquotaStr { get => cOFINS_Aliquota.ToString("F", CultureInfo.GetCultureInfo("en-US")) + "%"; }
        /// <summary>
        /// Same pattern for the approximate tax rate; FonteAproximadaTributos is not part of this
        /// text.
        /// </summary>
        public string AliquotaAproxStr { get => aliquotaAproximadaTributos.ToString("F", CultureInfo.GetCultureInfo("en-US")) + "%"; }

        /// <summary>
        /// The three ANP rates use the same fixed-culture pattern, so they always print with "."
        /// whatever the user's locale is.
        /// </summary>
        public string Aliquota_GNPStr { get => aliqGNP_ANP.ToString("F", CultureInfo.GetCultureInfo("en-US")) + "%"; }
        public string Aliquota_GNNStr { get => aliqGNn_ANP.ToString("F", CultureInfo.GetCultureInfo("en-US")) + "%"; }
        public string Aliquota_GNIStr { get => aliqGNi_ANP.ToString("F", CultureInfo.GetCultureInfo("en-US")) + "%"; }

        /// <summary>
        /// Same formatting for the biodiesel blend and origin-state percentages, which are
        /// otherwise plain stored decimals.
        /// </summary>
        public string Perc_BioDieselStr { get => percentual_Mistura_BioDiesel.ToString("F", CultureInfo.GetCultureInfo("en-US")) + "%"; }
        public string Perc_OrigemUFStr { get => percentual_Origem_UF.ToString("F", CultureInfo.GetCultureInfo("en-US")) + "%"; }

        /// <summary>
        /// Maps the origem field to its code-prefixed label for 0 to 8; any other value, including
        /// a negative one, gives "Não possui Origem".
        /// </summary>
        public string Origem_Descricao
        {
            get
            {
                String descr = "";
                switch (origem)
                {
                    case 0: descr = "0 - Nacional, exceto as indicadas nos códigos 3, 4, 5 e 8"; break;
                    case 1: descr = "1 - Estrangeira - Importação direta, exceto a indicada no código 6"; break;
                    case 2: descr = "2 - Estrangeira - Adquirida no mercado interno, exceto a indicada no código 7"; break;
                    case 3: descr = "3 - Nacional, mercadoria ou bem com Conteúdo de Importação superior a 40% e inferior ou igual a 70%"; break;
                    case 4: descr = "4 - Nacional, cuja produção tenha sido feita em conformidade com os processos produtivos básicos de que tratam as legislações citadas nos Ajustes"; break;
                    case 5: descr = "5 - Nacional, mercadoria ou bem com Conteúdo de Importação inferior ou igual a 40%"; break;
                    case 6: descr = "6 - Estrangeira - Importação direta, sem similar nacional, constante em lista da CAMEX e gás natural"; break;
                    case 7: descr = "7 - Estrangeira - Adquirida no mercado interno, sem similar nacional, constante em lista da CAMEX e gás natural."; break;
                    case 8: descr = "8 - Nacional, mercadoria ou bem com Conteúdo de Importação superior a 70%"; break;
                    default: descr = "Não possui Origem"; break;
                }
                // The label always starts with the digit itself, so callers can show it without
                // adding the code again.
                return descr;
            }
        }

        /// <summary>
        /// Indicador_Importacao is a string compared exactly: only "0" and "1" match, while null,
        /// "01", " 1" or any other text fall to the default message.
        /// </summary>
        public string Indicador_Importacao_Descricao
        {
            get
            {
                String descr = "";
                switch (indicador_Importacao)
                {
                    case "0": descr = "Nacional"; break;
                    case "1": descr = "Importado"; break;
                    default: descr = "Não possui indicador de importação."; break;
                }
                return descr;
            }
        }

        /// <summary>
        /// Looks up the state name for cod_UF_Importador with exact integer matches; the cases are
        /// not in numeric order, but a constant switch does not depend on order.
        /// </summary>
        public string Indicador_UF_Origem_Descricao
        {
            get
            {
                String descr = "";
                switch (cod_UF_Importador)
                {
                    case 12: descr = "Acre"; break;
                    case 27: descr = "Alagoas"; break;
                    case 16: descr = "Amapá"; break;
                    case 13: descr = "Amazonas"; break;
                    case 29: descr = "Bahia"; break;
                    case 23: descr = "Ceará"; break;
                    case 53: descr = "Distrito Federal"; break;
                    case 32: descr = "Espírito Santo"; break;
                    case 52: descr = "Goiás"; break;
                    case 21: descr = "Maranhão"; break;
                    case 51: descr = "Mato Grosso"; break;
                    case 50: descr = "Mato Grosso do Sul"; break;
                    case 31: descr = "Minas Gerais"; break;
                    case 15: descr = "Pará"; break;
                    case 25: descr = "Paraíba"; break;
                    case 41: descr = "Paraná"; break;
                    case 26: descr = "Pernambuco"; break;
                    case 22: descr = "Piauí"; break;
                    case 33: descr = "Rio de Janeiro"; break;
                    case 24: descr = "Rio Grande do Norte"; break;
                    case 43: descr = "Rio Grande do Sul"; break;
                    case 11: descr = "Rondonia"; break;
                    case 14: descr = "Roraima"; break;
                    case 42: descr = "Santa Catarina"; break;
                    case 35: descr = "São Paulo"; break;
                    case 28: descr = "Sergipe"; break;
                    case 17: descr = "Tocantins"; break;
                    // Reached by the unset value 0 and by any code not listed above.
                    default: descr = "Não possui UF de origem."; break;
                }
                return descr;
            }
        }

        /// <summary>
        /// Unidade_Descricao and UnidadeTrib_Descricao share one lookup, so a unit code added there
        /// serves both the commercial and the taxable unit.
        /// </summary>
        public string Unidade_Descricao
        {
            get
            {
                return GetDescricaoUnidade(unidade);
            }
        }
        public string UnidadeTrib_Descricao
        {
            get
            {
                return GetDescricaoUnidade(unidadeTrib);
            }
        }

        /// <summary>
        /// The parameter hides the unidade field, so the lookup uses only the argument; that lets
        /// the same method serve unidadeTrib. Matching is exact and case-sensitive: "kg" or "KG "
        /// does not match "KG".
        /// </summary>
        string GetDescricaoUnidade(String unidade)
        {
            String descr = "";
            switch (unidade)
            {
                case "AMPOLA": descr = "AMPOLA"; break;
                case "BALDE": descr = "BALDE"; break;
                case "BANDEJ": descr = "BANDEJA"; break;
                case "BARRA": descr = "BARRA"; break;
                case "BISNAG": descr = "BISNAGA"; break;
                case "BLOCO": descr = "BLOCO"; break;
                case "BOBINA": descr = "BOBINA"; break;
                case "BOMB": descr = "BOMBONA"; break;
                // Short codes that share a meaning with a longer one (BB and BOMB, GL and GALAO,
                // LT and LITRO, UN and UNID) get their code as a prefix, so the two labels can
                // still be told apart on screen.
                case "BB": descr = "BB - BOMBONA"; break;
                case "CAPS": descr = "CAPSULA"; break;
                case "CART": descr = "CARTELA"; break;
                case "CENTO": descr = "CENTO"; break;
                case "CJ": descr = "CONJUNTO"; break;
                case "CM": descr = "CENTIMETRO"; break;
                case "CM2": descr = "CENTIMETRO QUADRADO"; break;
                case "CX": descr = "CAIXA"; break;
                case "CX2": descr = "CAIXA COM 2 UNIDADES"; break;
                case "CX3": descr = "CAIXA COM 3 UNIDADES"; break;
                case "CX5": descr = "CAIXA COM 5 UNIDADES"; break;
                case "CX10": descr = "CAIXA COM 10 UNIDADES"; break;
                case "CX15": descr = "CAIXA COM 15 UNIDADES"; break;
                case "CX20": descr = "CAIXA COM 20 UNIDADES"; break;
                case "CX25": descr = "CAIXA COM 25 UNIDADES"; break;
                case "CX50": descr = "CAIXA COM 50 UNIDADES"; break;
                case "CX100": descr = "CAIXA COM 100 UNIDADES"; break;
                case "DISP": descr = "DISPLAY"; break;
                case "DUZIA": descr = "DUZIA"; break;
                case "EMBAL": descr = "EMBALAGEM"; break;
                case "FARDO": descr = "FARDO"; break;
                case "FOLHA": descr = "FOLHA"; break;
                case "FRASCO": descr = "FRASCO"; break;
                case "GALAO": descr = "GALÃO"; break;
                case "GL": descr = "GL - GALÃO"; break;
                case "GF": descr = "GARRAFA"; break;
                case "GRAMAS": descr = "GRAMAS"; break;
                case "JOGO": descr = "JOGO"; break;
                case "KG": descr = "QUILOGRAMA"; break;
                case "KIT": descr = "KIT"; break;
                case "LATA": descr = "LATA"; break;
                case "LITRO": descr = "LITRO"; break;
                case "LT": descr = "LT - LITRO"; break;
                case "M": descr = "METRO"; break;
                case "M2": descr = "METRO QUADRADO"; break;
                case "M3": descr = "METRO CÚBICO"; break;
                case "MILHEI": descr = "MILHEIRO"; break;
                case "ML": descr = "MILILITRO"; break;
                case "MWH": descr = "MEGAWATT HORA"; break;
                case "PACOTE": descr = "PACOTE"; break;
                case "PALETE": descr = "PALETE"; break;
                case "PARES": descr = "PARES"; break;
                case "PC": descr = "PEÇA"; break;
                case "POTE": descr = "POTE"; break;
                // "K" maps to QUILATE, while the kilogram entry is "KG"; the two must not be
                // confused.
                case "K": descr = "QUILATE"; break;
                case "RESMA": descr = "RESMA"; break;
                case "ROLO": descr = "ROLO"; break;
                case "SACO": descr = "SACO"; break;
                case "SACOLA": descr = "SACOLA"; break;
                case "TAMBOR": descr = "TAMBOR"; break;
                case "TANQUE": descr = "TANQUE"; break;
                case "TON": descr = "TONELADA"; break;
                case "TUBO": descr = "TUBO"; break;
                case "UNID": descr = "UNIDADE"; break;
                case "UN": descr = "UN - UNIDADE"; break;
                case "VASIL": descr = "VASILHAME"; break;
                case "VIDRO": descr = "VIDRO"; break;

                // Unknown, empty or null codes return "UNIDADE", the same text as "UNID", so a
                // code missing from this list looks like a valid unit rather than an error.
                default: descr = "UNIDADE"; break;
            }
            return descr;
        }
        #endregion
    }
}

/*
 * Holds one record that ties a company ID and an optional nature ID to a set of tax status codes,
 * classification texts and flags, along with an active flag and the creator's ID, name and
 * timestamp. Every stored value sits in a private field behind a plain get/set property, so
 * nothing is validated, trimmed or converted on assignment. The read-only properties at the end
 * derive display text from those fields on every read: a formatted creation timestamp, the
 * creator's name, and a label for each of the ICMS, PIS and COFINS codes. Each label is looked up
 * in a fixed switch table, and any code not in that table gives an empty string.
 */
using System;

namespace SyriVia.Classes.AcessoDados.Cadastros
{
    /// <summary>
    /// Mutable data class with only the implicit parameterless constructor, so a fresh instance
    /// holds type defaults (0, false, null, DateTime.MinValue) until set. The derived properties
    /// read those defaults too: on a new instance GeradoEm gives 01/01/0001 00:00:00 in a culture
    /// whose separators are / and :, and every description property returns an empty string.
    /// </summary>
    public class NATOP62
    {
        #region Propriedades
        /// <summary>
        /// Record key as a long; it stays 0 until assigned, since nothing in the class generates
        /// it.
        /// </summary>
        private long natop62ID;
        public long NATOP62ID { get { return natop62ID; } set { natop62ID = value; } }

        /// <summary>
        /// Nullable, so null and Guid.Empty are two distinct states; the class never creates a
        /// value itself.
        /// </summary>
        private Guid? guid;
        public Guid? GUID { get { return guid; } set { guid = value; } }

        /// <summary>
        /// Non-nullable int, so an unset company shows up as 0 rather than null, unlike NaturezaID
        /// below.
        /// </summary>
        private int empresaID;
        public int EmpresaID { get { return empresaID; } set { empresaID = value; } }

        /// <summary>
        /// Nullable, so a record may carry no nature at all. The string NaturezaOperacao further
        /// down is a separate field and is not filled from this ID anywhere in the class.
        /// </summary>
        private int? naturezaID;
        public int? NaturezaID { get { return naturezaID; } set { naturezaID = value; } }

        /// <summary>
        /// Plain flag stored as given; no other member of this class reads it.
        /// </summary>
        private bool nFComSVA;
        public bool NFComSVA { get { return nFComSVA; } set { nFComSVA = value; } }

        private string codigo;
        public string Codigo { get { return codigo; } set { codigo = value; } }

        /// <summary>
        /// ICMS_CST_Descricao switches on this exact string, so only the two-digit form matches:
        /// "00" gets a label, while "0", " 00" or "00 " return an empty description.
        /// </summary>
        private string iCMS_CST;
        public string ICMS_CST { get { return iCMS_CST; } set { iCMS_CST = value; } }

        /// <summary>
        /// Read by PIS_CST_Descricao with the same exact, two-digit matching: "1" gives an empty
        /// label where "01" gives one.
        /// </summary>
        private string pIS_CST;
        public string PIS_CST { get { return pIS_CST; } set { pIS_CST = value; } }

        /// <summary>
        /// Read only by COFINS_CST_Descricao. It is independent of PIS_CST even though both use the
        /// same code table.
        /// </summary>
        private string cOFINS_CST;
        public string COFINS_CST { get { return cOFINS_CST; } set { cOFINS_CST = value; } }

        /// <summary>
        /// Unlike the ICMS, PIS and COFINS codes, the IBS/CBS code and class text have no
        /// description property here, so they are only ever available as stored.
        /// </summary>
        private string iBSCBS_CST;
        public string IBSCBS_CST { get { return iBSCBS_CST; } set { iBSCBS_CST = value; } }

        private string iBSCBS_ClassTrib;
        public string IBSCBS_ClassTrib { get { return iBSCBS_ClassTrib; } set { iBSCBS_ClassTrib = value; } }

        /// <summary>
        /// This flag is stored next to IBSCBS_CSTReg and IBSCBS_ClassTribReg. The class checks no
        /// consistency between them, so those two codes may hold values while the flag is false,
        /// and the flag may be true while they are null.
        /// </summary>
        private bool iBSCBS_TribRegularPossui;
        public bool IBSCBS_TribRegularPossui { get { return iBSCBS_TribRegularPossui; } set { iBSCBS_TribRegularPossui = value; } }

        private string iBSCBS_CSTReg;
        public string IBSCBS_CSTReg { get { return iBSCBS_CSTReg; } set { iBSCBS_CSTReg = value; } }

        private string iBSCBS_ClassTribReg;
        public string IBSCBS_ClassTribReg { get { return iBSCBS_ClassTribReg; } set { iBSCBS_ClassTribReg = value; } }

        /// <summary>
        /// Stored independently of ICMS_Calc_INTerestadualPossui below; the class does not tie one
        /// flag to the other or derive either from the ICMS code.
        /// </summary>
        private bool iCMS_Calc_INTerestadual;
        public bool ICMS_Calc_INTerestadual { get { return iCMS_Calc_INTerestadual; } set { iCMS_Calc_INTerestadual = value; } }

        private bool iCMS_Calc_INTerestadualPossui;
        public bool ICMS_Calc_INTerestadualPossui { get { return iCMS_Calc_INTerestadualPossui; } set { iCMS_Calc_INTerestadualPossui = value; } }

        /// <summary>
        /// Free text, stored and returned as given.
        /// </summary>
        private string codigo_Beneficio;
        public string Codigo_Beneficio { get { return codigo_Beneficio; } set { codigo_Beneficio = value; } }

        /// <summary>
        /// Plain flag; no member of this class reads it or filters on it.
        /// </summary>
        private bool ativo;
        public bool Ativo { get { return ativo; } set { ativo = value; } }

        /// <summary>
        /// CadastroID and Cadastro are separate fields, and nothing here resolves the name from the
        /// ID, so either one can be set without the other.
        /// </summary>
        private int cadastroID;
        public int CadastroID { get { return cadastroID; } set { cadastroID = value; } }

        /// <summary>
        /// Non-nullable, so an unset value is DateTime.MinValue rather than null, and GeradoEm
        /// formats that value instead of returning an empty string.
        /// </summary>
        private DateTime dataCadastro;
        public DateTime DataCadastro { get { return dataCadastro; } set { dataCadastro = value; } }

        private string cadastro;
        public string Cadastro { get { return cadastro; } set { cadastro = value; } }

        /// <summary>
        /// Formatted on every read with the current thread culture. In a custom format, / and :
        /// take that culture's date and time separators, and HH gives a 24-hour clock, so a 2:05 PM
        /// time appears as 14:05:00.
        /// </summary>
        public string GeradoEm { get { return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); } }
        /// <summary>
        /// Read-only alias of Cadastro, returning null when no creator name was set.
        /// </summary>
        public string GeradoPor { get { return cadastro; } }
        private string naturezaOperacao;
        /// <summary>
        /// Free text stored separately from NaturezaID; nothing in the class keeps the two in step.
        /// </summary>
        public string NaturezaOperacao { get { return naturezaOperacao; } set { naturezaOperacao = value; } }


        /// <summary>
        /// Labels only six ICMS codes: 00, 20, 40, 41, 51 and 90. Any other value, including other
        /// two-digit codes such as 10 or 60, an empty string or null, returns an empty string.
        /// Matching is exact and ordinal, so case and surrounding spaces matter.
        /// </summary>
        public string ICMS_CST_Descricao
        {
            get
            {
                var icmscst_desc = "";
                // A null iCMS_CST matches none of the constant cases, so it reaches default
                // instead of throwing.
                switch (iCMS_CST)
                {
                    case "00":
                        icmscst_desc = "00 - Tributada integralmente";
                        break;

                    case "20":
                        icmscst_desc = "20 - Com redução de base de cálculo";
                        break;

                    case "40":
                        icmscst_desc = "40 - Isenta";
                        break;
                    case "41":
                        icmscst_desc = "41 - Não tributada";
                        break;

                    case "51":
                        icmscst_desc = "51 - Diferimento";
                        break;
                    case "90":
                        icmscst_desc = "90 - Outras";
                        break;

                    // Also reached for null and empty input, which gives callers one empty-string
                    // result for every unknown code.
                    default:
                        icmscst_desc = "";
                        break;
                }
                return icmscst_desc;
            }
        }

        /// <summary>
        /// Labels codes 01 to 09, 49, 50 to 56, 60 to 67, 70 to 75, 98 and 99. A code in a gap,
        /// such as 10, 57 or 76, returns an empty string, and so do null and empty input. For
        /// example, "50" returns its credit label, while "5" with no leading zero returns an empty
        /// string.
        /// </summary>
        public string PIS_CST_Descricao
        {
            get
            {
                var piscst_desc = "";
                // Exact ordinal match on the stored text; null skips every case and falls to
                // default.
                switch (pIS_CST)
                {
                    case "01":
                        piscst_desc = "01 - Operação Tributável com Alíquota Básica";
                        break;
                    case "02":
                        piscst_desc = "02 - Operação Tributável com Alíquota Diferenciada";
                        break;
                    case "03":
                        piscst_desc = "03 - Operação Tributável com Alíquota por Unidade de Medida de Produto";
                        break;
                    case "04":
                        piscst_desc = "04 - Operação Tributável Monofásica - Revenda a Alíquota Zero";
                        break;
                    case "05":
                        piscst_desc = "05 - Operação Tributável por Substituição Tributária";
                        break;
                    case "06":
                        piscst_desc = "06 - Operação Tributável a Alíquota Zero";
                        break;
                    case "07":
                        piscst_desc = "07 - Operação Isenta da Contribuição";
                        break;
                    case "08":
                        piscst_desc = "08 - Operação sem Incidência da Contribuição";
                        break;
                    case "09":
                        piscst_desc = "09 - Operação com Suspensão da Contribuição";
                        break;
                    case "49":
                        piscst_desc = "49 - Outras Operações de Saída";
                        break;

                    case "50":
                        piscst_desc = "50 - Operação com Direito a Crédito - Vinculada Exclusivamente a Receita Tributada no Mercado Interno";
                        break;
                    case "51":
                        piscst_desc = "51 - Operação com Direito a Crédito - Vinculada Exclusivamente a Receita Não-Tributada no Mercado Interno";
                        break;
                    case "52":
                        piscst_desc = "52 - Operação com Direito a Crédito - Vinculada Exclusivamente a Receita de Exportação";
                        break;
                    case "53":
                        piscst_desc = "53 - Operação com Direito a Crédito - Vinculada a Receitas Tributadas e Não-Tributadas no Mercado Interno";
                        break;
                    case "54":
                        piscst_desc = "54 - Operação com Direito a Crédito - Vinculada a Receitas Tributadas no Mercado Interno e de Exportação";
                        break;
                    case "55":
                        piscst_desc = "55 - Operação com Direito a Crédito - Vinculada a Receitas Não Tributadas no Mercado Interno e de Exportação";
                        break;
                    case "56":
                        piscst_desc = "56 - Operação com Direito a Crédito - Vinculada a Receitas Tributadas e Não-Tributadas no Mercado Interno e de Exportação";
                        break;
                    case "60":
                        piscst_desc = "60 - Crédito Presumido - Operação de Aquisição Vinculada Exclusivamente a Receita Tributada no Mercado Interno";
                        break;
                    case "61":
                        piscst_desc = "61 - Crédito Presumido - Operação de Aquisição Vinculada Exclusivamente a Receita Não-Tributada no Mercado Interno";
                        break;
                    case "62":
                        piscst_desc = "62 - Crédito Presumido - Operação de Aquisição Vinculada Exclusivamente a Receita de Exportação";
                        break;
                    case "63":
                        piscst_desc = "63 - Crédito Presumido - Operação de Aquisição Vinculada a Receitas Tributadas e Não-Tributadas no Mercado Interno";
                        break;
                    case "64":
                        piscst_desc = "64 - Crédito Presumido - Operação de Aquisição Vinculada a Receitas Tributadas no Mercado Interno e de Exportação";
                        break;
                    case "65":
                        piscst_desc = "65 - Crédito Presumido - Operação de Aquisição Vinculada a Receitas Não-Tributadas no Mercado Interno e de Exportação";
                        break;
                    case "66":
                        piscst_desc = "66 - Crédito Presumido - Operação de Aquisição Vinculada a Receitas Tributadas e Não-Tributadas no Mercado Interno e de Exportação";
                        break;
                    case "67":
                        piscst_desc = "67 - Crédito Presumido - Outras Operações";
                        break;
                    case "70":
                        piscst_desc = "70 - Operação de Aquisição sem Direito a Crédito";
                        break;
                    case "71":
                        piscst_desc = "71 - Operação de Aquisição com Isenção";
                        break;
                    case "72":
                        piscst_desc = "72 - Operação de Aquisição com Suspensão";
                        break;
                    case "73":
                        piscst_desc = "73 - Operação de Aquisição a Alíquota Zero";
                        break;
                    case "74":
                        piscst_desc = "74 - Operação de Aquisição sem Incidência da Contribuição";
                        break;
                    case "75":
                        piscst_desc = "75 - Operação de Aquisição por Substituição Tributária";
                        break;
                    case "98":
                        piscst_desc = "98 - Outras Operações de Entrada";
                        break;
                    case "99":
                        piscst_desc = "99 - Outras Operações";
                        break;


                    // Reached for null, empty and unlisted codes, so the property never returns
                    // null.
                    default:
                        piscst_desc = "";
                        break;
                }
                return piscst_desc;
            }
        }

        /// <summary>
        /// Same code set and texts as PIS_CST_Descricao, but it reads cOFINS_CST, so a record whose
        /// PIS and COFINS codes differ gets different labels. The two tables are separate copies: a
        /// text edited in one is not changed in the other.
        /// </summary>
        public string COFINS_CST_Descricao
        {
            get
            {
                var cofinscst_desc = "";
                // As with PIS, null or a code missing from the table ends in the default branch
                // with an empty string.
                switch (cOFINS_CST)
                {
                    case "01":
                        cofinscst_desc = "01 - Operação Tributável com Alíquota Básica";
                        break;
                    case "02":
                        cofinscst_desc = "02 - Operação Tributável com Alíquota Diferenciada";
                        break;
                    case "03":
                        cofinscst_desc = "03 - Operação Tributável com Alíquota por Unidade de Medida de Produto";
                        break;
                    case "04":
                        cofinscst_desc = "04 - Operação Tributável Monofásica - Revenda a Alíquota Zero";
                        break;
                    case "05":
                        cofinscst_desc = "05 - Operação Tributável por Substituição Tributária";
                        break;
                    case "06":
                        cofinscst_desc = "06 - Operação Tributável a Alíquota Zero";
                        break;
                    case "07":
                        cofinscst_desc = "07 - Operação Isenta da Contribuição";
                        break;
                    case "08":
                        cofinscst_desc = "08 - Operação sem Incidência da Contribuição";
                        break;
                    case "09":
                        cofinscst_desc = "09 - Operação com Suspensão da Contribuição";
                        break;
                    case "49":
                        cofinscst_desc = "49 - Outras Operações de Saída";
                        break;

                    case "50":
                        cofinscst_desc = "50 - Operação com Direito a Crédito - Vinculada Exclusivamente a Receita Tributada no Mercado Interno";
                        break;
                    case "51":
                        cofinscst_desc = "51 - Operação com Direito a Crédito - Vinculada Exclusivamente a Receita Não-Tributada no Mercado Interno";
                        break;
                    case "52":
                        cofinscst_desc = "52 - Operação com Direito a Crédito - Vinculada Exclusivamente a Receita de Exportação";
                        break;
                    case "53":
                        cofinscst_desc = "53 - Operação com Direito a Crédito - Vinculada a Receitas Tributadas e Não-Tributadas no Mercado Interno";
                        break;
                    case "54":
                        cofinscst_desc = "54 - Operação com Direito a Crédito - Vinculada a Receitas Tributadas no Mercado Interno e de Exportação";
                        break;
                    case "55":
                        cofinscst_desc = "55 - Operação com Direito a Crédito - Vinculada a Receitas Não Tributadas no Mercado Interno e de Exportação";
                        break;
                    case "56":
                        cofinscst_desc = "56 - Operação com Direito a Crédito - Vinculada a Receitas Tributadas e Não-Tributadas no Mercado Interno e de Exportação";
                        break;
                    case "60":
                        cofinscst_desc = "60 - Crédito Presumido - Operação de Aquisição Vinculada Exclusivamente a Receita Tributada no Mercado Interno";
                        break;
                    case "61":
                        cofinscst_desc = "61 - Crédito Presumido - Operação de Aquisição Vinculada Exclusivamente a Receita Não-Tributada no Mercado Interno";
                        break;
                    case "62":
                        cofinscst_desc = "62 - Crédito Presumido - Operação de Aquisição Vinculada Exclusivamente a Receita de Exportação";
                        break;
                    case "63":
                        cofinscst_desc = "63 - Crédito Presumido - Operação de Aquisição Vinculada a Receitas Tributadas e Não-Tributadas no Mercado Interno";
                        break;
                    case "64":
                        cofinscst_desc = "64 - Crédito Presumido - Operação de Aquisição Vinculada a Receitas Tributadas no Mercado Interno e de Exportação";
                        break;
                    case "65":
                        cofinscst_desc = "65 - Crédito Presumido - Operação de Aquisição Vinculada a Receitas Não-Tributadas no Mercado Interno e de Exportação";
                        break;
                    case "66":
                        cofinscst_desc = "66 - Crédito Presumido - Operação de Aquisição Vinculada a Receitas Tributadas e Não-Tributadas no Mercado Interno e de Exportação";
                        break;
                    case "67":
                        cofinscst_desc = "67 - Crédito Presumido - Outras Operações";
                        break;
                    case "70":
                        cofinscst_desc = "70 - Operação de Aquisição sem Direito a Crédito";
                        break;
                    case "71":
                        cofinscst_desc = "71 - Operação de Aquisição com Isenção";
                        break;
                    case "72":
                        cofinscst_desc = "72 - Operação de Aquisição com Suspensão";
                        break;
                    case "73":
                        cofinscst_desc = "73 - Operação de Aquisição a Alíquota Zero";
                        break;
                    case "74":
                        cofinscst_desc = "74 - Operação de Aquisição sem Incidência da Contribuição";
                        break;
                    case "75":
                        cofinscst_desc = "75 - Operação de Aquisição por Substituição Tributária";
                        break;
                    case "98":
                        cofinscst_desc = "98 - Outras Operações de Entrada";
                        break;
                    case "99":
                        cofinscst_desc = "99 - Outras Operações";
                        break;


                    // Keeps the result non-null for every input.
                    default:
                        cofinscst_desc = "";
                        break;
                }
                return cofinscst_desc;
            }
        }
        #endregion
    }
}

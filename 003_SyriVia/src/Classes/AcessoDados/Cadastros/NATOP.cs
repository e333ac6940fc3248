/*
 * Describes one company's tax setup for an operation nature: a CFOP code and description, CST
 * codes for ICMS, IPI, PIS, COFINS and IBS/CBS, IPI and interstate ICMS flags, a benefit code and
 * audit fields. Stored values pass through private fields unchanged. The logic lives in read-only
 * properties that turn them into display text. NaturezaOperacao joins the CFOP code and
 * description, and four description properties map a CST string through a switch to a fixed label.
 * Lookups are exact, case-sensitive string matches, and each property picks its own fallback for
 * unknown codes.
 */
using System;

namespace SyriVia.Classes.AcessoDados.Cadastros
{
    public class NATOP
    {
        /// <summary>
        /// The key is long while empresaID, naturezaID and cadastroID are int, so readers filling
        /// this object need the matching numeric types.
        /// </summary>
        private long natopID;
        private Guid? guid;
        private int empresaID;
        private int naturezaID;
        private string codigo;
        /// <summary>
        /// CST codes are held as strings rather than numbers. This keeps two-digit codes with a
        /// leading zero, such as "00" or "01", in the exact form the description switches compare
        /// against.
        /// </summary>
        private string iCMS_CST;
        /// <summary>
        /// Stored on its own; IPI_CST_Descricao does not read it. A record marked as not subject to
        /// IPI still shows the label of any listed iPI_CST.
        /// </summary>
        private bool iPI_Sujeito;
        private string iPI_CST;
        private string iPI_CodEnquadramento;
        private string pIS_CST;
        private string cOFINS_CST;
        /// <summary>
        /// The IBS/CBS fields come in two sets. One is iBSCBS_CST with iBSCBS_ClassTrib, and the
        /// other is the Reg-suffixed pair next to the iBSCBS_TribRegularPossui flag. None of them
        /// has a description property, and nothing here clears the Reg pair when the flag is false.
        /// </summary>
        private string iBSCBS_CST;
        private string iBSCBS_ClassTrib;
        private bool iBSCBS_TribRegularPossui;
        private string iBSCBS_CSTReg;
        private string iBSCBS_ClassTribReg;
        /// <summary>
        /// The interstate ICMS pair is two independent booleans; no property derives one from the
        /// other.
        /// </summary>
        private bool iCMS_Calc_INTerestadual;
        private bool iCMS_Calc_INTerestadualPossui;
        /// <summary>
        /// Kept as free text with no lookup or format check.
        /// </summary>
        private string codigo_Beneficio;
        private bool ativo;
        private string cadastro;
        /// <summary>
        /// cfop and cfopDescricao are separate fields, and only NaturezaOperacao joins them.
        /// </summary>
        private string cfop;
        private string cfopDescricao;
        private int cadastroID;
        private DateTime dataCadastro;


        public long NATOPID
        {
            get { return natopID; }
            set { natopID = value; }
        }

        public Guid? GUID
        {
            get { return guid; }
            set { guid = value; }
        }

        public int EmpresaID
        {
            get { return empresaID; }
            set { empresaID = value; }
        }

        public int NaturezaID
        {
            get { return naturezaID; }
            set { naturezaID = value; }
        }

        public string Codigo
        {
            get { return codigo; }
            set { codigo = value; }
        }

        /// <summary>
        /// Setting this changes what ICMS_CST_Descricao returns on its next read. The label is
        /// computed from the field each time, not cached.
        /// </summary>
        public string ICMS_CST
        {
            get { return iCMS_CST; }
            set { iCMS_CST = value; }
        }

        public bool IPI_Sujeito
        {
            get { return iPI_Sujeito; }
            set { iPI_Sujeito = value; }
        }

        public string IPI_CST
        {
            get { return iPI_CST; }
            set { iPI_CST = value; }
        }

        public string IPI_CodEnquadramento
        {
            get { return iPI_CodEnquadramento; }
            set { iPI_CodEnquadramento = value; }
        }

        public string PIS_CST
        {
            get { return pIS_CST; }
            set { pIS_CST = value; }
        }

        public string COFINS_CST
        {
            get { return cOFINS_CST; }
            set { cOFINS_CST = value; }
        }

        public string IBSCBS_CST
        {
            get { return iBSCBS_CST; }
            set { iBSCBS_CST = value; }
        }

        public string IBSCBS_ClassTrib
        {
            get { return iBSCBS_ClassTrib; }
            set { iBSCBS_ClassTrib = value; }
        }

        public bool IBSCBS_TribRegularPossui
        {
            get { return iBSCBS_TribRegularPossui; }
            set { iBSCBS_TribRegularPossui = value; }
        }

        public string IBSCBS_CSTReg
        {
            get { return iBSCBS_CSTReg; }
            set { iBSCBS_CSTReg = value; }
        }

        public string IBSCBS_ClassTribReg
        {
            get { return iBSCBS_ClassTribReg; }
            set { iBSCBS_ClassTribReg = value; }
        }

        public bool ICMS_Calc_INTerestadual
        {
            get { return iCMS_Calc_INTerestadual; }
            set { iCMS_Calc_INTerestadual = value; }
        }

        public bool ICMS_Calc_INTerestadualPossui
        {
            get { return iCMS_Calc_INTerestadualPossui; }
            set { iCMS_Calc_INTerestadualPossui = value; }
        }

        public string Codigo_Beneficio
        {
            get { return codigo_Beneficio; }
            set { codigo_Beneficio = value; }
        }

        /// <summary>
        /// A plain flag; none of the description or display properties checks it.
        /// </summary>
        public bool Ativo
        {
            get { return ativo; }
            set { ativo = value; }
        }

        public string Cadastro
        {
            get { return cadastro; }
            set { cadastro = value; }
        }

        /// <summary>
        /// A string, so NaturezaOperacao shows it exactly as stored, including any spaces or
        /// leading zeros.
        /// </summary>
        public string Cfop
        {
            get { return cfop; }
            set { cfop = value; }
        }

        public string CfopDescricao
        {
            get { return cfopDescricao; }
            set { cfopDescricao = value; }
        }

        public int CadastroID
        {
            get { return cadastroID; }
            set { cadastroID = value; }
        }

        public DateTime DataCadastro
        {
            get { return dataCadastro; }
            set { dataCadastro = value; }
        }

        /// <summary>
        /// Display text of dataCadastro using the current culture's separators. An unset
        /// DataCadastro prints the DateTime default.
        /// </summary>
        public string GeradoEm
        {
            get { return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); }
        }

        /// <summary>
        /// Returns the cadastro name. It has no setter, so it changes only through Cadastro.
        /// </summary>
        public string GeradoPor
        {
            get { return cadastro; }
        }

        /// <summary>
        /// Concatenates with a fixed " - " separator: Cfop "1234" and CfopDescricao "Teste" give
        /// "1234 - Teste". C# concatenation treats null as empty, so a missing description yields
        /// "1234 - " and a missing code " - Teste", never an exception.
        /// </summary>
        public string NaturezaOperacao
        {
            get { return cfop + " - " + cfopDescricao; }
        }

        /// <summary>
        /// Maps iCMS_CST to a label that starts with the code itself. One switch covers both the
        /// two-digit codes and the three-digit codes from 101 to 900, whose labels mention the
        /// Simples Nacional, so this field may hold either kind.
        /// </summary>
        public string ICMS_CST_Descricao
        {
            get
            {
                // Every branch, including default, overwrites this initial value before the
                // return.
                string retorno = "";
                
                // A switch on a null string matches no case and falls to default, so an unset
                // iCMS_CST returns an empty string instead of throwing.
                switch (iCMS_CST)
                {
                    // Matching is exact, so "0", " 00" or "00 " hit no case and fall to default.
                    // Stored codes need to be trimmed and zero-padded to two digits to get a
                    // label.
                    case "00":
                        retorno = "00 - Tributada integralmente";
                        break;
                    // The cases are in ascending order, which has no effect on matching. A new
                    // code can go anywhere in the switch, but C# rejects a duplicate case label at
                    // compile time.
                    case "02":
                        retorno = "02 - Tributação monofásica própria sobre combustíveis";
                        break;
                    case "10":
                        retorno = "10 - Tributada e com cobrança do icms por substituição tributária";
                        break;
                    case "15":
                        retorno = "15 - Tributação monofásica própria e com responsabilidade pela retenção sobre combustíveis";
                        break;
                    case "20":
                        retorno = "20 - Com redução de base de cálculo";
                        break;
                    case "30":
                        retorno = "30 - Isenta ou não tributada e com cobrança do icms por substituição tributária";
                        break;
                    case "40":
                        retorno = "40 - Isenta";
                        break;
                    case "41":
                        retorno = "41 - Não tributada";
                        break;
                    case "50":
                        retorno = "50 - Suspensão";
                        break;
                    case "51":
                        retorno = "51 - Diferimento";
                        break;
                    case "53":
                        retorno = "53 - Tributação monofásica sobre combustíveis com recolhimento diferido";
                        break;
                    // Codes that differ only in the last digit, such as 60 and 61 or 50 and 51,
                    // are distinct strings with unrelated labels.
                    case "60":
                        retorno = "60 - Icms cobrado anteriormente por substituição tributária";
                        break;
                    case "61":
                        retorno = "61 - Tributação monofásica sobre combustíveis cobrada anteriormente";
                        break;
                    case "70":
                        retorno = "70 - Com redução de base de cálculo e cobrança do icms por substituição tributária";
                        break;
                    case "90":
                        retorno = "90 - Outras";
                        break;
                    // From here on the codes have three digits and the labels refer to the Simples
                    // Nacional. "101" and "10" are distinct strings, so a two-digit code never
                    // matches a three-digit case.
                    case "101":
                        retorno = "101 - Tributada pelo Simples Nacional com permissão de crédito";
                        break;
                    case "102":
                        retorno = "102 - Tributada pelo Simples Nacional sem permissão de crédito";
                        break;
                    case "103":
                        retorno = "103 - Isenção do ICMS no Simples Nacional para faixa de receita bruta";
                        break;
                    case "201":
                        retorno = "201 - Tributada pelo Simples Nacional com permissão de crédito e com cobrança do ICMS por ST";
                        break;
                    case "202":
                        retorno = "202 - Tributada pelo Simples Nacional sem permissão de crédito e com cobrança do ICMS por ST";
                        break;
                    case "203":
                        retorno = "203 - Isenção do ICMS no Simples Nacional para faixa de receita bruta e com cobrança do ICMS por ST";
                        break;
                    // Only 300 and 400 are listed between 203 and 500, so any other code in that
                    // range falls to default.
                    case "300":
                        retorno = "300 - Imune";
                        break;
                    case "400":
                        retorno = "400 - Não tributada pelo Simples Nacional";
                        break;
                    case "500":
                        retorno = "500 - ICMS cobrado anteriormente por substituição tributária (substituído) ou por antecipação";
                        break;
                    case "900":
                        retorno = "900 - Outros";
                        break;
                    // Unknown or missing codes return an empty string. IPI_CST_Descricao differs
                    // here, because its fallback is non-empty text.
                    default:
                        retorno = "";
                        break;
                }
                
                return retorno;
            }
        }

        /// <summary>
        /// Maps iPI_CST to a label. The cases up to 49 carry Entrada labels and those from 50 carry
        /// Saída labels.
        /// </summary>
        public string IPI_CST_Descricao
        {
            get
            {
                string retorno = "";

                // A null or empty iPI_CST reaches default like any other unknown code.
                switch (iPI_CST)
                {
                    // Cases 00 to 05 cover entries with credit recovery, zero rate, exemption,
                    // non-taxed status, immunity and suspension. Cases 50 to 55 follow the same
                    // order for exits, with 50 as a plain taxed exit.
                    case "00":
                        retorno = "00 - Entrada com recuperação de crédito";
                        break;
                    case "01":
                        retorno = "01 - Entrada tributada com alíquota zero";
                        break;
                    case "02":
                        retorno = "02 - Entrada isenta";
                        break;
                    case "03":
                        retorno = "03 - Entrada não-tributada";
                        break;
                    case "04":
                        retorno = "04 - Entrada imune";
                        break;
                    case "05":
                        retorno = "05 - Entrada com suspensão";
                        break;
                    // 49 and 99 are the catch-all labels of each group. The codes between 05 and
                    // 49 and between 55 and 99 have no case and fall to default.
                    case "49":
                        retorno = "49 - Outras entradas";
                        break;
                    case "50":
                        retorno = "50 - Saída tributada";
                        break;
                    case "51":
                        retorno = "51 - Saída tributada com alíquota zero";
                        break;
                    case "52":
                        retorno = "52 - Saída isenta";
                        break;
                    case "53":
                        retorno = "53 - Saída não-tributada";
                        break;
                    case "54":
                        retorno = "54 - Saída imune";
                        break;
                    case "55":
                        retorno = "55 - Saída com suspensão";
                        break;
                    case "99":
                        retorno = "99 - Outras Saídas";
                        break;
                    // Unlike the other three tables, the fallback here is the text "Não possui
                    // IPI". A null, empty or mistyped iPI_CST therefore reads as having no IPI
                    // rather than as blank.
                    default:
                        retorno = "Não possui IPI";
                        break;
                }
                
                return retorno;
            }
        }

        /// <summary>
        /// Maps pIS_CST to a label through exact string matches. It returns an empty string for
        /// anything unlisted, including null.
        /// </summary>
        public string PIS_CST_Descricao
        {
            get
            {
                string retorno = "";
                switch (pIS_CST)
                {
                    // By their label texts, 01 to 09 are taxable, exempt, non-incident or
                    // suspended operations, and 49 is other exit operations. 50 to 56 carry credit
                    // rights, 60 to 67 presumed credit, and 70 to 75, 98 and 99 acquisitions and
                    // other operations.
                    case "01":
                        retorno = "01 - Operação Tributável com Alíquota Básica";
                        break;
                    case "02":
                        retorno = "02 - Operação Tributável com Alíquota Diferenciada";
                        break;
                    case "03":
                        retorno = "03 - Operação Tributável com Alíquota por Unidade de Medida de Produto";
                        break;
                    case "04":
                        retorno = "04 - Operação Tributável Monofásica - Revenda a Alíquota Zero";
                        break;
                    case "05":
                        retorno = "05 - Operação Tributável por Substituição Tributária";
                        break;
                    case "06":
                        retorno = "06 - Operação Tributável a Alíquota Zero";
                        break;
                    case "07":
                        retorno = "07 - Operação Isenta da Contribuição";
                        break;
                    case "08":
                        retorno = "08 - Operação sem Incidência da Contribuição";
                        break;
                    case "09":
                        retorno = "09 - Operação com Suspensão da Contribuição";
                        break;
                    case "49":
                        retorno = "49 - Outras Operações de Saída";
                        break;
                    case "50":
                        retorno = "50 - Operação com Direito a Crédito - Vinculada Exclusivamente a Receita Tributada no Mercado Interno";
                        break;
                    case "51":
                        retorno = "51 - Operação com Direito a Crédito - Vinculada Exclusivamente a Receita Não-Tributada no Mercado Interno";
                        break;
                    case "52":
                        retorno = "52 - Operação com Direito a Crédito - Vinculada Exclusivamente a Receita de Exportação";
                        break;
                    case "53":
                        retorno = "53 - Operação com Direito a Crédito - Vinculada a Receitas Tributadas e Não-Tributadas no Mercado Interno";
                        break;
                    case "54":
                        retorno = "54 - Operação com Direito a Crédito - Vinculada a Receitas Tributadas no Mercado Interno e de Exportação";
                        break;
                    case "55":
                        retorno = "55 - Operação com Direito a Crédito - Vinculada a Receitas Não Tributadas no Mercado Interno e de Exportação";
                        break;
                    case "56":
                        retorno = "56 - Operação com Direito a Crédito - Vinculada a Receitas Tributadas e Não-Tributadas no Mercado Interno e de Exportação";
                        break;
                    // Presumed-credit codes 60 to 66 mirror the revenue splits of 50 to 56, with
                    // 67 as their catch-all.
                    case "60":
                        retorno = "60 - Crédito Presumido - Operação de Aquisição Vinculada Exclusivamente a Receita Tributada no Mercado Interno";
                        break;
                    case "61":
                        retorno = "61 - Crédito Presumido - Operação de Aquisição Vinculada Exclusivamente a Receita Não-Tributada no Mercado Interno";
                        break;
                    case "62":
                        retorno = "62 - Crédito Presumido - Operação de Aquisição Vinculada Exclusivamente a Receita de Exportação";
                        break;
                    case "63":
                        retorno = "63 - Crédito Presumido - Operação de Aquisição Vinculada a Receitas Tributadas e Não-Tributadas no Mercado Interno";
                        break;
                    case "64":
                        retorno = "64 - Crédito Presumido - Operação de Aquisição Vinculada a Receitas Tributadas no Mercado Interno e de Exportação";
                        break;
                    case "65":
                        retorno = "65 - Crédito Presumido - Operação de Aquisição Vinculada a Receitas Não-Tributadas no Mercado Interno e de Exportação";
                        break;
                    case "66":
                        retorno = "66 - Crédito Presumido - Operação de Aquisição Vinculada a Receitas Tributadas e Não-Tributadas no Mercado Interno e de Exportação";
                        break;
                    case "67":
                        retorno = "67 - Crédito Presumido - Outras Operações";
                        break;
                    case "70":
                        retorno = "70 - Operação de Aquisição sem Direito a Crédito";
                        break;
                    case "71":
                        retorno = "71 - Operação de Aquisição com Isenção";
                        break;
                    case "72":
                        retorno = "72 - Operação de Aquisição com Suspensão";
                        break;
                    case "73":
                        retorno = "73 - Operação de Aquisição a Alíquota Zero";
                        break;
                    case "74":
                        retorno = "74 - Operação de Aquisição sem Incidência da Contribuição";
                        break;
                    case "75":
                        retorno = "75 - Operação de Aquisição por Substituição Tributária";
                        break;
                    case "98":
                        retorno = "98 - Outras Operações de Entrada";
                        break;
                    case "99":
                        retorno = "99 - Outras Operações";
                        break;
                    // Returns an empty string for any unlisted code, the same fallback as the ICMS
                    // table.
                    default:
                        retorno = "";
                        break;
                }
                return retorno;
            }
        }

        /// <summary>
        /// Maps cOFINS_CST with the same codes and label texts as PIS_CST_Descricao. The two are
        /// separate switches, so a change to one is not picked up by the other. For example, a case
        /// added only to the PIS table leaves COFINS returning an empty string for that code.
        /// </summary>
        public string COFINS_CST_Descricao
        {
            get
            {
                string retorno = "";
                // As in the PIS switch, a null cOFINS_CST goes to default without an exception.
                switch (cOFINS_CST)
                {
                    case "01":
                        retorno = "01 - Operação Tributável com Alíquota Básica";
                        break;
                    case "02":
                        retorno = "02 - Operação Tributável com Alíquota Diferenciada";
                        break;
                    case "03":
                        retorno = "03 - Operação Tributável com Alíquota por Unidade de Medida de Produto";
                        break;
                    case "04":
                        retorno = "04 - Operação Tributável Monofásica - Revenda a Alíquota Zero";
                        break;
                    case "05":
                        retorno = "05 - Operação Tributável por Substituição Tributária";
                        break;
                    case "06":
                        retorno = "06 - Operação Tributável a Alíquota Zero";
                        break;
                    case "07":
                        retorno = "07 - Operação Isenta da Contribuição";
                        break;
                    case "08":
                        retorno = "08 - Operação sem Incidência da Contribuição";
                        break;
                    case "09":
                        retorno = "09 - Operação com Suspensão da Contribuição";
                        break;
                    case "49":
                        retorno = "49 - Outras Operações de Saída";
                        break;
                    case "50":
                        retorno = "50 - Operação com Direito a Crédito - Vinculada Exclusivamente a Receita Tributada no Mercado Interno";
                        break;
                    case "51":
                        retorno = "51 - Operação com Direito a Crédito - Vinculada Exclusivamente a Receita Não-Tributada no Mercado Interno";
                        break;
                    case "52":
                        retorno = "52 - Operação com Direito a Crédito - Vinculada Exclusivamente a Receita de Exportação";
                        break;
                    case "53":
                        retorno = "53 - Operação com Direito a Crédito - Vinculada a Receitas Tributadas e Não-Tributadas no Mercado Interno";
                        break;
                    case "54":
                        retorno = "54 - Operação com Direito a Crédito - Vinculada a Receitas Tributadas no Mercado Interno e de Exportação";
                        break;
                    case "55":
                        retorno = "55 - Operação com Direito a Crédito - Vinculada a Receitas Não Tributadas no Mercado Interno e de Exportação";
                        break;
                    case "56":
                        retorno = "56 - Operação com Direito a Crédito - Vinculada a Receitas Tributadas e Não-Tributadas no Mercado Interno e de Exportação";
                        break;
                    case "60":
                        retorno = "60 - Crédito Presumido - Operação de Aquisição Vinculada Exclusivamente a Receita Tributada no Mercado Interno";
                        break;
                    case "61":
                        retorno = "61 - Crédito Presumido - Operação de Aquisição Vinculada Exclusivamente a Receita Não-Tributada no Mercado Interno";
                        break;
                    case "62":
                        retorno = "62 - Crédito Presumido - Operação de Aquisição Vinculada Exclusivamente a Receita de Exportação";
                        break;
                    case "63":
                        retorno = "63 - Crédito Presumido - Operação de Aquisição Vinculada a Receitas Tributadas e Não-Tributadas no Mercado Interno";
                        break;
                    case "64":
                        retorno = "64 - Crédito Presumido - Operação de Aquisição Vinculada a Receitas Tributadas no Mercado Interno e de Exportação";
                        break;
                    case "65":
                        retorno = "65 - Crédito Presumido - Operação de Aquisição Vinculada a Receitas Não-Tributadas no Mercado Interno e de Exportação";
                        break;
                    case "66":
                        retorno = "66 - Crédito Presumido - Operação de Aquisição Vinculada a Receitas Tributadas e Não-Tributadas no Mercado Interno e de Exportação";
                        break;
                    case "67":
                        retorno = "67 - Crédito Presumido - Outras Operações";
                        break;
                    case "70":
                        retorno = "70 - Operação de Aquisição sem Direito a Crédito";
                        break;
                    case "71":
                        retorno = "71 - Operação de Aquisição com Isenção";
                        break;
                    case "72":
                        retorno = "72 - Operação de Aquisição com Suspensão";
                        break;
                    case "73":
                        retorno = "73 - Operação de Aquisição a Alíquota Zero";
                        break;
                    case "74":
                        retorno = "74 - Operação de Aquisição sem Incidência da Contribuição";
                        break;
                    case "75":
                        retorno = "75 - Operação de Aquisição por Substituição Tributária";
                        break;
                    // 98 and 99 come after 75 with no codes between them, so 76 to 97 fall to
                    // default and return an empty string.
                    case "98":
                        retorno = "98 - Outras Operações de Entrada";
                        break;
                    case "99":
                        retorno = "99 - Outras Operações";
                        break;
                    // Uses the same empty-string fallback as PIS and ICMS. An empty result marks
                    // an unmapped code in these three tables but not in the IPI one.
                    default:
                        retorno = "";
                        break;
                }
                return retorno;
            }
        }
    }

    
}

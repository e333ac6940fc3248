/*
 * Reads NATOP62 records and the NaturezaOperecao catalogue from SQL Server, both for dropdown
 * search and for loading single records or lists. Each method writes its SQL text and parameters
 * into _cn.ComandoSQL, runs it through _cn.ExecutaSelect with an ErrorComando, and maps the
 * returned DataTable rows to SelectizeAjaxPostModelBOOutput items or NATOP62Dados objects. Every
 * public read except SelectByCodigoExists returns null at once when _userBO is null;
 * SelectByCodigoExists instead drops its company filter. A failed query and an empty result are
 * handled the same way, and each method turns both into null, an empty list, false or a
 * placeholder option. Two private helpers build the log text for a deletion and an insertion.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using NATOP62Dados = SyriVia.Classes.AcessoDados.Cadastros.NATOP62;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    /// <summary>
    /// Tabela de NATOP62.
    /// </summary>
    public partial class NATOP62
    {
        #region Select
        /// <summary>
        /// Funcão que carrega as naturezas para o selectize.
        /// </summary>
        public List<SelectizeAjaxPostModelBOOutput> SelectNaturezaOperacaoDataToSelectize(SelectizeAjaxPostModelBOInput selectize, bool NaturezaOnly212262)
        {
            // Without a user context there is nothing to query, so the caller gets null rather
            // than the placeholder list built further down.
            if (_userBO == null)
                return null;

            List<SelectizeAjaxPostModelBOOutput> lstSelectize = new List<SelectizeAjaxPostModelBOOutput>();

            // The base query starts with WHERE 1 = 1 so that every optional filter below can be
            // appended as a plain "AND ..." line, whether or not an earlier filter was added.
            StringBuilder sql = new StringBuilder();
            //COMMAND TEXT
            sql = sql.AppendLine($@"
				                    SELECT n.NaturezaID, n.Descricao, n.Codigo, n.ForaEstado, n.Devolucao, n.Entrada, n.Importacao, n.Exportacao
				                    FROM NaturezaOperecao n WITH (NOLOCK) 
				                    WHERE 1 = 1 ");

            // When the flag is set, the search is limited to a fixed list of NaturezaID values;
            // with the flag off, every row in NaturezaOperecao is a candidate.
            if (NaturezaOnly212262)
                sql.AppendLine("AND (n.NaturezaID IN (49, 4, 5, 6, 7, 8, 9, 10, 416, 12, 13, 14, 15, 16, 17, 18, 20))");


            //TEXT
            if (!string.IsNullOrEmpty(selectize.inputText))
            {
                // Matches the typed text anywhere in Descricao, in Codigo, or in the combined
                // "Codigo - Descricao" label that the dropdown shows, so text copied from an
                // option's label still finds it. The COALESCE guards only take effect if @Text is
                // empty, and this block is only added when inputText is non-empty.
                sql.AppendLine(@"AND (
                                            (COALESCE(@Text, '') = '' OR n.Descricao LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR n.Codigo LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR n.Codigo + ' - ' + n.Descricao LIKE '%' + @Text + '%')
                                         )");

                // The parameter is added only when the text clause is appended, so the query text
                // and the parameter list stay in step.
                _cn.ComandoSQL.Parameters.AddWithValue("@Text", selectize.inputText ?? "");
            }

            //VALUE
            if (!string.IsNullOrEmpty(selectize.inputValue))
            {
                // The UNION adds the row whose NaturezaID equals the current inputValue even when
                // it does not match the typed text, so an already selected option stays in the
                // list. UNION also removes the duplicate when that row matches the text as well.
                sql.AppendLine(@"
                UNION
				SELECT n.NaturezaID, n.Descricao, n.Codigo, n.ForaEstado, n.Devolucao, n.Entrada, n.Importacao, n.Exportacao
				FROM NaturezaOperecao n WITH (NOLOCK) 
				WHERE n.NaturezaID = @Value");

                // The same fixed ID list is applied to the value branch; with the flag set, a
                // selected ID outside the list is not returned.
                if (NaturezaOnly212262)
                    sql.AppendLine("AND (n.NaturezaID IN (49, 4, 5, 6, 7, 8, 9, 10, 416, 12, 13, 14, 15, 16, 17, 18, 20))");

                _cn.ComandoSQL.Parameters.AddWithValue("@Value", selectize.inputValue ?? "");
            }

            // The ORDER BY is written once at the end, so it sorts the combined output of both
            // branches of the UNION.
            sql.AppendLine("ORDER BY n.Codigo, n.Descricao");

            //Executando a pesquisa
            _cn.ComandoSQL.CommandText = sql.ToString();

            ErrorComando error = new ErrorComando();
            // ExecutaSelect reports failure through the error object; a failed query is treated
            // below exactly like an empty result.
            DataTable dt = _cn.ExecutaSelect(ref error);

            // Each flag column is cast directly to bool, so these columns must not hold NULL, or
            // the cast throws an InvalidCastException for that row.
            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    SelectizeAjaxPostModelBOOutput outputData = new SelectizeAjaxPostModelBOOutput();

                    // The label has the form "Codigo - Descricao"; a row with Codigo "A" and
                    // Descricao "B" shows as "A - B".
                    outputData.Text = row["Codigo"].ToString() + " - " + row["Descricao"].ToString();
                    outputData.ID = row["NaturezaID"].ToString();
                    // The anonymous Data object carries the row's five flags to the client
                    // alongside the option, so the caller can react to the chosen nature without
                    // another query.
                    outputData.Data = new
                    {
                        ForaEstado = (bool)row["ForaEstado"],
                        Devolucao = (bool)row["Devolucao"],
                        Entrada = (bool)row["Entrada"],
                        Importacao = (bool)row["Importacao"],
                        Exportacao = (bool)row["Exportacao"]
                    };

                    lstSelectize.Add(outputData);
                }

                return lstSelectize;
            }

            // Reached on a query error or zero rows: the list then holds a single option with an
            // empty ID and a message text, so the dropdown shows why it has no choices.
            if (lstSelectize == null || lstSelectize.Count == 0)
            {
                SelectizeAjaxPostModelBOOutput outputData = new SelectizeAjaxPostModelBOOutput();
                outputData.Text = "Nenhuma natureza de operação cadastrada!";
                outputData.ID = "";

                lstSelectize.Add(outputData);
            }

            return lstSelectize;
        }

        /// <summary>
        /// Lists the active NATOP62 rows of the user's company for a dropdown. It supports text
        /// search, keeps the currently selected row in the list, and can filter by the NFComSVA
        /// flag through idReference.
        /// </summary>
        public List<SelectizeAjaxPostModelBOOutput> SelectNATOP62DataToSelectize(SelectizeAjaxPostModelBOInput selectize)
        {
            //Validações
            if (_userBO == null)
                return null;

            bool? naopossuisvaFiltro = null;
            // idReference is trimmed and lower-cased before it is compared, so " SVA " and "True"
            // are read the same as "sva" and "true".
            string envioNFComSVA = (selectize.idReference ?? string.Empty).Trim().ToLowerInvariant();
            // "sva", "1" or "true" sets the filter to true; "normal", "0" or "false" sets it to
            // false; any other value, including null or empty, leaves it null, and the SQL check
            // "@NFComSVA IS NULL OR ..." then keeps SVA and non-SVA rows alike.
            if (envioNFComSVA == "sva" || envioNFComSVA == "1" || envioNFComSVA == "true")
                naopossuisvaFiltro = true;
            else if (envioNFComSVA == "normal" || envioNFComSVA == "0" || envioNFComSVA == "false")
                naopossuisvaFiltro = false;

            List<SelectizeAjaxPostModelBOOutput> lstSelectize = new List<SelectizeAjaxPostModelBOOutput>();

            // The LEFT JOIN keeps NATOP62 rows that have no matching NaturezaOperecao; for those
            // rows CFOP and Descricao come back NULL. Only rows with Ativo = 1 from the user's
            // company pass this first branch.
            StringBuilder sql = new StringBuilder();
            //COMMAND TEXT
            sql = sql.AppendLine($@"
				                    SELECT n.NATOP62ID, n.GUID, n.EmpresaID, n.NaturezaID, n.NFComSVA, n.Codigo, no.Codigo as CFOP, no.Descricao, ICMS_CST, PIS_CST, COFINS_CST
				                    FROM NATOP62 n WITH (NOLOCK)
									LEFT JOIN NaturezaOperecao no on n.NaturezaID = no.NaturezaID
				                    WHERE n.EmpresaID = @EmpresaID AND n.Ativo = 1
                                      AND (@NFComSVA IS NULL OR n.NFComSVA = @NFComSVA)");


            //TEXT
            if (!string.IsNullOrEmpty(selectize.inputText))
            {
                // ISNULL turns missing nature data into empty strings so the LIKE tests and the
                // concatenated label do not turn NULL. The last test lets a search for "SVA" or
                // "NATOP" match every row with NFComSVA = 1, even when none of its own text
                // contains those letters.
                sql.AppendLine(@"AND (
                                            (COALESCE(@Text, '') = '' OR ISNULL(no.Descricao, '') LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR n.Codigo LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR ISNULL(no.Codigo, '') LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR ISNULL(no.Codigo, '') + ' - ' + ISNULL(no.Descricao, '') LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR (n.NFComSVA = 1 AND 'NATOP SVA' LIKE '%' + @Text + '%'))
                                         )");

                // Added only together with the text clause that uses it.
                _cn.ComandoSQL.Parameters.AddWithValue("@Text", selectize.inputText ?? "");
            }

            //VALUE
            if (!string.IsNullOrEmpty(selectize.inputValue))
            {
                // This branch brings back the selected NATOP62ID even if it does not match the
                // text. It checks the company and the SVA filter but not Ativo, so an inactive
                // record that is already selected still shows up.
                sql.AppendLine(@"
                UNION
				SELECT n.NATOP62ID, n.GUID, n.EmpresaID, n.NaturezaID, n.NFComSVA, n.Codigo, no.Codigo as CFOP, no.Descricao, n.ICMS_CST, n.PIS_CST, n.COFINS_CST
				FROM NATOP62 n WITH (NOLOCK)
				LEFT JOIN NaturezaOperecao no ON n.NaturezaID = no.NaturezaID
				WHERE n.EmpresaID = @EmpresaID AND n.NATOP62ID = @Value
                  AND (@NFComSVA IS NULL OR n.NFComSVA = @NFComSVA)");

                // inputValue is passed as a string and compared with NATOP62ID on the server side.
                _cn.ComandoSQL.Parameters.AddWithValue("@Value", selectize.inputValue ?? "");
            }

            // Codigo and Descricao here are the output column names of the union; Codigo is the
            // NATOP's own code, because the nature's code is returned under the alias CFOP.
            sql.AppendLine("ORDER BY Codigo, Descricao");

            //Executando a pesquisa
            _cn.ComandoSQL.CommandText = sql.ToString();
            // @EmpresaID and @NFComSVA appear in both branches of the UNION, so each is added
            // once, outside the optional blocks. They can be added after CommandText is set
            // because parameters are bound only when the command runs.
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            // A null filter must be sent as DBNull.Value for the "@NFComSVA IS NULL" test in the
            // SQL to hold.
            _cn.ComandoSQL.Parameters.AddWithValue("@NFComSVA", naopossuisvaFiltro.HasValue ? (object)naopossuisvaFiltro.Value : DBNull.Value);

            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);

            // As in the nature search, an error and an empty result both lead to the placeholder
            // option.
            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    SelectizeAjaxPostModelBOOutput outputData = new SelectizeAjaxPostModelBOOutput();
                    string codigoNatop = row["Codigo"]?.ToString() ?? string.Empty;
                    string cfopNatop = row["CFOP"]?.ToString() ?? string.Empty;
                    string descricaoNatop = row["Descricao"]?.ToString() ?? string.Empty;

                    // The label becomes "Codigo - CFOP - Descricao" when there is nature data;
                    // with Codigo "N1", CFOP "X" and Descricao "Y" it reads "N1 - X - Y". A row
                    // left without nature data by the LEFT JOIN shows only "N1", not "N1 -  - ".
                    if (!string.IsNullOrWhiteSpace(cfopNatop) || !string.IsNullOrWhiteSpace(descricaoNatop))
                        outputData.Text = codigoNatop + " - " + cfopNatop + " - " + descricaoNatop;
                    else
                        outputData.Text = codigoNatop;

                    // The option ID is the numeric NATOP62ID as text, which is the value that a
                    // later call sends back as inputValue.
                    outputData.ID = row["NATOP62ID"].ToString();
                    // The Data object repeats the label parts and the CST codes, so the client can
                    // fill related fields from the chosen option. NFComSVA is read through
                    // GetBool, not a direct cast.
                    outputData.Data = new
                    {
                        Codigo = codigoNatop,
                        CFOP = cfopNatop,
                        Descricao = descricaoNatop,
                        NFComSVA = GetBool(row["NFComSVA"]),
                        ICMS_CST = row["ICMS_CST"]?.ToString() ?? string.Empty,
                        PIS_CST = row["PIS_CST"]?.ToString() ?? string.Empty,
                        COFINS_CST = row["COFINS_CST"]?.ToString() ?? string.Empty
                    };

                    lstSelectize.Add(outputData);
                }

                return lstSelectize;
            }

            // Reached on a query error or zero rows; the single option with an empty ID carries
            // the message text.
            if (lstSelectize == null || lstSelectize.Count == 0)
            {
                SelectizeAjaxPostModelBOOutput outputData = new SelectizeAjaxPostModelBOOutput();
                outputData.Text = "Nenhuma NATOP cadastrada!";
                outputData.ID = "";

                lstSelectize.Add(outputData);
            }

            return lstSelectize;
        }

        /// <summary>
        /// Função que verifica se existe uma NATOP através do ID.
        /// </summary>
        /// <param name="NATOP62ID">Long com o ID.</param>
        /// <returns>Se existir retorna os dados da NATP.</returns>
        public NATOP62Dados SelectByID(long NATOP62ID)
        {
            // The record is looked up by NATOP62ID alone, with no EmpresaID filter, so any
            // company's row with that ID is returned.
            if (_userBO == null)
                return null;

            string sql = $@"
				SELECT NATOP62ID, GUID, EmpresaID, NaturezaID, NFComSVA, Codigo, ICMS_CST, PIS_CST, COFINS_CST, IBSCBS_CST, IBSCBS_ClassTrib, IBSCBS_TribRegularPossui, IBSCBS_CSTReg, IBSCBS_ClassTribReg,
                ICMS_Calc_INTerestadual, ICMS_Calc_INTerestadualPossui, Codigo_Beneficio, Ativo, CadastroID, DataCadastro
			    FROM NATOP62 WITH (NOLOCK)  
				WHERE NATOP62ID = @NATOP62ID";
            //COMMAND TEXT
            _cn.ComandoSQL.CommandText = sql;
            // Only the first row of the result is mapped.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NATOP62ID", NATOP62ID));

            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);

            // NaturezaID is read through GetNullableInt because the column can be empty. The bool,
            // int, Guid and DateTime columns are cast directly and must hold values, or the cast
            // throws.
            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                return new NATOP62Dados()
                {
                    NATOP62ID = long.Parse(dt.Rows[0]["NATOP62ID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                    NaturezaID = GetNullableInt(dt.Rows[0]["NaturezaID"]),
                    NFComSVA = GetBool(dt.Rows[0]["NFComSVA"]),
                    Codigo = dt.Rows[0]["Codigo"].ToString(),
                    ICMS_CST = dt.Rows[0]["ICMS_CST"].ToString(),
                    PIS_CST = dt.Rows[0]["PIS_CST"].ToString(),
                    COFINS_CST = dt.Rows[0]["COFINS_CST"].ToString(),
                    IBSCBS_CST = dt.Rows[0]["IBSCBS_CST"].ToString(),
                    IBSCBS_ClassTrib = dt.Rows[0]["IBSCBS_ClassTrib"].ToString(),
                    IBSCBS_TribRegularPossui = (bool)dt.Rows[0]["IBSCBS_TribRegularPossui"],
                    IBSCBS_CSTReg = dt.Rows[0]["IBSCBS_CSTReg"].ToString(),
                    IBSCBS_ClassTribReg = dt.Rows[0]["IBSCBS_ClassTribReg"].ToString(),
                    ICMS_Calc_INTerestadual = (bool)dt.Rows[0]["ICMS_Calc_INTerestadual"],
                    ICMS_Calc_INTerestadualPossui = (bool)dt.Rows[0]["ICMS_Calc_INTerestadualPossui"],
                    Codigo_Beneficio = dt.Rows[0]["Codigo_Beneficio"].ToString(),
                    Ativo = (bool)dt.Rows[0]["Ativo"],
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"]
                };
            }

            // Both a missing row and a query error give null.
            return null;
        }

        /// <summary>
        /// Função que verifica se existe uma NATOP através do GUID.
        /// </summary>
        /// <param name="GUID">GUID da NATOP.</param>
        /// <returns>Se existir retorna os dados da NATP.</returns>
        public NATOP62Dados SelectByGUID(Guid GUID)
        {
            if (_userBO == null)
                return null;

            // Besides the NATOP62 columns, two display columns are built. NaturezaOperacao joins
            // the nature's Codigo and Descricao with a space and trims the ends, so a missing
            // Codigo with Descricao "Venda" gives "Venda". Cadastro is the name of the user in
            // CadastroID, or an empty string when no user matches.
            string sql = $@"
					SELECT NATOP62ID, NAT.GUID, NAT.EmpresaID, nat.NaturezaID, NAT.NFComSVA, nat.Codigo, ICMS_CST, PIS_CST, COFINS_CST, IBSCBS_CST, IBSCBS_ClassTrib, IBSCBS_TribRegularPossui, IBSCBS_CSTReg, IBSCBS_ClassTribReg, ICMS_Calc_INTerestadual, ICMS_Calc_INTerestadualPossui, Codigo_Beneficio, NAT.Ativo, NAT.CadastroID, NAT.DataCadastro ,
					LTRIM(RTRIM(ISNULL(OP.Codigo, '') + ' ' + ISNULL(OP.Descricao, ''))) as 'NaturezaOperacao', ISNULL(U.Nome, '') AS 'Cadastro'
					FROM NATOP62 NAT WITH (NOLOCK) 
					LEFT JOIN NaturezaOperecao OP  WITH (NOLOCK) ON OP.NaturezaID = NAT.NaturezaID
					LEFT JOIN Users U WITH (NOLOCK) ON NAT.CadastroID=U.UserID
					WHERE NAT.GUID = @GUID";
            //COMMAND TEXT
            _cn.ComandoSQL.CommandText = sql;
            // Looked up by GUID only, without a company filter; only the first row is used.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);

            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                // Unlike SelectByID, this method reads CadastroID through GetValue<int>() and also
                // fills the NaturezaOperacao and Cadastro display fields from the joined tables.
                return new NATOP62Dados()
                {
                    NATOP62ID = long.Parse(dt.Rows[0]["NATOP62ID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                    NaturezaID = GetNullableInt(dt.Rows[0]["NaturezaID"]),
                    NFComSVA = GetBool(dt.Rows[0]["NFComSVA"]),
                    Codigo = dt.Rows[0]["Codigo"].ToString(),
                    ICMS_CST = dt.Rows[0]["ICMS_CST"].ToString(),
                    PIS_CST = dt.Rows[0]["PIS_CST"].ToString(),
                    COFINS_CST = dt.Rows[0]["COFINS_CST"].ToString(),
                    IBSCBS_CST = dt.Rows[0]["IBSCBS_CST"].ToString(),
                    IBSCBS_ClassTrib = dt.Rows[0]["IBSCBS_ClassTrib"].ToString(),
                    IBSCBS_TribRegularPossui = (bool)dt.Rows[0]["IBSCBS_TribRegularPossui"],
                    IBSCBS_CSTReg = dt.Rows[0]["IBSCBS_CSTReg"].ToString(),
                    IBSCBS_ClassTribReg = dt.Rows[0]["IBSCBS_ClassTribReg"].ToString(),
                    ICMS_Calc_INTerestadual = (bool)dt.Rows[0]["ICMS_Calc_INTerestadual"],
                    ICMS_Calc_INTerestadualPossui = (bool)dt.Rows[0]["ICMS_Calc_INTerestadualPossui"],
                    Ativo = (bool)dt.Rows[0]["Ativo"],
                    CadastroID = dt.Rows[0]["CadastroID"].GetValue<int>(),
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
                    Codigo_Beneficio = dt.Rows[0]["Codigo_Beneficio"].ToString(),
                    NaturezaOperacao = dt.Rows[0]["NaturezaOperacao"].ToString(),
                    Cadastro = dt.Rows[0]["Cadastro"].ToString()
                };
            }

            return null;
        }

        /// <summary>
        /// Função que verifica se existe uma NATOP através do valor do parâmetro.
        /// </summary>
        /// <param name="XYZ">Valor do parâmetro.</param>
        /// <returns>Se existir retorna a lista de NATPs.</returns>
        public List<NATOP62Dados> SelectListByXYZ(object XYZ)
        {
            if (_userBO == null)
                return null;

            string sql = $@"
				SELECT NATOP62ID, GUID, EmpresaID, NaturezaID, NFComSVA, Codigo, ICMS_CST, PIS_CST, COFINS_CST, IBSCBS_CST, IBSCBS_ClassTrib, IBSCBS_TribRegularPossui, IBSCBS_CSTReg, IBSCBS_ClassTribReg, ICMS_Calc_INTerestadual, ICMS_Calc_INTerestadualPossui, Ativo, CadastroID, DataCadastro
			    FROM NATOP62 WITH (NOLOCK) 
				WHERE XYZ = @XYZ";
            //COMMAND TEXT
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);

            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                List<NATOP62Dados> ListNATOP62 = new List<NATOP62Dados>();

                foreach (DataRow row in dt.Rows)
                {
                    NATOP62Dados data = new NATOP62Dados();
                    data.NATOP62ID = long.Parse(row["NATOP62ID"].ToString());
                    data.GUID = (Guid)row["GUID"];
                    data.EmpresaID = (int)row["EmpresaID"];
                    data.NaturezaID = GetNullableInt(row["NaturezaID"]);
                    data.NFComSVA = GetBool(row["NFComSVA"]);
                    data.Codigo = row["Codigo"].ToString();
                    data.ICMS_CST = row["ICMS_CST"].ToString();
                    data.PIS_CST = row["PIS_CST"].ToString();
                    data.COFINS_CST = row["COFINS_CST"].ToString();
                    data.IBSCBS_CST = row["IBSCBS_CST"].ToString();
                    data.IBSCBS_ClassTrib = row["IBSCBS_ClassTrib"].ToString();
                    data.IBSCBS_TribRegularPossui = (bool)row["IBSCBS_TribRegularPossui"];
                    data.IBSCBS_CSTReg = row["IBSCBS_CSTReg"].ToString();
                    data.IBSCBS_ClassTribReg = row["IBSCBS_ClassTribReg"].ToString();
                    data.ICMS_Calc_INTerestadual = (bool)row["ICMS_Calc_INTerestadual"];
                    data.ICMS_Calc_INTerestadualPossui = (bool)row["ICMS_Calc_INTerestadualPossui"];
                    data.Ativo = (bool)row["Ativo"];
                    data.CadastroID = (int)row["CadastroID"];
                    data.DataCadastro = (DateTime)row["DataCadastro"];

                    ListNATOP62.Add(data);
                }

                return ListNATOP62;
            }

            return null;
        }

        /// <summary>
        /// Função que retorna a lista de NATOPs de uma empresa.
        /// </summary>
        /// <param name="EmpresaID">ID da empresa que possui a NATOP.</param>
        /// <returns>Se existir ront a lista de NATPs.</returns>
        public List<NATOP62Dados> SelectListByEmpresaID(int EmpresaID)
        {
            // The company comes from the EmpresaID argument, not from _userBO, so a caller can
            // list any company's NATOPs. Inactive rows are included.
            if (_userBO == null)
                return null;

            string sql = @"SELECT NATOP62ID, GUID, EmpresaID, NaturezaID, NFComSVA, Codigo, ICMS_CST, PIS_CST, COFINS_CST, IBSCBS_CST, IBSCBS_ClassTrib, IBSCBS_TribRegularPossui, IBSCBS_CSTReg, IBSCBS_ClassTribReg,
                ICMS_Calc_INTerestadual, ICMS_Calc_INTerestadualPossui, Codigo_Beneficio, Ativo, CadastroID, DataCadastro
			    FROM NATOP62 WITH (NOLOCK)
				WHERE EmpresaID = @EmpresaID";
            //COMMAND TEXT
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));

            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);

            // The list is created before the result is checked, so a query error or zero rows
            // gives an empty list, not null as in the single-record methods.
            List<NATOP62Dados> ListNATOP62 = new List<NATOP62Dados>();

            // Every field is read the same way as in SelectByID; a NULL in any directly cast
            // column throws, and the rest of the list is lost.
            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    NATOP62Dados data = new NATOP62Dados();
                    data.NATOP62ID = long.Parse(row["NATOP62ID"].ToString());
                    data.GUID = (Guid)row["GUID"];
                    data.EmpresaID = (int)row["EmpresaID"];
                    data.NaturezaID = GetNullableInt(row["NaturezaID"]);
                    data.NFComSVA = GetBool(row["NFComSVA"]);
                    data.Codigo = row["Codigo"].ToString();
                    data.ICMS_CST = row["ICMS_CST"].ToString();
                    data.PIS_CST = row["PIS_CST"].ToString();
                    data.COFINS_CST = row["COFINS_CST"].ToString();
                    data.IBSCBS_CST = row["IBSCBS_CST"].ToString();
                    data.IBSCBS_ClassTrib = row["IBSCBS_ClassTrib"].ToString();
                    data.IBSCBS_TribRegularPossui = (bool)row["IBSCBS_TribRegularPossui"];
                    data.IBSCBS_CSTReg = row["IBSCBS_CSTReg"].ToString();
                    data.IBSCBS_ClassTribReg = row["IBSCBS_ClassTribReg"].ToString();
                    data.ICMS_Calc_INTerestadual = (bool)row["ICMS_Calc_INTerestadual"];
                    data.ICMS_Calc_INTerestadualPossui = (bool)row["ICMS_Calc_INTerestadualPossui"];
                    data.Codigo_Beneficio = row["Codigo_Beneficio"].ToString();
                    data.Ativo = (bool)row["Ativo"];
                    data.CadastroID = (int)row["CadastroID"];
                    data.DataCadastro = (DateTime)row["DataCadastro"];

                    ListNATOP62.Add(data);
                }
            }

            return ListNATOP62;
        }

        /// <summary>
        /// Returns true when another NATOP62 row already uses Codigo. This method has no null-user
        /// guard: with a user it searches only that company, without one it searches all companies.
        /// </summary>
        public bool SelectByCodigoExists(string Codigo, Guid? GUID = null)
        {
            // The company clause is built into the SQL text only when a user exists, and the
            // matching parameter is added under the same test further down.
            string filtroEmp = _userBO != null ? "AND EmpresaID = @EmpresaID" : string.Empty;

            // Passing GUID leaves that record out of the check, so a record being edited is not
            // counted as a duplicate of its own Codigo.
            string sql = $@"
                                    SELECT NATOP62ID 
                                    FROM NATOP62 WITH (NOLOCK) 
                                    WHERE Codigo = @Codigo
                                    {filtroEmp}
                                    {(GUID == null ? "" : " AND GUID <> @GUID")}
                                ";

            //COMMAND TEXT
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", Codigo));
            // EmpresaID is read with .Value, so a user whose EmpresaID is null makes this line
            // throw.
            if (_userBO != null)
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));
            if (GUID != null)
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID.Value));

            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);

            // Any returned row means the code is taken; a query error falls through and reports
            // false, the same as "not in use".
            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Função que verifica se existe uma NATOP através do ID da Natureza.
        /// </summary>
        /// <param name="NaturezaID">Long com o ID.</param>
        /// <returns>Se existir retorna os dados da NATP.</returns>
        public NATOP62Dados SelectByNaturezaID(long NaturezaID)
        {
            // Filters only on NaturezaID, with no company filter; when several NATOPs share a
            // nature, only the first row returned is mapped.
            if (_userBO == null)
                return null;

            string sql = $@"
				SELECT NATOP62ID, GUID, EmpresaID, NaturezaID, NFComSVA, Codigo, ICMS_CST, PIS_CST, COFINS_CST, IBSCBS_CST, IBSCBS_ClassTrib, IBSCBS_TribRegularPossui, IBSCBS_CSTReg, IBSCBS_ClassTribReg,
                ICMS_Calc_INTerestadual, ICMS_Calc_INTerestadualPossui, Codigo_Beneficio, Ativo, CadastroID, DataCadastro
			    FROM NATOP62 WITH (NOLOCK)  
				WHERE NaturezaID = @NaturezaID";
            //COMMAND TEXT
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NaturezaID", NaturezaID));

            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);

            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                return new NATOP62Dados()
                {
                    NATOP62ID = long.Parse(dt.Rows[0]["NATOP62ID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                    NaturezaID = GetNullableInt(dt.Rows[0]["NaturezaID"]),
                    NFComSVA = GetBool(dt.Rows[0]["NFComSVA"]),
                    Codigo = dt.Rows[0]["Codigo"].ToString(),
                    ICMS_CST = dt.Rows[0]["ICMS_CST"].ToString(),
                    PIS_CST = dt.Rows[0]["PIS_CST"].ToString(),
                    COFINS_CST = dt.Rows[0]["COFINS_CST"].ToString(),
                    IBSCBS_CST = dt.Rows[0]["IBSCBS_CST"].ToString(),
                    IBSCBS_ClassTrib = dt.Rows[0]["IBSCBS_ClassTrib"].ToString(),
                    IBSCBS_TribRegularPossui = (bool)dt.Rows[0]["IBSCBS_TribRegularPossui"],
                    IBSCBS_CSTReg = dt.Rows[0]["IBSCBS_CSTReg"].ToString(),
                    IBSCBS_ClassTribReg = dt.Rows[0]["IBSCBS_ClassTribReg"].ToString(),
                    ICMS_Calc_INTerestadual = (bool)dt.Rows[0]["ICMS_Calc_INTerestadual"],
                    ICMS_Calc_INTerestadualPossui = (bool)dt.Rows[0]["ICMS_Calc_INTerestadualPossui"],
                    Codigo_Beneficio = dt.Rows[0]["Codigo_Beneficio"].ToString(),
                    Ativo = (bool)dt.Rows[0]["Ativo"],
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"]
                };
            }

            return null;
        }

        #endregion
        /// <summary>
        /// Função que retorna a mensagem de log do delete
        /// </summary>
        /// <param name="Nome">String com o Nome</param>
        /// <returns>string</returns>
        private string getLogDelete(string Nome)
        {
            // The message is strItem followed by the name in single quotes and "excluído."; a null
            // Nome is concatenated as an empty string, giving "''".
            StringBuilder sb = new StringBuilder();
            sb.Append(strItem + " '" + Nome + "' excluído.");
            return sb.ToString();
        }
        /// <summary>
        /// Função que retorna a mensagem de log do insert
        /// </summary>
        /// <param name="Nome">String com o Nome</param>
        /// <returns>string</returns>
        private string getLogInsert(string Nome)
        {
            StringBuilder sb = new StringBuilder();
            // Same format as the delete message, ending in "inserido." instead.
            sb.Append(strItem + " '" + Nome + "' inserido.");
            return sb.ToString();
        }
    }
}

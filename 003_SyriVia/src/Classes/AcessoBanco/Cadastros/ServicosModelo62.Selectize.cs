/*
 * Runs SQL lookups over the model-62 service, classification and ICMS-category tables and turns
 * the rows into Selectize option lists, and loads a single service row into a data-access object.
 * Each lookup follows the same path: it returns null when _userBO is absent, builds SQL in a
 * StringBuilder, registers parameters on the shared _cn.ComandoSQL, assigns CommandText, and calls
 * _cn.ExecutaSelect with an ErrorComando passed by ref. Every method writes its own text and
 * parameters onto that one shared command, so all of them must be in place before ExecutaSelect
 * runs. When the query fails or returns no rows, the option lists receive one placeholder entry
 * with an empty ID instead of staying empty.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using SyriVia.Models.Funcoes;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class ServicosModelo62
    {
        /// <summary>
        /// Reduces a raw status value to a single tri-state filter. Null, blank or whitespace gives
        /// null. A comma list with more than one entry also gives null, so "1,0" means no filter,
        /// and so does "1," because Split yields two entries. A single entry is trimmed and
        /// lower-cased, so " True " gives true and "0" or "false" gives false. Any other text gives
        /// null.
        /// </summary>
        private static bool? NormalizeStatusFilter(object statusValue)
        {
            string rawValue = System.Convert.ToString(statusValue)?.Trim();
            if (string.IsNullOrWhiteSpace(rawValue))
                return null;

            string[] statuses = rawValue.Split(',');
            if (statuses.Length != 1)
                return null;

            string normalizedValue = statuses[0].Trim().ToLowerInvariant();
            if (normalizedValue == "1" || normalizedValue == "true")
                return true;
            if (normalizedValue == "0" || normalizedValue == "false")
                return false;

            return null;
        }

        /// <summary>
        /// Lists the active services of the user's company for a Selectize search box. It filters
        /// by the typed text and always keeps the currently selected service in the list. Each
        /// option's Data carries the service fields the client needs.
        /// </summary>
        public List<BusinessObject.SelectizeAjaxPostModelBOOutput> SelectDataToSelectize(BusinessObject.SelectizeAjaxPostModelBOInput selectize)
        {
            if (_userBO == null)
                return null;

            var ret = new List<BusinessObject.SelectizeAjaxPostModelBOOutput>();
            var cmdText = new StringBuilder();
            // The CASE blocks map TipoAssinante and TipoUtilizacao codes 1 to 5 to fixed labels,
            // and any other value to 'Outros'. Modelo is the constant '62' for every row.
            cmdText = cmdText.AppendLine($@"
				                    SELECT s.ServicoID, s.Codigo, s.Descricao, '62' AS Modelo, s.TipoAssinante, s.TipoUtilizacao, s.TipoCadastro, s.ServicoTelecom, s.ValorSugerido,
										CASE 
											WHEN TipoAssinante = 1 THEN 'Comercial/Industrial'
											WHEN TipoAssinante = 2 THEN 'Poder Público'
											WHEN TipoAssinante = 3 THEN 'Residencial/Pessoa Física'
											WHEN TipoAssinante = 4 THEN 'Público'
											WHEN TipoAssinante = 5 THEN 'Semi-Público'
											ELSE 'Outros'
										END AS TipoAssinanteDescricao,
										CASE 
											WHEN TipoUtilizacao = 1 THEN 'Telefonia'
											WHEN TipoUtilizacao = 2 THEN 'Comunicação de Dados'
											WHEN TipoUtilizacao = 3 THEN 'TV por Assinatura'
											WHEN TipoUtilizacao = 4 THEN 'Provimento de acesso à Internet'
											WHEN TipoUtilizacao = 5 THEN 'Multimídia'
											ELSE 'Outros'
										END AS TipoUtilizacaoDescricao	
				                    FROM ServicosModelo62 s WITH (NOLOCK) 
				                    WHERE s.EmpresaID = @EmpresaID AND s.Ativo = 1
            ");
            // The text filter is appended only for non-empty input. Because @Text is then never
            // empty, the COALESCE guards never short-circuit, and each branch is a plain substring
            // match. For example, "12" matches Codigo "0120" or a row whose "Codigo - Descricao"
            // contains "12".
            if (!string.IsNullOrEmpty(selectize.inputText))
            {
                cmdText.AppendLine(@"AND (
                                            (COALESCE(@Text, '') = '' OR s.Codigo LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR s.Descricao LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR s.Codigo + ' - ' + s.Descricao LIKE '%' + @Text + '%')
                                         )");
                // @Text is added only in this branch, matching the only place where the SQL refers
                // to it.
                _cn.ComandoSQL.Parameters.AddWithValue("@Text", selectize.inputText ?? "");
            }
            // When a value is already selected, its row is UNIONed in so the current selection
            // stays in the list even if the search text would filter it out. This branch reads
            // ServicosModelo62 with the same columns as the first SELECT, so its
            // columns must stay in the same order and types as the first SELECT.
            if (!string.IsNullOrEmpty(selectize.inputValue))
            {
                // This second SELECT has no Ativo = 1 condition, so a selected service that is
                // inactive still comes back. UNION also removes duplicates, so a selected row that
                // also matches the search appears only once.
                cmdText.AppendLine(@"
                UNION
				SELECT s.ServicoID, s.Codigo, s.Descricao, '62' AS Modelo, s.TipoAssinante, s.TipoUtilizacao, s.TipoCadastro, s.ServicoTelecom, s.ValorSugerido,
										CASE 
											WHEN TipoAssinante = 1 THEN 'Comercial/Industrial'
											WHEN TipoAssinante = 2 THEN 'Poder Público'
											WHEN TipoAssinante = 3 THEN 'Residencial/Pessoa Física'
											WHEN TipoAssinante = 4 THEN 'Público'
											WHEN TipoAssinante = 5 THEN 'Semi-Público'
											ELSE 'Outros'
										END AS TipoAssinanteDescricao,
										CASE 
											WHEN TipoUtilizacao = 1 THEN 'Telefonia'
											WHEN TipoUtilizacao = 2 THEN 'Comunicação de Dados'
											WHEN TipoUtilizacao = 3 THEN 'TV por Assinatura'
											WHEN TipoUtilizacao = 4 THEN 'Provimento de acesso à Internet'
											WHEN TipoUtilizacao = 5 THEN 'Multimídia'
											ELSE 'Outros'
										END AS TipoUtilizacaoDescricao	
				                    FROM ServicosModelo62 s WITH (NOLOCK) 
				WHERE s.EmpresaID = @EmpresaID AND s.ServicoID = @Value");
                _cn.ComandoSQL.Parameters.AddWithValue("@Value", selectize.inputValue ?? "");
            }
            // The ORDER BY sorts the whole UNION result and resolves Codigo and Descricao against
            // the column names of the first SELECT.
            cmdText.AppendLine(@"ORDER BY Codigo, Descricao");

            _cn.ComandoSQL.CommandText = cmdText.ToString();
            // Both SELECTs reference @EmpresaID, so it is added unconditionally. Adding it after
            // CommandText is fine as long as it happens before ExecutaSelect.
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);

            var erro = new ErrorComando();
            var dtResult = _cn.ExecutaSelect(ref erro);
            // Rows are mapped only when there is no error, the table is non-null and it has at
            // least one row. An error and an empty result both fall through to the placeholder
            // branch.
            if (erro.Success && dtResult != null && dtResult.Rows.Count > 0)
            {
                foreach (DataRow r in dtResult.Rows)
                {
                    var buscaSelectize = new BusinessObject.SelectizeAjaxPostModelBOOutput();
                    // A DBNull Descricao becomes an empty string before normalization. The
                    // normalized text is used for both the option Text and Data.Descricao, so the
                    // two always agree.
                    var descricao = SyriVia.Models.Funcoes.StringUtils.NormalizeCadastroDescricao55_62(r["Descricao"] == DBNull.Value ? string.Empty : r["Descricao"].ToString());
                    // The option label is "Codigo - Descricao". For example, Codigo "001" gives
                    // "001 - " followed by the normalized description.
                    buscaSelectize.Text = r["Codigo"].ToString() + " - " + descricao;
                    buscaSelectize.ID = r["ServicoID"].ToString();
                    // The direct (int) and (decimal) casts require non-null values of exactly
                    // those types, while TipoCadastro and ServicoTelecom go through Convert.
                    // ValorSugeridoFormatado uses "R$ #,##0.#0", which always shows two decimals,
                    // and separators follow the current culture. For example, 1234.5 becomes "R$
                    // 1.234,50" under pt-BR and "R$ 1,234.50" under the invariant culture.
                    buscaSelectize.Data = new
                    {
                        Codigo = r["Codigo"] == DBNull.Value ? string.Empty : r["Codigo"].ToString(),
                        Descricao = descricao,
                        Modelo = r["Modelo"].ToString(),
                        TipoAssinante = (int)r["TipoAssinante"],
                        TipoUtilizacao = (int)r["TipoUtilizacao"],
                        TipoCadastro = System.Convert.ToInt32(r["TipoCadastro"]),
                        ServicoTelecom = System.Convert.ToBoolean(r["ServicoTelecom"]),
                        TipoAssinanteDescricao = r["TipoAssinanteDescricao"].ToString(),
                        TipoUtilizacaoDescricao = r["TipoUtilizacaoDescricao"].ToString(),
                        ValorSugeridoFormatado = ((decimal)r["ValorSugerido"]).ToString("R$ #,##0.#0"),
                        ValorSugerido = (decimal)r["ValorSugerido"]
                    };
                    ret.Add(buscaSelectize);
                }
                return ret;
            }
            else if (ret == null || ret.Count == 0)
            {
                // The placeholder has an empty ID, so the client can show the message without it
                // counting as a selectable service. It is also what callers get after a query
                // error.
                var error = new BusinessObject.SelectizeAjaxPostModelBOOutput();
                error.Text = "Nenhum serviço cadastrado!";
                error.ID = "";
                ret.Add(error);
            }
            return ret;
        }

        /// <summary>
        /// Lists model-62 classifications, optionally narrowed to one usage type taken from
        /// idReference. This query has no company or Ativo condition, so it reads the whole table.
        /// </summary>
        public List<BusinessObject.SelectizeAjaxPostModelBOOutput> SelectClassificacaoModelo62DataToSelectize(BusinessObject.SelectizeAjaxPostModelBOInput selectize)
        {
            if (_userBO == null)
                return null;

            int? tipoUtilizacao = null;
            // Only an integer idReference sets a filter. For example, "3" restricts the list to
            // TipoUtilizacao 3, while "", "abc" or null leaves every classification in the list.
            if (!string.IsNullOrWhiteSpace(selectize.idReference) && int.TryParse(selectize.idReference, out int parsedTipoUtilizacao))
                tipoUtilizacao = parsedTipoUtilizacao;

            var ret = new List<BusinessObject.SelectizeAjaxPostModelBOOutput>();
            var cmdText = new StringBuilder();
            string tipoUtilizacaoFilter = string.Empty;
            if (tipoUtilizacao.HasValue)
            {
                tipoUtilizacaoFilter = " AND c.TipoUtilizacao = @TipoUtilizacao";
                // The value 6 is treated specially: it selects classifications whose
                // TipoUtilizacao is NULL instead of comparing against the parameter.
                if (tipoUtilizacao.Value == 6)
                    tipoUtilizacaoFilter = " AND c.TipoUtilizacao IS NULL";
            }

            // Only fixed literals are interpolated into the SQL, and the usage value itself
            // travels as a parameter. The "WHERE 1 = 1" lets the optional AND clauses attach
            // whether or not a usage filter exists.
            cmdText = cmdText.AppendLine($@"
				                    SELECT c.ClassificacaoID, c.Codigo, c.Descricao 
				                    FROM ClassificacaoModelo62 c WITH (NOLOCK) 
				                    WHERE 1 = 1 {tipoUtilizacaoFilter}
									--AND (c.TipoUtilizacao IS NULL OR c.TipoUtilizacao = @TipoUtilizacao)
				");
            if (!string.IsNullOrEmpty(selectize.inputText))
            {
                cmdText.AppendLine(@"AND (
                                            (COALESCE(@Text, '') = '' OR c.Descricao LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR c.Codigo LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR c.Codigo + ' - ' + c.Descricao LIKE '%' + @Text + '%')
                                         )");
                _cn.ComandoSQL.Parameters.AddWithValue("@Text", selectize.inputText ?? "");
            }
            if (!string.IsNullOrEmpty(selectize.inputValue))
            {
                // The selected classification is added by ID alone, so it stays in the list even
                // when the usage-type or text filter would exclude it.
                cmdText.AppendLine(@"
                UNION
				SELECT c.ClassificacaoID, c.Codigo, c.Descricao 
				FROM ClassificacaoModelo62 c WITH (NOLOCK) 
				WHERE c.ClassificacaoID = @Value");
                _cn.ComandoSQL.Parameters.AddWithValue("@Value", selectize.inputValue ?? "");
            }
            cmdText.AppendLine(@"ORDER BY Codigo, Descricao");

            _cn.ComandoSQL.CommandText = cmdText.ToString();
            // @TipoUtilizacao is added only when idReference parsed, which is the only case in
            // which the filter can reference it.
            if (tipoUtilizacao.HasValue)
                _cn.ComandoSQL.Parameters.AddWithValue("@TipoUtilizacao", tipoUtilizacao.Value);

            var erro = new ErrorComando();
            var dtResult = _cn.ExecutaSelect(ref erro);
            if (erro.Success && dtResult != null && dtResult.Rows.Count > 0)
            {
                foreach (DataRow r in dtResult.Rows)
                {
                    var buscaSelectize = new BusinessObject.SelectizeAjaxPostModelBOOutput();
                    // Unlike the service list, the description is used as stored, without
                    // normalization. A DBNull Descricao prints as an empty string, giving "Codigo
                    // - ".
                    buscaSelectize.Text = r["Codigo"].ToString() + " - " + r["Descricao"].ToString();
                    buscaSelectize.ID = r["ClassificacaoID"].ToString();
                    ret.Add(buscaSelectize);
                }
                return ret;
            }
            else if (ret == null || ret.Count == 0)
            {
                var error = new BusinessObject.SelectizeAjaxPostModelBOOutput();
                error.Text = "Nenhuma classificação cadastrada!";
                error.ID = "";
                ret.Add(error);
            }
            return ret;
        }

        /// <summary>
        /// Lists the active ICMS categories of the user's company. It filters by text and unions in
        /// the selected category by ID, and that UNION branch has neither the Ativo nor the
        /// EmpresaID condition. Only Codigo, Descricao and the ID are read back, but both SELECTs
        /// must keep the same column list for the UNION to work.
        /// </summary>
        public List<BusinessObject.SelectizeAjaxPostModelBOOutput> SelectCategoriaICMS62DataToSelectize(BusinessObject.SelectizeAjaxPostModelBOInput selectize)
        {
            if (_userBO == null)
                return null;

            var ret = new List<BusinessObject.SelectizeAjaxPostModelBOOutput>();
            var cmdText = new StringBuilder();
            cmdText = cmdText.AppendLine($@"
				                    SELECT c.CategoriaICMSModelo62ID, c.GUID, c.EmpresaID, c.Codigo, c.Descricao,
					c.Ativo, c.CadastroID, c.DataCadastro 
				                    FROM CategoriaICMSModelo62 c WITH (NOLOCK) WHERE c.Ativo = 1 AND EmpresaID = @EmpresaID");
            if (!string.IsNullOrEmpty(selectize.inputText))
            {
                cmdText.AppendLine(@"AND (
                                            (COALESCE(@Text, '') = '' OR c.Descricao LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR c.Codigo LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR c.Codigo + ' - ' + c.Descricao LIKE '%' + @Text + '%')
                                         )");
                _cn.ComandoSQL.Parameters.AddWithValue("@Text", selectize.inputText ?? "");
            }
            if (!string.IsNullOrEmpty(selectize.inputValue))
            {
                cmdText.AppendLine(@"
                UNION
				SELECT c.CategoriaICMSModelo62ID, c.GUID, c.EmpresaID, c.Codigo, c.Descricao,
				c.Ativo, c.CadastroID, c.DataCadastro
				FROM CategoriaICMSModelo62 c WITH (NOLOCK) 
				WHERE c.CategoriaICMSModelo62ID = @Value");
                _cn.ComandoSQL.Parameters.AddWithValue("@Value", selectize.inputValue ?? "");
            }
            cmdText.AppendLine(@"ORDER BY Codigo, Descricao");

            _cn.ComandoSQL.CommandText = cmdText.ToString();
            // @EmpresaID is referenced only by the first SELECT, but it is always added because
            // that SELECT is always present.
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);

            var erro = new ErrorComando();
            var dtResult = _cn.ExecutaSelect(ref erro);
            if (erro.Success && dtResult != null && dtResult.Rows.Count > 0)
            {
                foreach (DataRow r in dtResult.Rows)
                {
                    var buscaSelectize = new BusinessObject.SelectizeAjaxPostModelBOOutput();
                    buscaSelectize.Text = r["Codigo"].ToString() + " - " + r["Descricao"].ToString();
                    buscaSelectize.ID = r["CategoriaICMSModelo62ID"].ToString();
                    ret.Add(buscaSelectize);
                }
                return ret;
            }
            else if (ret == null || ret.Count == 0)
            {
                var error = new BusinessObject.SelectizeAjaxPostModelBOOutput();
                error.Text = "Nenhuma classificação cadastrada!";
                error.ID = "";
                ret.Add(error);
            }
            return ret;
        }

        /// <summary>
        /// Loads one service by ID into a data-access object. It returns null when there is no
        /// user, when the query fails, or when no row matches. Only the first row is read, and the
        /// lookup does not restrict by company.
        /// </summary>
        public Classes.AcessoDados.Cadastros.ServicosModelo62 SelectByID(long ServicoID)
        {
            if (_userBO == null)
                return null;

            // When the table lacks a TipoCadastro column, the constant 1 is projected under that
            // name, so the result always has a TipoCadastro column with 1 as its default.
            var tipoCadastroSelect = HasTipoCadastroColumn() ? "TipoCadastro," : "CAST(1 AS INT) AS TipoCadastro,";
            var cmdText = $@"
				SELECT ServicoID, GUID, EmpresaID, Codigo, Descricao, Unidade, ValorSugerido, TipoAssinante, TipoUtilizacao, {tipoCadastroSelect} ServicoTelecom,
				ClassificacaoID, CNPJCobrTerc, CategoriaICMSModelo62ID, CategoriaCBSIBSID, AliquotaPISPASEP, AliquotaCOFINS,
                PermiteRetencaoFederal, AliquotaPISRetTrib, AliquotaCOFINSRetTrib, AliquotaCSLLRetTrib, AliquotaIRRFRetTrib,
                TipoBanda, QtdeBanda, TipoProduto, MeioAcesso, TipoAtendimento, TipoTecnologia,
                Ativo, CadastroID, DataCadastro
			    FROM ServicosModelo62 WITH (NOLOCK)  
				WHERE ServicoID = @ServicoID";

            _cn.ComandoSQL.CommandText = cmdText;
            // The ID is sent as a typed SqlParameter built from the long, not through
            // AddWithValue.
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ServicoID", ServicoID));

            var erro = new ErrorComando();
            var dtResult = _cn.ExecutaSelect(ref erro);
            if (erro.Success && dtResult != null && dtResult.Rows.Count > 0)
            {
                var servicoTmp = new Classes.AcessoDados.Cadastros.ServicosModelo62();
                // ServicoID is parsed from its string form into a long. GUID goes through
                // GetGuidValue instead of a direct cast.
                servicoTmp.ServicoID = long.Parse(dtResult.Rows[0]["ServicoID"].ToString());
                servicoTmp.GUID = GetGuidValue(dtResult.Rows[0]["GUID"]);
                servicoTmp.EmpresaID = (int)dtResult.Rows[0]["EmpresaID"];
                servicoTmp.Codigo = dtResult.Rows[0]["Codigo"].ToString();
                servicoTmp.Descricao = dtResult.Rows[0]["Descricao"].ToString();
                // Unidade is parsed from its string form, so it needs a non-null numeric value. A
                // DBNull would give an empty string and a FormatException.
                servicoTmp.Unidade = int.Parse(dtResult.Rows[0]["Unidade"].ToString());
                servicoTmp.ValorSugerido = (decimal)dtResult.Rows[0]["ValorSugerido"];
                servicoTmp.TipoAssinante = (int)dtResult.Rows[0]["TipoAssinante"];
                servicoTmp.TipoUtilizacao = (int)dtResult.Rows[0]["TipoUtilizacao"];
                // Every column tested with Columns.Contains here is in the SELECT list, so in
                // practice the fallback covers DBNull. A null TipoCadastro becomes 1, and a null
                // ServicoTelecom becomes false.
                servicoTmp.TipoCadastro = dtResult.Rows[0].Table.Columns.Contains("TipoCadastro") && dtResult.Rows[0]["TipoCadastro"] != DBNull.Value ? System.Convert.ToInt32(dtResult.Rows[0]["TipoCadastro"]) : 1;
                servicoTmp.ServicoTelecom = dtResult.Rows[0].Table.Columns.Contains("ServicoTelecom") && dtResult.Rows[0]["ServicoTelecom"] != System.DBNull.Value ? System.Convert.ToBoolean(dtResult.Rows[0]["ServicoTelecom"]) : false;
                // The direct casts here require non-null values stored as exactly int, long or
                // decimal. A DBNull or a different numeric type throws InvalidCastException.
                servicoTmp.ClassificacaoID = (int)dtResult.Rows[0]["ClassificacaoID"];
                // CNPJCobrTerc and CategoriaCBSIBSID map DBNull to null, so an absent value stays
                // distinct from an empty string or zero.
                servicoTmp.CNPJCobrTerc = dtResult.Rows[0]["CNPJCobrTerc"] == DBNull.Value ? null : dtResult.Rows[0]["CNPJCobrTerc"].ToString();
                servicoTmp.CategoriaICMSModelo62ID = (long)dtResult.Rows[0]["CategoriaICMSModelo62ID"];
                servicoTmp.CategoriaCBSIBSID = dtResult.Rows[0]["CategoriaCBSIBSID"] == DBNull.Value ? null : System.Convert.ToInt64(dtResult.Rows[0]["CategoriaCBSIBSID"]);
                servicoTmp.AliquotaPISPASEP = (decimal)dtResult.Rows[0]["AliquotaPISPASEP"];
                servicoTmp.AliquotaCOFINS = (decimal)dtResult.Rows[0]["AliquotaCOFINS"];
                // The retention fields default when they are DBNull: false for
                // PermiteRetencaoFederal and 0m for the four retention rates. Convert accepts any
                // numeric storage type here.
                servicoTmp.PermiteRetencaoFederal = dtResult.Rows[0].Table.Columns.Contains("PermiteRetencaoFederal") && dtResult.Rows[0]["PermiteRetencaoFederal"] != DBNull.Value ? System.Convert.ToBoolean(dtResult.Rows[0]["PermiteRetencaoFederal"]) : false;
                servicoTmp.AliquotaPISRetTrib = dtResult.Rows[0].Table.Columns.Contains("AliquotaPISRetTrib") && dtResult.Rows[0]["AliquotaPISRetTrib"] != DBNull.Value ? System.Convert.ToDecimal(dtResult.Rows[0]["AliquotaPISRetTrib"]) : 0m;
                servicoTmp.AliquotaCOFINSRetTrib = dtResult.Rows[0].Table.Columns.Contains("AliquotaCOFINSRetTrib") && dtResult.Rows[0]["AliquotaCOFINSRetTrib"] != DBNull.Value ? System.Convert.ToDecimal(dtResult.Rows[0]["AliquotaCOFINSRetTrib"]) : 0m;
                servicoTmp.AliquotaCSLLRetTrib = dtResult.Rows[0].Table.Columns.Contains("AliquotaCSLLRetTrib") && dtResult.Rows[0]["AliquotaCSLLRetTrib"] != DBNull.Value ? System.Convert.ToDecimal(dtResult.Rows[0]["AliquotaCSLLRetTrib"]) : 0m;
                servicoTmp.AliquotaIRRFRetTrib = dtResult.Rows[0].Table.Columns.Contains("AliquotaIRRFRetTrib") && dtResult.Rows[0]["AliquotaIRRFRetTrib"] != DBNull.Value ? System.Convert.ToDecimal(dtResult.Rows[0]["AliquotaIRRFRetTrib"]) : 0m;
                // The broadband and access fields default to 0 when they are DBNull, and
                // Convert.ToInt32 accepts smallint, tinyint or int storage.
                servicoTmp.TipoBanda = dtResult.Rows[0].Table.Columns.Contains("TipoBanda") && dtResult.Rows[0]["TipoBanda"] != DBNull.Value ? System.Convert.ToInt32(dtResult.Rows[0]["TipoBanda"]) : 0;
                servicoTmp.QtdeBanda = dtResult.Rows[0].Table.Columns.Contains("QtdeBanda") && dtResult.Rows[0]["QtdeBanda"] != DBNull.Value ? System.Convert.ToInt32(dtResult.Rows[0]["QtdeBanda"]) : 0;
                servicoTmp.TipoProduto = dtResult.Rows[0].Table.Columns.Contains("TipoProduto") && dtResult.Rows[0]["TipoProduto"] != DBNull.Value ? System.Convert.ToInt32(dtResult.Rows[0]["TipoProduto"]) : 0;
                servicoTmp.MeioAcesso = dtResult.Rows[0].Table.Columns.Contains("MeioAcesso") && dtResult.Rows[0]["MeioAcesso"] != DBNull.Value ? System.Convert.ToInt32(dtResult.Rows[0]["MeioAcesso"]) : 0;
                servicoTmp.TipoAtendimento = dtResult.Rows[0].Table.Columns.Contains("TipoAtendimento") && dtResult.Rows[0]["TipoAtendimento"] != DBNull.Value ? System.Convert.ToInt32(dtResult.Rows[0]["TipoAtendimento"]) : 0;
                servicoTmp.TipoTecnologia = dtResult.Rows[0].Table.Columns.Contains("TipoTecnologia") && dtResult.Rows[0]["TipoTecnologia"] != DBNull.Value ? System.Convert.ToInt32(dtResult.Rows[0]["TipoTecnologia"]) : 0;
                // Ativo, CadastroID and DataCadastro use direct casts with no DBNull fallback, so
                // these columns must hold values for the load to succeed.
                servicoTmp.Ativo = (bool)dtResult.Rows[0]["Ativo"];
                servicoTmp.CadastroID = (int)dtResult.Rows[0]["CadastroID"];
                servicoTmp.DataCadastro = (System.DateTime)dtResult.Rows[0]["DataCadastro"];

                return servicoTmp;
            }
            else
                return null;
        }
    }
}

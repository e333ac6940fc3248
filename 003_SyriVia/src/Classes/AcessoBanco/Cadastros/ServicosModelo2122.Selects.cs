/*
 * Reads service records from the ServicosModelo2122 table and entries from the
 * ClassificacaoModelo21 lookup, for dropdown searches, single-record loads and duplicate-code
 * checks. Each query method builds its SQL text, attaches parameters to the shared command
 * _cn.ComandoSQL, then runs it with _cn.ExecutaSelect, which reports failure through an
 * ErrorComando instead of throwing. All of these methods except SelectByCodigoExists return null
 * at once when _userBO is null. Where a company filter is applied, it uses _userBO.EmpresaID.
 * Returned DataTable rows are mapped by column name into business objects or Selectize items, and
 * the direct casts there require non-null column values.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class ServicosModelo2122
    {
        /// <summary>
        /// Builds the option list for a Selectize search over the caller's company's active
        /// services. It returns rows matching the typed text plus the row named by the current
        /// value, each labelled 'Codigo - Descricao' and carrying extra attributes in Data.
        /// </summary>
        public List<SyriVia.BusinessObject.SelectizeAjaxPostModelBOOutput> SelectDataToSelectize(SyriVia.BusinessObject.SelectizeAjaxPostModelBOInput selectize)
        {
            if (_userBO == null)
                return null;

            List<SyriVia.BusinessObject.SelectizeAjaxPostModelBOOutput> lstSelectize = new List<SyriVia.BusinessObject.SelectizeAjaxPostModelBOOutput>();

            StringBuilder Sql = new StringBuilder();

            // The CASE expressions turn the numeric TipoAssinante and TipoUtilizacao codes into
            // labels, and any code outside 1 to 5 becomes 'Outros'. Only rows with the caller's
            // EmpresaID and Ativo = 1 pass this part of the query.
            Sql = Sql.AppendLine(@"
				                    SELECT s.ServicoID, s.Codigo, s.Descricao, s.Modelo, s.TipoAssinante, s.TipoUtilizacao, s.ValorSugerido,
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
				                    FROM ServicosModelo2122 s WITH (NOLOCK) 
				                    WHERE s.EmpresaID = @EmpresaID AND s.Ativo = 1
            ");

            //Parametro passado no POST
            if (!string.IsNullOrEmpty(selectize.inputText))
            {
                // Each clause is a substring match, so the text can hit the code, the description,
                // or the joined label. For example, with Codigo '10', Descricao 'Voz' and text '0
                // - V', only the third clause matches. The block is appended only for non-empty
                // text, so an empty search returns every active service of the company.
                Sql.AppendLine("AND (" +
                                  "     (COALESCE(@Text, '') = '' OR s.Codigo LIKE '%' + @Text + '%')\n" +
                                  "  OR (COALESCE(@Text, '') = '' OR s.Descricao LIKE '%' + @Text + '%')\n" +
                                  "  OR (COALESCE(@Text, '') = '' OR s.Codigo + ' - ' + s.Descricao LIKE '%' + @Text + '%')\n" +
                                  ")");

                // @Text is added only together with the clause that refers to it, so the parameter
                // set matches the SQL text.
                _cn.ComandoSQL.Parameters.AddWithValue("@Text", selectize.inputText ?? "");
            }

            //VALOR RETORNADO Data-Attributes
            if (!string.IsNullOrEmpty(selectize.inputValue))
            {
                // The UNION brings back the row currently chosen in the field even if it fails the
                // text filter or has Ativo = 0, so the widget can still show its label. UNION also
                // drops the duplicate when that row already matched the search. EmpresaID is still
                // checked here.
                Sql.AppendLine(@"
                UNION
				SELECT s.ServicoID, s.Codigo, s.Descricao, s.Modelo, s.TipoAssinante, s.TipoUtilizacao, s.ValorSugerido,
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
				                    FROM ServicosModelo2122 s WITH (NOLOCK) 
				WHERE s.EmpresaID = @EmpresaID AND s.ServicoID = @Value");

                // @Value keeps the string from the request and is compared against ServicoID on
                // the server.
                _cn.ComandoSQL.Parameters.AddWithValue("@Value", selectize.inputValue ?? "");
            }

            // Appended last, this ORDER BY sorts the whole combined result, including the row from
            // the UNION branch.
            Sql.AppendLine("ORDER BY s.Codigo, s.Descricao");

            // CommandText can be set after the conditional parameters are added, because both only
            // need to be on the command before ExecutaSelect runs it.
            _cn.ComandoSQL.CommandText = Sql.ToString();

            //Passando Parametros para a QUERY
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);

            ErrorComando error = new ErrorComando();
            // A failed query is signalled through error.Success, not an exception, and the branch
            // below treats failure the same as an empty result.
            DataTable dt = _cn.ExecutaSelect(ref error);

            if (error.Success && dt != null &&
                dt.Rows.Count > 0)
            {
                //Percorrendo Resultado da Query
                foreach (DataRow row in dt.Rows)
                {
                    SyriVia.BusinessObject.SelectizeAjaxPostModelBOOutput bo = new SyriVia.BusinessObject.SelectizeAjaxPostModelBOOutput();
                    bo.Text = row["Codigo"].ToString() + " - " + row["Descricao"].ToString();
                    bo.ID = row["ServicoID"].ToString();
                    // Data is an anonymous object, and its property names are the extra attributes
                    // the caller receives with each option. The casts need TipoAssinante,
                    // TipoUtilizacao and ValorSugerido to be non-null, or InvalidCastException is
                    // thrown. ValorSugerido uses the pattern 'R$ #,##0.#0', where the trailing 0
                    // forces two decimals: 1234.5 becomes 'R$ 1,234.50', with the group and
                    // decimal symbols taken from the current culture.
                    bo.Data = new
                    {
                        Modelo = row["Modelo"].ToString(),
                        TipoAssinante = (int)row["TipoAssinante"],
                        TipoUtilizacao = (int)row["TipoUtilizacao"],
                        TipoAssinanteDescricao = row["TipoAssinanteDescricao"].ToString(),
                        TipoUtilizacaoDescricao = row["TipoUtilizacaoDescricao"].ToString(),
                        ValorSugerido = ((decimal)row["ValorSugerido"]).ToString("R$ #,##0.#0")
                    };
                    
                    lstSelectize.Add(bo);
                }

                return lstSelectize;
            }
            else
            {
                // On this path lstSelectize is still empty, so exactly one placeholder item with
                // an empty ID is added. The caller therefore gets a one-item list, not an empty
                // one, when the query fails or finds nothing.
                if (lstSelectize == null || lstSelectize.Count == 0)
                {
                    SyriVia.BusinessObject.SelectizeAjaxPostModelBOOutput bo = new SyriVia.BusinessObject.SelectizeAjaxPostModelBOOutput();
                    bo.Text = "Nenhum serviço cadastrado!";
                    bo.ID = "";
                    lstSelectize.Add(bo);
                }
            }

            return lstSelectize;
        }

        /// <summary>
        /// Builds Selectize options from ClassificacaoModelo21, optionally narrowed by the usage
        /// type passed in idReference. Unlike the service list, this query applies no company
        /// filter and no Ativo filter.
        /// </summary>
        public List<SyriVia.BusinessObject.SelectizeAjaxPostModelBOOutput> SelectClassificacaoModelo212262DataToSelectize(SyriVia.BusinessObject.SelectizeAjaxPostModelBOInput selectize)
        {
            if (_userBO == null)
                return null;

            // An empty or null idReference leaves TipoUtilizacao null. Non-numeric text makes
            // int.Parse throw FormatException before any SQL is built.
            int? TipoUtilizacao = !string.IsNullOrEmpty(selectize.idReference) ? int.Parse(selectize.idReference) : null;
            List<SyriVia.BusinessObject.SelectizeAjaxPostModelBOOutput> lstSelectize = new List<SyriVia.BusinessObject.SelectizeAjaxPostModelBOOutput>();

            StringBuilder Sql = new StringBuilder();

            // Classifications whose TipoUtilizacao is NULL are offered for every usage type, and
            // the others only when they equal @TipoUtilizacao. WHERE 1 = 1 lets the optional AND
            // blocks be appended without special-casing the first one.
            Sql = Sql.AppendLine(@"
				                    SELECT ClassificacaoID, Codigo, Descricao 
				                    FROM ClassificacaoModelo21 WITH (NOLOCK) 
				                    WHERE 1 = 1 
									AND (TipoUtilizacao IS NULL OR TipoUtilizacao = @TipoUtilizacao)
				");

            //Parametro passado no POST
            if (!string.IsNullOrEmpty(selectize.inputText))
            {
                // This uses the same three-way substring match as the service search, applied to
                // the classification's code and description.
                Sql.AppendLine("AND (" +
                                  "     (COALESCE(@Text, '') = '' OR Descricao LIKE '%' + @Text + '%')\n" +
                                  "  OR (COALESCE(@Text, '') = '' OR Codigo LIKE '%' + @Text + '%')\n" +
                                  "  OR (COALESCE(@Text, '') = '' OR Codigo + ' - ' + Descricao LIKE '%' + @Text + '%')\n" +
                                  ")");

                _cn.ComandoSQL.Parameters.AddWithValue("@Text", selectize.inputText ?? "");
            }

            //VALOR RETORNADO Data-Attributes
            if (!string.IsNullOrEmpty(selectize.inputValue))
            {
                // The UNION re-adds the currently selected classification by ID, bypassing both
                // the usage-type filter and the text filter so its label can still be shown.
                Sql.AppendLine(@"
                UNION
				SELECT ClassificacaoID, Codigo, Descricao 
				FROM ClassificacaoModelo21 WITH (NOLOCK) 
				WHERE ClassificacaoID = @Value");

                _cn.ComandoSQL.Parameters.AddWithValue("@Value", selectize.inputValue ?? "");
            }

            Sql.AppendLine("ORDER BY Codigo, Descricao");

            _cn.ComandoSQL.CommandText = Sql.ToString();

            //Passando Parametros para a QUERY
            _cn.ComandoSQL.Parameters.AddWithValue("@TipoUtilizacao", TipoUtilizacao);

            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);

            if (error.Success && dt != null &&
                dt.Rows.Count > 0)
            {
                //Percorrendo Resultado da Query
                foreach (DataRow row in dt.Rows)
                {
                    SyriVia.BusinessObject.SelectizeAjaxPostModelBOOutput bo = new SyriVia.BusinessObject.SelectizeAjaxPostModelBOOutput();
                    bo.Text = row["Codigo"].ToString() + " - " + row["Descricao"].ToString();
                    // The option ID is the ClassificacaoID, the same value that the @Value branch
                    // matches on when the form posts it back.
                    bo.ID = row["ClassificacaoID"].ToString();
                    lstSelectize.Add(bo);
                }

                return lstSelectize;
            }
            else
            {
                // As in the service list, the list is empty here, so a single placeholder with an
                // empty ID stands in for a failed or empty query.
                if (lstSelectize == null || lstSelectize.Count == 0)
                {
                    SyriVia.BusinessObject.SelectizeAjaxPostModelBOOutput bo = new SyriVia.BusinessObject.SelectizeAjaxPostModelBOOutput();
                    bo.Text = "Nenhuma classificação cadastrada!";
                    bo.ID = "";
                    lstSelectize.Add(bo);
                }
            }

            return lstSelectize;
        }

        /// <summary>
        /// Loads one service by numeric ID, or returns null when _userBO is missing, the query
        /// fails or no row matches. The row is matched by ServicoID alone: EmpresaID is read back
        /// but not filtered, and _userBO only gates the call.
        /// </summary>
        public SyriVia.Classes.AcessoDados.Cadastros.ServicosModelo2122 SelectByID(long ServicoID)
        {
            if (_userBO == null)
                return null;

            string Sql = @"
				SELECT ServicoID, GUID, EmpresaID, Modelo, TipoAssinante, TipoUtilizacao, Codigo, Descricao, Unidade, ValorSugerido, IncideBaseCalculoOrServIsento, ReducaoBC, 
                AliquotaICMS, ClassificacaoModelo2122, AliqValorAproxTribFederais, AliqValorAproxTribEstaduais, AliqValorAproxTribMunicipais, GrupoSiciBanda, GrupoSiciTecnologia, 
                QtdeSiciBanda, QtdeSiciBandaDedicada, NumeroContrato, QtdeFaturada, TarifaAplicada, AliquotaPISPASEP, AliquotaCOFINS, TipoIsencao, IndicadorDescontoJudicial, 
                CST, GrupoDiciTipoProduto, GrupoDiciMeioAcesso, GrupoDiciTipoAtendimento, GrupoDiciTipoTecnologia, Ativo, CadastroID, DataCadastro
				FROM ServicosModelo2122 WITH (NOLOCK)  
                WHERE ServicoID = @ServicoID";
            _cn.ComandoSQL.CommandText = Sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ServicoID", ServicoID));
            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);
            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
				// Only the first row is mapped. long.Parse over ToString accepts ServicoID whether
				// the column arrives as int or bigint. Every other direct cast needs a non-null
				// value of exactly that CLR type, while ToString turns a DBNull text column into
				// an empty string.
				return new SyriVia.Classes.AcessoDados.Cadastros.ServicosModelo2122
                {
					ServicoID = long.Parse(dt.Rows[0]["ServicoID"].ToString()),
					GUID = (Guid?)dt.Rows[0]["GUID"],
					EmpresaID = (int)dt.Rows[0]["EmpresaID"],
					Modelo = (int)dt.Rows[0]["Modelo"],
					TipoAssinante = (int)dt.Rows[0]["TipoAssinante"],
					TipoUtilizacao = (int)dt.Rows[0]["TipoUtilizacao"],
					Codigo = dt.Rows[0]["Codigo"].ToString(),
					Descricao = dt.Rows[0]["Descricao"].ToString(),
					Unidade = dt.Rows[0]["Unidade"].ToString(),
					ValorSugerido = (decimal)dt.Rows[0]["ValorSugerido"],
					IncideBaseCalculoOrServIsento = (int)dt.Rows[0]["IncideBaseCalculoOrServIsento"],
					ReducaoBC = (decimal)dt.Rows[0]["ReducaoBC"],
					AliquotaICMS = (decimal)dt.Rows[0]["AliquotaICMS"],
					ClassificacaoModelo2122 = (int)dt.Rows[0]["ClassificacaoModelo2122"],
					AliqValorAproxTribFederais = (decimal)dt.Rows[0]["AliqValorAproxTribFederais"],
					AliqValorAproxTribEstaduais = (decimal)dt.Rows[0]["AliqValorAproxTribEstaduais"],
					AliqValorAproxTribMunicipais = (decimal)dt.Rows[0]["AliqValorAproxTribMunicipais"],
					GrupoSiciBanda = (int)dt.Rows[0]["GrupoSiciBanda"],
					GrupoSiciTecnologia = (int)dt.Rows[0]["GrupoSiciTecnologia"],
					QtdeSiciBanda = (int)dt.Rows[0]["QtdeSiciBanda"],
					QtdeSiciBandaDedicada = (bool)dt.Rows[0]["QtdeSiciBandaDedicada"],
					NumeroContrato = dt.Rows[0]["NumeroContrato"].ToString(),
					QtdeFaturada = (decimal)dt.Rows[0]["QtdeFaturada"],
					TarifaAplicada = (decimal)dt.Rows[0]["TarifaAplicada"],
					AliquotaPISPASEP = (decimal)dt.Rows[0]["AliquotaPISPASEP"],
					AliquotaCOFINS = (decimal)dt.Rows[0]["AliquotaCOFINS"],
					TipoIsencao = dt.Rows[0]["TipoIsencao"].ToString(),
					IndicadorDescontoJudicial = dt.Rows[0]["IndicadorDescontoJudicial"].ToString(),
					CST = dt.Rows[0]["CST"].ToString(),
					GrupoDiciTipoProduto = (int)dt.Rows[0]["GrupoDiciTipoProduto"],
					GrupoDiciMeioAcesso = (int)dt.Rows[0]["GrupoDiciMeioAcesso"],
					GrupoDiciTipoAtendimento = (int)dt.Rows[0]["GrupoDiciTipoAtendimento"],
					GrupoDiciTipoTecnologia = (int)dt.Rows[0]["GrupoDiciTipoTecnologia"],
					Ativo = (bool)dt.Rows[0]["Ativo"],
					CadastroID = (int)dt.Rows[0]["CadastroID"],
					DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"]
				};
            }
            return null;
        }

		/// <summary>
		/// Loads one service by GUID, adding two values that SelectByID lacks: the linked
		/// classification's label and the name of the registering user.
		/// </summary>
		public SyriVia.Classes.AcessoDados.Cadastros.ServicosModelo2122 SelectByGUID(Guid? GUID)
		{
			if (_userBO == null)
				return null;

			// The correlated subquery builds 'Codigo - Descricao' for the linked classification,
			// converting the code to VARCHAR so it can be concatenated. When no classification
			// matches, the subquery yields NULL, which becomes an empty string on mapping. Because
			// of the INNER JOIN, a service whose CadastroID has no Users row is not found, and the
			// method returns null.
			string Sql = @"
				SELECT s.ServicoID, s.GUID, s.EmpresaID, s.Modelo, s.TipoAssinante, s.TipoUtilizacao, s.Codigo, s.Descricao, s.Unidade, s.ValorSugerido, s.IncideBaseCalculoOrServIsento, s.ReducaoBC, 
                s.AliquotaICMS, s.ClassificacaoModelo2122, (SELECT CONVERT(VARCHAR, c.Codigo) +' - '+ c.Descricao FROM ClassificacaoModelo21 c WITH (NOLOCK) WHERE c.ClassificacaoID = s.ClassificacaoModelo2122) as ClassificacaoModelo2122_Desc, 
                s.AliqValorAproxTribFederais, s.AliqValorAproxTribEstaduais, s.AliqValorAproxTribMunicipais, s.GrupoSiciBanda, s.GrupoSiciTecnologia, 
                s.QtdeSiciBanda, s.QtdeSiciBandaDedicada, s.NumeroContrato, s.QtdeFaturada, s.TarifaAplicada, s.AliquotaPISPASEP, s.AliquotaCOFINS, s.TipoIsencao, s.IndicadorDescontoJudicial, 
                s.CST, s.GrupoDiciTipoProduto, s.GrupoDiciMeioAcesso, s.GrupoDiciTipoAtendimento, s.GrupoDiciTipoTecnologia, s.Ativo, s.CadastroID, s.DataCadastro, uc.Nome as Cadastro
				FROM ServicosModelo2122 s WITH (NOLOCK)
				INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = s.CadastroID
				WHERE s.GUID = @GUID";
			_cn.ComandoSQL.CommandText = Sql;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
			ErrorComando error = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref error);
			if (error.Success && dt != null && dt.Rows.Count > 0)
			{
				// The mapping is the same as in SelectByID, plus ClassificacaoModelo2122_Desc and
				// Cadastro, both read through ToString so a NULL becomes empty text.
				return new SyriVia.Classes.AcessoDados.Cadastros.ServicosModelo2122
				{
					ServicoID = long.Parse(dt.Rows[0]["ServicoID"].ToString()),
					GUID = (Guid?)dt.Rows[0]["GUID"],
					EmpresaID = (int)dt.Rows[0]["EmpresaID"],
					Modelo = (int)dt.Rows[0]["Modelo"],
					TipoAssinante = (int)dt.Rows[0]["TipoAssinante"],
					TipoUtilizacao = (int)dt.Rows[0]["TipoUtilizacao"],
					Codigo = dt.Rows[0]["Codigo"].ToString(),
					Descricao = dt.Rows[0]["Descricao"].ToString(),
					Unidade = dt.Rows[0]["Unidade"].ToString(),
					ValorSugerido = (decimal)dt.Rows[0]["ValorSugerido"],
					IncideBaseCalculoOrServIsento = (int)dt.Rows[0]["IncideBaseCalculoOrServIsento"],
					ReducaoBC = (decimal)dt.Rows[0]["ReducaoBC"],
					AliquotaICMS = (decimal)dt.Rows[0]["AliquotaICMS"],
					ClassificacaoModelo2122 = (int)dt.Rows[0]["ClassificacaoModelo2122"],
					ClassificacaoModelo2122_Desc = dt.Rows[0]["ClassificacaoModelo2122_Desc"].ToString(),
					AliqValorAproxTribFederais = (decimal)dt.Rows[0]["AliqValorAproxTribFederais"],
					AliqValorAproxTribEstaduais = (decimal)dt.Rows[0]["AliqValorAproxTribEstaduais"],
					AliqValorAproxTribMunicipais = (decimal)dt.Rows[0]["AliqValorAproxTribMunicipais"],
					GrupoSiciBanda = (int)dt.Rows[0]["GrupoSiciBanda"],
					GrupoSiciTecnologia = (int)dt.Rows[0]["GrupoSiciTecnologia"],
					QtdeSiciBanda = (int)dt.Rows[0]["QtdeSiciBanda"],
					QtdeSiciBandaDedicada = (bool)dt.Rows[0]["QtdeSiciBandaDedicada"],
					NumeroContrato = dt.Rows[0]["NumeroContrato"].ToString(),
					QtdeFaturada = (decimal)dt.Rows[0]["QtdeFaturada"],
					TarifaAplicada = (decimal)dt.Rows[0]["TarifaAplicada"],
					AliquotaPISPASEP = (decimal)dt.Rows[0]["AliquotaPISPASEP"],
					AliquotaCOFINS = (decimal)dt.Rows[0]["AliquotaCOFINS"],
					TipoIsencao = dt.Rows[0]["TipoIsencao"].ToString(),
					IndicadorDescontoJudicial = dt.Rows[0]["IndicadorDescontoJudicial"].ToString(),
					CST = dt.Rows[0]["CST"].ToString(),
					GrupoDiciTipoProduto = (int)dt.Rows[0]["GrupoDiciTipoProduto"],
					GrupoDiciMeioAcesso = (int)dt.Rows[0]["GrupoDiciMeioAcesso"],
					GrupoDiciTipoAtendimento = (int)dt.Rows[0]["GrupoDiciTipoAtendimento"],
					GrupoDiciTipoTecnologia = (int)dt.Rows[0]["GrupoDiciTipoTecnologia"],
					Ativo = (bool)dt.Rows[0]["Ativo"],
					Cadastro = dt.Rows[0]["Cadastro"].ToString(),
					CadastroID = (int)dt.Rows[0]["CadastroID"],
					DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"]
				};
			}
			return null;
		}

		/// <summary>
		/// Reports whether a service with this Codigo already exists. Passing the GUID of the
		/// record being edited excludes that row, so a record is not counted against its own code.
		/// </summary>
		public bool SelectByCodigoExists(string Codigo, Guid? GUID = null)
		{
			// Only fixed clause text is spliced into the SQL, and the values themselves travel as
			// parameters. Without _userBO the EmpresaID clause is left out, so the check spans
			// every company; this is the one method here that runs without a user.
			string Sql = @"
                                    SELECT Codigo 
                                    FROM ServicosModelo2122 WITH (NOLOCK) 
                                    WHERE Codigo = @Codigo  
                                    " + (GUID == null ? "" : " AND GUID <> @GUID") + @"
                                    " + (_userBO == null ? "" : " AND EmpresaID = @EmpresaID") + @"
                                ";
			_cn.ComandoSQL.CommandText = Sql;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", Codigo));
			// Each parameter is added under the same condition as its clause, which keeps the SQL
			// text and the parameter set in step.
			if (GUID != null)
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
			if (_userBO != null)
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID));
			ErrorComando error = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref error);
			// Any matching row yields true. A failed query yields false, the same answer as no
			// match.
			if (error.Success && dt != null && dt.Rows.Count > 0)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns every service whose XYZ column equals the argument, mapped field by field as in
		/// SelectByID. It returns null, not an empty list, when nothing matches or the query fails,
		/// so callers must check for null.
		/// </summary>
		public List<SyriVia.Classes.AcessoDados.Cadastros.ServicosModelo2122> SelectListByXYZ(object XYZ)
		{
			if (_userBO == null)
				return null;

			string Sql = @"
				SELECT ServicoID, GUID, EmpresaID, Modelo, TipoAssinante, TipoUtilizacao, Codigo, Descricao, Unidade, ValorSugerido, IncideBaseCalculoOrServIsento, ReducaoBC, 
                AliquotaICMS, ClassificacaoModelo2122, AliqValorAproxTribFederais, AliqValorAproxTribEstaduais, AliqValorAproxTribMunicipais, GrupoSiciBanda, GrupoSiciTecnologia, 
                QtdeSiciBanda, QtdeSiciBandaDedicada, NumeroContrato, QtdeFaturada, TarifaAplicada, AliquotaPISPASEP, AliquotaCOFINS, TipoIsencao, IndicadorDescontoJudicial, 
                CST, GrupoDiciTipoProduto, GrupoDiciMeioAcesso, GrupoDiciTipoAtendimento, GrupoDiciTipoTecnologia, Ativo, CadastroID, DataCadastro
				FROM ServicosModelo2122 WITH (NOLOCK)
				WHERE XYZ = @XYZ";
			_cn.ComandoSQL.CommandText = Sql;
			// SqlParameter infers the SQL type from the runtime type of the object passed as XYZ.
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));
			ErrorComando error = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref error);
			if (error.Success && dt != null && dt.Rows.Count > 0)
			{
				List<SyriVia.Classes.AcessoDados.Cadastros.ServicosModelo2122> lst = new List<SyriVia.Classes.AcessoDados.Cadastros.ServicosModelo2122>();
				foreach (DataRow dr in dt.Rows)
				{
					// A fresh object is built per row, so each list entry is independent. The same
					// non-null requirements as SelectByID apply to every cast column.
					SyriVia.Classes.AcessoDados.Cadastros.ServicosModelo2122 objRet = new SyriVia.Classes.AcessoDados.Cadastros.ServicosModelo2122();
					objRet.ServicoID = long.Parse(dr["ServicoID"].ToString());
					objRet.GUID = (Guid?)dr["GUID"];
					objRet.EmpresaID = (int)dr["EmpresaID"];
					objRet.Modelo = (int)dr["Modelo"];
					objRet.TipoAssinante = (int)dr["TipoAssinante"];
					objRet.TipoUtilizacao = (int)dr["TipoUtilizacao"];
					objRet.Codigo = dr["Codigo"].ToString();
					objRet.Descricao = dr["Descricao"].ToString();
					objRet.Unidade = dr["Unidade"].ToString();
					objRet.ValorSugerido = (decimal)dr["ValorSugerido"];
					objRet.IncideBaseCalculoOrServIsento = (int)dr["IncideBaseCalculoOrServIsento"];
					objRet.ReducaoBC = (decimal)dr["ReducaoBC"];
					objRet.AliquotaICMS = (decimal)dr["AliquotaICMS"];
					objRet.ClassificacaoModelo2122 = (int)dr["ClassificacaoModelo2122"];
					objRet.AliqValorAproxTribFederais = (decimal)dr["AliqValorAproxTribFederais"];
					objRet.AliqValorAproxTribEstaduais = (decimal)dr["AliqValorAproxTribEstaduais"];
					objRet.AliqValorAproxTribMunicipais = (decimal)dr["AliqValorAproxTribMunicipais"];
					objRet.GrupoSiciBanda = (int)dr["GrupoSiciBanda"];
					objRet.GrupoSiciTecnologia = (int)dr["GrupoSiciTecnologia"];
					objRet.QtdeSiciBanda = (int)dr["QtdeSiciBanda"];
					objRet.QtdeSiciBandaDedicada = (bool)dr["QtdeSiciBandaDedicada"];
					objRet.NumeroContrato = dr["NumeroContrato"].ToString();
					objRet.QtdeFaturada = (decimal)dr["QtdeFaturada"];
					objRet.TarifaAplicada = (decimal)dr["TarifaAplicada"];
					objRet.AliquotaPISPASEP = (decimal)dr["AliquotaPISPASEP"];
					objRet.AliquotaCOFINS = (decimal)dr["AliquotaCOFINS"];
					objRet.TipoIsencao = dr["TipoIsencao"].ToString();
					objRet.IndicadorDescontoJudicial = dr["IndicadorDescontoJudicial"].ToString();
					objRet.CST = dr["CST"].ToString();
					objRet.GrupoDiciTipoProduto = (int)dr["GrupoDiciTipoProduto"];
					objRet.GrupoDiciMeioAcesso = (int)dr["GrupoDiciMeioAcesso"];
					objRet.GrupoDiciTipoAtendimento = (int)dr["GrupoDiciTipoAtendimento"];
					objRet.GrupoDiciTipoTecnologia = (int)dr["GrupoDiciTipoTecnologia"];
					objRet.Ativo = (bool)dr["Ativo"];
					objRet.CadastroID = (int)dr["CadastroID"];
					objRet.DataCadastro = (DateTime)dr["DataCadastro"];
					lst.Add(objRet);
				}
				return lst;
			}
			return null;
		}

		#region Log
		/// <summary>
		/// Builds the delete log text by putting strItem before the quoted name: a name 'X' yields
		/// strItem followed by " 'X' excluída.".
		/// </summary>
		private string getLogDelete(string Nome)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(strItem + " '" + Nome + "' excluída.");
			return sb.ToString();
		}

		/// <summary>
		/// Builds the insert log text the same way, ending in " inserido." after the quoted name.
		/// </summary>
		private string getLogInsert(string Nome)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(strItem + " '" + Nome + "' inserido.");
			return sb.ToString();
		}
		#endregion
	}
}

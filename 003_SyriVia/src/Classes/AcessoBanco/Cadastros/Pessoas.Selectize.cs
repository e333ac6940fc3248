/*
 * Looks up people in the Pessoas table for dropdowns and detail loads, scoped to the logged-in
 * user's company through _userBO.EmpresaID. The three selectize methods share one pattern: a base
 * SELECT filtered by company and role, an optional LIKE block bound to @Text, an optional UNION
 * that re-adds the current selection through @Value, an ORDER BY, then CommandText and @EmpresaID
 * are set on _cn.ComandoSQL before ExecutaSelect runs it. Rows become anonymous objects for the
 * dropdown, and a single placeholder entry stands in when nothing comes back. SelectByID and
 * SelectByIDForPublicBillet both delegate to SelectByIDCore, which maps one row into the Pessoa
 * object the alias points to. Only SelectByID adds the company check.
 */
using System;
using System.Collections.Generic;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoBanco;
using SyriVia.Classes.AcessoDados.Cadastros;
using System.Data;
using System.Text;
using Pessoa = SyriVia.Classes.AcessoDados.Cadastros.Pessoas;

namespace SyriVia.Classes.AcessoBanco.Cadastros {
    public partial class Pessoas {

        /// <summary>
        /// Returns null when no user is set. Otherwise it returns a non-empty list of anonymous row
        /// objects, or the one placeholder. The SQL is assembled in a fixed order: base SELECT,
        /// screen filter, text block, optional UNION, ORDER BY. For example, idFiltroTela 1,
        /// inputText "silva" and inputValue "42" give the active customers of the user's company
        /// whose searched fields contain "silva". Person 42 from the same company is added whatever
        /// its status, and everything is sorted by RazaoSocial then NomeFantasia.
        /// </summary>
        public List<object> SelectDataToSelectize(SelectizeAjaxPostModelBOInput selectize) {

            // Without a user there is no EmpresaID to scope by, so the method stops before
            // touching the command. Callers get null here, not the placeholder list.
            if (_userBO == null)
                return null;

            // Filled only from query rows or with the placeholder, so it is never returned empty.
            List<object> lstRet = new List<object>();

            StringBuilder strSQL = new StringBuilder();

            // AppendLine returns the same builder, so the reassignment keeps one instance. The $
            // string has no interpolation holes, and every value reaches SQL Server as a
            // parameter. INNER JOIN Municipios leaves out persons without a matching municipality,
            // while LEFT JOIN Users keeps rows whose creator is missing, with GeradoPor null. Any
            // TipoEmpresa other than 'J', NULL included, gets the Física labels. GeradoEm is
            // day/month/year (style 103) followed by hours:minutes:seconds (style 108).
            strSQL = strSQL.AppendLine($@"
                                                    SELECT p.PessoaID, p.Codigo, p.RazaoSocial, p.NomeFantasia, p.CNPJCPF, p.IERG, p.IndicadorIE,
                                                                        p.Email, p.TipoEmpresa , IIF(p.TipoEmpresa = 'J', 'Jurídica, Juridica, PJ', 'Física, Fisica, PF') as TipoEmpresaStr, m.Nome as Municipio, p.UF,
                                                                        p.Telefone, p.Celular, p.Ativo,
                                                                        CONVERT(VARCHAR(10), p.DataCadastro, 103) + ' ' + CONVERT(VARCHAR(8), p.DataCadastro, 108) AS GeradoEm,
                                                                        uc.Nome AS GeradoPor
				                FROM Pessoas p WITH (NOLOCK)
								INNER JOIN Municipios m WITH (NOLOCK) on p.MunicipioID = m.MunicipioID
								LEFT JOIN Users uc WITH (NOLOCK) ON uc.UserID = p.CadastroID
				                    WHERE p.EmpresaID = @EmpresaID
            ");
            // idFiltroTela 1 limits results to active customers. 2 allows customers or suppliers,
            // including inactive ones. 3 and any other value apply no role filter.
            switch (selectize.idFiltroTela) {
                case 1:
                    // Each appended line starts with AND so it extends the WHERE of the base
                    // query, and AppendLine keeps each fragment on its own line.
                    strSQL.AppendLine("AND p.Ativo = 1 AND p.Cliente = 1");
                    break;
                case 2:
                    // Without the parentheses AND would bind tighter than OR, and suppliers from
                    // every company would match.
                    strSQL.AppendLine("AND (p.Cliente = 1 or p.Fornecedor = 1)");
                    break;
                // Explicitly a no-op, like default: only the base company filter applies.
                case 3:
                    break;
                default:
                    break;
            }

            // A null or empty inputText skips the block, so rows are narrowed only by company and
            // screen filter.
            if (!string.IsNullOrEmpty(selectize.inputText)) {
                // Every OR arm is guarded by COALESCE(@Text,'') = '', so an empty @Text would
                // match all rows. The arms match on ID, code, names, the normalized document,
                // IE/RG, e-mail, person-type labels with and without accents and as PJ/PF,
                // municipality and UF. For example, typing "fisica" finds PF rows because of the
                // unaccented label arm.
                strSQL.AppendLine(@"AND (
                                            (COALESCE(@Text, '') = '' OR CONVERT(VARCHAR(20), p.PessoaID) LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR CONVERT(VARCHAR(20), p.Codigo) LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR p.RazaoSocial LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR p.NomeFantasia LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR p.RazaoSocial + ' ' + p.NomeFantasia LIKE '%' + @Text + '%')
										 OR (COALESCE(@Text, '') = '' OR dbo.fn_NormalizaDocumentoAlfanumerico(p.CNPJCPF) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@Text) + '%')
										 OR (COALESCE(@Text, '') = '' OR p.IERG LIKE '%' + @Text + '%')
										 OR (COALESCE(@Text, '') = '' OR p.Email LIKE '%' + @Text + '%')
										 OR (COALESCE(@Text, '') = '' OR (IIF(p.TipoEmpresa = 'J', 'Jurídica', 'Física')) LIKE '%' + @Text + '%')
										 OR (COALESCE(@Text, '') = '' OR (IIF(p.TipoEmpresa = 'J', 'Juridica', 'Fisica')) LIKE '%' + @Text + '%')
										 OR (COALESCE(@Text, '') = '' OR (IIF(p.TipoEmpresa = 'J', 'PJ', 'PF')) LIKE '%' + @Text + '%')
										 OR (COALESCE(@Text, '') = '' OR m.Nome LIKE '%' + @Text + '%')
										 OR (COALESCE(@Text, '') = '' OR p.UF LIKE '%' + @Text + '%')
                                         )");
                // Only added inside this branch, so @Text is bound only when the AND block that
                // references it is appended. The null fallback cannot trigger here because
                // IsNullOrEmpty already excluded null.
                _cn.ComandoSQL.Parameters.AddWithValue("@Text", selectize.inputText == null ? "" : selectize.inputText);
            }

            if (!string.IsNullOrEmpty(selectize.inputValue)) {
                // UNIONs in the currently selected person by ID so it shows up even when the text
                // or screen filter would exclude it. UNION, not UNION ALL, removes the duplicate
                // when the row already matched. Both SELECT lists must keep the same column count
                // and order.
                strSQL.AppendLine(@"
                UNION
                                SELECT p.PessoaID, p.Codigo, p.RazaoSocial, p.NomeFantasia, p.CNPJCPF, p.IERG, p.IndicadorIE,
                                p.Email, p.TipoEmpresa, IIF(p.TipoEmpresa = 'J', 'Jurídica, Juridica, PJ', 'Física, Fisica, PF') as TipoEmpresaStr, m.Nome as Municipio, p.UF,
                                p.Telefone, p.Celular, p.Ativo,
                                CONVERT(VARCHAR(10), p.DataCadastro, 103) + ' ' + CONVERT(VARCHAR(8), p.DataCadastro, 108) AS GeradoEm,
                                uc.Nome AS GeradoPor
				FROM Pessoas p WITH (NOLOCK) 
				INNER JOIN Municipios m WITH (NOLOCK) on p.MunicipioID = m.MunicipioID
				LEFT JOIN Users uc WITH (NOLOCK) ON uc.UserID = p.CadastroID
				WHERE p.EmpresaID = @EmpresaID AND p.PessoaID = @Value");
                // AddWithValue sends the string as text, and SQL Server converts it to the
                // PessoaID column's numeric type for the comparison. As with @Text, the null
                // fallback cannot apply inside this branch.
                _cn.ComandoSQL.Parameters.AddWithValue("@Value", selectize.inputValue == null ? "" : selectize.inputValue);
            }
            // ORDER BY after a UNION applies to the whole combined result and must use unqualified
            // output column names, which is why the "p." prefix is absent here.
            strSQL.AppendLine(@"ORDER BY RazaoSocial, NomeFantasia");

            // The full text is set in one step once every fragment is appended. Parameters added
            // earlier already sit on the same command and are matched by name.
            _cn.ComandoSQL.CommandText = strSQL.ToString();
            // @EmpresaID is added last, after CommandText is set. Both the main query and the
            // UNION branch use this single parameter.
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);

            // ExecutaSelect reports the outcome through this object, passed by ref, and the table
            // is read only when Success is true.
            ErrorComando errorComando = new ErrorComando();

            // The null check below covers a call that hands back no table, before Rows is touched.
            DataTable dtResults = _cn.ExecutaSelect(ref errorComando);

            // On a query error, or when there are no rows, execution falls through to the
            // placeholder entry below, so callers never see an empty list.
            if (errorComando.Success) {
                if (dtResults != null && dtResults.Rows.Count > 0) {
                    // ToString turns a DBNull column into an empty string, so null values such as
                    // GeradoPor from the LEFT JOIN arrive as "". tipoEmpresa and tipoEmpresaID are
                    // kept as the raw column objects, while ativo is converted to a bool.
                    foreach (DataRow dr in dtResults.Rows) {
                        // The anonymous object's property names (text, value, …) are the keys the
                        // front-end dropdown reads. Renaming them changes the JSON contract.
                        lstRet.Add(new {
                            text = dr["RazaoSocial"].ToString(),
                            value = dr["PessoaID"].ToString(),
                            codigo = dr["Codigo"].ToString(),
                            nomeFantasia = dr["NomeFantasia"].ToString(),
                            cnpj = dr["CNPJCPF"].ToString(),
                            ie = dr["IERG"].ToString(),
                            email = dr["Email"].ToString(),
                            indIE = dr["IndicadorIE"].ToString(),
                            tipoEmpresa = dr["TipoEmpresaStr"],
                            tipoEmpresaID = dr["TipoEmpresa"],
                            municipio = dr["Municipio"].ToString(),
                            uf = dr["UF"].ToString(),
                            telefone = dr["Telefone"].ToString(),
                            celular = dr["Celular"].ToString(),
                            ativo = Convert.ToBoolean(dr["Ativo"]),
                            geradoEm = dr["GeradoEm"].ToString(),
                            geradoPor = dr["GeradoPor"].ToString()
                        });
                    }
                    // Returns as soon as at least one row is mapped, skipping the placeholder.
                    return lstRet;
                }
            }
            // The list is always empty at this point, since a non-empty result returned earlier.
            // The placeholder has an empty ID, so the dropdown shows a message that cannot be
            // selected as a real person. Its type differs from the anonymous rows above.
            if (lstRet == null || lstRet.Count == 0) {
                SelectizeAjaxPostModelBOOutput input = new SelectizeAjaxPostModelBOOutput();
                input.Text = "Nenhum cliente cadastrado!";
                input.ID = "";
                lstRet.Add(input);
            }
            // Reached only on a failed query or an empty result, so this returns a one-element
            // list.
            return lstRet;
        }

        /// <summary>
        /// Same pattern as SelectDataToSelectize but fixed to active accountants (Contador = 1),
        /// with a shorter text filter and fewer returned fields.
        /// </summary>
        public List<object> SelectDataToSelectizeCounter(SelectizeAjaxPostModelBOInput selectize) {

            // Same null contract as SelectDataToSelectize when no user is set.
            if (_userBO == null)
                return null;

            List<object> lstRet = new List<object>();

            StringBuilder strSQL = new StringBuilder();

            // Active status and Contador = 1 are fixed in the base WHERE, so there is no screen
            // filter. Only seven columns are selected and Municipios is not joined, which is why
            // the text block below cannot search municipality, UF or person type. This column list
            // must match the UNION's in count and order.
            strSQL = strSQL.AppendLine($@"
				                    SELECT p.PessoaID, p.Codigo, p.RazaoSocial, p.NomeFantasia, p.CNPJCPF, p.IERG,p.Email
				                    FROM Pessoas p WITH (NOLOCK)
				                    WHERE p.EmpresaID = @EmpresaID AND p.Ativo = 1 AND p.Contador = 1
            ");

            // Eight OR arms, each with the same COALESCE guard. A non-empty @Text such as "123"
            // matches any row whose ID or code contains those characters, along with the name,
            // document, IE/RG and e-mail arms.
            if (!string.IsNullOrEmpty(selectize.inputText)) {
                strSQL.AppendLine(@"AND (
                                            (COALESCE(@Text, '') = '' OR CONVERT(VARCHAR(20), p.PessoaID) LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR CONVERT(VARCHAR(20), p.Codigo) LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR p.RazaoSocial LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR p.NomeFantasia LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR p.RazaoSocial + ' ' + p.NomeFantasia LIKE '%' + @Text + '%')
										 OR (COALESCE(@Text, '') = '' OR dbo.fn_NormalizaDocumentoAlfanumerico(p.CNPJCPF) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@Text) + '%')
										 OR (COALESCE(@Text, '') = '' OR p.IERG LIKE '%' + @Text + '%')
										 OR (COALESCE(@Text, '') = '' OR p.Email LIKE '%' + @Text + '%')
                                         )");
                _cn.ComandoSQL.Parameters.AddWithValue("@Text", selectize.inputText == null ? "" : selectize.inputText);
            }

            // The UNION branch omits the Ativo and Contador filters, so a previously chosen person
            // still loads even after losing that role or being deactivated.
            if (!string.IsNullOrEmpty(selectize.inputValue)) {
                strSQL.AppendLine(@"
                UNION
				SELECT p.PessoaID, p.Codigo, p.RazaoSocial, p.NomeFantasia, p.CNPJCPF, p.IERG, p.Email
				FROM Pessoas p WITH (NOLOCK)
				WHERE p.EmpresaID = @EmpresaID AND p.PessoaID = @Value");
                // Sent as text and compared to PessoaID, the same way as in SelectDataToSelectize.
                _cn.ComandoSQL.Parameters.AddWithValue("@Value", selectize.inputValue == null ? "" : selectize.inputValue);
            }
            // Written with the "p." prefix, unlike SelectDataToSelectize. Keep any edit consistent
            // with what SQL Server accepts for a UNION's ORDER BY.
            strSQL.AppendLine(@"ORDER BY p.RazaoSocial, p.NomeFantasia");

            // Set after all fragments. @EmpresaID is bound next and serves both the base query and
            // the UNION.
            _cn.ComandoSQL.CommandText = strSQL.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);

            ErrorComando errorComando = new ErrorComando();

            // The outcome comes back in errorComando, and rows are read only when it reports
            // success.
            DataTable dtResults = _cn.ExecutaSelect(ref errorComando);

            if (errorComando.Success) {
                if (dtResults != null && dtResults.Rows.Count > 0) {
                    foreach (DataRow dr in dtResults.Rows) {
                        // Seven properties, fewer than SelectDataToSelectize returns. text and
                        // value keep the same names, so the dropdown reads both lists alike.
                        lstRet.Add(new {
                            text = dr["RazaoSocial"].ToString(),
                            value = dr["PessoaID"].ToString(),
                            codigo = dr["Codigo"].ToString(),
                            nomeFantasia = dr["NomeFantasia"].ToString(),
                            cnpj = dr["CNPJCPF"].ToString(),
                            ie = dr["IERG"].ToString(),
                            email = dr["Email"].ToString()
                        });
                    }
                    // Early return once rows exist, so the placeholder is never mixed with real
                    // entries.
                    return lstRet;
                }
            }
            // On failure or no rows, a single placeholder with an empty ID and an accountant
            // message is added.
            if (lstRet == null || lstRet.Count == 0) {
                SelectizeAjaxPostModelBOOutput input = new SelectizeAjaxPostModelBOOutput();
                input.Text = "Nenhum contador cadastrado!";
                input.ID = "";
                lstRet.Add(input);
            }
            // Either the mapped rows were already returned, or this is the one-element placeholder
            // list.
            return lstRet;
        }

        //Busca somente a pessoa de transportadora
        public List<object> SelectDataToSelectizeTransp (SelectizeAjaxPostModelBOInput selectize) {

            // Returns null when no user is set, as the other selectize methods do.
            if (_userBO == null)
                return null;

            List<object> lstRet = new List<object>();

            StringBuilder strSQL = new StringBuilder();

            // Same seven columns and shape as the accountant query, with Transportadora = 1 in
            // place of Contador = 1.
            strSQL = strSQL.AppendLine($@"
				                    SELECT p.PessoaID, p.Codigo, p.RazaoSocial, p.NomeFantasia, p.CNPJCPF, p.IERG,p.Email
				                    FROM Pessoas p WITH (NOLOCK)
				                    WHERE p.EmpresaID = @EmpresaID AND p.Ativo = 1 AND p.Transportadora = 1
            ");

            if (!string.IsNullOrEmpty(selectize.inputText)) {
                // Same eight text arms as the accountant search. Person type, municipality and UF
                // are not searchable here.
                strSQL.AppendLine(@"AND (
                                            (COALESCE(@Text, '') = '' OR CONVERT(VARCHAR(20), p.PessoaID) LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR CONVERT(VARCHAR(20), p.Codigo) LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR p.RazaoSocial LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR p.NomeFantasia LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR p.RazaoSocial + ' ' + p.NomeFantasia LIKE '%' + @Text + '%')
										 OR (COALESCE(@Text, '') = '' OR dbo.fn_NormalizaDocumentoAlfanumerico(p.CNPJCPF) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@Text) + '%')
										 OR (COALESCE(@Text, '') = '' OR p.IERG LIKE '%' + @Text + '%')
										 OR (COALESCE(@Text, '') = '' OR p.Email LIKE '%' + @Text + '%')
                                         )");
                _cn.ComandoSQL.Parameters.AddWithValue("@Text", selectize.inputText == null ? "" : selectize.inputText);
            }

            // This UNION arm checks only company and ID, so the selected carrier comes back even
            // if it is inactive or no longer flagged Transportadora.
            if (!string.IsNullOrEmpty(selectize.inputValue)) {
                strSQL.AppendLine(@"
                UNION
				SELECT p.PessoaID, p.Codigo, p.RazaoSocial, p.NomeFantasia, p.CNPJCPF, p.IERG, p.Email
				FROM Pessoas p WITH (NOLOCK)
				WHERE p.EmpresaID = @EmpresaID AND p.PessoaID = @Value");
                _cn.ComandoSQL.Parameters.AddWithValue("@Value", selectize.inputValue == null ? "" : selectize.inputValue);
            }
            // Uses the p.-prefixed ORDER BY, like the accountant method.
            strSQL.AppendLine(@"ORDER BY p.RazaoSocial, p.NomeFantasia");

            _cn.ComandoSQL.CommandText = strSQL.ToString();
            // Bound last, and one parameter serves both SELECTs.
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);

            ErrorComando errorComando = new ErrorComando();

            DataTable dtResults = _cn.ExecutaSelect(ref errorComando);

            // Rows are mapped only when the query succeeded. Otherwise control drops to the
            // placeholder.
            if (errorComando.Success) {
                if (dtResults != null && dtResults.Rows.Count > 0) {
                    foreach (DataRow dr in dtResults.Rows) {
                        lstRet.Add(new {
                            text = dr["RazaoSocial"].ToString(),
                            value = dr["PessoaID"].ToString(),
                            codigo = dr["Codigo"].ToString(),
                            nomeFantasia = dr["NomeFantasia"].ToString(),
                            cnpj = dr["CNPJCPF"].ToString(),
                            ie = dr["IERG"].ToString(),
                            email = dr["Email"].ToString()
                        });
                    }
                    return lstRet;
                }
            }
            // Placeholder with an empty ID and a carrier message when the query fails or finds
            // nothing.
            if (lstRet == null || lstRet.Count == 0) {
                SelectizeAjaxPostModelBOOutput input = new SelectizeAjaxPostModelBOOutput();
                input.Text = "Nenhum transportador cadastrado!";
                input.ID = "";
                lstRet.Add(input);
            }
            return lstRet;
        }

        /// <summary>
        /// Returns null in three cases that callers cannot tell apart: no user, no matching row, or
        /// a row from another company.
        /// </summary>
        public Pessoa SelectByID(long PessoaID) {

            if (_userBO == null)
                return null;

            // SelectByIDCore queries by ID alone, so the company comparison has to follow here.
            Pessoa objRet = SelectByIDCore(PessoaID);

            // Tenant guard. A record that exists but belongs to another company is reported as not
            // found (null), the same as a missing ID.
            if (objRet == null || objRet.EmpresaID != _userBO.EmpresaID)
                return null;

            // Only a row whose EmpresaID equals the user's reaches this return.
            return objRet;
        }

        /// <summary>
        /// Skips the company check and the _userBO guard so it can run without a logged-in user.
        /// Any caller gets whichever company's record matches the ID.
        /// </summary>
        internal Pessoa SelectByIDForPublicBillet(long PessoaID) {
            // Returns null only when SelectByIDCore does, that is on a failed query or an unknown
            // ID.
            return SelectByIDCore(PessoaID);
        }

        /// <summary>
        /// Loads one person by ID with no tenant check. Callers must compare EmpresaID themselves,
        /// as SelectByID does, or rows from other companies become visible.
        /// </summary>
        private Pessoa SelectByIDCore(long PessoaID) {

            // Pessoas is joined to Municipios and Paises with LEFT JOINs, so a missing
            // municipality or country leaves Municipio, Pais and their codes null instead of
            // dropping the row. The only condition is the ID, with no EmpresaID filter.
            string strSQL = $@"
				SELECT P.PessoaID, P.GUID, P.EmpresaID, P.EmpresaOrigemID, P.Codigo, P.RazaoSocial, P.NomeFantasia, P.TipoEmpresa, P.CNPJCPF, P.IERG, P.IM, 
                P.Site, P.Email, P.Telefone, P.Celular, P.Whatsapp, P.Fax, P.Logradouro, P.Numero, P.Complemento, P.Bairro, P.PaisID, PS.Nome as Pais,
                PS.Codigo as CodigoPais, P.MunicipioID, M.Nome as Municipio, M.Codigo as MunicipioCodIBGE, P.UF, P.CEP, P.Ativo, P.TipoCliente, P.Cliente,
                P.Fornecedor, P.Funcionario, P.Pagador, P.Transportadora, P.Contador, P.ContadorCRC, P.Internacional, P.IndicadorIE, P.IDEstrangeiro,
                P.BoletoPercentualJurosDiaAtraso, P.BoletoPercentualMultaAtraso, P.BoletoPDFEmail, P.BoletoHTMLEmail, P.ReajustadoEm, P.ReajusteMes, P.FormaPagamento, 
                P.NomeContato, P.ConcluirFinanceiro, P.NomePagador, P.ObservacaoINTerna, P.CobrancaEmpresaContratante, P.DTNovoVencimento, P.CobrarProporcional, 
                P.CodigoClienteASAAS, P.CreditCardTokenClienteASAAS, P.CadastroID, P.DataCadastro, P.NumeroContrato, P.DataInicioContrato
				FROM Pessoas P WITH (NOLOCK)
                LEFT JOIN Municipios M on P.MunicipioID = M.MunicipioID
                LEFT JOIN Paises PS on P.PaisID = PS.PaisID
                WHERE P.PessoaID = @PessoaID";

            // Replaces the command text. @PessoaID is the only parameter this query references.
            _cn.ComandoSQL.CommandText = strSQL;
            // Typed SqlParameter with a long value, so @PessoaID binds as bigint.
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@PessoaID", PessoaID));

            ErrorComando errorComando = new ErrorComando();

            // The outcome arrives through errorComando, and null is returned below on failure.
            DataTable dtResults = _cn.ExecutaSelect(ref errorComando);

            if (errorComando.Success) {
                // Only the first row is read. PessoaID is expected to be unique.
                if (dtResults != null && dtResults.Rows.Count > 0) {

                    // PessoaID goes through ToString and long.Parse, so any numeric column type
                    // works as long as its text parses as a long. Direct casts such as (int),
                    // (bool), (decimal), (Guid) and (DateTime) need a non-null value of exactly
                    // that type. Nullable fields compare ToString() with "", since DBNull prints
                    // as empty: a NULL ReajusteMes gives null, while a stored 3 gives 3.
                    // DataInicioContrato compares with DBNull.Value instead. Whatsapp is read only
                    // when the result has that column, and is null otherwise.
                    Pessoa objRet = new Pessoa() {
                        PessoaID = long.Parse(dtResults.Rows[0]["PessoaID"].ToString()),
                        GUID = (Guid)dtResults.Rows[0]["GUID"],
                        EmpresaID = (int)dtResults.Rows[0]["EmpresaID"],
                        EmpresaOrigemID = dtResults.Rows[0]["EmpresaOrigemID"].ToString() == "" ? null : (int?)dtResults.Rows[0]["EmpresaOrigemID"],
                        Codigo = (int)dtResults.Rows[0]["Codigo"],
                        RazaoSocial = dtResults.Rows[0]["RazaoSocial"].ToString(),
                        NomeFantasia = dtResults.Rows[0]["NomeFantasia"].ToString(),
                        TipoEmpresa = Convert.ToChar(dtResults.Rows[0]["TipoEmpresa"]),
                        CNPJCPF = dtResults.Rows[0]["CNPJCPF"].ToString(),
                        IERG = dtResults.Rows[0]["IERG"].ToString(),
                        IM = dtResults.Rows[0]["IM"].ToString(),
                        Site = dtResults.Rows[0]["Site"].ToString(),
                        Email = dtResults.Rows[0]["Email"].ToString(),
                        Telefone = dtResults.Rows[0]["Telefone"].ToString(),
                        Celular = dtResults.Rows[0]["Celular"].ToString(),
                        Whatsapp = dtResults.Columns.Contains("Whatsapp") ? dtResults.Rows[0]["Whatsapp"].ToString() : null,
                        Fax = dtResults.Rows[0]["Fax"].ToString(),
                        Logradouro = dtResults.Rows[0]["Logradouro"].ToString(),
                        Numero = dtResults.Rows[0]["Numero"].ToString(),
                        Complemento = dtResults.Rows[0]["Complemento"].ToString(),
                        Bairro = dtResults.Rows[0]["Bairro"].ToString(),
                        PaisID = (int)dtResults.Rows[0]["PaisID"],
                        Pais = dtResults.Rows[0]["Pais"].ToString(),
                        CodigoPais = dtResults.Rows[0]["CodigoPais"].ToString(),
                        MunicipioID = (int)dtResults.Rows[0]["MunicipioID"],
                        Municipio = dtResults.Rows[0]["Municipio"].ToString(),
                        MunicipioCodIBGE = dtResults.Rows[0]["MunicipioCodIBGE"].ToString(),
                        UF = dtResults.Rows[0]["UF"].ToString(),
                        CEP = dtResults.Rows[0]["CEP"].ToString(),
                        Ativo = (bool)dtResults.Rows[0]["Ativo"],
                        TipoCliente = dtResults.Rows[0]["TipoCliente"].ToString(),
                        Cliente = (bool)dtResults.Rows[0]["Cliente"],
                        Fornecedor = (bool)dtResults.Rows[0]["Fornecedor"],
                        Funcionario = (bool)dtResults.Rows[0]["Funcionario"],
                        Pagador = (bool)dtResults.Rows[0]["Pagador"],
                        Transportadora = (bool)dtResults.Rows[0]["Transportadora"],
                        Contador = (bool)dtResults.Rows[0]["Contador"],
                        ContadorCRC = dtResults.Rows[0]["ContadorCRC"].ToString(),
                        Internacional = (bool)dtResults.Rows[0]["Internacional"],
                        IndicadorIE = dtResults.Rows[0]["IndicadorIE"].ToString() == "" ? null : (int?)dtResults.Rows[0]["IndicadorIE"],
                        IDEstrangeiro = dtResults.Rows[0]["IDEstrangeiro"].ToString(),
                        BoletoPercentualJurosDiaAtraso = (decimal)dtResults.Rows[0]["BoletoPercentualJurosDiaAtraso"],
                        BoletoPercentualMultaAtraso = (decimal)dtResults.Rows[0]["BoletoPercentualMultaAtraso"],
                        BoletoPDFEmail = (bool)dtResults.Rows[0]["BoletoPDFEmail"],
                        BoletoHTMLEmail = (bool)dtResults.Rows[0]["BoletoHTMLEmail"],
                        ReajustadoEm = dtResults.Rows[0]["ReajustadoEm"].ToString() == "" ? null : (DateTime?)dtResults.Rows[0]["ReajustadoEm"],
                        ReajusteMes = dtResults.Rows[0]["ReajusteMes"].ToString() == "" ? null : (int?)dtResults.Rows[0]["ReajusteMes"],
                        FormaPagamento = (int)dtResults.Rows[0]["FormaPagamento"],
                        NomeContato = dtResults.Rows[0]["NomeContato"].ToString(),
                        ConcluirFinanceiro = (bool)dtResults.Rows[0]["ConcluirFinanceiro"],
                        NomePagador = dtResults.Rows[0]["NomePagador"].ToString(),
                        ObservacaoINTerna = dtResults.Rows[0]["ObservacaoINTerna"].ToString(),
                        CobrancaEmpresaContratante = (int)dtResults.Rows[0]["CobrancaEmpresaContratante"],
                        DTNovoVencimento = dtResults.Rows[0]["DTNovoVencimento"].ToString(),
                        CobrarProporcional = (bool)dtResults.Rows[0]["CobrarProporcional"],
                        CodigoClienteASAAS = dtResults.Rows[0]["CodigoClienteASAAS"].ToString(),
                        CreditCardTokenClienteASAAS = dtResults.Rows[0]["CreditCardTokenClienteASAAS"].ToString(),
                        CadastroID = (int)dtResults.Rows[0]["CadastroID"],
                        DataCadastro = (DateTime)dtResults.Rows[0]["DataCadastro"],
                        NumeroContrato = dtResults.Rows[0]["NumeroContrato"].ToString(),
                        DataInicioContrato = dtResults.Rows[0]["DataInicioContrato"] == DBNull.Value ? null : (DateTime?)dtResults.Rows[0]["DataInicioContrato"]
                    };

                    // Returns the object mapped from the first row.
                    return objRet;
                }
            }
            // Reached when the query failed or found no row.
            return null;
        }

    }
}

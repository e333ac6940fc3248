/*
 * Builds SQL queries over companies, persons and plans and maps the rows either into anonymous
 * objects for Selectize dropdowns or into full company records. It also answers whether a company
 * is already grouped, and writes short log messages. Each query method assembles its SQL in a
 * StringBuilder. It then sets parameters and CommandText on the shared _cn.ComandoSQL and runs
 * ExecutaSelect with an ErrorComando. The dropdown methods share one shape: a text filter, a UNION
 * that keeps the currently selected record, and a single placeholder item with an empty ID when
 * the query fails or finds nothing. SelectByCnpj then enriches each company with its plans and
 * APIs through CarregarRelacionamentosPlanosEApis.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Enuns;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Net.NetworkInformation;
using System.Text;
using System.IO.Compression;
using System.Linq;
using static SyriVia.Classes.AcessoDados.Cadastros.Empresas;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class Empresas
    {
        /// <summary>
        /// Lists companies other than EmpresaID 1 for a dropdown, filtered by free text, with the
        /// selected company kept. Unlike the other dropdown methods here, it returns null rather
        /// than an empty list when there is no user.
        /// </summary>
        public List<object> SelectDataToSelectizeTrainings(SelectizeAjaxPostModelBOInput selectize)
        {
            if (_userBO == null)
                return null;

            var itens = new List<object>();
            StringBuilder Comando = new StringBuilder();

            // _cn.ComandoSQL is shared by every method of the class, so parameters left over from
            // an earlier query are removed before new ones are added.
            _cn.ComandoSQL.Parameters.Clear();
            // Telefone joins the non-empty phone, mobile and fax values with " - ".
            // COALESCE(NULLIF(x,''),'') turns NULL into '' so the concatenation never becomes
            // NULL. Example: Telefone '1111', Celular '', Fax '2222' gives '1111' + '' + '' + ' -
            // ' + '2222' = '1111 - 2222'. With only Fax '3333' the result is '3333'.
            Comando.AppendLine(@"
                SELECT e.EmpresaID, e.RazaoSocial, e.NomeFantasia, e.CNPJ, e.IE, e.EmailContato,
                       COALESCE(NULLIF(e.Telefone, ''), '') +
                       CASE
                           WHEN e.Telefone IS NOT NULL AND e.Telefone <> '' AND e.Celular IS NOT NULL AND e.Celular <> ''
                               THEN ' - ' ELSE '' END +
                       COALESCE(NULLIF(e.Celular, ''), '') +
                       CASE
                           WHEN ((e.Telefone IS NOT NULL AND e.Telefone <> '') OR (e.Celular IS NOT NULL AND e.Celular <> ''))
                                AND e.Fax IS NOT NULL AND e.Fax <> ''
                               THEN ' - ' ELSE '' END +
                       COALESCE(NULLIF(e.Fax, ''), '') AS Telefone
                FROM Empresas e WITH (NOLOCK)
                WHERE e.EmpresaID <> 1");


            // Each OR branch is also true when @Text is empty or NULL. Because the block is
            // appended only for non-empty input, the LIKE tests do the filtering here. A match in
            // any one of the five fields keeps the row, including "RazaoSocial NomeFantasia" typed
            // as one string.
            if (!string.IsNullOrEmpty(selectize.inputText))
            {
                Comando.AppendLine(@"AND (
                                    (COALESCE(@Text, '') = '' OR e.RazaoSocial LIKE '%' + @Text + '%')
                                 OR (COALESCE(@Text, '') = '' OR e.NomeFantasia LIKE '%' + @Text + '%')
                                 OR (COALESCE(@Text, '') = '' OR e.CNPJ LIKE '%' + @Text + '%')
                                 OR (COALESCE(@Text, '') = '' OR e.EmailContato LIKE '%' + @Text + '%')
                                 OR (COALESCE(@Text, '') = '' OR e.RazaoSocial + ' ' + e.NomeFantasia LIKE '%' + @Text + '%')
                                 )");

                _cn.ComandoSQL.Parameters.AddWithValue("@Text", selectize.inputText ?? "");

            }

            // The UNION adds the company whose ID is the current value, so a selected company
            // stays in the list even when it does not match the typed text. UNION also drops the
            // row when the first SELECT already returned it. This branch has no EmpresaID <> 1
            // condition.
            if (!string.IsNullOrEmpty(selectize.inputValue))
            {
                Comando.AppendLine(@"
                    UNION
                    SELECT e.EmpresaID, e.RazaoSocial, e.NomeFantasia, e.CNPJ, e.IE, e.EmailContato,
                           COALESCE(NULLIF(e.Telefone, ''), '') +
                           CASE
                               WHEN e.Telefone IS NOT NULL AND e.Telefone <> '' AND e.Celular IS NOT NULL AND e.Celular <> ''
                                   THEN ' - ' ELSE '' END +
                           COALESCE(NULLIF(e.Celular, ''), '') +
                           CASE
                               WHEN ((e.Telefone IS NOT NULL AND e.Telefone <> '') OR (e.Celular IS NOT NULL AND e.Celular <> ''))
                                    AND e.Fax IS NOT NULL AND e.Fax <> ''
                                   THEN ' - ' ELSE '' END +
                           COALESCE(NULLIF(e.Fax, ''), '') AS Telefone
                    FROM Empresas e WITH (NOLOCK)
                    WHERE e.EmpresaID = @Value");

                _cn.ComandoSQL.Parameters.AddWithValue("@Value", selectize.inputValue ?? "");
            }

            // This ORDER BY follows the last SELECT, so it sorts the whole UNION result by the
            // output column names.
            Comando.AppendLine("ORDER BY RazaoSocial, NomeFantasia");

            _cn.ComandoSQL.CommandText = Comando.ToString();

            var cError = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref cError);

            // A failed command, a null table and an empty result all fall through to the
            // placeholder branch.
            if (cError.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    // ID and EmpresaID carry the same value. Text is the corporate name shown in
                    // the dropdown.
                    var item = new
                    {
                        Text = row["RazaoSocial"].ToString(),
                        ID = row["EmpresaID"].ToString(),
                        EmpresaID = row["EmpresaID"].ToString(),
                        NomeFantasia = row["NomeFantasia"].ToString(),
                        CNPJ = row["CNPJ"].ToString(),
                        IE = row["IE"].ToString(),
                        EmailContato = row["EmailContato"].ToString(),
                        Telefone = row["Telefone"].ToString()
                    };

                    itens.Add(item);
                }

                return itens;
            }
            else if (itens.Count == 0)
            {
                SelectizeAjaxPostModelBOOutput s = new SelectizeAjaxPostModelBOOutput();
                s.Text = "Nenhuma empresa cadastrada!";
                s.ID = "";
                itens.Add(s);
            }

            return itens;
        }

        /// <summary>
        /// Lists the persons that may be added to the group of the payer person given in
        /// idReference. Each result is a person belonging to EmpresaID 1 whose origin company is
        /// any other company.
        /// </summary>
        public List<object> SelectGroupedPayerMemberCandidatesToSelectize(SelectizeAjaxPostModelBOInput selectize)
        {
            if (_userBO == null)
                return new List<object>();

            var itens = new List<object>();
            // A missing selectize, a non-numeric value or a non-positive number all leave
            // payerPersonId at 0 or below. Those cases return the placeholder at once, without
            // touching the database.
            long.TryParse(selectize?.idReference, out long payerPersonId);

            if (payerPersonId <= 0)
            {
                itens.Add(new SelectizeAjaxPostModelBOOutput
                {
                    ID = String.Empty,
                    Text = "Nenhum agrupado disponível!"
                });
                return itens;
            }

            StringBuilder Comando = new StringBuilder();
            // Clearing the parameters first matters because @PessoaPagadoraID is added later and
            // would otherwise sit beside stale values.
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.Parameters.Clear();

            // A person qualifies in one of two ways. The first is being the payer itself, but only
            // when PessoasAgrupadas has a base row for that payer with PessoaSistemaID NULL and
            // the payer is not a member of any group. The second is being any other person who
            // appears in no PessoasAgrupadas row at all, as payer or as member. Example with payer
            // 50 and a row (50, NULL): person 50 is listed, 51 with no rows is listed, and 52,
            // already a member somewhere, is left out.
            string baseSql = @"
                SELECT
                    e.EmpresaID,
                    p.PessoaID,
                    e.RazaoSocial,
                    e.NomeFantasia,
                    e.CNPJ,
                    e.IE,
                    e.EmailContato,
                    e.TipoEmpresa,
                    IIF(e.TipoEmpresa = 'J', 'Jurídica, Juridica, PJ', 'Física, Fisica, PF') AS TipoEmpresaStr,
                    m.Nome AS Municipio,
                    e.UF
                FROM Empresas e WITH (NOLOCK)
                INNER JOIN Pessoas p WITH (NOLOCK) ON p.EmpresaOrigemID = e.EmpresaID
                LEFT JOIN Municipios m WITH (NOLOCK) ON e.MunicipioID = m.MunicipioID
                WHERE e.EmpresaID <> 1
                  AND p.EmpresaID = 1
                  AND (
                        (
                            p.PessoaID = @PessoaPagadoraID
                            AND EXISTS (
                                SELECT 1
                                FROM PessoasAgrupadas paBase WITH (NOLOCK)
                                WHERE paBase.PessoaPagadoraID = @PessoaPagadoraID
                                  AND paBase.PessoaSistemaID IS NULL
                            )
                            AND NOT EXISTS (
                                SELECT 1
                                FROM PessoasAgrupadas paSelf WITH (NOLOCK)
                                WHERE paSelf.PessoaSistemaID = p.PessoaID
                            )
                        )
                        OR
                        (
                            p.PessoaID <> @PessoaPagadoraID
                            AND NOT EXISTS (
                                SELECT 1
                                FROM PessoasAgrupadas pa WITH (NOLOCK)
                                WHERE pa.PessoaPagadoraID = p.PessoaID
                                   OR pa.PessoaSistemaID = p.PessoaID
                            )
                        )
                  )";

            Comando.AppendLine(baseSql);

            if (!string.IsNullOrWhiteSpace(selectize?.inputText))
            {
                // The text is matched against IDs converted to text, names, document, IE, e-mail,
                // municipality and UF. For the CNPJ, both the column and the input pass through
                // dbo.fn_NormalizaDocumentoAlfanumerico, so they are compared in the same form.
                Comando.AppendLine(@"
                  AND (
                        CONVERT(VARCHAR(20), e.EmpresaID) LIKE '%' + @Text + '%'
                     OR CONVERT(VARCHAR(20), p.PessoaID) LIKE '%' + @Text + '%'
                     OR e.RazaoSocial LIKE '%' + @Text + '%'
                     OR e.NomeFantasia LIKE '%' + @Text + '%'
                     OR e.RazaoSocial + ' ' + e.NomeFantasia LIKE '%' + @Text + '%'
                     OR dbo.fn_NormalizaDocumentoAlfanumerico(e.CNPJ) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@Text) + '%'
                     OR e.IE LIKE '%' + @Text + '%'
                     OR e.EmailContato LIKE '%' + @Text + '%'
                     OR m.Nome LIKE '%' + @Text + '%'
                     OR e.UF LIKE '%' + @Text + '%'
                  )");
                _cn.ComandoSQL.Parameters.AddWithValue("@Text", selectize.inputText ?? string.Empty);
            }

            if (!string.IsNullOrWhiteSpace(selectize?.inputValue))
            {
                // The selected company is reached through the same group rules plus e.EmpresaID =
                // @Value. A selected company whose person no longer qualifies therefore drops out
                // of the list.
                Comando.AppendLine(@"
                UNION
                SELECT
                    e.EmpresaID,
                    p.PessoaID,
                    e.RazaoSocial,
                    e.NomeFantasia,
                    e.CNPJ,
                    e.IE,
                    e.EmailContato,
                    e.TipoEmpresa,
                    IIF(e.TipoEmpresa = 'J', 'Jurídica, Juridica, PJ', 'Física, Fisica, PF') AS TipoEmpresaStr,
                    m.Nome AS Municipio,
                    e.UF
                FROM Empresas e WITH (NOLOCK)
                INNER JOIN Pessoas p WITH (NOLOCK) ON p.EmpresaOrigemID = e.EmpresaID
                LEFT JOIN Municipios m WITH (NOLOCK) ON e.MunicipioID = m.MunicipioID
                WHERE e.EmpresaID <> 1
                  AND p.EmpresaID = 1
                  AND e.EmpresaID = @Value
                  AND (
                        (
                            p.PessoaID = @PessoaPagadoraID
                            AND EXISTS (
                                SELECT 1
                                FROM PessoasAgrupadas paBase WITH (NOLOCK)
                                WHERE paBase.PessoaPagadoraID = @PessoaPagadoraID
                                  AND paBase.PessoaSistemaID IS NULL
                            )
                            AND NOT EXISTS (
                                SELECT 1
                                FROM PessoasAgrupadas paSelf WITH (NOLOCK)
                                WHERE paSelf.PessoaSistemaID = p.PessoaID
                            )
                        )
                        OR
                        (
                            p.PessoaID <> @PessoaPagadoraID
                            AND NOT EXISTS (
                                SELECT 1
                                FROM PessoasAgrupadas pa WITH (NOLOCK)
                                WHERE pa.PessoaPagadoraID = p.PessoaID
                                   OR pa.PessoaSistemaID = p.PessoaID
                            )
                        )
                  )");
                _cn.ComandoSQL.Parameters.AddWithValue("@Value", selectize.inputValue ?? string.Empty);
            }

            Comando.AppendLine("ORDER BY RazaoSocial, NomeFantasia");

            _cn.ComandoSQL.CommandText = Comando.ToString();
            // @PessoaPagadoraID is declared once, yet it serves every place it appears in both
            // halves of the UNION. Adding it after CommandText is set is fine because parameters
            // are only bound when ExecutaSelect runs.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaPagadoraID", payerPersonId));

            var cError = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref cError);

            if (cError.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    // The same values are exposed under several property names
                    // (EmpresaID/BillingCompanyID/ID, CNPJ/CpfCnpj, IE/RgIe, EmailContato/Emails),
                    // so callers reading any of those names get the data. TipoEmpresa and
                    // TipoEmpresaStr keep the raw column objects instead of strings.
                    itens.Add(new
                    {
                        Text = row["RazaoSocial"].ToString(),
                        ID = row["EmpresaID"].ToString(),
                        EmpresaID = row["EmpresaID"].ToString(),
                        PessoaID = row["PessoaID"].ToString(),
                        BillingCompanyID = row["EmpresaID"].ToString(),
                        NomeFantasia = row["NomeFantasia"].ToString(),
                        CNPJ = row["CNPJ"].ToString(),
                        CpfCnpj = row["CNPJ"].ToString(),
                        IE = row["IE"].ToString(),
                        RgIe = row["IE"].ToString(),
                        EmailContato = row["EmailContato"].ToString(),
                        Emails = row["EmailContato"].ToString(),
                        TipoEmpresaStr = row["TipoEmpresaStr"],
                        TipoEmpresa = row["TipoEmpresa"],
                        Municipio = row["Municipio"].ToString(),
                        UF = row["UF"].ToString()
                    });
                }
                return itens;
            }

            // This point is reached when the command fails or finds no candidates. In both cases
            // the result is one placeholder with an empty ID.
            itens.Add(new SelectizeAjaxPostModelBOOutput
            {
                ID = String.Empty,
                Text = "Nenhum agrupado disponível!"
            });
            return itens;
        }

        /// <summary>
        /// Lists every company except EmpresaID 1 for a dropdown, using the same text search as the
        /// grouped-candidate method but with no person join or group rules.
        /// </summary>
        public List<object> SelectCompaniesToSelectizeSystemTriggers(SelectizeAjaxPostModelBOInput selectize)
        {
            if (_userBO == null)
                return new List<object>();

            var itens = new List<object>();
            StringBuilder Comando = new StringBuilder();

            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.Parameters.Clear();

            // IIF maps TipoEmpresa 'J' to the legal-entity label. Every other value, including
            // NULL (where the comparison is not true), gets the natural-person label.
            Comando.AppendLine(@"
                SELECT
                    e.EmpresaID,
                    e.RazaoSocial,
                    e.NomeFantasia,
                    e.CNPJ,
                    e.IE,
                    e.EmailContato,
                    e.TipoEmpresa,
                    IIF(e.TipoEmpresa = 'J', 'Jurídica, Juridica, PJ', 'Física, Fisica, PF') AS TipoEmpresaStr,
                    m.Nome AS Municipio,
                    e.UF
                FROM Empresas e WITH (NOLOCK)
                LEFT JOIN Municipios m WITH (NOLOCK) ON e.MunicipioID = m.MunicipioID
                WHERE e.EmpresaID <> 1");

            if (!string.IsNullOrWhiteSpace(selectize?.inputText))
            {
                Comando.AppendLine(@"
                  AND (
                        CONVERT(VARCHAR(20), e.EmpresaID) LIKE '%' + @Text + '%'
                     OR e.RazaoSocial LIKE '%' + @Text + '%'
                     OR e.NomeFantasia LIKE '%' + @Text + '%'
                     OR e.RazaoSocial + ' ' + e.NomeFantasia LIKE '%' + @Text + '%'
                     OR dbo.fn_NormalizaDocumentoAlfanumerico(e.CNPJ) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@Text) + '%'
                     OR e.IE LIKE '%' + @Text + '%'
                     OR e.EmailContato LIKE '%' + @Text + '%'
                     OR m.Nome LIKE '%' + @Text + '%'
                     OR e.UF LIKE '%' + @Text + '%'
                  )");
                _cn.ComandoSQL.Parameters.AddWithValue("@Text", selectize.inputText ?? string.Empty);
            }

            if (!string.IsNullOrWhiteSpace(selectize?.inputValue))
            {
                // Unlike the training list, the UNION branch here also excludes EmpresaID 1, so
                // that company cannot appear even when it is the selected value.
                Comando.AppendLine(@"
                UNION
                SELECT
                    e.EmpresaID,
                    e.RazaoSocial,
                    e.NomeFantasia,
                    e.CNPJ,
                    e.IE,
                    e.EmailContato,
                    e.TipoEmpresa,
                    IIF(e.TipoEmpresa = 'J', 'Jurídica, Juridica, PJ', 'Física, Fisica, PF') AS TipoEmpresaStr,
                    m.Nome AS Municipio,
                    e.UF
                FROM Empresas e WITH (NOLOCK)
                LEFT JOIN Municipios m WITH (NOLOCK) ON e.MunicipioID = m.MunicipioID
                WHERE e.EmpresaID <> 1
                  AND e.EmpresaID = @Value");
                _cn.ComandoSQL.Parameters.AddWithValue("@Value", selectize.inputValue ?? string.Empty);
            }

            Comando.AppendLine("ORDER BY RazaoSocial, NomeFantasia");

            _cn.ComandoSQL.CommandText = Comando.ToString();

            var cError = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref cError);

            if (cError.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    // The field set matches the grouped-candidate method except for PessoaID, so
                    // both lists can feed the same client-side fields.
                    itens.Add(new
                    {
                        Text = row["RazaoSocial"].ToString(),
                        ID = row["EmpresaID"].ToString(),
                        BillingCompanyID = row["EmpresaID"].ToString(),
                        EmpresaID = row["EmpresaID"].ToString(),
                        NomeFantasia = row["NomeFantasia"].ToString(),
                        CpfCnpj = row["CNPJ"].ToString(),
                        CNPJ = row["CNPJ"].ToString(),
                        RgIe = row["IE"].ToString(),
                        IE = row["IE"].ToString(),
                        Emails = row["EmailContato"].ToString(),
                        EmailContato = row["EmailContato"].ToString(),
                        TipoEmpresaStr = row["TipoEmpresaStr"],
                        TipoEmpresa = row["TipoEmpresa"],
                        Municipio = row["Municipio"].ToString(),
                        UF = row["UF"].ToString()
                    });
                }

                return itens;
            }

            itens.Add(new SelectizeAjaxPostModelBOOutput
            {
                ID = String.Empty,
                Text = "Nenhuma empresa encontrada!"
            });

            return itens;
        }

        /// <summary>
        /// Lists active plans other than PlanoID 1 for a dropdown. Like the training list, it
        /// returns null when there is no user.
        /// </summary>
        public List<object> SelectDataToSelectizePlanos(SelectizeAjaxPostModelBOInput selectize)
        {
            if (_userBO == null)
                return null;

            var itens = new List<object>();
            StringBuilder Comando = new StringBuilder();

            Comando = Comando.AppendLine($@"
		                    SELECT p.PlanoID, p.Nome, p.Descricao, p.Tipo
		                    FROM Planos p WITH (NOLOCK)
		                    WHERE p.Ativo = 1
                              AND p.PlanoID <> 1
            ");

            // Nome, Descricao and Tipo are each searched with a contains match. The COALESCE
            // guards only pass every row when @Text is empty.
            if (!string.IsNullOrEmpty(selectize.inputText))
            {
                Comando.AppendLine(@"AND (
                                    (COALESCE(@Text, '') = '' OR p.Nome LIKE '%' + @Text + '%')
                                 OR (COALESCE(@Text, '') = '' OR p.Descricao LIKE '%' + @Text + '%')
                                 OR (COALESCE(@Text, '') = '' OR p.Tipo LIKE '%' + @Text + '%')
                                 )");

                _cn.ComandoSQL.Parameters.AddWithValue("@Text", selectize.inputText ?? "");

            }

            // The selected plan is added without the Ativo = 1 and PlanoID <> 1 conditions. A plan
            // that was chosen earlier is therefore still listed after it is deactivated.
            if (!string.IsNullOrEmpty(selectize.inputValue))
            {
                Comando.AppendLine(@"
                    UNION
		            SELECT p.PlanoID, p.Nome, p.Descricao, p.Tipo
		            FROM Planos p WITH (NOLOCK)
		            WHERE p.PlanoID = @Value");

                _cn.ComandoSQL.Parameters.AddWithValue("@Value", selectize.inputValue ?? "");
            }

            Comando.AppendLine("ORDER BY p.PlanoID");

            _cn.ComandoSQL.CommandText = Comando.ToString();

            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);

            var cError = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref cError);

            if (cError.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    // The dropdown text is the plan's Descricao, not its Nome.
                    var item = new
                    {
                        Text = row["Descricao"].ToString(),
                        ID = row["PlanoID"].ToString(),
                        Nome = row["Nome"].ToString(),
                        Descricao = row["Descricao"].ToString(),
                        Tipo = row["Tipo"].ToString()
                    };

                    itens.Add(item);
                }

                return itens;
            }
            else if (itens.Count == 0)
            {
                SelectizeAjaxPostModelBOOutput s = new SelectizeAjaxPostModelBOOutput();
                s.Text = "Nenhum plano cadastrado!";
                s.ID = "";
                itens.Add(s);
            }

            return itens;
        }

        /// <summary>
        /// Tells whether any company with the given CNPJ has a person registered as a member
        /// (PessoaSistemaID) in PessoasAgrupadas. The CNPJ matches either exactly or after both
        /// sides pass through dbo.fn_NormalizaDocumentoAlfanumerico.
        /// </summary>
        public bool isAgrupadaByCNPJ(string CNPJ)
        {
            string Comando = $@"
            SELECT count(e.EmpresaID) as QTD
                        FROM Empresas e WITH(NOLOCK)
                        INNER JOIN Pessoas p WITH(NOLOCK)
                            ON p.EmpresaOrigemID = e.EmpresaID
                        INNER JOIN PessoasAgrupadas AS pa WITH(NOLOCK)
                            ON pa.PessoaSistemaID = p.PessoaID
                        WHERE
                            e.CNPJ = @CNPJ
                            OR dbo.fn_NormalizaDocumentoAlfanumerico(e.CNPJ) = dbo.fn_NormalizaDocumentoAlfanumerico(@CNPJ)";

            _cn.ComandoSQL.CommandText = Comando;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJ", CNPJ));

            var cError = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref cError);

            // COUNT comes back as an int, so the unboxing cast matches. A failed command or a
            // missing row reads as not grouped.
            return cError.Success && dt != null && dt.Rows.Count > 0 && (int)dt.Rows[0]["QTD"] > 0;
        }

        /// <summary>
        /// Same membership test as the CNPJ version, keyed by the exact EmpresaID.
        /// </summary>
        public bool isAgrupada(int EmpresaID)
        {
            string Comando = $@"
				        SELECT count(EmpresaID) as QTD
                        FROM Empresas e WITH (NOLOCK)
                        INNER JOIN Pessoas p WITH (NOLOCK)
                            ON p.EmpresaOrigemID = e.EmpresaID
						INNER JOIN PessoasAgrupadas AS pa WITH (NOLOCK)
                            ON pa.PessoaSistemaID = p.PessoaID
						WHERE e.EmpresaID = @EmpresaID";

            _cn.ComandoSQL.CommandText = Comando;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));

            var cError = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref cError);

            return cError.Success && dt != null && dt.Rows.Count > 0 && (int)dt.Rows[0]["QTD"] > 0;
        }

        /// <summary>
        /// Loads the company matching a CNPJ into a full record with its municipality, contract
        /// acceptance, optional columns, plans and APIs. TOP 1 limits the list to a single element,
        /// and null is returned when the table is null or empty.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.Cadastros.Empresas> SelectByCnpj(string CNPJ)
        {
            // GetEmpresaOptionalColumnsSelect("e") inserts extra columns qualified with the
            // company alias. PreencherCamposOpcionais reads them back from the same row. The LEFT
            // JOIN on EmpresasContrato supplies Aceito, which may be DBNull when the company has
            // no contract row.
            string Comando = "SELECT distinct top 1 e.EmpresaID, RazaoSocial, NomeFantasia, TipoEmpresa, CNPJ, IE, IM, \n" +
                        "Site, EmailContato, Telefone, Celular, Fax, Logradouro, Numero, \n" +
                        "Complemento, Bairro, e.MunicipioID, m.Nome as NomeMunicipio, m.Codigo as CodigoMunicipio, \n" +
                        "UF, CEP, SistTributacao, SeguimentoEmpresa, SeguimentoOutro, TesteContato,Sac, CodFistel, Skype, " + GetEmpresaOptionalColumnsSelect("e") + ", c.Aceito\n" +
                        "FROM            Empresas e WITH (NOLOCK)\n" +
						"LEFT JOIN Municipios m WITH (NOLOCK) on m.MunicipioID = e.MunicipioID\n" +
                        " LEFT JOIN EmpresasContrato c WITH (NOLOCK) on e.EmpresaID = c.EmpresaID\n" +
                        "WHERE CNPJ = @CNPJ\n" +
                           "OR dbo.fn_NormalizaDocumentoAlfanumerico(CNPJ) = dbo.fn_NormalizaDocumentoAlfanumerico(@CNPJ)";

            _cn.ComandoSQL.CommandText = Comando;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJ", CNPJ));

            var cError = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref cError);

            if (dt != null && dt.Rows.Count > 0)
            {
                List<SyriVia.Classes.AcessoDados.Cadastros.Empresas> listEmpresas = new List<SyriVia.Classes.AcessoDados.Cadastros.Empresas>();

                foreach (DataRow row in dt.Rows)
                {
                    SyriVia.Classes.AcessoDados.Cadastros.Empresas emp = new SyriVia.Classes.AcessoDados.Cadastros.Empresas();

                    emp.EmpresaID = int.Parse(row["EmpresaID"].ToString());
                    emp.RazaoSocial = row["RazaoSocial"].ToString();
                    emp.NomeFantasia = row["NomeFantasia"].ToString();
                    // Any TipoEmpresa other than "J" becomes the Fisica enum name.
                    emp.TipoEmpresa = row["TipoEmpresa"].ToString() == "J" ? eTipoEmpresa.Juridica.ToString() : eTipoEmpresa.Fisica.ToString();
                    emp.CNPJ = row["CNPJ"].ToString();
                    emp.IE = row["IE"].ToString();
                    emp.IM = row["IM"].ToString();
                    emp.Site = row["Site"].ToString();
                    emp.EmailContato = row["EmailContato"].ToString();
                    emp.Telefone = row["Telefone"].ToString();
                    emp.Celular = row["Celular"].ToString();
                    emp.Fax = row["Fax"].ToString();
                    emp.Sac = row["Sac"].ToString();
                    emp.Logradouro = row["Logradouro"].ToString();
                    emp.Numero = row["Numero"].ToString();
                    emp.Complemento = row["Complemento"].ToString();
                    emp.Bairro = row["Bairro"].ToString();
                    emp.MunicipioID = (int)row["MunicipioID"];
                    emp.CodigoMunicipio = dt.Rows[0]["CodigoMunicipio"].ToString();
                    emp.NomeMunicipio = dt.Rows[0]["NomeMunicipio"].ToString();
                    emp.UF = row["UF"].ToString();
                    emp.CEP = row["CEP"].ToString();
                    emp.Skype = row["Skype"].ToString();
                    emp.CodFistel = row["CodFistel"].ToString();
                    emp.SistTributacao = (int)(SyriVia.Enuns.eSistTributacao)row["SistTributacao"];
                    // A NULL column reads as "" after ToString, so a missing segment maps to 99.
                    emp.SeguimentoEmpresa = row["SeguimentoEmpresa"].ToString() == "" ? 99 : (int)row["SeguimentoEmpresa"];
                    emp.SeguimentoOutro = row["SeguimentoOutro"].ToString();
                    emp.TesteContato = (Boolean)row["TesteContato"];
                    // The raw Aceito value, possibly DBNull, is handed to IsContratoSatisfeito
                    // together with the company ID to decide ContratoAssinado.
                    emp.ContratoAssinado = IsContratoSatisfeito(emp.EmpresaID, row["Aceito"]);
                    PreencherCamposOpcionais(row, emp);
                    // This runs after EmpresaID is set, because the loader skips companies with an
                    // ID of 0 or less.
                    CarregarRelacionamentosPlanosEApis(emp);

                    listEmpresas.Add(emp);
                }

                return listEmpresas;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Attaches the plans and APIs linked to a company. When it does not return early, both
        /// lists are non-null afterwards.
        /// </summary>
        private void CarregarRelacionamentosPlanosEApis(Classes.AcessoDados.Cadastros.Empresas empresa)
        {
            // With no company, a non-positive ID or no user, the lists are left as they were.
            if (empresa == null || empresa.EmpresaID <= 0 || _userBO == null)
                return ;

            try
            {
                var dalPlanos = new EmpresasPlanos(_userBO);
                var dalApis = new EmpresasPlanosAPIs(_userBO);

                // A null result from either loader is replaced by an empty list.
                empresa.Planos = dalPlanos.SelectListByEmpresaID(empresa.EmpresaID) ?? new List<Classes.AcessoDados.Cadastros.EmpresasPlanos>();
                empresa.APIs = dalApis.SelectListByEmpresaID(empresa.EmpresaID) ?? new List<Classes.AcessoDados.Cadastros.EmpresasPlanosAPIs>();
            }
            catch
            {
                // On any exception, whatever was already loaded is kept and only null lists are
                // replaced. Example: if the plans load and the API query throws, Planos keeps its
                // rows and APIs becomes empty.
                empresa.Planos = empresa.Planos ?? new List<Classes.AcessoDados.Cadastros.EmpresasPlanos>();
                empresa.APIs = empresa.APIs ?? new List<Classes.AcessoDados.Cadastros.EmpresasPlanosAPIs>();
            }
        }
        /// <summary>
        /// Builds the deletion log text from strItem and the quoted name. Example: strItem "Item"
        /// and Nome "X" give "Item 'X' excluída."
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder sbLog = new();
            sbLog.Append(strItem + " '" + Nome + "' excluída.");
            return sbLog.ToString();
        }
        /// <summary>
        /// Builds the insertion log text in the same form, ending in " inserido.".
        /// </summary>
        private string getLogInsert(string Nome)
        {
            StringBuilder sbLog = new();
            sbLog.Append(strItem + " '" + Nome + "' inserido.");
            return sbLog.ToString();
        }
    }
}

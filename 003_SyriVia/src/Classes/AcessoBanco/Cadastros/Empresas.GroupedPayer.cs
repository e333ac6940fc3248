/*
 * Builds the audit-log text for company edits, status changes and cancellation, and runs company
 * queries on the shared `_cn.ComandoSQL` command. The invoice-count and grouped-payer queries each
 * clear that command's parameters, set new SQL and bind their own parameter before executing. In
 * the grouped-payer path, each returned row is enriched from a per-company `SelectByID` load: plan
 * and API summaries come from the static plan/API helpers. `SelectGroupedPlanTotalByPagadorID`
 * reuses that whole path and sums its results. A static helper emits a SQL expression that strips
 * punctuation from document columns.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.MenuSync;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class Empresas
    {
        #region Log _ UPDATE
        /// <summary>
        /// Compares OLD and NEW field by field and appends one line per changed field, so an
        /// unchanged record yields an empty string. The header naming NEW.RazaoSocial is prepended
        /// only after the comparisons, and only when at least one line was written.
        /// </summary>
        private string getLogUpdate(Classes.AcessoDados.Cadastros.Empresas OLD, Classes.AcessoDados.Cadastros.Empresas NEW)
        {
            System.Text.StringBuilder sbLog = new System.Text.StringBuilder();
            if (OLD.RazaoSocial != NEW.RazaoSocial)
            {
                sbLog.Append("Razao Social da " + strItem.ToLower() + " alterado de '" + OLD.RazaoSocial + "' para '" + NEW.RazaoSocial + "'.\n");
            }
            if (OLD.NomeFantasia != NEW.NomeFantasia)
            {
                sbLog.Append("Nome Fantasia da " + strItem.ToLower() + " alterado de '" + OLD.NomeFantasia + "' para '" + NEW.NomeFantasia + "'.\n");
            }
            if (OLD.TipoEmpresa != NEW.TipoEmpresa)
            {
                sbLog.Append("Tipo de Empresa da " + strItem.ToLower() + " alterado de '" + OLD.TipoEmpresa + "' para '" + NEW.TipoEmpresa + "'.\n");
            }
            if (OLD.CNPJ != NEW.CNPJ)
            {
                sbLog.Append("CNPJ da " + strItem.ToLower() + " alterado de '" + OLD.CNPJ + "' para '" + NEW.CNPJ + "'.\n");
            }
            if (OLD.IE != NEW.IE)
            {
                sbLog.Append("IE da " + strItem.ToLower() + " alterado de '" + OLD.IE + "' para '" + NEW.IE + "'.\n");
            }
            if (OLD.IM != NEW.IM)
            {
                sbLog.Append("IM da " + strItem.ToLower() + " alterado de '" + OLD.IM + "' para '" + NEW.IM + "'.\n");
            }
            if (OLD.Site != NEW.Site)
            {
                sbLog.Append("Site da " + strItem.ToLower() + " alterado de '" + OLD.Site + "' para '" + NEW.Site + "'.\n");
            }
            if (OLD.EmailContato != NEW.EmailContato)
            {
                sbLog.Append("Email de Contato da " + strItem.ToLower() + " alterado de '" + OLD.EmailContato + "' para '" + NEW.EmailContato + "'.\n");
            }
            if (OLD.Telefone != NEW.Telefone)
            {
                sbLog.Append("Telefone da " + strItem.ToLower() + " alterado de '" + OLD.Telefone + "' para '" + NEW.Telefone + "'.\n");
            }
            if (OLD.Celular != NEW.Celular)
            {
                sbLog.Append("Celular do Responsável da " + strItem.ToLower() + " alterado de '" + OLD.Celular + "' para '" + NEW.Celular + "'.\n");
            }
            if (OLD.Fax != NEW.Fax)
            {
                sbLog.Append("Fax da " + strItem.ToLower() + " alterado de '" + OLD.Fax + "' para '" + NEW.Fax + "'.\n");
            }
            if (OLD.Logradouro != NEW.Logradouro)
            {
                sbLog.Append("Logradouro da " + strItem.ToLower() + " alterado de '" + OLD.Logradouro + "' para '" + NEW.Logradouro + "'.\n");
            }
            if (OLD.Numero != NEW.Numero)
            {
                sbLog.Append("Numero da " + strItem.ToLower() + " alterado de '" + OLD.Numero + "' para '" + NEW.Numero + "'.\n");
            }
            if (OLD.Complemento != NEW.Complemento)
            {
                sbLog.Append("Complemento da " + strItem.ToLower() + " alterado de '" + OLD.Complemento + "' para '" + NEW.Complemento + "'.\n");
            }
            if (OLD.Bairro != NEW.Bairro)
            {
                sbLog.Append("Bairro da " + strItem.ToLower() + " alterado de '" + OLD.Bairro + "' para '" + NEW.Bairro + "'.\n");
            }
            if (OLD.CodigoPais != NEW.CodigoPais)
            {
                sbLog.Append("Identificação de País da " + strItem.ToLower() + " alterado de '" + OLD.CodigoPais + "' para '" + NEW.CodigoPais + "'.\n");
            }
            if (OLD.CodigoMunicipio != NEW.CodigoMunicipio)
            {
                sbLog.Append("Identificação de Município da " + strItem.ToLower() + " alterado de '" + OLD.CodigoMunicipio + "' para '" + NEW.CodigoMunicipio + "'.\n");
            }
            if (OLD.UF != NEW.UF)
            {
                sbLog.Append("UF do " + strItem.ToLower() + " alterado de '" + OLD.UF + "' para '" + NEW.UF + "'.\n");
            }
            if (OLD.CEP != NEW.CEP)
            {
                sbLog.Append("CEP do " + strItem.ToLower() + " alterado de '" + OLD.CEP + "' para '" + NEW.CEP + "'.\n");
            }
            if (OLD.SistTributacao != NEW.SistTributacao)
            {
                sbLog.Append("Sistema de Tributação da " + strItem.ToLower() + " alterado de '" + OLD.SistTributacao + "' para '" + NEW.SistTributacao + "'.\n");
            }
            if (OLD.SeguimentoEmpresa != NEW.SeguimentoEmpresa)
            {
                sbLog.Append("Seguimento da " + strItem.ToLower() + " alterado de '" + OLD.SeguimentoEmpresa + "' para '" + NEW.SeguimentoEmpresa + "'.\n");
            }
            // Both sides are null-coalesced and trimmed, so null, empty and whitespace-only values
            // count as equal and log nothing.
            if ((OLD.SeguimentoOutro ?? "").Trim() != (NEW.SeguimentoOutro ?? "").Trim())
            {
                sbLog.Append("Seguimento Outro da " + strItem.ToLower() + " alterado de '" + OLD.SeguimentoOutro + "' para '" + NEW.SeguimentoOutro + "'.\n");
            }
            if ((OLD.SistemaProvedor ?? "").Trim() != (NEW.SistemaProvedor ?? "").Trim())
            {
                sbLog.Append("Sistema Provedor da " + strItem.ToLower() + " alterado de '" + OLD.SistemaProvedor + "' para '" + NEW.SistemaProvedor + "'.\n");
            }
            if (OLD.Sac != NEW.Sac)
            {
                sbLog.Append("Sac da " + strItem.ToLower() + " alterado de '" + OLD.Sac + "' para '" + NEW.Sac + "'.\n");
            }
            if (OLD.CodFistel != NEW.CodFistel)
            {
                sbLog.Append("Codigo Fistel da " + strItem.ToLower() + " alterado de '" + OLD.CodFistel + "' para '" + NEW.CodFistel + "'.\n");
            }
            if (OLD.Skype != NEW.Skype)
            {
                sbLog.Append("Skype da " + strItem.ToLower() + " alterado de '" + OLD.Skype + "' para '" + NEW.Skype + "'.\n");
            }
            // The cancel flag is logged as a status sentence rather than an old/new pair, using
            // the old company name and strItem without lowercasing.
            if (OLD.Cancelada != NEW.Cancelada)
            {
                sbLog.Append("Status da " + strItem + " '" + OLD.RazaoSocial + " alterado para: '" + (NEW.Cancelada ? "' Empresa Cancelada '" : "' Empresa Ativa '") + "'.\n");
            }
            if (OLD.CanceladaData != NEW.CanceladaData)
            {
                sbLog.Append("Data de Cancelada da " + strItem.ToLower() + " alterado de '" + OLD.CanceladaData + "' para '" + NEW.CanceladaData + "'.\n");
            }
            if (OLD.NFSE != NEW.NFSE)
            {
                sbLog.Append("NFSE do " + strItem.ToLower() + " alterado de '" + OLD.NFSE.ToString() + "' para '" + NEW.NFSE.ToString() + "'.\n");
            }
            if (OLD.NFSEDescontoISS != NEW.NFSEDescontoISS)
            {
                sbLog.Append("NFSEDescontoISS do " + strItem.ToLower() + " alterado de '" + OLD.NFSEDescontoISS.ToString() + "' para '" + NEW.NFSEDescontoISS.ToString() + "'.\n");
            }
            // Compared after trimming, so a change in padding alone is not logged.
            if (OLD.NFSETipoRecolhimento.Trim() != NEW.NFSETipoRecolhimento.Trim())
            {
                sbLog.Append("NFSETipoRecolhimento do " + strItem.ToLower() + " alterado de '" + OLD.NFSETipoRecolhimento + "' para '" + NEW.NFSETipoRecolhimento + "'.\n");
            }
            // The header is inserted at index 0 so it sits above the change lines; without this
            // check an unchanged record would still produce a header.
            if (sbLog.ToString() != "")
            {
                sbLog.Insert(0, strItem + " '" + NEW.RazaoSocial + "' alterado:\n");
            }
            return sbLog.ToString();
        }
        #endregion

        #region Log _ UPDATE ATIVO
        /// <summary>
        /// Produces a single status sentence; Ativo true writes "ATIVO", false writes "INATIVO".
        /// </summary>
        private string getLogUpdateAtivo(string Nome, bool Ativo)
        {
            System.Text.StringBuilder sbLog = new System.Text.StringBuilder();
            sbLog.Append("Status da " + strItem + " '" + Nome + "' alterado para '" + (Ativo ? "ATIVO" : "INATIVO") + "'.");
            return sbLog.ToString();
        }
        #endregion

        #region Conta Nfs
        /// <summary>
        /// Counts the company's notes per month in two tables. CROSS APPLY VALUES expands each note
        /// into one row per date criterion (emissao order 1, cadastro order 2), and null dates are
        /// dropped. A note issued in one month and registered the next therefore adds 1 to that
        /// month's emissao row and 1 to the following month's cadastro row. Results come newest
        /// month first, then model 55/65 before 62, then emissao before cadastro.
        /// </summary>
        private static string BuildInvoiceQuantitiesSql()
            => @"
                WITH Quantidades AS
                (
                    SELECT
                        N'55/65' AS Modelo,
                        1 AS OrdemModelo,
                        datas.Criterio,
                        datas.OrdemCriterio,
                        COUNT_BIG(1) AS Quantidade,
                        YEAR(datas.DataReferencia) AS Ano,
                        MONTH(datas.DataReferencia) AS Mes
                    FROM NFModelo5565 nota
                    CROSS APPLY
                    (
                        VALUES
                            (N'emissao', 1, nota.DataEmissao),
                            (N'cadastro', 2, nota.DataCadastro)
                    ) datas (Criterio, OrdemCriterio, DataReferencia)
                    WHERE nota.EmpresaID = @EmpresaID
                      AND datas.DataReferencia IS NOT NULL
                    GROUP BY
                        datas.Criterio,
                        datas.OrdemCriterio,
                        YEAR(datas.DataReferencia),
                        MONTH(datas.DataReferencia)

                    UNION ALL

                    SELECT
                        N'62' AS Modelo,
                        2 AS OrdemModelo,
                        datas.Criterio,
                        datas.OrdemCriterio,
                        COUNT_BIG(1) AS Quantidade,
                        YEAR(datas.DataReferencia) AS Ano,
                        MONTH(datas.DataReferencia) AS Mes
                    FROM NFModelo62 nota
                    CROSS APPLY
                    (
                        VALUES
                            (N'emissao', 1, nota.DataEmissao),
                            (N'cadastro', 2, nota.DataCadastro)
                    ) datas (Criterio, OrdemCriterio, DataReferencia)
                    WHERE nota.EmpresaID = @EmpresaID
                      AND datas.DataReferencia IS NOT NULL
                    GROUP BY
                        datas.Criterio,
                        datas.OrdemCriterio,
                        YEAR(datas.DataReferencia),
                        MONTH(datas.DataReferencia)
                )
                SELECT
                    Modelo,
                    Criterio,
                    Quantidade,
                    Ano,
                    Mes
                FROM Quantidades
                ORDER BY
                    Ano DESC,
                    Mes DESC,
                    OrdemModelo,
                    OrdemCriterio;";

        /// <summary>
        /// Retorna a quantidade de notas da empresa separada por modelo, criterio de referencia e mes mais recente.
        /// </summary>
        /// <param name="empresaId">Identificador da empresa consultada.</param>
        /// <returns>Tabela agregada com os registros mensais e seus totais por criterio.</returns>
        /// <exception cref="InvalidOperationException">Lancada quando a consulta falha.</exception>
        public DataTable SelectInvoiceQuantities(int empresaId)
        {
            // A non-positive id skips the query and returns a table with no columns, so callers
            // cannot rely on the column names being present.
            if (empresaId <= 0)
            {
                return new DataTable();
            }

            _cn.ComandoSQL.CommandType = CommandType.Text;
            // The command object is shared by the class's queries, so parameters left over from a
            // previous call must be cleared before @EmpresaID is added.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = BuildInvoiceQuantitiesSql();
            // The parameter is bound with an explicit Int type to match the int id passed in.
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", System.Data.SqlDbType.Int)
            {
                Value = empresaId
            });

            ErrorComando Erro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref Erro);

            // A failed query throws instead of returning an empty table, so an empty result always
            // means the company has no dated notes. The database message is used when present;
            // otherwise a fixed text is used.
            if (!Erro.Success)
            {
                throw new System.InvalidOperationException(
                    string.IsNullOrWhiteSpace(Erro.Mensagem)
                        ? "Não foi possível consultar a quantidade de notas da empresa."
                        : Erro.Mensagem);
            }

            // A null result from ExecutaSelect is turned into an empty table so callers never
            // receive null here.
            return dt ?? new DataTable();
        }
        #endregion

        #region Select _ Empresas Agrupadas por PessoaPagadoraID
        /// <summary>
        /// Retorna as empresas ativas ligadas em PessoasAgrupadas a PessoaPagadoraID informada,
        /// com a propria pagadora primeiro, e preenche os dados de plano e API de cada empresa.
        /// </summary>
        /// <param name="pessoaPagadoraId">Cod. PessoaID da empresa pagadora.</param>
        public List<GroupedPayerCompanyData>? SelectGroupedCompanyDetailsByPagadorID(long pessoaPagadoraId)
        {
            // Without a user object, the method returns null rather than an empty list; callers
            // such as SelectGroupedPlanTotalByPagadorID treat both as "nothing".
            if (_userBO == null)
            {
                return null;
            }

            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.Parameters.Clear();
            // Selects the active companies whose person is linked to the payer in
            // PessoasAgrupadas. Missing MostrarPagamentos/MostrarMensagens flags default to true.
            // Companies with CanceladaData set, or with Cancelada true, are excluded. The CASE
            // ordering puts the payer's own person first, then sorts by name and id.
            _cn.ComandoSQL.CommandText = @"
                    SELECT
                        p.PessoaID,
                        e.EmpresaID,
                        e.RazaoSocial,
                        e.NomeFantasia,
                        p.CNPJCPF AS Documento,
                        p.IERG AS IE,
                        ISNULL(pa.MostrarPagamentos, CAST(1 AS bit)) AS MostrarPagamentos,
                        ISNULL(pa.MostrarMensagens, CAST(1 AS bit)) AS MostrarMensagens
                    FROM Empresas e WITH (NOLOCK)
                    INNER JOIN Pessoas p WITH (NOLOCK) ON p.EmpresaOrigemID = e.EmpresaID
                    INNER JOIN PessoasAgrupadas pa WITH (NOLOCK)
                        ON pa.PessoaSistemaID = p.PessoaID
                       AND pa.PessoaPagadoraID = @PessoaPagadoraID
                    WHERE pa.PessoaSistemaID IS NOT NULL
                      AND e.CanceladaData IS NULL
                      AND ISNULL(e.Cancelada, 0) = 0
                    ORDER BY
                        CASE WHEN p.PessoaID = @PessoaPagadoraID THEN 0 ELSE 1 END,
                        e.RazaoSocial ASC,
                        e.EmpresaID ASC";
            // The id is added without an explicit SqlDbType, so its type is inferred from the long
            // value.
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@PessoaPagadoraID", pessoaPagadoraId));

            ErrorComando erro = new ErrorComando();
            DataTable? dt = _cn.ExecutaSelect(ref erro);

            List<GroupedPayerCompanyData> lista = new();
            // A query error, a null table and zero rows all collapse into the same empty list.
            if (!erro.Success || dt == null || dt.Rows.Count == 0)
            {
                return lista;
            }

            // Every item gets the same QtdeAgrupados: the total row count of this query, the payer
            // included when it is listed.
            int qtdeAgrupados = dt.Rows.Count;

            foreach (DataRow dr in dt.Rows)
            {
                // Null ids become 0 and null show-flags become true. Because DBNull.ToString()
                // yields an empty string, null text columns arrive as "" rather than null.
                var classe = new GroupedPayerCompanyData
                {
                    PessoaID = dr["PessoaID"] == DBNull.Value ? 0 : Convert.ToInt64(dr["PessoaID"]),
                    EmpresaID = dr["EmpresaID"] == DBNull.Value ? 0 : Convert.ToInt32(dr["EmpresaID"]),
                    RazaoSocial = dr["RazaoSocial"]?.ToString(),
                    NomeFantasia = dr["NomeFantasia"]?.ToString(),
                    Documento = dr["Documento"]?.ToString(),
                    IE = dr["IE"]?.ToString(),
                    MostrarPagamentos = dr["MostrarPagamentos"] == DBNull.Value || Convert.ToBoolean(dr["MostrarPagamentos"]),
                    MostrarMensagens = dr["MostrarMensagens"] == DBNull.Value || Convert.ToBoolean(dr["MostrarMensagens"]),
                    QtdeAgrupados = qtdeAgrupados
                };

                // Each row triggers a separate full company load by EmpresaID to obtain its plans,
                // APIs and plan total. A row whose EmpresaID was null looks up id 0.
                var empresa = SelectByID(classe.EmpresaID);
                PreencherDadosAgrupados(classe, empresa);
                lista.Add(classe);
            }

            return lista;
        }

        /// <summary>
        /// Retorna a soma do valor total do plano das empresas do agrupamento de cobranca da pagadora.
        /// </summary>
        public decimal SelectGroupedPlanTotalByPagadorID(long pessoaPagadoraId)
        {
            // Goes through the full grouped-details query, including one company load per row,
            // just to read ValorTotalPlano.
            var empresas = SelectGroupedCompanyDetailsByPagadorID(pessoaPagadoraId);
            if (empresas == null || empresas.Count == 0)
            {
                // A missing user and an empty group both yield zero. For example, two grouped
                // companies with plan totals 100 and 50 give 150.
                return decimal.Zero;
            }

            return empresas.Sum(item => item.ValorTotalPlano);
        }

        /// <summary>
        /// Copies plan and API summaries from the loaded company into the row object. A null
        /// company gives "Sem plano", "Sem API" and zero for every quantity and value.
        /// </summary>
        private static void PreencherDadosAgrupados(GroupedPayerCompanyData classe, Classes.AcessoDados.Cadastros.Empresas? empresa)
        {
            if (classe == null)
            {
                return;
            }

            classe.PlanoDescricao = BuildGroupedPlanDescription(empresa?.Planos);
            // The 62 and 55 sums use the same matching rule as the description, so a plan with
            // PlanoID 3 and TipoPlano "NFE55" is counted in both.
            classe.QuantNF62 = GetPlanoQuantidade(empresa?.Planos, IsPlano62);
            classe.ValorNF62 = GetPlanoValor(empresa?.Planos, IsPlano62);
            classe.QuantNF55 = GetPlanoQuantidade(empresa?.Planos, IsPlano55);
            classe.ValorNF55 = GetPlanoValor(empresa?.Planos, IsPlano55);
            classe.ApiDescricao = BuildGroupedApiDescription(empresa?.APIs);
            classe.ValorApi = GetApiValor(empresa?.APIs);
            classe.ValorTotalPlano = empresa?.VALORTOTALPLANO ?? decimal.Zero;
        }

        /// <summary>
        /// A plan counts as 62 when its PlanoID is 3 or its type is NFE62. It counts as 55 when its
        /// PlanoID is 2 or its type is NFE55 or NFE5565. A list holding plans with PlanoID 3 and
        /// type "nfe5565" yields "62/55".
        /// </summary>
        private static string BuildGroupedPlanDescription(IEnumerable<AcessoDados.Cadastros.EmpresasPlanos>? planos)
        {
            bool possuiNf62 = HasPlano(planos, 3, "NFE62");
            bool possuiNf55 = HasPlano(planos, 2, "NFE55", "NFE5565");

            if (possuiNf62 && possuiNf55)
            {
                return "62/55";
            }

            if (possuiNf62)
            {
                return "62";
            }

            if (possuiNf55)
            {
                return "55";
            }

            return "Sem plano";
        }

        private static string BuildGroupedApiDescription(IEnumerable<AcessoDados.Cadastros.EmpresasPlanosAPIs>? apis)
        {
            if (apis != null)
            {
                // Only active, non-null APIs are named. A blank or missing name falls back to the
                // PlanoAPIID mapping, and the names are then de-duplicated ignoring case, keeping
                // the first spelling seen.
                List<string> nomes = apis
                    .Where(api => api != null && api.Ativo)
                    .Select(api =>
                    {
                        string nome = (api.NomePlanoAPI ?? string.Empty).Trim();
                        if (!string.IsNullOrWhiteSpace(nome))
                        {
                            return nome;
                        }

                        // The fallback returns "Sem API" for a null or unmapped id; that text is
                        // not blank, so it stays in the joined list alongside real names.
                        return BuildGroupedApiDescriptionLegacy(api.PlanoAPIID);
                    })
                    .Where(nome => !string.IsNullOrWhiteSpace(nome))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (nomes.Count > 0)
                {
                    // For example, active APIs named "Pessoas", "pessoas" and " API NF 62 "
                    // produce "Pessoas, API NF 62".
                    return string.Join(", ", nomes);
                }
            }

            // Reached for a null list, and also when no active API produced a non-blank name.
            return "Sem API";
        }

        /// <summary>
        /// Maps a PlanoAPIID to a fixed label for APIs that have no stored name; null and any other
        /// id give "Sem API".
        /// </summary>
        private static string BuildGroupedApiDescriptionLegacy(int? api)
        {
            switch (api)
            {
                case 1:
                    return "API NF 62";
                case 2:
                    return "API Pessoas";
                case 3:
                    return "API NF 62 e Pessoas";
                case 4:
                    return "Consulta API de Terceiros p/ Importar NF Modelo 62";
                default:
                    return "Sem API";
            }
        }

        /// <summary>
        /// Sums Quantidade over the non-null plans accepted by filtro; a null or empty list yields
        /// 0.
        /// </summary>
        private static int GetPlanoQuantidade(IEnumerable<AcessoDados.Cadastros.EmpresasPlanos>? planos, Func<AcessoDados.Cadastros.EmpresasPlanos, bool> filtro)
            => (planos ?? Enumerable.Empty<AcessoDados.Cadastros.EmpresasPlanos>())
                .Where(plano => plano != null && filtro(plano))
                .Sum(plano => plano.Quantidade);

        /// <summary>
        /// Same filtering as GetPlanoQuantidade, summing Valor instead; a null or empty list yields
        /// 0.
        /// </summary>
        private static decimal GetPlanoValor(IEnumerable<AcessoDados.Cadastros.EmpresasPlanos>? planos, Func<AcessoDados.Cadastros.EmpresasPlanos, bool> filtro)
            => (planos ?? Enumerable.Empty<AcessoDados.Cadastros.EmpresasPlanos>())
                .Where(plano => plano != null && filtro(plano))
                .Sum(plano => plano.Valor);

        /// <summary>
        /// Only active APIs are summed, matching the filter used for the API description.
        /// </summary>
        private static decimal GetApiValor(IEnumerable<AcessoDados.Cadastros.EmpresasPlanosAPIs>? apis)
            => (apis ?? Enumerable.Empty<AcessoDados.Cadastros.EmpresasPlanosAPIs>())
                .Where(api => api != null && api.Ativo)
                .Sum(api => api.Valor);

        /// <summary>
        /// Normalizes the expected types by dropping blanks, trimming and uppercasing them. A null
        /// array leaves the set empty, so only PlanoID can match. The method returns true if any
        /// plan in the list matches.
        /// </summary>
        private static bool HasPlano(IEnumerable<AcessoDados.Cadastros.EmpresasPlanos>? planos, int planoId, params string[] tiposPlano)
        {
            var tiposEsperados = new HashSet<string>((tiposPlano ?? Array.Empty<string>())
                .Where(tipo => !string.IsNullOrWhiteSpace(tipo))
                .Select(tipo => tipo.Trim().ToUpperInvariant()), StringComparer.OrdinalIgnoreCase);

            return (planos ?? Enumerable.Empty<AcessoDados.Cadastros.EmpresasPlanos>())
                .Any(plano => IsPlano(plano, planoId, tiposEsperados));
        }

        /// <summary>
        /// Builds its own set on every call; it uses the same id and type as
        /// BuildGroupedPlanDescription's 62 check.
        /// </summary>
        private static bool IsPlano62(AcessoDados.Cadastros.EmpresasPlanos plano) => IsPlano(plano, 3, new HashSet<string>(new[] { "NFE62" }, StringComparer.OrdinalIgnoreCase));

        /// <summary>
        /// Uses the same id 2 and the two types as BuildGroupedPlanDescription's 55 check.
        /// </summary>
        private static bool IsPlano55(AcessoDados.Cadastros.EmpresasPlanos plano) => IsPlano(plano, 2, new HashSet<string>(new[] { "NFE55", "NFE5565" }, StringComparer.OrdinalIgnoreCase));

        /// <summary>
        /// Matches on PlanoID or on the trimmed, uppercased TipoPlano, so either alone is enough. A
        /// null type becomes "", which never matches because blank types are excluded from the
        /// sets.
        /// </summary>
        private static bool IsPlano(AcessoDados.Cadastros.EmpresasPlanos plano, int planoId, HashSet<string> tiposEsperados)
        {
            if (plano == null)
            {
                return false;
            }

            string tipoPlano = (plano.TipoPlano ?? string.Empty).Trim().ToUpperInvariant();
            return plano.PlanoID == planoId || (tiposEsperados?.Contains(tipoPlano) ?? false);
        }
        #endregion
        /// <summary>
        /// Ativo is written inverted: true logs "NÃO" (not cancelled) and false logs "SIM".
        /// </summary>
        private string getLogSetCancel(string id, bool Ativo)
        {
            System.Text.StringBuilder sbLog = new System.Text.StringBuilder();
            sbLog.Append("Status de Cancelado da " + strItem + " '" + id + "' alterado para '" + (Ativo ? "NÃO" : "SIM") + "'.");
            return sbLog.ToString();
        }

        /// <summary>
        /// Returns a SQL expression, not a value. The column text is spliced in verbatim, so it
        /// must be a column expression. When the uppercased value contains only digits, letters,
        /// spaces and . / ( ) -, those punctuation marks and spaces are stripped; for example
        /// "ab.12/3-4" becomes "AB1234". Any other character routes the value to
        /// dbo.fn_NormalizaDocumentoAlfanumerico, and the result is cut to VARCHAR(50).
        /// </summary>
        private static string NormalizedListingDocumentSql(string column)
            => $@"CONVERT(VARCHAR(50), CASE WHEN UPPER({column}) NOT LIKE '%[^0-9A-Z ./()-]%'
                THEN UPPER(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(
                    {column}, '.', ''), '/', ''), '-', ''), ' ', ''), '(', ''), ')', ''))
                ELSE dbo.fn_NormalizaDocumentoAlfanumerico({column}) END)";
    }
}

/*
 * Serves a server-side paged grid of Campinas NFS-e RPS remittances. It turns a DataTables-style
 * request into a single SQL batch filtered by the user's company and the column filters, runs it
 * on the shared command in _cn, and maps each grouped row to a remittance data object. The total
 * and filtered counts found by the query are written back onto the same request object, so the
 * caller reads paging totals from it after the call. The print entry point builds such a request
 * from a dynamic payload and passes it to the core query routine instead of this legacy one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFServico;
using static SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa;
using NFSeCampinas_RPSRemessaDados = SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFServico
{
    public partial class NFSeCampinas_RPSRemessa
    {
        /// <summary>
        /// Returns one page of remittances as data objects, or null when no user is loaded. A
        /// failed or empty query gives an empty list. As a side effect it sets
        /// datatable.recordsTotal and recordsFiltered from the first returned row, and it adds
        /// parameters to the shared _cn.ComandoSQL, so it expects that command to start without
        /// parameters.
        /// </summary>
        private List<NFSeCampinas_RPSRemessaDados> SelectDataToDatatableLegacy(DataTableAjaxPostModelBO datatable)
        {
            // The company filter @EmpresaID comes from _userBO, so without a user there is no
            // scope to query and the method stops before building any SQL.
            if (_userBO == null)
            {
                return null;
            }

            var lstRetorno = new List<NFSeCampinas_RPSRemessaDados>();
            var sqlBuilder = new StringBuilder();

            // The Status column's search value is a keyword that is swapped for a fixed SQL
            // fragment below. An unknown keyword becomes an empty string, which leaves the status
            // filter off rather than failing.
            var Status = "";
            if (datatable.columns.Find(x => x.data == "Status") != null)
            {
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Status").search.value))
                {
                    Status = String.Join(",", datatable.columns.Find(x => x.data == "Status").search.value.GetValue(""));
                }
            }
            // Each keyword maps to a set of flag tests on REM. For example, "naoenviadas" keeps
            // rows with Enviada = 0 and ComErro = 0, while "comerronoenvio" keeps Enviada = 0 with
            // ComErro = 1, so the two never overlap.
            if (!string.IsNullOrEmpty(Status))
            {
                if (Status == "cancelados")
                {
                    Status = " AND REM.Cancelada = 1";
                }
                else if (Status == "enviadas")
                {
                    Status = " AND REM.Enviada = 1 AND REM.Cancelada = 0 AND REM.Cancelar = 0 AND REM.ComErro = 0";
                }
                else if (Status == "naoenviadas")
                {
                    Status = " AND REM.Enviada = 0 AND REM.ComErro = 0";
                }
                else if (Status == "comerrocancelamento")
                {
                    Status = " AND REM.Cancelada = 0 AND REM.Cancelar = 0 AND REM.CanceladaMotivo IS NOT NULL AND REM.CanceladaMotivo <> '' ";
                }
                else if (Status == "comerronoenvio")
                {
                    Status = " AND REM.Enviada = 0 AND REM.ComErro = 1";
                }
                else if (Status == "aguardandocancelamento")
                {
                    Status = " AND REM.Cancelar = 1 AND REM.Cancelada = 0";
                }
                else
                {
                    Status = "";
                }
            }

            // Range filters use a pair of fields in each column's search object. search.value
            // carries the lower bound and search.regex carries the upper bound. NumeroNFe,
            // NumeroRPS and DataEmissaoRPS all follow this pattern.
            int? NumeroNFeInicial = null;
            if (datatable.columns.Find(x => x.data == "NumeroNFe") != null)
            {
                if (datatable.columns.Find(x => x.data == "NumeroNFe").search != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "NumeroNFe").search.value))
                    {
                        NumeroNFeInicial = datatable.columns.Find(x => x.data == "NumeroNFe").search.value.GetValue<int?>();
                    }
                }
            }

            int? NumeroNFeFinal = null;
            if (datatable.columns.Find(x => x.data == "NumeroNFe") != null)
            {
                if (datatable.columns.Find(x => x.data == "NumeroNFe").search != null)
                {
                    // A regex value of "false", in any letter case, counts as no upper bound. Any
                    // other non-empty text is converted to the bound type through GetValue.
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "NumeroNFe").search.regex))
                    {
                        if (datatable.columns.Find(x => x.data == "NumeroNFe").search.regex.ToLower() != "false")
                        {
                            NumeroNFeFinal = datatable.columns.Find(x => x.data == "NumeroNFe").search.regex.GetValue<int?>();
                        }
                    }
                }
            }

            int? NumeroRPSInicial = null;
            if (datatable.columns.Find(x => x.data == "NumeroRPS") != null)
            {
                if (datatable.columns.Find(x => x.data == "NumeroRPS").search != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "NumeroRPS").search.value))
                    {
                        NumeroRPSInicial = datatable.columns.Find(x => x.data == "NumeroRPS").search.value.GetValue<int?>();
                    }
                }
            }

            int? NumeroRPSFinal = null;
            if (datatable.columns.Find(x => x.data == "NumeroRPS") != null)
            {
                if (datatable.columns.Find(x => x.data == "NumeroRPS").search != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "NumeroRPS").search.regex))
                    {
                        if (datatable.columns.Find(x => x.data == "NumeroRPS").search.regex.ToLower() != "false")
                        {
                            NumeroRPSFinal = datatable.columns.Find(x => x.data == "NumeroRPS").search.regex.GetValue<int?>();
                        }
                    }
                }
            }

            // Dates are compared by day. Both bounds are later written as yyyy-MM-dd and checked
            // against CAST(REM.DataEmissaoRPS AS DATE), so an end date of 2024-03-10 still
            // includes rows stamped late that day.
            DateTime? DataUltimaEmissaoInicial = null;
            if (datatable.columns.Find(x => x.data == "DataEmissaoRPS") != null)
            {
                if (datatable.columns.Find(x => x.data == "DataEmissaoRPS").search != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataEmissaoRPS").search.value))
                    {
                        DataUltimaEmissaoInicial = datatable.columns.Find(x => x.data == "DataEmissaoRPS").search.value.GetValue<DateTime?>();
                    }
                }
            }

            DateTime? DataUltimaEmissaoFinal = null;
            if (datatable.columns.Find(x => x.data == "DataEmissaoRPS") != null)
            {
                if (datatable.columns.Find(x => x.data == "DataEmissaoRPS").search != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataEmissaoRPS").search.regex))
                    {
                        if (datatable.columns.Find(x => x.data == "DataEmissaoRPS").search.regex.ToLower() != "false")
                        {
                            DataUltimaEmissaoFinal = datatable.columns.Find(x => x.data == "DataEmissaoRPS").search.regex.GetValue<DateTime?>();
                        }
                    }
                }
            }

            // MunicipioID's search value is matched as text against the resolved municipality's
            // Codigo through @Cidade. FiltroCidade is added only when a value was given, which
            // keeps the unused @Cidade parameter from filtering anything.
            string Localidade = null;
            if (datatable.columns.Find(x => x.data == "MunicipioID") != null)
            {
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "MunicipioID").search.value))
                {
                    Localidade = datatable.columns.Find(x => x.data == "MunicipioID").search.value.GetValue<string>(null);
                }
            }
            var FiltroCidade = string.IsNullOrEmpty(Localidade) ? "" : "AND CONVERT(VARCHAR(20), Localidade.Codigo) = @Cidade";

            // Estado is compared to the resolved municipality's UFSigla. Rows whose CidadeTomador
            // matched no municipality have a null UFSigla and drop out whenever a state is chosen.
            string Estado = null;
            if (datatable.columns.Find(x => x.data == "Estado") != null)
            {
                if (datatable.columns.Find(x => x.data == "Estado").search != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Estado").search.value))
                    {
                        Estado = datatable.columns.Find(x => x.data == "Estado").search.value.GetValue<string>(null);
                    }
                }
            }

            string TipoEmpresa = null;
            if (datatable.columns.Find(x => x.data == "TipoEmpresa") != null)
            {
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "TipoEmpresa").search.value))
                {
                    TipoEmpresa = datatable.columns.Find(x => x.data == "TipoEmpresa").search.value.GetValue<string>(null);
                }
            }
            // The person type is inferred from document length. "J" keeps tomadores whose
            // CPFCNPJTomador has 14 characters, and any other non-empty value keeps those with 11.
            // An empty value stays empty and adds no filter.
            TipoEmpresa = (string.IsNullOrEmpty(TipoEmpresa)) ? TipoEmpresa : $"AND LEN(REM.CPFCNPJTomador) = {(TipoEmpresa == "J" ? "14" : "11")}";

            // Shared FROM/WHERE body used by both the count and the page query. The OUTER APPLY
            // resolves CidadeTomador to at most one municipality, matching either Codigo or
            // CodSIAFI, preferring a Codigo match and then the lowest MunicipioID. The text
            // deliberately ends inside the open parenthesis of the @Search condition, so every
            // user of it must append the closing parenthesis.
            var from = $@"       FROM NFSeCampinas_RPSRemessa REM WITH (NOLOCK)
                                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = REM.CadastroID
                                INNER JOIN NFSeCampinas_RPSRemessa_Itens ITENS WITH (NOLOCK) ON ITENS.NFSeCampinas_RPSRemessaID = REM.NFSeCampinas_RPSRemessaID
                                LEFT JOIN NFSeCampinas_RPSRetorno RET WITH (NOLOCK) ON RET.NFSeCampinas_RPSRemessaID =  REM.NFSeCampinas_RPSRemessaID
                                {UltimoErroEnvioApplySql}
                                OUTER APPLY (
                                    SELECT TOP (1) M.MunicipioID, M.Codigo, M.Nome, M.UFSigla
                                    FROM Municipios M WITH (NOLOCK)
                                    WHERE TRY_CONVERT(BIGINT, M.Codigo) = REM.CidadeTomador
                                       OR TRY_CONVERT(BIGINT, M.CodSIAFI) = REM.CidadeTomador
                                    ORDER BY CASE WHEN TRY_CONVERT(BIGINT, M.Codigo) = REM.CidadeTomador THEN 0 ELSE 1 END,
                                             M.MunicipioID
                                ) Localidade
                                WHERE REM.EmpresaID = @EmpresaID
                                {Status}
                                {FiltroCidade}
                                {TipoEmpresa}
                                {(NumeroNFeInicial.HasValue ? "AND ISNULL(RET.NumeroNFe,0) >= '" + NumeroNFeInicial.Value + "'" : "")}
                                {(NumeroNFeFinal.HasValue ? "AND ISNULL(RET.NumeroNFe,0) <= '" + NumeroNFeFinal.Value + "'" : "")}
                                {(NumeroRPSInicial.HasValue ? "AND ISNULL(REM.NumeroRPS,0) >= '" + NumeroRPSInicial.Value + "'" : "")}
                                {(NumeroRPSFinal.HasValue ? "AND ISNULL(REM.NumeroRPS,0) <= '" + NumeroRPSFinal.Value + "'" : "")}                             
                                {(DataUltimaEmissaoInicial.HasValue ? "AND CAST(REM.DataEmissaoRPS AS DATE) >= '" + DataUltimaEmissaoInicial.Value.ToString("yyyy-MM-dd") + "'" : "")}
                                {(DataUltimaEmissaoFinal.HasValue ? "AND CAST(REM.DataEmissaoRPS AS DATE) <= '" + DataUltimaEmissaoFinal.Value.ToString("yyyy-MM-dd") + "'" : "")}
                                {(string.IsNullOrEmpty(Estado) ? "" : "AND Localidade.UFSigla = @Estado")}
                                AND (@RazaoSocialTomador IS NULL OR REM.RazaoSocialTomador LIKE '%' + @RazaoSocialTomador + '%' )
                                AND (@CPFCNPJTomador IS NULL OR dbo.fn_NormalizaDocumentoAlfanumerico(REM.CPFCNPJTomador) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@CPFCNPJTomador) + '%' )
                                AND (@Search = '' 
                                    OR REM.RazaoSocialTomador LIKE '%' + @Search + '%'
									OR RET.NumeroNFe LIKE '%' + @Search + '%'
									OR REM.NumeroRPS LIKE '%' + @Search + '%'
                                    OR dbo.fn_NormalizaDocumentoAlfanumerico(REM.CPFCNPJTomador) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@Search) + '%' ";

            // Closes the @Search OR group left open in the shared text. Both the count subquery
            // and the page query use this closed version.
            var queryRetorno = from + ")";

            // The total is counted only when the request reports recordsTotal of 0, which is
            // usually the first load. Later requests reuse the caller's value as a literal and
            // skip this extra pass. The count uses the same filters and counts distinct remittance
            // IDs, because the item join returns one row per item.
            if (datatable.recordsTotal == 0)
            {

                sqlBuilder.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(DISTINCT REM.NFSeCampinas_RPSRemessaID) ");
                sqlBuilder.AppendLine(queryRetorno + "); ");
            }

            // COUNT_BIG(1) OVER() is evaluated over the whole grouped, filtered result before
            // OFFSET/FETCH trims it, so every row of the page carries the filtered row count.
            // TipoEmpresa is reported as 'F' only for 11-character documents and as 'J' for every
            // other length. The item total is summed per remittance and returned under two names.
            sqlBuilder.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                REM.NFSeCampinas_RPSRemessaID,
                REM.GUID,
                REM.NumeroRPS,
                ISNULL(RET.NumeroNFe, 0) AS NumeroNFe,
                REM.CPFCNPJTomador,
                REM.RazaoSocialTomador,
                Localidade.MunicipioID,
                COALESCE(NULLIF(Localidade.Nome, N''), NULLIF(REM.CidadeTomadorDescricao, N''), N'') AS CidadeTomadorDescricao,
                ISNULL(Localidade.UFSigla, '') AS UF,
                CASE LEN(REM.CPFCNPJTomador) WHEN 11 THEN 'F' ELSE 'J' END AS TipoEmpresa,
                REM.DescricaoRPS,
                REM.Enviada,
                REM.ComErro,
                CAST(CASE WHEN {GetFiltroEnvioParado("REM")} THEN 1 ELSE 0 END AS bit) AS ParadaEnvio,
                REM.Cancelar,
                REM.Cancelada,
                REM.CanceladaMotivo,
                REM.DataCadastro,
                REM.DataEmissaoRPS,
                REM.TipoAmbiente,
                SUM(ITENS.ValorTotal) AS ValorTotal,
                SUM(ITENS.ValorTotal) AS TotalServico,
                uc.Nome AS Cadastro 
            ");

            sqlBuilder.AppendLine(queryRetorno);
            // Grouping by the remittance and all its selected lookup columns collapses the
            // one-row-per-item join back to one row per remittance. This makes
            // SUM(ITENS.ValorTotal) a per-remittance total. Any column added to the SELECT list
            // must be added here as well, or the statement will not compile.
            sqlBuilder.AppendLine(@"GROUP BY REM.NFSeCampinas_RPSRemessaID, REM.GUID, REM.CPFCNPJPrestador, REM.EmpresaID, REM.RazaoSocialPrestador, REM.InscricaoMunicipalPrestador,
                REM.NFSeCampinas_RPSRemessaID,
                REM.GUID,
                REM.NumeroRPS,
                RET.NumeroNFe,
                REM.CPFCNPJTomador,
                REM.RazaoSocialTomador,
                REM.CidadeTomador,
                REM.CidadeTomadorDescricao,
                Localidade.MunicipioID,
                Localidade.Nome,
                Localidade.UFSigla,
                REM.DescricaoRPS,
                REM.Enviada,
                REM.ComErro,
                REM.Cancelar,
                REM.Cancelada,
                REM.CanceladaMotivo,
                REM.DataCadastro,
                REM.DataEmissaoRPS,
                REM.TipoAmbiente,
                uc.Nome,
                UltimoErro.Descricao
            ");

            // Only the first sort entry is honoured. Its column index selects the entry in
            // datatable.columns whose data name becomes the ORDER BY term.
            if (datatable.order.Count > 0)
            {
                var ordem = datatable.order[0];
                var columns = datatable.columns[ordem.column];
                var nomeCampoOrdenacao = columns.data;
                // The GUID column is sorted by the numeric remittance ID instead.
                if (columns.data == "GUID")
                {
                    nomeCampoOrdenacao = "NFSeCampinas_RPSRemessaID";
                }
                // A name that is empty or does not look like a plain identifier, for example
                // "Valor Total", is replaced by ordinal 1, the first selected column. This way
                // only identifier-shaped text reaches the ORDER BY clause.
                if (string.IsNullOrEmpty(nomeCampoOrdenacao) || !Regex.IsMatch(nomeCampoOrdenacao, "^[A-Za-z_][A-Za-z0-9_]*$"))
                {
                    nomeCampoOrdenacao = "1";
                }
                // Any direction other than "asc", ignoring case, including null, sorts descending.
                var direcaoOrdenacao = string.Equals(ordem.dir, "asc", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";

                sqlBuilder.AppendLine($"ORDER BY {nomeCampoOrdenacao} {direcaoOrdenacao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                // With no sort requested the query still needs an ORDER BY, because SQL Server
                // only accepts OFFSET/FETCH after one.
                sqlBuilder.AppendLine($"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            _cn.ComandoSQL.CommandText = sqlBuilder.ToString();

            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            // Global search text is trimmed and never null. An empty string makes @Search = ''
            // true and disables the free-text OR group.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", (datatable.search == null ? "" : (string.IsNullOrEmpty(datatable.search.value) ? "" : datatable.search.value.Trim()) ?? ""));
            // These two lookups assume the request includes RazaoSocialTomador and CPFCNPJTomador
            // columns with a search object. Their trimmed text feeds the LIKE filters, where the
            // document filter compares both sides after dbo.fn_NormalizaDocumentoAlfanumerico.
            _cn.ComandoSQL.Parameters.AddWithValue("@RazaoSocialTomador", (datatable.columns.Find(x => x.data == "RazaoSocialTomador").search.value == null ? "" : datatable.columns.Find(x => x.data == "RazaoSocialTomador").search.value.Trim()) ?? "");
            _cn.ComandoSQL.Parameters.AddWithValue("@CPFCNPJTomador", (datatable.columns.Find(x => x.data == "CPFCNPJTomador").search.value == null ? "" : datatable.columns.Find(x => x.data == "CPFCNPJTomador").search.value.Trim()) ?? "");
            // Null state and city become empty strings. The SQL fragments that use them are only
            // present when they had a value.
            _cn.ComandoSQL.Parameters.AddWithValue("@Estado", (Estado ?? ""));
            _cn.ComandoSQL.Parameters.AddWithValue("@Cidade", (Localidade ?? ""));

            // ExecutaSelect reports failure through ec instead of throwing here. Callers then get
            // whatever was collected, which is an empty list when Success is false.
            var ec = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref ec);

            if (ec.Success)
            {
                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        foreach (DataRow dr in dt.Rows)
                        {
                            var nFSeCampinas_RPSRemessa = new NFSeCampinas_RPSRemessaDados();
                            // The remittance ID and GUID go through ToString and Parse, so any
                            // column type that prints as a number or GUID is accepted. The direct
                            // casts below need the exact CLR types: long, bool, DateTime and int.
                            nFSeCampinas_RPSRemessa.NFSeCampinas_RPSRemessaID = long.Parse(dr["NFSeCampinas_RPSRemessaID"].ToString());
                            nFSeCampinas_RPSRemessa.GUID = Guid.Parse(dr["GUID"].ToString());
                            nFSeCampinas_RPSRemessa.NumeroRPS = (long)dr["NumeroRPS"];
                            // NumeroNFe was wrapped in ISNULL(..., 0) in the SELECT, so a
                            // remittance without a return record maps to 0.
                            nFSeCampinas_RPSRemessa.NumeroNFe = (long)dr["NumeroNFe"];
                            nFSeCampinas_RPSRemessa.CPFCNPJTomador = dr["CPFCNPJTomador"].ToString();
                            nFSeCampinas_RPSRemessa.RazaoSocialTomador = dr["RazaoSocialTomador"].ToString();
                            // A null MunicipioID means the OUTER APPLY found no municipality, and
                            // it is stored as 0.
                            nFSeCampinas_RPSRemessa.MunicipioID = dr["MunicipioID"] == DBNull.Value ? 0 : (int)dr["MunicipioID"];
                            nFSeCampinas_RPSRemessa.CidadeTomadorDescricao = dr["CidadeTomadorDescricao"].ToString();
                            nFSeCampinas_RPSRemessa.UF = dr["UF"].ToString();
                            nFSeCampinas_RPSRemessa.TipoEmpresa = dr["TipoEmpresa"].ToString();
                            nFSeCampinas_RPSRemessa.DescricaoRPS = dr["DescricaoRPS"].ToString();
                            nFSeCampinas_RPSRemessa.Enviada = (bool)dr["Enviada"];
                            nFSeCampinas_RPSRemessa.ComErro = (bool)dr["ComErro"];
                            // ParadaEnvio is computed by GetFiltroEnvioParado and cast to bit.
                            // Null is treated as false.
                            nFSeCampinas_RPSRemessa.ParadaEnvio = dr["ParadaEnvio"] != DBNull.Value && Convert.ToBoolean(dr["ParadaEnvio"]);
                            nFSeCampinas_RPSRemessa.Cancelar = (bool)dr["Cancelar"];
                            nFSeCampinas_RPSRemessa.Cancelada = (bool)dr["Cancelada"];
                            nFSeCampinas_RPSRemessa.CanceladaMotivo = dr["CanceladaMotivo"].ToString();
                            nFSeCampinas_RPSRemessa.DataCadastro = (DateTime)dr["DataCadastro"];
                            nFSeCampinas_RPSRemessa.DataEmissaoRPS = (DateTime)dr["DataEmissaoRPS"];
                            nFSeCampinas_RPSRemessa.TipoAmbiente = (int)dr["TipoAmbiente"];
                            // Both totals are formatted as Brazilian real currency text. For
                            // example, 1234.5 becomes "R$ 1.234,50", and a null sum shows "R$
                            // 0,00".
                            nFSeCampinas_RPSRemessa.ValorTotal = dr["ValorTotal"] == DBNull.Value ? "R$ 0,00" : Convert.ToDecimal(dr["ValorTotal"]).ToString("C", new System.Globalization.CultureInfo("pt-BR"));
                            nFSeCampinas_RPSRemessa.TotalServico = dr["TotalServico"] == DBNull.Value ? "R$ 0,00" : Convert.ToDecimal(dr["TotalServico"]).ToString("C", new System.Globalization.CultureInfo("pt-BR"));
                            nFSeCampinas_RPSRemessa.Cadastro = dr["Cadastro"].ToString();

                            lstRetorno.Add(nFSeCampinas_RPSRemessa);
                        }

                        // Every row carries the same QuantidadeTotal and Resultados, so the first
                        // row is enough. These values update the caller's request object in place,
                        // which the grid uses for paging.
                        datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>();
                        datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>();
                    }
                }
            }

            // The list holds at most @Length remittances, in the requested order.
            return lstRetorno;
        }

        /// <summary>
        /// Entry point for printing the grid. Accepts a dynamic request payload, converts it, and
        /// returns the same data objects as the grid query.
        /// </summary>
        public List<NFSeCampinas_RPSRemessaDados> SelectDataToDatatablePrint(dynamic datatable)
        {
            // CreatePrintDataTableRequest shapes the dynamic payload into the typed request, and
            // SelectDataToDatatableCore runs the query with false as its second argument.
            DataTableAjaxPostModelBO data = CreatePrintDataTableRequest(datatable);
            return SelectDataToDatatableCore(data, false);
        }
    }
}

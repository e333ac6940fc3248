/*
 * Builds and runs one SQL Server query that lists the current company's ServicosModelo2122 rows
 * for printing, filtered and sorted from the dynamic datatable request, and maps each row into a
 * data-layer ServicosModelo2122 object. The request's status, date and ordering values are checked
 * or formatted and then written into the SQL text. The text filters go in as command parameters on
 * the shared _cn.ComandoSQL before ExecutaSelect runs it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SyriVia.Classes.AcessoBanco;
using SyriVia.Classes.AcessoDados.Cadastros;
using static SyriVia.Classes.AcessoDados.Cadastros.ServicosModelo2122;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class ServicosModelo2122
    {
        /// <summary>
        /// Returns null only when there is no user; a failed query or no matching rows gives an
        /// empty list.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.Cadastros.ServicosModelo2122> SelectDataToDatatablePrint(dynamic datatable)
        {
            // The user supplies EmpresaID, which scopes every row, so nothing is queried without
            // one.
            if (_userBO == null)
            {
                return null;
            }
            List<SyriVia.Classes.AcessoDados.Cadastros.ServicosModelo2122> result = new List<SyriVia.Classes.AcessoDados.Cadastros.ServicosModelo2122>();

            var sql = new StringBuilder();
            var status = "";

            if (datatable.Status != null)
                status = string.Join(",", SNExtensions.GetValue<string>(datatable.Status, ""));

            // Keeps the status text only if it is a comma-separated list of integers: "1, 0"
            // passes and "1;0" or "x" is dropped, which removes the status filter.
            if (!Regex.IsMatch(status ?? "", @"^\s*\d+(\s*,\s*\d+)*\s*$"))
                status = "";

            // For example "1,0" becomes " AND s.Ativo in (1,0)", which is inserted into the WHERE
            // text below.
            status = string.IsNullOrEmpty(status) ? "" : " AND s.Ativo in (" + status + ")";

            DateTime? ini = null;
            // An empty date string is skipped here, so that side of the date range stays open.
            if (datatable.DataIni != null && !string.IsNullOrEmpty(datatable.DataIni))
                ini = SNExtensions.GetValue<DateTime?>(datatable.DataIni, null);

            DateTime? fim = null;
            if (datatable.DataFim != null && !string.IsNullOrEmpty(datatable.DataFim))
                fim = SNExtensions.GetValue<DateTime?>(datatable.DataFim, null);

            // Dates are written as 'yyyy-MM-dd' literals against the date part of DataCadastro, so
            // both bounds are inclusive whole days. With an empty @Search the whole OR group is
            // true; otherwise any of the listed columns containing the term matches.
            string WHERE = $@"           FROM ServicosModelo2122 s WITH (NOLOCK) 
                                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = s.CadastroID
                                WHERE s.EmpresaID = @EmpresaID 
                                {(ini == null ? "" : "AND CAST(s.DataCadastro AS DATE) >= '" + ini.Value.ToString("yyyy-MM-dd") + "'")}
                                {(fim == null ? "" : "AND CAST(s.DataCadastro AS DATE) <= '" + fim.Value.ToString("yyyy-MM-dd") + "'")}
                                {status}
                                AND (@Descricao IS NULL OR s.Descricao LIKE '%' + @Descricao + '%' )
                                AND (@Codigo IS NULL OR s.Codigo LIKE '%' + @Codigo + '%' )
                                AND (@Unidade IS NULL OR s.Unidade LIKE '%' + @Unidade + '%' )
                                AND (@Modelo IS NULL OR s.Modelo LIKE '%' + @Modelo + '%' )
                                AND (@TipoAssinante IS NULL OR s.TipoAssinante LIKE '%' + @TipoAssinante + '%' )
                                AND (@TipoUtilizacao IS NULL OR s.TipoUtilizacao LIKE '%' + @TipoUtilizacao + '%' )
                                AND (@Search = '' 
                                    OR s.Descricao LIKE '%' + @Search + '%' 
                                    OR s.Codigo LIKE '%' + @Search + '%' 
                                    OR s.Unidade LIKE '%' + @Search + '%' 
                                    OR s.ValorSugerido LIKE '%' + @Search + '%' 
                                    OR s.Modelo LIKE '%' + @Search + '%' 
                                    OR s.AliquotaICMS LIKE '%' + @Search + '%'
                                )
                                ";

            // The same WHERE text is used twice, first for the total count and then for the row
            // query, so both see identical filters.
            sql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
            sql.AppendLine(WHERE + "); ");
            // With no paging, QuantidadeTotal and Resultados count the same filtered set and give
            // the same number on every row.
            sql.AppendLine(@"
				SELECT @QuantidadeTotal AS QuantidadeTotal, COUNT_BIG(1) OVER() AS Resultados, 
                s.ServicoID, s.GUID, s.EmpresaID, s.Modelo, s.TipoAssinante, s.TipoUtilizacao, s.Codigo, s.Descricao, s.Unidade, s.ValorSugerido, s.IncideBaseCalculoOrServIsento, 
                s.ReducaoBC, s.AliquotaICMS, s.ClassificacaoModelo2122, s.AliqValorAproxTribFederais, s.AliqValorAproxTribEstaduais, s.AliqValorAproxTribMunicipais, 
                s.GrupoSiciBanda, s.GrupoSiciTecnologia, s.QtdeSiciBanda, s.QtdeSiciBandaDedicada, s.NumeroContrato, s.QtdeFaturada, s.TarifaAplicada, s.AliquotaPISPASEP, 
                s.AliquotaCOFINS, s.TipoIsencao, s.IndicadorDescontoJudicial, s.CST, s.GrupoDiciTipoProduto, s.GrupoDiciMeioAcesso, s.GrupoDiciTipoAtendimento, s.GrupoDiciTipoTecnologia, 
                s.Ativo, s.CadastroID, s.DataCadastro, uc.Nome as Cadastro
                ");

            sql.AppendLine(WHERE);

            // Without an Order value the rows fall back to ORDER BY 1, the first selected column,
            // QuantidadeTotal, which has the same value on every row.
            if (datatable.Order != null)
            {
                string column = datatable.OrderColumn;

                // GUID is sorted by ServicoID instead.
                if (column == "GUID")
                {
                    column = "s.ServicoID";
                }
                string direction = datatable.Order.ToUpper();

                // The column must be an identifier, optionally dotted: "s.Descricao" is accepted
                // and "Descricao desc" is not. The direction must be ASC or DESC after
                // upper-casing. Anything else falls back to ORDER BY 1 ASC.
                if (Regex.IsMatch(column ?? "", @"^[A-Za-z_][A-Za-z0-9_\.]*$") && (direction == "ASC" || direction == "DESC"))
                    sql.AppendLine($"ORDER BY {column} {direction} ");
                else
                    sql.AppendLine($"ORDER BY 1 ASC ");
            }
            else
            {
                sql.AppendLine($"ORDER BY 1 ASC ");
            }

            // The command text and all seven parameters must be on _cn.ComandoSQL before
            // ExecutaSelect, because every parameter name appears in the SQL.
            _cn.ComandoSQL.CommandText = sql.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            // A null or empty Search becomes "", which matches the @Search = '' test and turns off
            // the free-text filter.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.Search != null ? (!string.IsNullOrEmpty(datatable.Search) ? datatable.Search.Trim() ?? "" : "") : "");
            // A null field filter is sent as "", not NULL, so its @X IS NULL test is false and
            // LIKE '%' + '' + '%' is applied, which matches any non-null column value.
            _cn.ComandoSQL.Parameters.AddWithValue("@Codigo", datatable.Codigo != null ? datatable.Codigo.Trim() ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", datatable.Descricao != null ? datatable.Descricao.Trim() ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Modelo", datatable.Modelo != null ? datatable.Modelo.Trim() ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Unidade", datatable.Unidade != null ? datatable.Unidade.Trim() ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@TipoAssinante", datatable.TipoAssinante != null ? datatable.TipoAssinante.Trim() ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@TipoUtilizacao", datatable.TipoUtilizacao != null ? datatable.TipoUtilizacao.Trim() ?? "" : "");

            ErrorComando erro = new ErrorComando();

            // ExecutaSelect reports failure through erro; a failed run adds no rows to the result.
            DataTable dtResultado = _cn.ExecutaSelect(ref erro);

            if (erro.Success && dtResultado != null && dtResultado.Rows.Count > 0)
            {
                foreach (DataRow r in dtResultado.Rows)
                {
                    var servico = new SyriVia.Classes.AcessoDados.Cadastros.ServicosModelo2122();
                    // ServicoID goes through its text form and long.Parse, so any integer column
                    // type is accepted.
                    servico.ServicoID = long.Parse(r["ServicoID"].ToString());
                    // Each direct cast needs the column to hold exactly that CLR type. A database
                    // NULL in any of these columns throws an InvalidCastException and stops the
                    // whole mapping.
                    servico.GUID = (Guid?)r["GUID"];
                    servico.EmpresaID = (int)r["EmpresaID"];
                    servico.Modelo = (int)r["Modelo"];
                    servico.TipoAssinante = (int)r["TipoAssinante"];
                    servico.TipoUtilizacao = (int)r["TipoUtilizacao"];
                    servico.Codigo = r["Codigo"].ToString();
                    servico.Descricao = r["Descricao"].ToString();
                    servico.Unidade = r["Unidade"].ToString();
                    servico.ValorSugerido = (decimal)r["ValorSugerido"];
                    servico.IncideBaseCalculoOrServIsento = (int)r["IncideBaseCalculoOrServIsento"];
                    servico.ReducaoBC = (decimal)r["ReducaoBC"];
                    servico.AliquotaICMS = (decimal)r["AliquotaICMS"];
                    servico.ClassificacaoModelo2122 = (int)r["ClassificacaoModelo2122"];
                    servico.AliqValorAproxTribFederais = (decimal)r["AliqValorAproxTribFederais"];
                    servico.AliqValorAproxTribEstaduais = (decimal)r["AliqValorAproxTribEstaduais"];
                    servico.AliqValorAproxTribMunicipais = (decimal)r["AliqValorAproxTribMunicipais"];
                    servico.GrupoSiciBanda = (int)r["GrupoSiciBanda"];
                    servico.GrupoSiciTecnologia = (int)r["GrupoSiciTecnologia"];
                    servico.QtdeSiciBanda = (int)r["QtdeSiciBanda"];
                    servico.QtdeSiciBandaDedicada = (bool)r["QtdeSiciBandaDedicada"];
                    servico.NumeroContrato = r["NumeroContrato"].ToString();
                    servico.QtdeFaturada = (decimal)r["QtdeFaturada"];
                    servico.TarifaAplicada = (decimal)r["TarifaAplicada"];
                    servico.AliquotaPISPASEP = (decimal)r["AliquotaPISPASEP"];
                    servico.AliquotaCOFINS = (decimal)r["AliquotaCOFINS"];
                    servico.TipoIsencao = r["TipoIsencao"].ToString();
                    servico.IndicadorDescontoJudicial = r["IndicadorDescontoJudicial"].ToString();
                    servico.CST = r["CST"].ToString();
                    servico.GrupoDiciTipoProduto = (int)r["GrupoDiciTipoProduto"];
                    servico.GrupoDiciMeioAcesso = (int)r["GrupoDiciMeioAcesso"];
                    servico.GrupoDiciTipoAtendimento = (int)r["GrupoDiciTipoAtendimento"];
                    servico.GrupoDiciTipoTecnologia = (int)r["GrupoDiciTipoTecnologia"];
                    servico.Ativo = (bool)r["Ativo"];
                    // Cadastro is the creating user's name from the Users join on CadastroID.
                    servico.Cadastro = r["Cadastro"].ToString();
                    servico.CadastroID = (int)r["CadastroID"];
                    servico.DataCadastro = (DateTime)r["DataCadastro"];
                    result.Add(servico);
                }
            }

            // Rows are added in the order the query's ORDER BY returned them.
            return result;

        }

    }
}

/*
 * Builds one SQL batch that lists the current company's Modelo62 service records with their
 * creator's name and their classification and ICMS category descriptions, then maps each result
 * row into a data object. The dynamic datatable argument supplies the status, date-range,
 * per-field and free-text filters, plus the ordering. The FROM/WHERE text is built once and used
 * in both the total count and the row query, so both apply the same filters. Parameters are added
 * to the shared _cn.ComandoSQL command before ExecutaSelect runs it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class ServicosModelo62
    {
        public List<SyriVia.Classes.AcessoDados.Cadastros.ServicosModelo62> SelectDataToDatatablePrint(dynamic datatable)
        {
            // With no logged user the method returns null rather than an empty list.
            if (_userBO == null) return null;
            var list = new List<SyriVia.Classes.AcessoDados.Cadastros.ServicosModelo62>();

            #region "Filtro Main"
            StringBuilder sql = new StringBuilder();


            // A null status leaves @Status as DBNull, which turns off the Ativo condition.
            bool? status = NormalizeStatusFilter(datatable.Status);
            DateTime? dataInicial = null;
            // A missing or empty date leaves that end of the range open.
            if (datatable.DataIni != null && !string.IsNullOrEmpty(datatable.DataIni))
                dataInicial = SNExtensions.GetValue<DateTime?>(datatable.DataIni, null);
            DateTime? dataFinal = null;
            if (datatable.DataFim != null && !string.IsNullOrEmpty(datatable.DataFim))
                dataFinal = SNExtensions.GetValue<DateTime?>(datatable.DataFim, null);


            // Both date bounds compare DataCadastro cast to DATE, so each bound covers its whole
            // day. Setting both bounds to the same day returns every record of that day. An empty
            // @Search turns off the free-text block, which otherwise matches the code, the
            // description, the date as dd/MM/yyyy, the suggested value or the creator's name.
            string mainFilter = @$"       FROM ServicosModelo62 s WITH (NOLOCK) 
                                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = s.CadastroID
                                INNER JOIN ClassificacaoModelo62 cl  WITH (NOLOCK) ON cl.ClassificacaoID = s.ClassificacaoID
                                INNER JOIN CategoriaICMSModelo62 cat WITH (NOLOCK) ON cat.CategoriaICMSModelo62ID = s.CategoriaICMSModelo62ID
                                WHERE s.EmpresaID = @EmpresaID 
                                {(!dataInicial.HasValue ? "" : "AND CAST(s.DataCadastro AS DATE) >= '" + dataInicial.Value.ToString("yyyy-MM-dd") + "'")}
                                {(!dataFinal.HasValue ? "" : "AND CAST(s.DataCadastro AS DATE) <= '" + dataFinal.Value.ToString("yyyy-MM-dd") + "'")}
                                AND (@Status IS NULL OR s.Ativo = @Status)
                                AND (@Descricao IS NULL OR s.Descricao LIKE '%' + @Descricao + '%' )
                                AND (@Codigo IS NULL OR s.Codigo LIKE '%' + @Codigo + '%' )
                                AND (@Unidade IS NULL OR s.Unidade LIKE '%' + @Unidade + '%' )
                                AND (@TipoAssinante IS NULL OR s.TipoAssinante LIKE '%' + @TipoAssinante + '%' )
                                AND (@TipoUtilizacao IS NULL OR s.TipoUtilizacao LIKE '%' + @TipoUtilizacao + '%' )
                                AND (@Search = '' 
									OR s.Codigo LIKE '%' + @Search + '%'
									OR s.Descricao LIKE '%' + @Search + '%'
                                    OR FORMAT(CAST(s.DataCadastro AS DATE), 'dd/MM/yyyy') LIKE '%' + @Search + '%'
                                    OR s.ValorSugerido LIKE '%' + @Search + '%'
                                    OR uc.Nome LIKE '%' + @Search + '%'
                                )";

            // QuantidadeTotal is computed by a separate COUNT_BIG over the same FROM/WHERE text,
            // before the row select runs.
            sql.AppendLine($"DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
            sql.AppendLine($"{mainFilter}); ");

            #endregion

            // Resultados counts the rows this select returns through a window function. The query
            // has no paging, so every matching row is returned.
            sql.AppendLine(@$"
				SELECT @QuantidadeTotal AS QuantidadeTotal, COUNT_BIG(1) OVER() AS Resultados, 
                s.ServicoID, s.GUID, s.EmpresaID, s.Codigo, s.Descricao, s.Unidade, s.ValorSugerido, s.TipoAssinante, 
                s.TipoUtilizacao, s.ClassificacaoID, s.CNPJCobrTerc, s.CategoriaICMSModelo62ID, s.AliquotaPISPASEP, s.AliquotaCOFINS, s.Ativo, s.CadastroID, s.DataCadastro,
                uc.Nome as 'Cadastro', cl.Descricao AS 'Classificacao', cat.Descricao AS 'CategoriaICMS'
                ");

            #region "Filtro Secundary"

            sql.AppendLine(mainFilter);

            if (datatable.Order != null)
            {
                var ordenation = (string)datatable.OrderColumn;
                // Sorting by the GUID column is mapped to ordering by s.ServicoID.
                if (ordenation == "GUID") ordenation = "s.ServicoID";
                // Only names made of letters, digits, underscores and dots reach the ORDER BY.
                // Anything else becomes ORDER BY 1, the first select column, QuantidadeTotal.
                if (ordenation == null || !Regex.IsMatch(ordenation, @"^[A-Za-z_][A-Za-z0-9_\.]*$")) ordenation = "1";
                // "desc" in any letter case gives DESC, and every other value gives ASC.
                string direction = ((string)datatable.Order).ToUpper() == "DESC" ? "DESC" : "ASC";
                sql.AppendLine($"ORDER BY {ordenation} {direction} ");
            }
            else
            {
                sql.AppendLine("ORDER BY 1 ASC ");
            }
            #endregion

            //Adicionando parametros.
            _cn.ComandoSQL.CommandText = sql.ToString();


            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            // @Status is typed as Bit so that a DBNull value still has a SQL type.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Status", SqlDbType.Bit) { Value = status.HasValue ? status.Value : (object)DBNull.Value });
            // A missing search is sent as an empty string, which matches the @Search = '' test in
            // the filter.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", (datatable.Search != null && !string.IsNullOrEmpty(datatable.Search)) ? datatable.Search.Trim() ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Codigo", datatable.Codigo != null ? datatable.Codigo.Trim() ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", datatable.Descricao != null ? datatable.Descricao.Trim() ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Unidade", datatable.Unidade != null ? datatable.Unidade.Trim() ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@TipoAssinante", datatable.TipoAssinante != null ? datatable.TipoAssinante.Trim() ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@TipoUtilizacao", datatable.TipoUtilizacao != null ? datatable.TipoUtilizacao.Trim() ?? "" : "");


            var retorno = new ErrorComando();
            // ExecutaSelect reports failure through retorno. A failure or an empty result leaves
            // the list empty.
            DataTable dt = _cn.ExecutaSelect(ref retorno);
            if (retorno.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow r in dt.Rows)
                {
                    var obj = new SyriVia.Classes.AcessoDados.Cadastros.ServicosModelo62();

                    //Obtendo valores das colunas do select.
                    obj.ServicoID = long.Parse(r["ServicoID"].ToString());
                    obj.GUID = GetGuidValue(r["GUID"]);
                    obj.EmpresaID = (int)r["EmpresaID"];
                    obj.TipoAssinante = (int)r["TipoAssinante"];
                    obj.TipoUtilizacao = (int)r["TipoUtilizacao"];
                    obj.Codigo = r["Codigo"].ToString();
                    obj.Descricao = r["Descricao"].ToString();
                    // Unidade goes through its string form and is parsed as an int.
                    obj.Unidade = int.Parse(r["Unidade"].ToString());
                    obj.ValorSugerido = (decimal)r["ValorSugerido"];
                    obj.AliquotaPISPASEP = (decimal)r["AliquotaPISPASEP"];
                    obj.AliquotaCOFINS = (decimal)r["AliquotaCOFINS"];
                    obj.Ativo = (bool)r["Ativo"];
                    obj.Cadastro = r["Cadastro"].ToString();
                    obj.CadastroID = (int)r["CadastroID"];
                    obj.DataCadastro = (DateTime)r["DataCadastro"];
                    // ClassificaoStr and CategoriaICMSStr take the aliased description columns
                    // from the joined tables.
                    obj.ClassificaoStr = r["Classificacao"].ToString();
                    obj.CategoriaICMSStr = r["CategoriaICMS"].ToString();

                    list.Add(obj);
                }
            }

            return list;
        }
    }
}

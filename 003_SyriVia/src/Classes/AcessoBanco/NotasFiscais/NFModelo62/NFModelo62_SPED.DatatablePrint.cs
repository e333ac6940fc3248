/*
 * Lists NFModelo62_SPED records for the current user's company, filtered by fields read from a
 * dynamic datatable request, and turns each returned row into a data-layer NFModelo62_SPED object.
 * The filter values become one FROM/WHERE text, used twice in a single batch: once to count
 * matches into @QuantidadeTotal, then again to select the rows themselves. The fields _userBO and
 * _cn are used here, and the command text and parameters are set on _cn.ComandoSQL before
 * ExecutaSelect runs it.
 */
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Data.SqlClient;
using System.Linq.Expressions;
using System.Data;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{
    public partial class NFModelo62_SPED
    {
        /// <summary>
        /// Returns null when _userBO is null. Otherwise it returns a list, which is empty when the
        /// query fails or matches nothing.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SPED> SelectDataToDatatablePrint(dynamic datatable)
        {
            // Without a user there is no EmpresaID to bind to @EmpresaID, so no query is built.
            if (_userBO == null)
            {
                return null;
            }

            #region Variaveis Locais
            var lstRetorno = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SPED>();
            var sql = new StringBuilder();
            var sqlSearch = "";
            #endregion

            #region Regras

            //APROVADA
            if (datatable.Aprovada == null || string.IsNullOrEmpty(datatable.Aprovada))
            {
                // The status filter is matched without regard to case, so "Cancelado" is lowered
                // to "cancelado" and adds "AND s.Cancelado = 1". Any value other than "aprovado"
                // or "cancelado" adds no filter.
                sqlSearch = "";
            }
            else if (datatable.Aprovada.ToString().ToLower() == "aprovado")
            {
                sqlSearch = "AND s.Aprovada = 1";
            }
            else if (datatable.Aprovada.ToString().ToLower() == "cancelado")
            {
                sqlSearch = "AND s.Cancelado = 1";
            }
            else
            {
                sqlSearch = "";
            }

            //DATA INICIAL
            DateTime? DataIni = null;
            if (datatable.DataIni != null && !string.IsNullOrEmpty(datatable.DataIni))
            {
                DataIni = ((DateTime?)SNExtensions.GetValue<DateTime?>(datatable.DataIni, null));
            }

            //DATA FINAL
            DateTime? DataFim = null;
            if (datatable.DataFim != null && !string.IsNullOrEmpty(datatable.DataFim))
            {
                DataFim = ((DateTime?)SNExtensions.GetValue<DateTime?>(datatable.DataFim, null));

            }

            //MES
            int? Mes = null;
            if (datatable.Mes != null && !string.IsNullOrEmpty(datatable.Mes))
            {
                Mes = ((int?)SNExtensions.GetValue<int?>(datatable.Mes, null));
            }

            //ANO
            int? Ano = null;
            if (datatable.Ano != null && !string.IsNullOrEmpty(datatable.Ano))
            {
                Ano = ((int?)SNExtensions.GetValue<int?>(datatable.Ano, null));

            }
            #endregion

            #region Query
            // Dates are written as yyyy-MM-dd and compared against DataCadastro cast to DATE, so
            // the time of day is ignored. For example, a DataFim of the 10th keeps rows registered
            // at any hour on the 10th. An empty @Descricao, @Tipo, @Perfil or @Status turns that
            // filter off, and an empty @Search turns off the whole free-text block.
            var sqlFrom = $@"       FROM NFModelo62_SPED s WITH (NOLOCK)
								INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = s.CadastroID
                                WHERE s.EmpresaID = @EmpresaID 
								{(DataIni == null ? "" : "AND CAST(s.DataCadastro AS DATE) >= '" + DataIni.Value.ToString("yyyy-MM-dd") + "'")}
                                {(DataFim == null ? "" : "AND CAST(s.DataCadastro AS DATE) <= '" + DataFim.Value.ToString("yyyy-MM-dd") + "'")}
								{(Mes == null ? "" : "AND CAST(s.Mes AS INT) = '" + Mes.Value.ToString() + "'")}
								{(Ano == null ? "" : "AND CAST(s.Ano AS INT) = '" + Ano.Value.ToString() + "'")}
								{sqlSearch}
                                AND (@Descricao IS NULL OR @Descricao = '' OR s.Descricao LIKE '%' + @Descricao + '%' )
								AND (@Tipo IS NULL OR @Tipo = '' OR s.Tipo LIKE '%' + @Tipo + '%' )
								AND (@Perfil IS NULL OR @Perfil = '' OR s.Perfil LIKE '%' + @Perfil + '%' )
								AND (@Status IS NULL OR @Status = '' OR s.Status LIKE '%' + @Status + '%' )
								AND (@Search = '' 
									OR s.Descricao LIKE '%' + @Search + '%' 
                                    OR s.Tipo LIKE '%' + @Search + '%' 
									OR s.Perfil LIKE '%' + @Search + '%' 
									OR s.Mes LIKE '%' + @Search + '%'
									OR s.Ano LIKE '%' + @Search + '%'
									OR s.Status LIKE '%' + @Search + '%'
                                )
                                ";
            // The total is declared before the main SELECT so it can be returned as a column on
            // every row.
            sql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
            sql.AppendLine(sqlFrom + "); ");

            // COUNT_BIG(1) OVER() repeats the row count of this result on each row, next to
            // @QuantidadeTotal.
            sql.AppendLine(@"
				SELECT @QuantidadeTotal AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                s.SPEDID, s.GUID, s.EmpresaID, s.Descricao, s.Ano, s.Mes, s.Status, s.Perfil, s.Tipo, s.NomeArquivo, s.CaminhoArquivo, s.Arquivo, s.ContadorID, s.CadastroID,
				s.DataCadastro, s.Cancelado, s.CanceladoID, s.DataCancelado, s.Aprovada, s.AprovadaID, s.DataAprovada, uc.Nome as Cadastro
                ");
            sql.AppendLine(sqlFrom);

            // OrderColumn is read only when Order is set. With no Order, the result is sorted by
            // the first selected column.
            if (datatable.Order != null)
            {
                var coluna = (string)datatable.OrderColumn;
                if (coluna == "GUID")
                {
                    // "GUID" is sorted by s.SPEDID instead of the GUID column.
                    coluna = "s.SPEDID";
                }
                // Only identifier-like names, dots allowed, reach ORDER BY. For example,
                // "s.Descricao" passes, while "Descricao;" falls back to column position 1.
                if (coluna == null || !Regex.IsMatch(coluna, @"^[A-Za-z_][A-Za-z0-9_\.]*$"))
                {
                    coluna = "1";
                }
                // Any direction other than "DESC", in any case, becomes ASC.
                string direcao = datatable.Order.ToUpper();
                sql.AppendLine($"ORDER BY {coluna} {(direcao == "DESC" ? "DESC" : "ASC")} ");
            }
            else
            {
                sql.AppendLine("ORDER BY 1 ASC ");
            }

            _cn.ComandoSQL.CommandText = sql.ToString();

            //PARAMETROS GERAIS
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", this._userBO.EmpresaID);

            // The search text is trimmed, and null or empty becomes "", which the @Search = ''
            // test treats as no search.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.Search != null ? (!string.IsNullOrEmpty(datatable.Search) ? datatable.Search.Trim() ?? "" : "") : "");

            // Unlike Descricao, Tipo and Perfil, Status is passed without trimming.
            _cn.ComandoSQL.Parameters.AddWithValue("@Status", datatable.Status != null ? datatable.Status ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", datatable.Descricao != null ? datatable.Descricao.Trim() ?? "" : "");

            _cn.ComandoSQL.Parameters.AddWithValue("@Tipo", datatable.Tipo != null ? datatable.Tipo.Trim() ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Perfil", datatable.Perfil != null ? datatable.Perfil.Trim() ?? "" : "");
            #endregion

            var error = new ErrorComando();
            // ExecutaSelect reports failure through the ref ErrorComando, and the mapping below
            // runs only when error.Success is true.
            var dtQuery = _cn.ExecutaSelect(ref error);

            if (error.Success)
            {
                if (dtQuery != null)
                    if (dtQuery.Rows.Count > 0)
                    {
                        foreach (DataRow row in dtQuery.Rows)
                        {
                            // A nullable column counts as null when its ToString() is "", which is
                            // the case for DBNull. The other casts unbox directly, so the database
                            // types must be exactly int, long, bool, DateTime or Guid. SPEDID is
                            // parsed from text, so any integer column type whose value fits in an
                            // int works.
                            lstRetorno.Add(
                                new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SPED
                                {
                                    SPEDID = int.Parse(row["SPEDID"].ToString()),
                                    GUID = (Guid)row["GUID"],
                                    EmpresaID = (int)row["EmpresaID"],
                                    Descricao = row["Descricao"].ToString(),
                                    Ano = row["Ano"].ToString() != "" ? (int?)row["Ano"] : (int?)null,
                                    Mes = row["Mes"].ToString() != "" ? (int?)row["Mes"] : (int?)null,
                                    Status = row["Status"].ToString(),
                                    Perfil = row["Perfil"].ToString(),
                                    Tipo = row["Tipo"].ToString() != "" ? (int?)row["Tipo"] : (int?)null,
                                    NomeArquivo = row["NomeArquivo"].ToString(),
                                    CaminhoArquivo = row["CaminhoArquivo"].ToString(),
                                    Arquivo = row["Arquivo"].ToString(),
                                    ContadorID = row["ContadorID"].ToString() != "" ? (long?)row["ContadorID"] : (long?)null,
                                    Cadastro = row["Cadastro"].ToString(),
                                    CadastroID = (int)row["CadastroID"],
                                    DataCadastro = (DateTime)row["DataCadastro"],
                                    Cancelado = (bool)row["Cancelado"],
                                    CanceladoID = row["CanceladoID"].ToString() != "" ? (int?)row["CanceladoID"] : (int?)null,
                                    DataCancelado = row["DataCancelado"].ToString() != "" ? (DateTime?)row["DataCancelado"] : (DateTime?)null,
                                    Aprovada = (bool)row["Aprovada"],
                                    AprovadaID = row["AprovadaID"].ToString() != "" ? (int?)row["AprovadaID"] : (int?)null,
                                    DataAprovada = row["DataAprovada"].ToString() != "" ? (DateTime?)row["DataAprovada"] : (DateTime?)null,
                                }
                            );
                        }

                    }
            }

            // When there is an error or no rows, the list is returned empty rather than null.
            return lstRetorno;
        }
    }
}

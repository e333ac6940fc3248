/*
 * Builds and runs a filtered, ordered SQL query over one company's SPED records for a printable
 * listing, then maps each returned row into a model object. Request fields on the dynamic
 * `datatable` become optional WHERE clauses and an ORDER BY. The same WHERE body is used twice:
 * once for a total count stored in a SQL variable, and once for the row select. Parameters are
 * added to the shared `_cn.ComandoSQL` after its text is set, and rows are read only when the
 * execution reports success.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;
using SyriVia.Models;
using NFModelo2122_SPEDModel = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SPED;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo2122
{
    public partial class NFModelo2122_SPED
    {
        public List<NFModelo2122_SPEDModel> SelectDataToDatatablePrint(dynamic datatable)
        {
            // Without a logged-in user there is no EmpresaID to scope the query, so the method
            // returns null; this is distinct from the empty list returned when the query fails or
            // finds nothing.
            if (_userBO == null)
            {
                return null;
            }

            List<NFModelo2122_SPEDModel> listReturn = new List<NFModelo2122_SPEDModel>();

            StringBuilder sql = new StringBuilder();

            #region Cancelado

            string cancelado = "";
            if (datatable.Cancelado != null && !string.IsNullOrEmpty(datatable.Cancelado))
            {
                cancelado = string.Join(",", SNExtensions.GetValue<string>(datatable.Cancelado, ""));
            }

            // Splits the selection on commas, trims each piece and drops blanks. For example, "1,
            // ,0" becomes ["1","0"], and an empty or missing value yields no pieces.
            string[] canceladoValores = cancelado.Split(',').Select(valor => valor.Trim()).Where(valor => valor.Length > 0).ToArray();

            // Each value gets its own numbered placeholder, which the loop near the end binds by
            // the same index. For example, ["1","0"] gives " AND s.Cancelado in (@Cancelado0,
            // @Cancelado1)". With no values the clause is empty and cancellation is not filtered.
            cancelado = canceladoValores.Length == 0 ? "" : " AND s.Cancelado in (" + string.Join(", ", canceladoValores.Select((valor, indice) => "@Cancelado" + indice)) + ")";

            #endregion

            #region DataIni

            DateTime? dataIni = null;

            if (datatable.DataIni != null && !string.IsNullOrEmpty(datatable.DataIni))
            {
                // The dates, month and year are each filtered only when the field is non-empty and
                // converts. GetValue falls back to null, which leaves that filter out.
                dataIni = SNExtensions.GetValue<DateTime?>(datatable.DataIni, null);
            }

            #endregion

            #region DataFim

            DateTime? dataFim = null;

            if (datatable.DataFim != null && !string.IsNullOrEmpty(datatable.DataFim))
            {
                dataFim = SNExtensions.GetValue<DateTime?>(datatable.DataFim, null);
            }

            #endregion

            #region Mes

            int? mes = null;

            if (datatable.Mes != null && !string.IsNullOrEmpty(datatable.Mes))
            {
                mes = SNExtensions.GetValue<int?>(datatable.Mes, null);
            }

            #endregion

            #region Ano

            int? ano = null;

            if (datatable.Ano != null && !string.IsNullOrEmpty(datatable.Ano))
            {
                ano = SNExtensions.GetValue<int?>(datatable.Ano, null);
            }

            #endregion

            // Shared FROM/WHERE text. Date bounds compare only the date part of DataCadastro and
            // are inclusive on both ends, written as yyyy-MM-dd literals. A null @Descricao, @Tipo
            // or @Perfil disables that filter. @Search uses an empty string rather than null as
            // its "no search" marker, and otherwise matches any of six columns.
            string body = $"" +
                                $"       FROM NFModelo2122_SPED s WITH (NOLOCK)\r\n" +
                                $"\t\t\t\t\t\t\t\tINNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = s.CadastroID\r\n" +
                                $"                                WHERE s.EmpresaID = @EmpresaID \r\n" +
                                $"\t\t\t\t\t\t\t\t{(!dataIni.HasValue ? "" : "AND CAST(s.DataCadastro AS DATE) >= '" + dataIni.Value.ToString("yyyy-MM-dd") + "'")}\r\n" +
                                $"                                {(!dataFim.HasValue ? "" : "AND CAST(s.DataCadastro AS DATE) <= '" + dataFim.Value.ToString("yyyy-MM-dd") + "'")}\r\n" +
                                $"\t\t\t\t\t\t\t\t{(!mes.HasValue ? "" : "AND CAST(s.Mes AS INT) = '" + mes.Value.ToString() + "'")}\r\n" +
                                $"\t\t\t\t\t\t\t\t{(!ano.HasValue ? "" : "AND CAST(s.Ano AS INT) = '" + ano.Value.ToString() + "'")}\r\n" +
                                $"\t\t\t\t\t\t\t\t{cancelado}\r\n" +
                                $"                                AND (@Descricao IS NULL OR s.Descricao LIKE '%' + @Descricao + '%' )\r\n" +
                                $"\t\t\t\t\t\t\t\tAND (@Tipo IS NULL OR s.Tipo LIKE '%' + @Tipo + '%' )\r\n" +
                                $"\t\t\t\t\t\t\t\tAND (@Perfil IS NULL OR s.Perfil LIKE '%' + @Perfil + '%' )\r\n" +
                                $"\t\t\t\t\t\t\t\tAND (@Search = '' \r\n" +
                                $"\t\t\t\t\t\t\t\t\tOR s.Descricao LIKE '%' + @Search + '%' \r\n" +
                                $"                                    OR s.Tipo LIKE '%' + @Search + '%' \r\n" +
                                $"\t\t\t\t\t\t\t\t\tOR s.Perfil LIKE '%' + @Search + '%' \r\n" +
                                $"\t\t\t\t\t\t\t\t\tOR s.Mes LIKE '%' + @Search + '%'\r\n" +
                                $"\t\t\t\t\t\t\t\t\tOR s.Ano LIKE '%' + @Search + '%'\r\n" +
                                $"\t\t\t\t\t\t\t\t\tOR s.Status LIKE '%' + @Search + '%'\r\n" +
                                $"                                )\r\n" +
                                $"                                ";

            #region Paginator
            // Counts every row matching the filters into @QuantidadeTotal. This runs as a separate
            // statement before the select, so each returned row carries the same total.
            sql.AppendLine($"DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
            sql.AppendLine(body + "); ");

            // Besides the record columns, each row carries the stored total and a windowed count
            // of the rows this select returns. It also carries the creating user's name from the
            // Users join, aliased as Cadastro.
            sql.AppendLine(@"
				SELECT @QuantidadeTotal AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                s.SPEDID, s.GUID, s.EmpresaID, s.Descricao, s.Ano, s.Mes, s.Status, s.Perfil, s.Tipo, s.NomeArquivo, s.Arquivo, s.ContadorID, s.CadastroID, 
				s.DataCadastro, s.Cancelado, s.CanceladoID, s.DataCancelado, s.Aprovada, s.AprovadaID, s.DataAprovada, uc.Nome as Cadastro
                ");

            sql.AppendLine(body);
            #endregion

            #region Order
            if (datatable.Order != null)
            {
                // The requested column name goes straight into the SQL text. "GUID" is sorted by
                // SPEDID instead, and anything that is not just letters, digits, underscores and
                // dots falls back to ordinal position 1.
                string orderColumn = datatable.OrderColumn;

                if (orderColumn == "GUID")
                {
                    orderColumn = "s.SPEDID";
                }

                if (orderColumn == null || !Regex.IsMatch(orderColumn, @"^[A-Za-z0-9_.]+$"))
                {
                    orderColumn = "1";
                }

                string orderDirection = datatable.Order.ToUpper();

                // Any direction other than "DESC" (case-insensitive, after ToUpper) becomes ASC.
                sql.AppendLine($"ORDER BY {orderColumn} {(orderDirection == "DESC" ? "DESC" : "ASC")} ");
            }
            else
            {
                // With no order requested, rows are sorted by the first column of the select list.
                sql.AppendLine("ORDER BY 1 ASC ");
            }
            #endregion

            _cn.ComandoSQL.CommandText = sql.ToString();
            #region Parametros
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            // Search is trimmed and bound as "" when absent, matching the @Search = '' test in the
            // body.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", (datatable.Search == null || string.IsNullOrEmpty(datatable.Search) ? "" : datatable.Search.Trim()) ?? "");
            // Blank filters are bound as DBNull so the SQL "IS NULL" test switches them off.
            // Non-blank values are trimmed before matching.
            _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", (datatable.Descricao == null || string.IsNullOrEmpty(datatable.Descricao) ? (object)DBNull.Value : datatable.Descricao.Trim()));
            _cn.ComandoSQL.Parameters.AddWithValue("@Tipo", (datatable.Tipo == null || string.IsNullOrEmpty(datatable.Tipo) ? (object)DBNull.Value : datatable.Tipo.Trim()));
            _cn.ComandoSQL.Parameters.AddWithValue("@Perfil", (datatable.Perfil == null || string.IsNullOrEmpty(datatable.Perfil) ? (object)DBNull.Value : datatable.Perfil.Trim()));

            for (int i = 0; i < canceladoValores.Length; i++)
            {
                // Binds @Cancelado0..@CanceladoN in the same order and count as the placeholders
                // built for the IN list.
                _cn.ComandoSQL.Parameters.AddWithValue("@Cancelado" + i, canceladoValores[i]);
            }
            #endregion

            ErrorComando error = new ErrorComando();
            // Failures are reported through `error` rather than an exception. When it is
            // unsuccessful, or no rows come back, the list stays empty.
            DataTable data = _cn.ExecutaSelect(ref error);

            if (error.Success && data != null && data.Rows.Count > 0)
            {
                foreach (DataRow item in data.Rows)
                {
                    NFModelo2122_SPEDModel reg = new NFModelo2122_SPEDModel();
                    // SPEDID is parsed from its text form, so any integer-valued column type works
                    // here. The direct casts below unbox and need the exact matching type, for
                    // example bigint for ContadorID and bit for Cancelado and Aprovada.
                    reg.SPEDID = int.Parse(item["SPEDID"].ToString());
                    reg.GUID = (Guid?)item["GUID"];
                    reg.EmpresaID = (int)item["EmpresaID"];
                    reg.Descricao = item["Descricao"].ToString();
                    // A DBNull converts to an empty string, so an empty ToString() marks a NULL
                    // column, which is stored as a null property.
                    reg.Ano = (item["Ano"].ToString() == "" ? null : (int?)item["Ano"]);
                    reg.Mes = (item["Mes"].ToString() == "" ? null : (int?)item["Mes"]);
                    reg.Status = item["Status"].ToString();
                    reg.Perfil = item["Perfil"].ToString();
                    reg.Tipo = (item["Tipo"].ToString() == "" ? null : (int?)item["Tipo"]);
                    reg.NomeArquivo = item["NomeArquivo"].ToString();
                    reg.Arquivo = item["Arquivo"].ToString();
                    reg.ContadorID = (item["ContadorID"].ToString() == "" ? null : (long?)item["ContadorID"]);
                    reg.Cadastro = item["Cadastro"].ToString();
                    reg.CadastroID = (int)item["CadastroID"];
                    reg.DataCadastro = (DateTime)item["DataCadastro"];
                    reg.Cancelado = (bool)item["Cancelado"];
                    reg.CanceladoID = (item["CanceladoID"].ToString() == "" ? null : (int?)item["CanceladoID"]);
                    reg.DataCancelado = (item["DataCancelado"].ToString() == "" ? null : (DateTime?)item["DataCancelado"]);
                    reg.Aprovada = (bool)item["Aprovada"];
                    reg.AprovadaID = (item["AprovadaID"].ToString() == "" ? null : (int?)item["AprovadaID"]);
                    reg.DataAprovada = (item["DataAprovada"].ToString() == "" ? null : (DateTime?)item["DataAprovada"]);

                    listReturn.Add(reg);
                }
            }

            return listReturn;
        }

    }
}

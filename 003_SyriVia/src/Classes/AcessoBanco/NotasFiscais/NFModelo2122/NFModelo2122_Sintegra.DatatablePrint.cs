/*
 * Builds and runs a filtered, ordered SQL query over the Sintegra records of the current user's
 * company, for a printable table listing, and maps each row into the data-access model of the same
 * name. Filters are read from a dynamic object: comma lists for the cancelled and status flags
 * become numbered parameters, dates, month and year become optional conditions, and a free-text
 * search and a description are matched with LIKE. The same FROM/WHERE text is used twice, once to
 * count all matches into a variable and once to select the rows. The partial class supplies
 * _userBO and _cn, whose command receives the text and parameters before ExecutaSelect runs it.
 */
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo2122
{
    public partial class NFModelo2122_Sintegra
    {
        /// <summary>
        /// Returns null when no user is set, an empty list when the query fails or matches nothing,
        /// and otherwise one model per row in query order. No paging clause is added, so every
        /// matching row is returned.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Sintegra> SelectDataToDatatablePrint(dynamic datatable)
        {
            // Without a user there is no EmpresaID to scope the query to.
            if (_userBO == null)
            {
                return null;
            }

            List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Sintegra> retorno = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Sintegra>();

            StringBuilder strSQL = new StringBuilder();

            Dictionary<string, string> parametrosFiltro = new Dictionary<string, string>();

            string htmlCancelados = "";

            if (datatable.Cancelado != null && !string.IsNullOrEmpty(datatable.Cancelado))
            {
                // Each value gets its own parameter name. For example, "0, 1" gives
                // @CanceladoFiltro0="0" and @CanceladoFiltro1="1", and the clause becomes
                // "sin.Cancelado in (@CanceladoFiltro0,@CanceladoFiltro1)". Empty entries are
                // dropped, so "1,,0" yields two parameters.
                string[] split = SNExtensions.GetValue<string>(datatable.Cancelado, "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                for (int i = 0; i < split.Length; i++)
                {
                    string nomeParametro = "@CanceladoFiltro" + i;
                    parametrosFiltro.Add(nomeParametro, split[i].Trim());
                    split[i] = nomeParametro;
                }

                htmlCancelados = string.Join(",", split);
            }

            // When no values were given the text stays empty, so no condition is added.
            htmlCancelados = string.IsNullOrEmpty(htmlCancelados) ? "" : " AND sin.Cancelado in (" + htmlCancelados + ")";

            DateTime? DataIni = null;
            if (datatable.DataIni != null && !string.IsNullOrEmpty(datatable.DataIni))
            {
                DataIni = SNExtensions.GetValue<DateTime?>(datatable.DataIni, null);
            }

            DateTime? DataFim = null;
            if (datatable.DataFim != null && !string.IsNullOrEmpty(datatable.DataFim))
            {
                DataFim = SNExtensions.GetValue<DateTime?>(datatable.DataFim, null);
            }

            string htmlStatus = "";

            dynamic status = datatable.Status;

            if (status != null && !string.IsNullOrEmpty(status))
            {
                // Unlike the cancelled list, this split keeps empty entries, so "A,,B" gives three
                // parameters and the middle one is an empty string. The different prefix keeps the
                // keys in parametrosFiltro distinct, so Add does not throw on a duplicate key.
                string[] split = SNExtensions.GetValue<string>(status, "").Split(',');

                for (int i = 0; i < split.Length; i++)
                {
                    string nomeParametro = "@StatusFiltro" + i;
                    parametrosFiltro.Add(nomeParametro, split[i].Trim());
                    split[i] = nomeParametro;
                }

                htmlStatus = string.Join(",", split);
            }

            htmlStatus = string.IsNullOrEmpty(htmlStatus) ? "" : " AND sin.Status IN (" + htmlStatus + ")";

            int? Mes = null;
            if (datatable.Mes != null && !string.IsNullOrEmpty(datatable.Mes))
            {
                Mes = SNExtensions.GetValue<int?>(datatable.Mes, null);
            }

            int? Ano = null;
            if (datatable.Ano != null && !string.IsNullOrEmpty(datatable.Ano))
            {
                Ano = SNExtensions.GetValue<int?>(datatable.Ano, null);
            }

            // Shared FROM/WHERE text. Each optional condition expands to empty text when its value
            // is absent. Dates are written as yyyy-MM-dd literals and compared against the date
            // part of DataCadastro.
            var filtro = $@"       FROM NFModelo2122_Sintegra sin WITH (NOLOCK)
								INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = sin.CadastroID
                                WHERE sin.EmpresaID = @EmpresaID 
								{(!DataIni.HasValue ? "" : "AND CAST(sin.DataCadastro AS DATE) >= '" + DataIni.Value.ToString("yyyy-MM-dd") + "'")}
                                {(!DataFim.HasValue ? "" : "AND CAST(sin.DataCadastro AS DATE) <= '" + DataFim.Value.ToString("yyyy-MM-dd") + "'")}
								{(!Mes.HasValue ? "" : "AND CAST(sin.Mes AS INT) = '" + Mes.Value.ToString() + "'")}
								{(!Ano.HasValue ? "" : "AND CAST(sin.Ano AS INT) = '" + Ano.Value.ToString() + "'")}
                                {htmlCancelados}
								{htmlStatus}
                                AND (@Descricao IS NULL OR sin.Descricao LIKE '%' + @Descricao + '%' )
								AND (@Search = '' 
                                    OR sin.Descricao LIKE '%' + @Search + '%'
									OR sin.Mes LIKE '%' + @Search + '%'
									OR sin.Ano LIKE '%' + @Search + '%'
									OR sin.Status LIKE '%' + @Search + '%'
								)
                                ";

            // The total is computed in its own statement before the row select and is then
            // repeated on every row as QuantidadeTotal. Resultados counts the rows of the second
            // select with COUNT_BIG OVER(), so without paging the two values match.
            strSQL.AppendLine($@"DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
            strSQL.AppendLine(filtro + "); ");

            strSQL.AppendLine(@"
				SELECT @QuantidadeTotal AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                sin.SintegraID, sin.GUID, sin.EmpresaID, sin.Descricao, sin.Ano, sin.Mes, sin.Status, sin.NomeArquivo, sin.Arquivo, sin.NomeResponsavel, 
				sin.CadastroID, sin.DataCadastro, sin.Cancelado, sin.CanceladoID, sin.DataCancelado, sin.Aprovada, sin.AprovadaID, sin.DataAprovada, uc.Nome as Cadastro
                ");

            strSQL.AppendLine(filtro);

            // Order holds the direction and OrderColumn holds the column. "GUID" sorts by
            // SintegraID. Any column name with characters other than letters, digits, underscore
            // or dot falls back to ordinal 1, which is QuantidadeTotal. Any direction other than
            // DESC becomes ASC.
            if (datatable.Order != null)
            {
                string order = datatable.OrderColumn;
                if (order == "GUID")
                {
                    order = "sin.SintegraID";
                }
                if (order == null || !Regex.IsMatch(order, @"^[A-Za-z0-9_.]+$"))
                {
                    order = "1";
                }
                string direcao = datatable.Order.ToUpper();
                direcao = direcao == "DESC" ? "DESC" : "ASC";
                strSQL.AppendLine($"ORDER BY {order} {direcao} ");
            }
            else
            {
                strSQL.AppendLine($"ORDER BY 1 ASC ");
            }

            _cn.ComandoSQL.CommandText = strSQL.ToString();

            // The parameter names must match the ones written into the text, including each
            // numbered filter name collected above. When Descricao is absent it is sent as an
            // empty string rather than null, so the LIKE '%' + '' + '%' branch decides that
            // condition.
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.Search != null ? (!string.IsNullOrEmpty(datatable.Search) ? datatable.Search.Trim() ?? "" : "") : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Status", datatable.Status != null ? datatable.Status ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", datatable.Descricao != null ? datatable.Descricao.Trim() ?? "" : "");

            foreach (KeyValuePair<string, string> parametro in parametrosFiltro)
            {
                _cn.ComandoSQL.Parameters.AddWithValue(parametro.Key, parametro.Value);
            }

            ErrorComando erroComando = new ErrorComando();
            DataTable table = _cn.ExecutaSelect(ref erroComando);

            // On failure or an empty result, retorno is returned still empty.
            if (erroComando.Success && table != null && table.Rows.Count > 0)
            {
                foreach (DataRow row in table.Rows)
                {
                    SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Sintegra _NFModelo2122_Sintegra = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Sintegra();
                    // SintegraID is parsed from its text form. The other non-null columns are cast
                    // directly, so their database types must be int, bool, DateTime or Guid as
                    // written, or the cast throws.
                    _NFModelo2122_Sintegra.SintegraID = int.Parse(row["SintegraID"].ToString());
                    _NFModelo2122_Sintegra.GUID = (Guid?)row["GUID"];
                    _NFModelo2122_Sintegra.EmpresaID = (int)row["EmpresaID"];
                    _NFModelo2122_Sintegra.Descricao = row["Descricao"].ToString();
                    // DBNull.Value.ToString() returns an empty string, so this test maps NULL to
                    // null before the nullable cast is attempted. The same test is used for Mes,
                    // CanceladoID, DataCancelado, AprovadaID and DataAprovada.
                    _NFModelo2122_Sintegra.Ano = row["Ano"].ToString() == "" ? null : (int?)row["Ano"];
                    _NFModelo2122_Sintegra.Mes = row["Mes"].ToString() == "" ? null : (int?)row["Mes"];
                    _NFModelo2122_Sintegra.Status = row["Status"].ToString();
                    _NFModelo2122_Sintegra.NomeArquivo = row["NomeArquivo"].ToString();
                    _NFModelo2122_Sintegra.Arquivo = (row["Arquivo"].ToString());
                    _NFModelo2122_Sintegra.NomeResponsavel = row["NomeResponsavel"].ToString();
                    // Cadastro is the creating user's name, taken from the joined Users row.
                    _NFModelo2122_Sintegra.Cadastro = row["Cadastro"].ToString();
                    _NFModelo2122_Sintegra.CadastroID = (int)row["CadastroID"];
                    _NFModelo2122_Sintegra.DataCadastro = (DateTime)row["DataCadastro"];
                    _NFModelo2122_Sintegra.Cancelado = (bool)row["Cancelado"];
                    _NFModelo2122_Sintegra.CanceladoID = row["CanceladoID"].ToString() == "" ? null : (int?)row["CanceladoID"];
                    _NFModelo2122_Sintegra.DataCancelado = row["DataCancelado"].ToString() == "" ? null : (DateTime?)row["DataCancelado"];
                    _NFModelo2122_Sintegra.Aprovada = (bool)row["Aprovada"];
                    _NFModelo2122_Sintegra.AprovadaID = row["AprovadaID"].ToString() == "" ? null : (int?)row["AprovadaID"];
                    _NFModelo2122_Sintegra.DataAprovada = row["DataAprovada"].ToString() == "" ? null : (DateTime?)row["DataAprovada"];

                    retorno.Add(_NFModelo2122_Sintegra);
                }
            }

            return retorno;
        }
    }
}

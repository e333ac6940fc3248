/*
 * Builds and runs one filtered, ordered SQL query over the numbering-invalidation records of the
 * current user's company, then maps each row into a data-layer object. Filters come in as
 * properties of a dynamic datatable request. Free-text values are sent as command parameters,
 * while status, environment, sent, error and date filters become SQL fragments spliced into a
 * single FROM/WHERE text. That text is used twice, once to count matches into @QuantidadeTotal and
 * once for the row select, so both apply the same filters. Needs _userBO and _cn set on the
 * instance before the call.
 */
using System;
using System.Data;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    public partial class NFModelo5565_Inutilizacao
    {
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Inutilizacao> SelectDataToDatatablePrint(dynamic datatable)
        {
            // Without a user there is no EmpresaID to scope by, so this returns null instead of an
            // empty list, and callers must handle both.
            if (_userBO == null) return null;

            var lst = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Inutilizacao>();
            var SQL = new StringBuilder();
            string status = null;
            // parada and erro split unsent, errored rows by whether MotivoErro starts with the
            // stop message; a row whose MotivoErro is NULL falls under erro. parada is reused in
            // the SELECT to compute ParadaEnvio.
            string parada = "nf55.Enviada = 0 AND nf55.ComErro = 1 AND nf55.MotivoErro LIKE N'Envio de inutilização de numeração parado pelo usu%'";
            string erro = "nf55.Enviada = 0 AND nf55.ComErro = 1 AND (nf55.MotivoErro IS NULL OR nf55.MotivoErro NOT LIKE N'Envio de inutilização de numeração parado pelo usu%')";


            if (datatable.Status != null && !string.IsNullOrEmpty(datatable.Status))
            {
                // Each known keyword maps to a fixed fragment, and an unknown keyword becomes an
                // empty string, meaning no status filter. For example, "paradas" yields " AND "
                // followed by the parada condition.
                status = string.Join(",", SNExtensions.GetValue<string>(datatable.Status, ""));
                if (!string.IsNullOrEmpty(status))
                {
                    if (status == "enviadas")
                    {
                        status = " AND nf55.Enviada = 1";
                    }
                    else if (status == "naoenviadas")
                    {
                        status = " AND nf55.Enviada = 0 AND nf55.ComErro = 0";
                    }
                    else if (status == "comerro" || status == "comerronoenvio")
                    {
                        status = " AND " + erro;
                    }
                    else if (status == "paradas")
                    {
                        status = " AND " + parada;
                    }
                    else
                    {
                        status = "";
                    }
                }
            }

            string tipoambiente = null;
            if (datatable.TipoAmbiente != null && !string.IsNullOrEmpty(datatable.TipoAmbiente))
            {
                tipoambiente = string.Join(",", SNExtensions.GetValue<string>(datatable.TipoAmbiente, ""));
            }

            // Only digits, commas and whitespace may be spliced into the IN list; anything else
            // drops the filter. For example, "1, 2" gives " AND nf55.TipoAmbiente in (1, 2)",
            // while "1;2" gives null, which interpolates as nothing.
            tipoambiente = string.IsNullOrEmpty(tipoambiente) || !Regex.IsMatch(tipoambiente, @"^[0-9,\s]+$") ? null : " AND nf55.TipoAmbiente in (" + tipoambiente + ")";


            string enviada = null;
            if (datatable.Enviada != null && !string.IsNullOrEmpty(datatable.Enviada))
            {
                enviada = string.Join(",", SNExtensions.GetValue<string>(datatable.Enviada, ""));
            }

            // This uses the same digit-list check. It is ANDed with any Enviada condition from the
            // status keyword, so both must hold.
            enviada = string.IsNullOrEmpty(enviada) || !Regex.IsMatch(enviada, @"^[0-9,\s]+$") ? null : " AND nf55.Enviada in (" + enviada + ")";


            string comerro = null;
            if (datatable.ComErro != null && !string.IsNullOrEmpty(datatable.ComErro))
            {
                comerro = string.Join(",", SNExtensions.GetValue<string>(datatable.ComErro, ""));
            }

            comerro = string.IsNullOrEmpty(comerro) || !Regex.IsMatch(comerro, @"^[0-9,\s]+$") ? null : " AND nf55.ComErro in (" + comerro + ")";


            DateTime? dataIni = default;
            if (datatable.DataIni != null && !string.IsNullOrEmpty(datatable.DataIni))
            {
                // A null result from GetValue leaves dataIni null, and that lower bound is then
                // omitted.
                dataIni = SNExtensions.GetValue<DateTime?>(datatable.DataIni, null);
            }

            DateTime? dataFim = default;
            if (datatable.DataFim != null && !string.IsNullOrEmpty(datatable.DataFim))
            {
                dataFim = SNExtensions.GetValue<DateTime?>(datatable.DataFim, null);
            }

            // Dates are inlined as yyyy-MM-dd literals and compared with the date part of
            // DataCadastro, so both bounds include whole days. Setting both to the same day
            // returns that day's rows. An empty or NULL value turns off the number and series
            // filters. Modelo and Motivo are off only when NULL, and an empty string there still
            // matches any non-null value through LIKE '%%'.
            var sqlFrom = $@"       FROM NFModelo5565_Inutilizacao nf55 WITH (NOLOCK)
								INNER JOIN Users uc WITH (NOLOCK) on uc.UserID = nf55.CadastroID
                                WHERE nf55.EmpresaID = @EmpresaID
								{(dataIni != null ? " AND CAST(nf55.DataCadastro AS DATE) >= '" + dataIni.Value.ToString("yyyy-MM-dd") + "' " : "")}
								{(dataFim != null ? " AND CAST(nf55.DataCadastro AS DATE) <= '" + dataFim.Value.ToString("yyyy-MM-dd") + "' " : "")}
								{status}
								{tipoambiente}
								{enviada}
								{comerro}
                                AND (@NumeroInicial IS NULL OR @NumeroInicial = '' OR nf55.NumeroInicial >= @NumeroInicial )
								AND (@NumeroFinal IS NULL OR @NumeroFinal= '' OR nf55.NumeroFinal <= @NumeroFinal )
								AND (@Serie IS NULL OR @Serie = '' OR nf55.Serie = @Serie)
								AND (@Modelo IS NULL OR nf55.Modelo LIKE '%' + @Modelo + '%' )
								AND (@Motivo IS NULL OR nf55.Motivo LIKE '%' + @Motivo + '%' )
								AND (@Search = ''
                                    OR nf55.NumeroInicial LIKE '%' + @Search + '%'
                                    OR nf55.NumeroFinal LIKE '%' + @Search + '%'
                                    OR nf55.Serie LIKE '%' + @Search + '%'
									OR nf55.Modelo LIKE '%' + @Search + '%'
									OR nf55.Motivo LIKE '%' + @Search + '%'
									)
                    ";

            // The total is computed before the row select, so every returned row carries it.
            // Because both use the same sqlFrom, it equals the COUNT_BIG OVER() value in
            // Resultados.
            SQL.AppendLine($"DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
            SQL.AppendLine(sqlFrom + "); ");

            SQL.AppendLine($@"
				SELECT @QuantidadeTotal AS QuantidadeTotal, COUNT_BIG(1) OVER() AS Resultados,
                nf55.ID, nf55.GUID, nf55.CNPJ, nf55.UF, nf55.EmpresaID, nf55.TipoAmbiente, nf55.Modelo, nf55.Serie, nf55.NumeroInicial, nf55.NumeroFinal, nf55.Motivo,
				nf55.Enviada, nf55.DataEnviada, nf55.ComErro, CAST(CASE WHEN {parada} THEN 1 ELSE 0 END AS bit) AS ParadaEnvio, nf55.MotivoErro, nf55.DataErro, nf55.Protocolo, nf55.CadastroID, nf55.DataCadastro, uc.Nome as Cadastro
                ");

            // The row select reuses the exact filter text of the count, and ORDER BY is appended
            // after it.
            SQL.AppendLine(sqlFrom);

            if (datatable.Order != null)
            {
                string OrderColumn = datatable.OrderColumn;
                // Sorting by GUID is redirected to ID.
                if (OrderColumn == "GUID")
                {
                    OrderColumn = "ID";
                }

                // Only identifier-like names, optionally dotted, are spliced into ORDER BY. Any
                // other name falls back to ordinal 1, which is QuantidadeTotal and has the same
                // value on every row.
                if (!Regex.IsMatch(OrderColumn ?? "", @"^[A-Za-z_][A-Za-z0-9_.]*$"))
                {
                    OrderColumn = "1";
                }

                // Order is upper-cased, so "desc" is accepted, and any other value becomes ASC.
                string Order = ((string)datatable.Order).ToUpper();
                if (Order != "ASC" && Order != "DESC")
                {
                    Order = "ASC";
                }

                SQL.AppendLine($"ORDER BY {OrderColumn} {Order} ");
            }
            else
            {
                SQL.AppendLine("ORDER BY 1 ASC");
            }

            _cn.ComandoSQL.CommandText = SQL.ToString();

            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            // A missing or empty search becomes an empty string, which the WHERE clause treats as
            // no search.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", (datatable.Search != null) ? (!string.IsNullOrEmpty(datatable.Search) ? (datatable.Search.Trim() ?? "") : "") : "");
            // Missing filters default to an empty string, which the number and series conditions
            // treat as no filter.
            _cn.ComandoSQL.Parameters.AddWithValue("@NumeroInicial", (datatable.NumeroInicial != null) ? (datatable.NumeroInicial.Trim() ?? "") : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@NumeroFinal", (datatable.NumeroFinal != null) ? (datatable.NumeroFinal.Trim() ?? "") : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Serie", (datatable.Serie != null) ? (datatable.Serie.Trim() ?? "") : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Modelo", (datatable.Modelo != null) ? (datatable.Modelo.Trim() ?? "") : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Motivo", (datatable.Motivo != null) ? (datatable.Motivo.Trim() ?? "") : "");

            var error = new ErrorComando();
            // A failed command, a null table or zero rows all return the empty list, so an empty
            // result does not distinguish an error from no matches.
            var dt = _cn.ExecutaSelect(ref error);
            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    // Direct casts assume the column types are int, bool, Guid and DateTime, so a
                    // NULL in one of those columns throws. DBNull.ToString() is empty, which turns
                    // NULL DataEnviada and DataErro into null. ParadaEnvio uses Convert because it
                    // is the computed bit.
                    var dados = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Inutilizacao
                    {
                        ID = long.Parse(dr["ID"].ToString()),
                        GUID = (Guid)dr["GUID"],
                        CNPJ = dr["CNPJ"].ToString(),
                        UF = dr["UF"].ToString(),
                        EmpresaID = (int)dr["EmpresaID"],
                        TipoAmbiente = (int)dr["TipoAmbiente"],
                        Modelo = (int)dr["Modelo"],
                        Serie = (int)dr["Serie"],
                        NumeroInicial = (int)dr["NumeroInicial"],
                        NumeroFinal = (int)dr["NumeroFinal"],
                        Motivo = dr["Motivo"].ToString(),
                        Enviada = (bool)dr["Enviada"],
                        DataEnviada = ((dr["DataEnviada"].ToString() != "") ? (DateTime?)dr["DataEnviada"] : null),
                        ComErro = (bool)dr["ComErro"],
                        ParadaEnvio = Convert.ToBoolean(dr["ParadaEnvio"]),
                        MotivoErro = dr["MotivoErro"].ToString(),
                        DataErro = ((dr["DataErro"].ToString() != "") ? (DateTime?)dr["DataErro"] : null),
                        Protocolo = dr["Protocolo"].ToString(),
                        CadastroID = (int)dr["CadastroID"],
                        DataCadastro = (DateTime)dr["DataCadastro"],
                        Cadastro = dr["Cadastro"].ToString(),
                    };
                    lst.Add(dados);
                }
            }

            // On success the list has one entry per row in the query's order.
            return lst;
        }
    }
}

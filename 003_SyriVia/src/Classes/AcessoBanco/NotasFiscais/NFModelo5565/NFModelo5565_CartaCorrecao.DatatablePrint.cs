/*
 * Lists correction-letter records for the current user's company, filtered by status, creation
 * date, note number and several text fields. One SQL batch is built and run on the shared `_cn`
 * command. It first stores a total count in a variable, then selects the rows. Both parts use the
 * same FROM/WHERE text. The status keyword becomes an SQL fragment, while the text filters are
 * passed as parameters. Each returned row is mapped into a data object, and the list is returned.
 */
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using CartaCorrecaoDados = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_CartaCorrecao;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    public partial class NFModelo5565_CartaCorrecao
    {
        #region Métodos de Seleção de Dados

        /// <summary>
        /// Seleciona registros baseado nos filtros informados
        /// </summary>
        /// <param name="datatable">Objeto com os filtros</param>
        /// <returns>Lista de registros</returns>
        public List<CartaCorrecaoDados> SelectDataToDatatablePrint(dynamic datatable)
        {
            // Without a user the method returns null, whereas a failed or empty query returns an
            // empty list, so callers must handle both.
            if (_userBO == null) return null;

            List<CartaCorrecaoDados> ListaGeral = new List<CartaCorrecaoDados>();
            StringBuilder cmdSQL = new StringBuilder();

            String TipoCCe = null;
            // These two fragments split records with `Enviada = 0` and `Erro = 1` by whether
            // `DescricaoErro` starts with the stop message. A NULL description falls into the
            // error group. `stringEncerradas` is also reused in the SELECT to compute
            // `ParadaEnvio`.
            String stringEncerradas = "cc.Enviada = 0 AND cc.Erro = 1 AND cc.DescricaoErro LIKE N'Envio da carta de correção parado pelo usu%'";
            String stringComErroNoEnvio = "cc.Enviada = 0 AND cc.Erro = 1 AND (cc.DescricaoErro IS NULL OR cc.DescricaoErro NOT LIKE N'Envio da carta de correção parado pelo usu%')";

            if (datatable.Status != null && !string.IsNullOrEmpty(datatable.Status))
            {
                // The status value is read as a string and then matched against the fixed keywords
                // below.
                TipoCCe = string.Join(",", SNExtensions.GetValue<string>(datatable.Status, ""));
            }

            // Each known keyword is replaced by an SQL fragment starting with " AND ". "comerro"
            // and "comerronoenvio" give the same filter. Any other keyword becomes an empty
            // string, so no status filter is applied.
            if (!string.IsNullOrEmpty(TipoCCe))
            {
                if (TipoCCe == "enviadas") TipoCCe = " AND cc.Enviada = 1";
                else if (TipoCCe == "naoenviadas") TipoCCe = " AND cc.Enviada = 0 AND cc.Erro = 0";
                else if (TipoCCe == ("comerro") || TipoCCe == "comerronoenvio") TipoCCe = $" AND {stringComErroNoEnvio}";
                else if (TipoCCe == ("paradas")) TipoCCe = $" AND {stringEncerradas}";
                else TipoCCe = "";
            }

            //Extrair parametros de filtro
            DateTime? DataInicial = null;
            // Date and number limits stay null when their input is null or empty, and a null limit
            // adds no condition to the query. For example, with only `DataIni` = 2024-03-01, the
            // query gets just `CAST(cc.DataCadastro AS DATE) >= '2024-03-01'`.
            if (datatable.DataIni != null && !string.IsNullOrEmpty(datatable.DataIni)) DataInicial = SNExtensions.GetValue<DateTime?>(datatable.DataIni, null);
            DateTime? DataFinal = null;
            if (datatable.DataFim != null && !string.IsNullOrEmpty(datatable.DataFim)) DataFinal = SNExtensions.GetValue<DateTime?>(datatable.DataFim, null);
            int? NumeroNFInicial = null;
            if (datatable.NumeroNFInicial != null && !string.IsNullOrEmpty(datatable.NumeroNFInicial)) NumeroNFInicial = SNExtensions.GetValue<int?>(datatable.NumeroNFInicial, null);
            int? NumeroNFFinal = null;
            if (datatable.NumeroNFFinal != null && !string.IsNullOrEmpty(datatable.NumeroNFFinal)) NumeroNFFinal = SNExtensions.GetValue<int?>(datatable.NumeroNFFinal, null);

            // Montagem da query
            string queryCondicoes = $@"       FROM NFModelo5565_CartaCorrecao cc WITH (NOLOCK)
								INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = cc.CadastroID
                                WHERE cc.EmpresaID = @EmpresaID
                                {TipoCCe}
								{(DataInicial.HasValue ? $"AND CAST(cc.DataCadastro AS DATE) >= '{DataInicial.Value.ToString("yyyy-MM-dd")}'" : "")}
                                {(DataFinal.HasValue ? $"AND CAST(cc.DataCadastro AS DATE) <= '{DataFinal.Value.ToString("yyyy-MM-dd")}'" : "")}
								{(NumeroNFInicial.HasValue ? $"AND CAST(cc.Numero AS INT) >= '{NumeroNFInicial.Value.ToString()}'" : "")}
                                {(NumeroNFFinal.HasValue ? $"AND CAST(cc.Numero AS INT) <= '{NumeroNFFinal.Value.ToString()}'" : "")}
                                AND (@Serie IS NULL OR Serie LIKE '%' + @Serie + '%' )
								AND (@Chave IS NULL OR Chave LIKE '%' + @Chave + '%' )
                                AND (@TipoAmbiente IS NULL OR TipoAmbiente LIKE '%' + @TipoAmbiente + '%' )
                                AND (@Correcao IS NULL OR Correcao LIKE '%' + @Correcao + '%' )
                                AND (@SequenciaEvento IS NULL OR SequenciaEvento LIKE '%' + @SequenciaEvento + '%')
								AND (@Search = ''
									OR cc.Numero LIKE '%' + @Search + '%'
									OR cc.Chave LIKE '%' + @Search + '%'
									OR cc.Correcao LIKE '%' + @Search + '%'
								)
                                ";

            //Obter quantidade de resultados
            cmdSQL.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
            // The same condition text feeds the count subquery and the main SELECT, so
            // `QuantidadeTotal` is counted over exactly the filters the listed rows use.
            cmdSQL.AppendLine($"{queryCondicoes}); ");
            // `ParadaEnvio` is computed in SQL from the same stop-message condition used by the
            // "paradas" filter, so the flag and the filter agree.
            cmdSQL.AppendLine($@"
				SELECT @QuantidadeTotal AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados,
                cc.ID, cc.GUID, cc.NotaFiscalID, cc.EmpresaID, TipoAmbiente, Modelo, CNPJ, cc.UF, Serie, cc.Numero, Chave, DataEmissao, Correcao, SequenciaEvento, Enviada,
				DataEnviada, Erro, CAST(CASE WHEN {stringEncerradas} THEN 1 ELSE 0 END AS bit) AS ParadaEnvio, DescricaoErro, DataErro, Status, NumeroLote, NumeroProtocolo, StatusProtocolo, MotivoProtocolo, DataAprovacao, Aprovada,
				DataEnvio, Protocolo, cc.CadastroID, cc.DataCadastro, uc.Nome as Cadastro, cc.Nome
                ");
            cmdSQL.AppendLine(queryCondicoes);

            //Pegar qual a ordem que o grid está
            if (datatable.Order != null)
            {
                //Pegar a coluna que está na ordem
                String _orderColumn = datatable.OrderColumn;

                //Caso seja alguma coluna que não exista na tabela ou que pode gerar erro, vamos ordenar pela chave primária
                if (_orderColumn == "GUID") _orderColumn = "ID";
                // The column name is written straight into ORDER BY. It must start with a letter
                // or underscore and continue with letters, digits, underscores or dots. For
                // example, "cc.DataCadastro" passes, but "Nome DESC" falls back to ID.
                if (string.IsNullOrEmpty(_orderColumn) || !Regex.IsMatch(_orderColumn, @"^[A-Za-z_][A-Za-z0-9_\.]*$")) _orderColumn = "ID";

                // Direction is upper-cased, so "desc" becomes DESC, and any other value becomes
                // ASC.
                String _order = datatable.Order.ToUpper();
                if (_order != "ASC" && _order != "DESC") _order = "ASC";

                // Montagem da query
                cmdSQL.AppendLine($"ORDER BY {_orderColumn} {_order} ");
            }
            else
            {
                // Ordinal 1 refers to the first selected column, `QuantidadeTotal`. It is the same
                // for every row, so the row order here is left to the server.
                cmdSQL.AppendLine("ORDER BY 1 ASC ");
            }

            //Carrega o Comando SQL
            _cn.ComandoSQL.CommandText = cmdSQL.ToString();
            // All parameters are added to the shared `_cn.ComandoSQL` after its text is set.
            // `@EmpresaID` limits results to the logged-in user's company.
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            // Search is trimmed, and a missing or empty search becomes "", which makes the
            // `@Search = ''` branch true and disables the free-text filter.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.Search != null ? (!string.IsNullOrEmpty(datatable.Search) ? datatable.Search.Trim() ?? "" : "") : "");
            // A missing field is sent as "", which turns its condition into `LIKE '%%'` and
            // matches every non-null value in that column. A value such as "3520" for Chave
            // becomes `LIKE '%3520%'`.
            _cn.ComandoSQL.Parameters.AddWithValue("@Serie", datatable.Serie != null ? datatable.Serie ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Chave", datatable.Chave != null ? datatable.Chave ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@TipoAmbiente", datatable.TipoAmbiente != null ? datatable.TipoAmbiente ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Correcao", datatable.Correcao != null ? datatable.Correcao ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@SequenciaEvento", datatable.SequenciaEvento != null ? datatable.SequenciaEvento ?? "" : "");

            ErrorComando error = new ErrorComando();
            // `ExecutaSelect` reports failure through the `error` object passed by reference
            // rather than through its return value.
            DataTable dataTable = _cn.ExecutaSelect(ref error);

            // On a failed query or no rows the loop is skipped, and an empty list is returned.
            if (error.Success && dataTable != null && dataTable.Rows.Count > 0)
            {
                foreach (DataRow oRowItem in dataTable.Rows)
                {
                    CartaCorrecaoDados item = new CartaCorrecaoDados();

                    // `ID` is parsed from its text form. The direct casts that follow assume those
                    // columns are never NULL, since casting `DBNull` throws.
                    item.ID = long.Parse(oRowItem["ID"].ToString());
                    item.GUID = (Guid?)oRowItem["GUID"];
                    // Nullable columns are detected by `ToString()` returning "", which is what
                    // `DBNull` gives. Only then is the value cast, so a NULL `NotaFiscalID`
                    // becomes null.
                    item.NotaFiscalID = oRowItem["NotaFiscalID"].ToString() != "" ? (long?)oRowItem["NotaFiscalID"] : null;
                    item.EmpresaID = (int)oRowItem["EmpresaID"];
                    item.TipoAmbiente = (int)oRowItem["TipoAmbiente"];
                    item.Modelo = (int)oRowItem["Modelo"];
                    item.CNPJ = oRowItem["CNPJ"].ToString();
                    item.UF = oRowItem["UF"].ToString();
                    item.Serie = (int)oRowItem["Serie"];
                    item.Numero = (int)oRowItem["Numero"];
                    item.Chave = oRowItem["Chave"].ToString();
                    item.DataEmissao = (DateTime)oRowItem["DataEmissao"];
                    item.Correcao = oRowItem["Correcao"].ToString();
                    item.SequenciaEvento = (int)oRowItem["SequenciaEvento"];
                    item.Enviada = (bool)oRowItem["Enviada"];
                    item.DataEnviada = oRowItem["DataEnviada"].ToString() != "" ? (DateTime?)oRowItem["DataEnviada"] : null;
                    item.Erro = (bool)oRowItem["Erro"];
                    // `ParadaEnvio` arrives as the bit produced by the CAST in the SELECT and is
                    // converted with `Convert.ToBoolean`.
                    item.ParadaEnvio = Convert.ToBoolean(oRowItem["ParadaEnvio"]);
                    item.DescricaoErro = oRowItem["DescricaoErro"].ToString();
                    item.DataErro = oRowItem["DataErro"].ToString() != "" ? (DateTime?)oRowItem["DataErro"] : null;
                    item.Status = oRowItem["Status"].ToString() != "" ? (int?)oRowItem["Status"] : null;
                    item.NumeroLote = oRowItem["NumeroLote"].ToString();
                    item.NumeroProtocolo = oRowItem["NumeroProtocolo"].ToString();
                    item.StatusProtocolo = oRowItem["StatusProtocolo"].ToString() != "" ? (int?)oRowItem["StatusProtocolo"] : null;
                    item.MotivoProtocolo = oRowItem["MotivoProtocolo"].ToString();
                    item.DataAprovacao = oRowItem["DataAprovacao"].ToString() != "" ? (DateTime?)oRowItem["DataAprovacao"] : null;
                    // `Aprovada` is kept as its text form rather than cast to a specific type.
                    item.Aprovada = oRowItem["Aprovada"].ToString();
                    item.DataEnvio = oRowItem["DataEnvio"].ToString() != "" ? (DateTime?)oRowItem["DataEnvio"] : null;
                    item.Protocolo = oRowItem["Protocolo"].ToString();
                    item.CadastroID = (int)oRowItem["CadastroID"];
                    item.DataCadastro = (DateTime)oRowItem["DataCadastro"];
                    // `Cadastro` holds the name of the user who created the record, taken from the
                    // joined Users table.
                    item.Cadastro = oRowItem["Cadastro"].ToString();
                    item.Nome = oRowItem["Nome"].ToString();

                    ListaGeral.Add(item);
                }
            }

            // The list holds one item per returned row, in the order set by the ORDER BY clause.
            return ListaGeral;
        }

        #endregion
    }
}

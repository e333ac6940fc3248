/*
 * Reads and writes rows of the NFModelo62_DICI table, and builds monthly DICI aggregation rows
 * from NFModelo62 invoice items. Every query goes through one Connection whose ComandoSQL is
 * shared by all methods, so calls on one instance must not overlap, and each call sets its own
 * CommandText. Update, UpdateCancelar, UpdateAprovar and Delete first load the current row with
 * SelectByGUID, run their statement and then write a Logs entry when rows were affected. Insert
 * instead reads its new row back with SelectByID to get the generated GUID before it logs. The two
 * list methods build a shared FROM/WHERE block from datatable filters and map each DataRow onto
 * the data class.
 */
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using SyriVia.BusinessObject;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{
    /// <summary>
    /// Instances hold a user context and a connection, and a single instance serves both the grid
    /// screens and the DICI aggregation query.
    /// </summary>
    public class NFModelo62_DICI
    {
        /// <summary>
        /// Every method reuses this command and overwrites its CommandText on each call.
        /// UpdateCaminhoArquivo, SelectByCountDICI, SelectByDICIPeriodoEmissao and the SetNUll
        /// update call Parameters.Clear first and so start from an empty list. The other methods
        /// add their parameters to whatever the command already holds.
        /// </summary>
        Connection _cn;
        /// <summary>
        /// Supplies the tenant (EmpresaID), the author (UserID) and the IP for inserts and logs.
        /// When it is null, the write methods return an ErrorComando with LinhasAfetadas -1 and the
        /// list and single-row selects return null. SelectByCountDICI, SelectByDICIPeriodoEmissao
        /// and the SetNUll update run without it.
        /// </summary>
        UsuarioBO _userBO;

        /// <summary>
        /// Holds the DICIID of the last Insert on this instance. Insert resets it to 0 first, so it
        /// stays 0 when the insert fails or yields no positive id.
        /// </summary>
        private int _diciID;

        public int _DICIID
        {
            get { return _diciID; }
            set { _diciID = value; }
        }

        /// <summary>
        /// Prefix of every log message built below; getLogUpdate lowercases it inside each change
        /// line.
        /// </summary>
        string strItem = "DICI";

        /// <summary>
        /// Converts a DataRow cell without throwing. A boxed Guid is returned as it is, any other
        /// value is parsed from its text, and null, DBNull or unparseable text give null.
        /// </summary>
        private static Guid? GetGuidValue(object? value)
        {
            if (value == null || value == DBNull.Value)
                return null;

            if (value is Guid guid)
                return guid;

            if (Guid.TryParse(value.ToString(), out var parsed))
                return parsed;

            return null;
        }

        /// <summary>
        /// Keeps only the comma-separated pieces that parse as int after trimming and joins them
        /// again with commas. For example " 0, 1,x" gives "0,1" and "x" gives "". The result is
        /// spliced into an SQL IN list, so only integer text reaches the query. Null or empty input
        /// returns "".
        /// </summary>
        private static string GetListaInteiros(string valor)
        {
            if (string.IsNullOrEmpty(valor))
                return "";

            return string.Join(",", valor.Split(',').Select(x => x.Trim()).Where(x => int.TryParse(x, out _)));
        }

        /// <summary>
        /// Allows only letters, digits, '_' and '.', as in "d.Descricao". Anything else falls back
        /// to d.DICIID.
        /// </summary>
        private static string GetColunaOrdenacao(string coluna)
        {
            // Null or empty input also falls back, so a column with no data name still yields a
            // valid ORDER BY.
            if (string.IsNullOrEmpty(coluna) || !coluna.All(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '.'))
                return "d.DICIID";

            return coluna;
        }

        /// <summary>
        /// Each instance creates its own Connection. userBO may be left null, which limits the
        /// instance to the calls that don't check it.
        /// </summary>
        public NFModelo62_DICI(UsuarioBO? userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        #region "DELETE"

        /// <summary>
        /// Deletes the row with this GUID and logs the deletion. The result has LinhasAfetadas 0
        /// when the row isn't found and -1 when no user context is set, so callers can tell the two
        /// cases apart.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                // The row is loaded before deleting so the log can name it and record its DICIID.
                // An unknown GUID makes classe null and returns an error result here.
                var classe = SelectByGUID(GUID);
                if (classe == null)
                    return new ErrorComando() { LinhasAfetadas = 0, Success = false, Mensagem = "Erro ao processar a ação Delete. Registro não encontrado." };

                var strLog = getLogDelete(classe.Descricao);

                var SQLDelete = $"DELETE FROM NFModelo62_DICI WHERE @GUID = GUID";

                _cn.ComandoSQL.CommandText = SQLDelete;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                // The log below is written only when LinhasAfetadas is positive, so a delete that
                // matched nothing leaves no log entry.
                var Error = _cn.ExecutaComando(false);

                if (Error.LinhasAfetadas > 0)
                {
                    // Exceptions from logging are swallowed. The delete has already run, and the
                    // returned Error reflects only the delete.
                    try
                    {
                        Logs BOLog = new Logs();
                        Classes.AcessoDados.Logs classeLog = new Classes.AcessoDados.Logs();
                        classeLog.EmpresaID = _userBO.EmpresaID.Value;
                        classeLog.CadastroID = _userBO.UserID.Value;
                        classeLog.IDTabela = classe.DICIID;
                        classeLog.Tabela = "NFModelo62_DICI";
                        classeLog.Tela = "Notas Fiscais / Arquivo DICI";
                        classeLog.Log = strLog;
                        classeLog.IP = _userBO.IP;
                        BOLog.Insert(classeLog);
                    }
                    catch { }
                }

                return Error;
            }
            else
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
        }

        #endregion

        #region "INSERT"

        /// <summary>
        /// Inserts a row for the current user's EmpresaID and, on success, fills classe.DICIID and
        /// classe.GUID from the database. Descricao is stored from Descricao_Completa, while the
        /// log message uses Descricao. Success is forced to false if the new row can't be read back
        /// for its GUID, even though the row was inserted.
        /// </summary>
        public ErrorComando Insert(ref AcessoDados.NotasFiscais.NFModelo62.NFModelo62_DICI classe)
        {
            if (_userBO != null)
            {
                var strLog = getLogInsert(classe.Descricao);

                // Utils.Get_InsertSQL_DBCCCHECKIDENT builds the final command text around this
                // statement. The new id comes back through the out parameter of ExecutaComando
                // below.
                string SQLInsert = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFModelo62_DICI", "DICIID",
					$@"
					INSERT INTO NFModelo62_DICI 
					(EmpresaID, Descricao, Ano, Mes, NomeArquivo, CaminhoArquivo, Arquivo, CadastroID)
					VALUES 
					(@EmpresaID, @Descricao, @Ano, @Mes, @NomeArquivo, @CaminhoArquivo, @Arquivo, @CadastroID)");

				_cn.ComandoSQL.CommandText = SQLInsert;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao_Completa));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", classe.Ano));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", classe.Mes));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeArquivo", classe.NomeArquivo));
                // A SqlParameter whose Value is null counts as not supplied on SQL Server, so a
                // null path is sent as DBNull.Value and stored as NULL. Update uses the same
                // pattern.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CaminhoArquivo", classe.CaminhoArquivo ?? (object)DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Arquivo", classe.Arquivo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));

                _diciID = 0;

                int newID;
                var Error = _cn.ExecutaComando(false, out newID);

                // Both checks are needed: only a successful command that also reports a positive
                // id copies that id into _diciID and classe.
                if (Error.Success && newID > 0)
                {
                    _diciID = newID;
                    classe.DICIID = newID;

                    // This code sends no GUID, so the GUID is read back by the new DICIID.
                    var inserted = SelectByID(newID);
                    if (inserted?.GUID != null)
                        classe.GUID = inserted.GUID;
                    else
                    {
                        Error.Success = false;
                        Error.Mensagem = "DICI inserido, mas nao foi possivel recuperar o GUID gerado.";
                        return Error;
                    }

                    // As in Delete, a failing log insert doesn't change the returned result.
                    try
                    {
                        Logs BOLog = new Logs();
                        Classes.AcessoDados.Logs classeLog = new Classes.AcessoDados.Logs();
                        classeLog.EmpresaID = _userBO.EmpresaID.Value;
                        classeLog.CadastroID = _userBO.UserID.Value;
                        classeLog.IDTabela = classe.DICIID;
                        classeLog.Tabela = "NFModelo62_DICI";
                        classeLog.Tela = "Notas Fiscais / Arquivo DICI";
                        classeLog.Log = strLog;
                        classeLog.IP = _userBO.IP;
                        BOLog.Insert(classeLog);
                    }
                    catch { }
                }

                // When the command failed or gave no positive id, the result is returned as it is
                // and classe keeps its previous DICIID and GUID.
                return Error;
            }
            else
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
        }

        #endregion

        #region "UPDATE"

        /// <summary>
        /// Rewrites Descricao, Ano, Mes, NomeArquivo, CaminhoArquivo and Arquivo of the row
        /// matching classe.GUID. EmpresaID, CadastroID and the cancel and approve columns are left
        /// untouched. classe.GUID must be set, because .Value throws InvalidOperationException on
        /// null.
        /// </summary>
        public ErrorComando Update(AcessoDados.NotasFiscais.NFModelo62.NFModelo62_DICI classe)
        {
            if (_userBO != null)
            {
                var classeA = SelectByGUID(classe.GUID.Value);
                if (classeA == null)
                    return new ErrorComando() { LinhasAfetadas = 0, Success = false, Mensagem = "Erro ao processar a ação Update. Registro não encontrado." };

                // Built before the UPDATE, while classeA still holds the values stored in the
                // database, so each change line shows the old value next to the new one.
                string strLog = getLogUpdate(classeA, classe);

                string SQLUpdate = $@"
						UPDATE NFModelo62_DICI SET 
						Descricao = @Descricao, 
						Ano = @Ano, 
						Mes = @Mes, 
						NomeArquivo = @NomeArquivo, 
						CaminhoArquivo = @CaminhoArquivo,
						Arquivo = @Arquivo
						WHERE GUID = @GUID";

				_cn.ComandoSQL.CommandText = SQLUpdate;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                // Unlike Insert, Descricao is written from classe.Descricao and not from
                // Descricao_Completa.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", classe.Ano));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", classe.Mes));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeArquivo", classe.NomeArquivo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CaminhoArquivo", classe.CaminhoArquivo ?? (object)DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Arquivo", classe.Arquivo));

                var Error = _cn.ExecutaComando(false);

                // A matched row is logged even when getLogUpdate returned "" because no field
                // changed.
                if (Error.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs BOLog = new Logs();
                        Classes.AcessoDados.Logs classeLog = new Classes.AcessoDados.Logs();
                        classeLog.EmpresaID = _userBO.EmpresaID.Value;
                        classeLog.CadastroID = _userBO.UserID.Value;
                        classeLog.IDTabela = classeA.DICIID;
                        classeLog.Tabela = "NFModelo62_DICI";
                        classeLog.Tela = "Notas Fiscais / Arquivo DICI";
                        classeLog.Log = strLog;
                        classeLog.IP = _userBO.IP;
                        BOLog.Insert(classeLog);
                    }
                    catch { }
                }

                return Error;
            }
            else
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Marks the row cancelled: Cancelado becomes 1, CanceladoID takes the given id and
        /// DataCancelado takes the server's GETDATE(). Calling it again on a cancelled row
        /// overwrites CanceladoID and DataCancelado.
        /// </summary>
        public ErrorComando UpdateCancelar(Guid GUID, int CanceladoID)
        {
            if (_userBO != null)
            {
                var classeA = SelectByGUID(GUID);
                if (classeA == null)
                    return new ErrorComando() { LinhasAfetadas = 0, Success = false, Mensagem = "Erro ao processar a ação UpdateCancelar. Registro não encontrado." };

                // The label depends on the row's state before the update: a row not yet cancelled
                // logs 'CANCELADO' and a row already cancelled logs 'ATIVO'.
                string strLog = getLogUpdateCancelar(classeA.Descricao, !classeA.Cancelado);

                string SQLUpdate = $@"
				UPDATE NFModelo62_DICI SET 
				CanceladoID = @CanceladoID, Cancelado = 1 , DataCancelado = GETDATE()
				WHERE GUID = @GUID";

				_cn.ComandoSQL.CommandText = SQLUpdate;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CanceladoID", CanceladoID));

                var Error = _cn.ExecutaComando(false);

                if (Error.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs BOLog = new Logs();
                        Classes.AcessoDados.Logs classeLog = new Classes.AcessoDados.Logs();
                        classeLog.EmpresaID = _userBO.EmpresaID.Value;
                        classeLog.CadastroID = _userBO.UserID.Value;
                        classeLog.IDTabela = classeA.DICIID;
                        classeLog.Tabela = "NFModelo62_DICI";
                        classeLog.Tela = "Notas Fiscais / Arquivo DICI";
                        classeLog.Log = strLog;
                        classeLog.IP = _userBO.IP;
                        BOLog.Insert(classeLog);
                    }
                    catch { }
                }

                return Error;
            }
            else
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação UpdateCancelar. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Marks the row approved the same way: Aprovada becomes 1, AprovadaID takes the argument
        /// and DataAprovada takes GETDATE(). Repeat calls overwrite the id and the date.
        /// </summary>
        public ErrorComando UpdateAprovar(Guid GUID, int AprovadaID)
        {
            if (_userBO != null)
            {
                var classeA = SelectByGUID(GUID);
                if (classeA == null)
                    return new ErrorComando() { LinhasAfetadas = 0, Success = false, Mensagem = "Erro ao processar a ação UpdateAprovar. Registro não encontrado." };

                string strLog = getLogUpdateAprovar(classeA.Descricao, !classeA.Cancelado);

                string SQLUpdate = $@"
				UPDATE NFModelo62_DICI SET 
				AprovadaID = @AprovadaID, Aprovada = 1 , DataAprovada = GETDATE()
				WHERE GUID = @GUID
				";

				_cn.ComandoSQL.CommandText = SQLUpdate;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AprovadaID", AprovadaID));

                var Error = _cn.ExecutaComando(false);

                if (Error.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs BOLog = new Logs();
                        Classes.AcessoDados.Logs classeLog = new Classes.AcessoDados.Logs();
                        classeLog.EmpresaID = _userBO.EmpresaID.Value;
                        classeLog.CadastroID = _userBO.UserID.Value;
                        classeLog.IDTabela = classeA.DICIID;
                        classeLog.Tabela = "NFModelo62_DICI";
                        classeLog.Tela = "Notas Fiscais / Arquivo DICI";
                        classeLog.Log = strLog;
                        classeLog.IP = _userBO.IP;
                        BOLog.Insert(classeLog);
                    }
                    catch { }
                }

                return Error;
            }
            else
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação UpdateAprovar. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Sets only CaminhoArquivo for the given GUID, with no existence check and no log entry. A
        /// null path is stored as NULL. Callers must read the returned result to learn whether a
        /// row matched.
        /// </summary>
        public ErrorComando UpdateCaminhoArquivo(Guid GUID, string caminhoArquivo)
        {
            if (_userBO == null)
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação UpdateCaminhoArquivo. UsuarioBO é NULL." };

            string SQLUpdate = $@"
                UPDATE NFModelo62_DICI
                   SET CaminhoArquivo = @CaminhoArquivo
                 WHERE GUID = @GUID";

            _cn.ComandoSQL.CommandText = SQLUpdate;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CaminhoArquivo", caminhoArquivo ?? (object)DBNull.Value));

            return _cn.ExecutaComando(false);
        }

        #endregion

        #region "SELECTS"

        /// <summary>
        /// Serves one page of a server-side datatable for the current EmpresaID. Filters come from
        /// the search values of the Cancelado, DataCadastro, Mes, Ano and Descricao columns plus
        /// the global search, and start and length select the page. When rows are found,
        /// recordsTotal and recordsFiltered are written back into datatable; an empty page leaves
        /// both as they were.
        /// </summary>
        public List<AcessoDados.NotasFiscais.NFModelo62.NFModelo62_DICI> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO == null) return null;

            var ret = new List<AcessoDados.NotasFiscais.NFModelo62.NFModelo62_DICI>();

            StringBuilder SQL = new StringBuilder();

            string strCancelado = "";
            // Each Find is repeated, so a missing column or search object just leaves the filter
            // off. Cancelado values pass through GetListaInteiros: "0,1" becomes " AND d.Cancelado
            // IN (0,1)", and a value with no integers adds no condition.
            if (datatable.columns.Find(x => x.data == "Cancelado") != null)
                if (datatable.columns.Find(x => x.data == "Cancelado").search != null)
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Cancelado").search.value))
                        strCancelado = string.Join(",",
                            SNExtensions.GetValue<string>(datatable.columns.Find(x => x.data == "Cancelado").search.value, ""));
            strCancelado = GetListaInteiros(strCancelado);
            strCancelado = string.IsNullOrEmpty(strCancelado) ? "" : " AND d.Cancelado IN (" + strCancelado + ")";

            DateTime? DataIni = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.value))
                        DataIni = SNExtensions.GetValue<DateTime?>(datatable.columns.Find(x => x.data == "DataCadastro").search.value, null);

            // The end date travels in the search.regex of the DataCadastro column. The text
            // "false", in any case, means no end date.
            DateTime? DataFim = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.regex))
                        if (datatable.columns.Find(x => x.data == "DataCadastro").search.regex.ToLower() != "false")
                            DataFim = SNExtensions.GetValue<DateTime?>(datatable.columns.Find(x => x.data == "DataCadastro").search.regex, null);

            int? Mes = null;
            if (datatable.columns.Find(x => x.data == "Mes") != null)
                if (datatable.columns.Find(x => x.data == "Mes").search != null)
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Mes").search.value))
                        Mes = SNExtensions.GetValue<int?>(datatable.columns.Find(x => x.data == "Mes").search.value, null);

            int? Ano = null;
            if (datatable.columns.Find(x => x.data == "Ano") != null)
                if (datatable.columns.Find(x => x.data == "Ano").search != null)
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ano").search.value))
                        Ano = SNExtensions.GetValue<int?>(datatable.columns.Find(x => x.data == "Ano").search.value, null);

            // Both the count and the page query use this block, so the total and the page rows
            // share the same filters. Dates are spliced as yyyy-MM-dd and compared with the date
            // part of DataCadastro, so both bounds include whole days. With DataIni equal to
            // DataFim, only that day's rows match. An empty @Search disables the free-text test.
            // An empty @Descricao makes LIKE '%%', which matches every non-null Descricao.
            string SQLBase = $@"
			       FROM NFModelo62_DICI d WITH (NOLOCK)
								INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = d.CadastroID
                                WHERE d.EmpresaID = @EmpresaID 
                                {(DataIni.HasValue ? "AND CAST(d.DataCadastro AS DATE) >= '" + DataIni.Value.ToString("yyyy-MM-dd") + "'" : "")}
                                {(DataFim.HasValue ? "AND CAST(d.DataCadastro AS DATE) <= '" + DataFim.Value.ToString("yyyy-MM-dd") + "'" : "")}
								{(Mes.HasValue ? "AND CAST(d.Mes AS INT) = '" + Mes.Value.ToString() + "'" : "")}
								{(Ano.HasValue ? "AND CAST(d.Ano AS INT) = '" + Ano.Value.ToString() + "'" : "")}
								{strCancelado}
                                AND (@Descricao IS NULL OR d.Descricao LIKE '%' + @Descricao + '%' )
								AND (@Search = '' 
                                    OR d.Descricao LIKE '%' + @Search + '%'
									OR d.Mes LIKE '%' + @Search + '%'
									OR d.Ano LIKE '%' + @Search + '%'
									)
                                ";

            // A caller total of 0 is treated as not yet known, so the batch first counts the
            // filtered rows into @QuantidadeTotal. Any other value is echoed back as a literal and
            // the count is skipped.
            if (datatable.recordsTotal == 0)
            {
                SQL.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                SQL.AppendLine(SQLBase + "); ");
            }

            // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so every page row carries the
            // count of all rows matching the filters.
            SQL.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                d.DICIID,
				d.GUID,
				d.Descricao,
				d.Mes,
				d.Ano,
				d.NomeArquivo,
				d.CaminhoArquivo,
				d.Cancelado,
				d.DataCadastro,
				uc.Nome AS Cadastro 
            ");

            SQL.AppendLine(SQLBase);

            // Only the first sort entry is used. Its column index selects the column definition
            // whose data name becomes the sort expression, and GUID is mapped to d.DICIID.
            if (datatable.order.Count > 0)
            {
                var linhaOrdenacao = datatable.order[0];
                var colunaOrdenacao = datatable.columns[linhaOrdenacao.column];
                var colunaSql = colunaOrdenacao.data;
                if (colunaOrdenacao.data == "GUID")
                    colunaSql = "d.DICIID";
                // Any direction other than DESC, including null, becomes ASC, so only these two
                // fixed words reach the SQL.
                var direcao = linhaOrdenacao.dir?.ToUpper() == "DESC" ? "DESC" : "ASC";
                // The column name is spliced into the SQL text. GetColunaOrdenacao turns anything
                // other than letters, digits, '_' and '.' into "d.DICIID", which sorts by
                // insertion order.
                SQL.AppendLine($"ORDER BY {GetColunaOrdenacao(colunaSql)} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                // Without any sort entry, the highest DICIID comes first.
                SQL.AppendLine("ORDER BY d.DICIID DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            _cn.ComandoSQL.CommandText = SQL.ToString();

            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            // A null or blank global search becomes '', which the WHERE block treats as no search.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search != null ? (!string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : "") : "");
            // Requires a column named Descricao with a non-null search object, or this line throws
            // NullReferenceException. A null value is sent as ''.
            _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", datatable.columns.Find(x => x.data == "Descricao").search.value != null ? datatable.columns.Find(x => x.data == "Descricao").search.value.Trim() : "");

            ErrorComando error = new ErrorComando();

            var dataTable = _cn.ExecutaSelect(ref error);

            if (error.Success && dataTable != null && dataTable.Rows.Count > 0)
            {
                foreach (System.Data.DataRow row in dataTable.Rows)
                {
                    // DBNull.ToString() returns "", so the != "" checks turn NULL Ano and Mes into
                    // null. Non-null values are unboxed directly, which requires int columns.
                    ret.Add(new AcessoDados.NotasFiscais.NFModelo62.NFModelo62_DICI()
                    {
                        DICIID = Int32.Parse(row["DICIID"].ToString()),
                        GUID = GetGuidValue(row["GUID"]),
                        Descricao = row["Descricao"].ToString(),
                        Ano = row["Ano"].ToString() != "" ? (int?)row["Ano"] : null,
                        Mes = row["Mes"].ToString() != "" ? (int?)row["Mes"] : null,
                        NomeArquivo = row["NomeArquivo"].ToString(),
                        CaminhoArquivo = row["CaminhoArquivo"].ToString(),
                        Cancelado = (bool)row["Cancelado"],
                        DataCadastro = (DateTime)row["DataCadastro"],
                        Cadastro = row["Cadastro"].ToString(),
                    });
                }

                // Both counts are read from the first row, since every row carries the same two
                // values.
                datatable.recordsTotal = SNExtensions.GetValue<long>(dataTable.Rows[0]["QuantidadeTotal"], 0L);
                datatable.recordsFiltered = SNExtensions.GetValue<long>(dataTable.Rows[0]["Resultados"], 0L);
            }

            return ret;
        }

        /// <summary>
        /// Print variant of the list. It reads Cancelado, DataIni, DataFim, Mes, Ano, Search,
        /// Descricao, Order and OrderColumn from a dynamic object as strings. It applies the same
        /// filters with no paging and returns every matching row with all columns, including
        /// Arquivo and the cancel and approve fields. Returns an empty list when nothing matches.
        /// </summary>
        public List<AcessoDados.NotasFiscais.NFModelo62.NFModelo62_DICI> SelectDataToDatatablePrint(dynamic datatable)
        {
            if (_userBO == null) return null;

            var ret = new List<AcessoDados.NotasFiscais.NFModelo62.NFModelo62_DICI>();

            StringBuilder SQL = new StringBuilder();

            string strCancelado = "";
            // The members are bound at runtime, so a non-string value fails at
            // string.IsNullOrEmpty instead of being skipped.
            if (datatable.Cancelado != null)
                if (!string.IsNullOrEmpty(datatable.Cancelado))
                    strCancelado = string.Join(",",
                        SNExtensions.GetValue<string>(datatable.Cancelado, ""));
            strCancelado = GetListaInteiros(strCancelado);
            strCancelado = string.IsNullOrEmpty(strCancelado) ? "" : " AND d.Cancelado in (" + strCancelado + ")";

            DateTime? DataIni = null;
            if (datatable.DataIni != null)
                if (!string.IsNullOrEmpty(datatable.DataIni))
                    DataIni = SNExtensions.GetValue<DateTime?>(datatable.DataIni, null);

            DateTime? DataFim = null;
            if (datatable.DataFim != null)
                if (!string.IsNullOrEmpty(datatable.DataFim))
                    DataFim = SNExtensions.GetValue<DateTime?>(datatable.DataFim, null);

            int? Mes = null;
            if (datatable.Mes != null)
                if (!string.IsNullOrEmpty(datatable.Mes))
                    Mes = SNExtensions.GetValue<int?>(datatable.Mes, null);

            int? Ano = null;
            if (datatable.Ano != null)
                if (!string.IsNullOrEmpty(datatable.Ano))
                    Ano = SNExtensions.GetValue<int?>(datatable.Ano, null);

            string SQLBase = $@"
			       FROM NFModelo62_DICI d WITH (NOLOCK)
								INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = d.CadastroID
                                WHERE d.EmpresaID = @EmpresaID 
								{(!DataIni.HasValue ? "" : "AND CAST(d.DataCadastro AS DATE) >= '" + DataIni.Value.ToString("yyyy-MM-dd") + "'")}
                                {(!DataFim.HasValue ? "" : "AND CAST(d.DataCadastro AS DATE) <= '" + DataFim.Value.ToString("yyyy-MM-dd") + "'")}
								{(!Mes.HasValue ? "" : "AND CAST(d.Mes AS INT) = '" + Mes.Value.ToString() + "'")}
								{(!Ano.HasValue ? "" : "AND CAST(d.Ano AS INT) = '" + Ano.Value.ToString() + "'")}
								{strCancelado}
                                AND (@Descricao IS NULL OR d.Descricao LIKE '%' + @Descricao + '%' )
								AND (@Search = '' 
                                    OR d.Descricao LIKE '%' + @Search + '%'
									OR d.Mes LIKE '%' + @Search + '%'
									OR d.Ano LIKE '%' + @Search + '%'
								)
                                ";

            // The count always runs here, since this method gets no total from the caller.
            // QuantidadeTotal and Resultados are selected but not read back.
            SQL.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
            SQL.AppendLine(SQLBase + "); ");

            SQL.AppendLine($@"
				SELECT @QuantidadeTotal AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                d.DICIID, d.GUID, d.EmpresaID, d.Descricao, d.Ano, d.Mes, d.NomeArquivo, d.CaminhoArquivo, d.Arquivo, d.CadastroID, d.DataCadastro, d.Cancelado, d.CanceladoID,
				d.DataCancelado, d.Aprovada, d.AprovadaID, d.DataAprovada, uc.Nome as Cadastro
                ");

            SQL.AppendLine(SQLBase);

            // Ordering applies only when Order is non-null. Without it, rows are sorted by
            // DICIID ascending.
            if (datatable.Order != null)
            {
                // Order carries the direction text and OrderColumn the column name. Anything but
                // DESC sorts ascending.
                var linhaOrdenacao = datatable.Order;
                string colunaOrdenacao = datatable.OrderColumn;
                var colunaSql = colunaOrdenacao;
                if (colunaOrdenacao == "GUID")
                    colunaSql = "d.DICIID";
                string direcao = ((string)linhaOrdenacao)?.ToUpper() == "DESC" ? "DESC" : "ASC";
                SQL.AppendLine($"ORDER BY {GetColunaOrdenacao(colunaSql)} {direcao} ");
            }
            else
            {
                SQL.AppendLine("ORDER BY d.DICIID ASC ");
            }

            _cn.ComandoSQL.CommandText = SQL.ToString();

            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.Search != null ? (!string.IsNullOrEmpty(datatable.Search) ? datatable.Search.Trim() : "") : "");
            // Unlike the paged list, Descricao is trimmed with no blank check, and null becomes
            // ''.
            _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", datatable.Descricao != null ? datatable.Descricao.Trim() : "");

            ErrorComando error = new ErrorComando();

            var dataTable = _cn.ExecutaSelect(ref error);

            if (error.Success && dataTable != null && dataTable.Rows.Count > 0)
            {
                foreach (System.Data.DataRow row in dataTable.Rows)
                {
                    ret.Add(new AcessoDados.NotasFiscais.NFModelo62.NFModelo62_DICI()
                    {
                        DICIID = Int32.Parse(row["DICIID"].ToString()),
                        GUID = GetGuidValue(row["GUID"]),
                        EmpresaID = (int)row["EmpresaID"],
                        Descricao = row["Descricao"].ToString(),
                        Ano = row["Ano"].ToString() != "" ? (int?)row["Ano"] : null,
                        Mes = row["Mes"].ToString() != "" ? (int?)row["Mes"] : null,
                        NomeArquivo = row["NomeArquivo"].ToString(),
                        CaminhoArquivo = row["CaminhoArquivo"].ToString(),
                        Arquivo = row["Arquivo"].ToString(),
                        Cadastro = row["Cadastro"].ToString(),
                        CadastroID = (int)row["CadastroID"],
                        DataCadastro = (DateTime)row["DataCadastro"],
                        Cancelado = (bool)row["Cancelado"],
                        CanceladoID = row["CanceladoID"].ToString() != "" ? (int?)row["CanceladoID"] : null,
                        DataCancelado = row["DataCancelado"].ToString() != "" ? (DateTime?)row["DataCancelado"] : null,
                        Aprovada = (bool)row["Aprovada"],
                        AprovadaID = row["AprovadaID"].ToString() != "" ? (int?)row["AprovadaID"] : null,
                        DataAprovada = row["DataAprovada"].ToString() != "" ? (DateTime?)row["DataAprovada"] : null,
                    });
                }
            }

            return ret;
        }

        /// <summary>
        /// Loads one row by DICIID with no EmpresaID filter and no Users join, so Cadastro stays
        /// unset. Insert relies on it to read back the GUID of a new row.
        /// </summary>
        public AcessoDados.NotasFiscais.NFModelo62.NFModelo62_DICI SelectByID(int DICIID)
        {
            if (_userBO == null) return null;

            string SQLSelect = $@"
				SELECT 
				DICIID, GUID, EmpresaID, Descricao, Ano, Mes, NomeArquivo, CaminhoArquivo, Arquivo, CadastroID, DataCadastro,
				Cancelado, CanceladoID, DataCancelado, Aprovada, AprovadaID, DataAprovada
				FROM NFModelo62_DICI WITH (NOLOCK) 
				WHERE DICIID = @DICIID
			";

			_cn.ComandoSQL.CommandText = SQLSelect;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DICIID", DICIID));

            ErrorComando error = new ErrorComando();
            var dataTable = _cn.ExecutaSelect(ref error);

            // A failed query or a missing row returns null, and only the first row is mapped.
            if (error.Success && dataTable != null && dataTable.Rows.Count > 0)
            {
                var classe = new AcessoDados.NotasFiscais.NFModelo62.NFModelo62_DICI()
                {
                    DICIID = Int32.Parse(dataTable.Rows[0]["DICIID"].ToString()),
                    GUID = GetGuidValue(dataTable.Rows[0]["GUID"]),
                    EmpresaID = (int)dataTable.Rows[0]["EmpresaID"],
                    Descricao = dataTable.Rows[0]["Descricao"].ToString(),
                    Ano = dataTable.Rows[0]["Ano"].ToString() != "" ? (int?)dataTable.Rows[0]["Ano"] : null,
                    Mes = dataTable.Rows[0]["Mes"].ToString() != "" ? (int?)dataTable.Rows[0]["Mes"] : null,
                    NomeArquivo = dataTable.Rows[0]["NomeArquivo"].ToString(),
                    CaminhoArquivo = dataTable.Rows[0]["CaminhoArquivo"].ToString(),
                    Arquivo = dataTable.Rows[0]["Arquivo"].ToString(),
                    CadastroID = (int)dataTable.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dataTable.Rows[0]["DataCadastro"],
                    Cancelado = (bool)dataTable.Rows[0]["Cancelado"],
                    CanceladoID = dataTable.Rows[0]["CanceladoID"].ToString() != "" ? (int?)dataTable.Rows[0]["CanceladoID"] : null,
                    DataCancelado = dataTable.Rows[0]["DataCancelado"].ToString() != "" ? (DateTime?)dataTable.Rows[0]["DataCancelado"] : null,
                    Aprovada = (bool)dataTable.Rows[0]["Aprovada"],
                    AprovadaID = dataTable.Rows[0]["AprovadaID"].ToString() != "" ? (int?)dataTable.Rows[0]["AprovadaID"] : null,
                    DataAprovada = dataTable.Rows[0]["DataAprovada"].ToString() != "" ? (DateTime?)dataTable.Rows[0]["DataAprovada"] : null,
                };

                return classe;
            }

            return null;
        }

        /// <summary>
        /// Loads one row by GUID together with the author's name. Because of the INNER JOIN on
        /// Users, a row whose CadastroID has no Users match comes back as null. Delete, Update,
        /// UpdateCancelar and UpdateAprovar then report that row as not found.
        /// </summary>
        public AcessoDados.NotasFiscais.NFModelo62.NFModelo62_DICI SelectByGUID(Guid GUID)
        {
            if (_userBO == null) return null;

            string SQLSelect = $@"
				SELECT 
				d.DICIID, d.GUID, d.EmpresaID, d.Descricao, d.Ano, d.Mes, d.NomeArquivo, d.CaminhoArquivo, d.Arquivo, d.CadastroID, d.DataCadastro,
				d.Cancelado, d.CanceladoID, d.DataCancelado, d.Aprovada, d.AprovadaID, d.DataAprovada, uc.Nome as Cadastro
				FROM NFModelo62_DICI d WITH (NOLOCK) 
				INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = d.CadastroID
				WHERE d.GUID = @GUID";

			_cn.ComandoSQL.CommandText = SQLSelect;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            ErrorComando error = new ErrorComando();
            var dataTable = _cn.ExecutaSelect(ref error);

            if (error.Success && dataTable != null && dataTable.Rows.Count > 0)
            {
                var classe = new AcessoDados.NotasFiscais.NFModelo62.NFModelo62_DICI()
                {
                    DICIID = Int32.Parse(dataTable.Rows[0]["DICIID"].ToString()),
                    GUID = GetGuidValue(dataTable.Rows[0]["GUID"]),
                    EmpresaID = (int)dataTable.Rows[0]["EmpresaID"],
                    Descricao = dataTable.Rows[0]["Descricao"].ToString(),
                    Ano = dataTable.Rows[0]["Ano"].ToString() != "" ? (int?)dataTable.Rows[0]["Ano"] : null,
                    Mes = dataTable.Rows[0]["Mes"].ToString() != "" ? (int?)dataTable.Rows[0]["Mes"] : null,
                    NomeArquivo = dataTable.Rows[0]["NomeArquivo"].ToString(),
                    CaminhoArquivo = dataTable.Rows[0]["CaminhoArquivo"].ToString(),
                    Arquivo = dataTable.Rows[0]["Arquivo"].ToString(),
                    Cadastro = dataTable.Rows[0]["Cadastro"].ToString(),
                    CadastroID = (int)dataTable.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dataTable.Rows[0]["DataCadastro"],
                    Cancelado = (bool)dataTable.Rows[0]["Cancelado"],
                    CanceladoID = dataTable.Rows[0]["CanceladoID"].ToString() != "" ? (int?)dataTable.Rows[0]["CanceladoID"] : null,
                    DataCancelado = dataTable.Rows[0]["DataCancelado"].ToString() != "" ? (DateTime?)dataTable.Rows[0]["DataCancelado"] : null,
                    Aprovada = (bool)dataTable.Rows[0]["Aprovada"],
                    AprovadaID = dataTable.Rows[0]["AprovadaID"].ToString() != "" ? (int?)dataTable.Rows[0]["AprovadaID"] : null,
                    DataAprovada = dataTable.Rows[0]["DataAprovada"].ToString() != "" ? (DateTime?)dataTable.Rows[0]["DataAprovada"] : null,
                };

                return classe;
            }

            return null;
        }

        /// <summary>
        /// Counts the non-cancelled rows of one EmpresaID for a given Ano and Mes. EmpresaID comes
        /// from the argument, not from _userBO. A failed query returns 0.
        /// </summary>
        public int SelectByCountDICI(int EmpresaID, int Ano, int Mes)
        {
            string SQLSelect = @"
                SELECT Count(DICIID) as DICIID
                FROM NFModelo62_DICI WITH (NOLOCK)
                WHERE EmpresaID = @EmpresaID
                  AND Ano = @Ano
                  AND Mes = @Mes
                  AND Cancelado = 0";

            _cn.ComandoSQL.CommandText = SQLSelect;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", Ano));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", Mes));

            ErrorComando error = new ErrorComando();
            var dataTable = _cn.ExecutaSelect(ref error);

            if (error.Success && dataTable != null && dataTable.Rows.Count > 0)
            {
                return int.Parse(dataTable.Rows[0]["DICIID"].ToString());
            }

            return 0;
        }

        /// <summary>
        /// Sums QuantidadeFat of sent, non-cancelled NFModelo62 invoices of one company in one
        /// calendar month, excluding destinations with TipoUtilizacao 1 and items with no bandwidth
        /// group. Each sum covers one combination of company CNPJ, destination municipality, PF/PJ
        /// type, the item's DICI group codes and bandwidth. Returns null, not an empty list, when
        /// the query fails or finds nothing.
        /// </summary>
        public List<SyriVia.Classes.Funcoes.NotaFiscal.DICI_NFModelo62.DICI> SelectByDICIPeriodoEmissao(int Inicio, int Fim, int EmpresaID)
        {
            var itens = new List<SyriVia.Classes.Funcoes.NotaFiscal.DICI_NFModelo62.DICI>();

            // TipoEmpresa is PF when dbo.fn_FiltraNumeros(dest.CNPJCPF) has 11 characters and PJ
            // otherwise. Code 0 in a group column maps to '0', and an unlisted code gives NULL,
            // which ToString later turns into "". When GrupoDiciBanda is 1, QtdeDiciBanda is
            // divided by 1000, so 500 gives 0.5; any other group keeps the stored number.
            string SQLSelect = $@"
                SELECT
                    e.CNPJ,
                    NULLIF(dest.Codigo_Mun, 0) AS CodIBGE,
                    CASE WHEN LEN(dbo.fn_FiltraNumeros(dest.CNPJCPF)) = 11 THEN 'PF' ELSE 'PJ' END AS TipoEmpresa,
                    CASE d.GrupoDiciTipoAtendimento
                        WHEN 0 THEN '0'
                        WHEN 1 THEN 'URBANO'
                        WHEN 2 THEN 'RURAL'
                    END AS TipoAtendimento,
                    CASE d.GrupoDiciMeioAcesso
                        WHEN 0 THEN '0'
                        WHEN 1 THEN 'cabo_coaxial'
                        WHEN 2 THEN 'cabo_metalico'
                        WHEN 3 THEN 'satelite'
                        WHEN 4 THEN 'radio'
                        WHEN 5 THEN 'fibra'
                    END AS MeioAcesso,
                    CASE d.GrupoDiciTipoProduto
                        WHEN 0 THEN '0'
                        WHEN 1 THEN 'internet'
                        WHEN 2 THEN 'linha_dedicada'
                        WHEN 3 THEN 'm2m'
                        WHEN 4 THEN 'outros'
                    END AS TipoProduto,
                    d.GrupoDiciTipoTecnologia AS TipoTecnologia,
                    CASE d.GrupoDiciBanda
                        WHEN 1 THEN CAST(d.QtdeDiciBanda AS FLOAT) / 1000
                        ELSE CAST(d.QtdeDiciBanda AS FLOAT)
                    END AS QtdeBanda,
                    SUM(nfi.QuantidadeFat) AS QtdeAcessos
                FROM Empresas e WITH (NOLOCK)
                INNER JOIN NFModelo62 nf WITH (NOLOCK) ON nf.EmpresaID = e.EmpresaID
                INNER JOIN NFModelo62_Destinatario dest WITH (NOLOCK) ON nf.NotaFiscalID = dest.NotaFiscalID
                INNER JOIN NFModelo62_Itens nfi WITH (NOLOCK) ON nf.NotaFiscalID = nfi.NotaFiscalID
                INNER JOIN NFModelo62_Itens_DICI d WITH (NOLOCK) ON d.NFItenID = nfi.NFItenID AND d.NotaFiscalID = nfi.NotaFiscalID
                {DiciServicoSql62.Resolver("nfi", "nf.EmpresaID", "servicoDici")}
                WHERE e.EmpresaID = @EmpresaID
				  AND {DiciServicoSql62.Participa("servicoDici")}
				  AND nf.DataEmissao >= @DataInicio
				  AND nf.DataEmissao < @DataFim
                  AND ISNULL(nf.Enviada, 0) = 1
                  AND d.GrupoDiciBanda > 0
                  AND nf.Cancelado = 0
                  AND dest.TipoUtilizacao <> 1
                GROUP BY
                    e.CNPJ,
                    e.MunicipioID,
                    d.GrupoDiciTipoAtendimento,
                    d.GrupoDiciMeioAcesso,
                    d.GrupoDiciTipoProduto,
                    d.GrupoDiciTipoTecnologia,
                    d.QtdeDiciBanda,
                    d.GrupoDiciBanda,
                    dest.Codigo_Mun,
                    CASE WHEN LEN(dbo.fn_FiltraNumeros(dest.CNPJCPF)) = 11 THEN 'PF' ELSE 'PJ' END";

            _cn.ComandoSQL.CommandText = SQLSelect;
            _cn.ComandoSQL.Parameters.Clear();
            // Fim is taken as the year and Inicio as the month. The range runs from that month's
            // first day (inclusive) to the next month's first day (exclusive). For Inicio 12,
            // AddMonths rolls into month 1 of the next year. An Inicio outside 1 to 12 throws
            // ArgumentOutOfRangeException.
            var competencia = new DateTime(Fim, Inicio, 1);
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataInicio", competencia));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataFim", competencia.AddMonths(1)));

            ErrorComando error = new ErrorComando();
            var dataTable = _cn.ExecutaSelect(ref error);

            if (!error.Success || dataTable == null || dataTable.Rows.Count <= 0)
                return null;

            foreach (System.Data.DataRow row in dataTable.Rows)
            {
                // TipoTecnologia is read as a number and cast straight to eTipoTecnologia.
                // QtdeBanda and QtdeAcessos are parsed from their text with the current culture.
                itens.Add(new SyriVia.Classes.Funcoes.NotaFiscal.DICI_NFModelo62.DICI()
                {
                    CNPJ = row["CNPJ"].ToString(),
                    CodIBGE = row["CodIBGE"].ToString(),
                    TipoEmpresa = row["TipoEmpresa"].ToString(),
                    TipoAtendimento = row["TipoAtendimento"].ToString(),
                    MeioAcesso = row["MeioAcesso"].ToString(),
                    TipoProduto = row["TipoProduto"].ToString(),
                    TipoTecnologia = (SyriVia.Classes.Funcoes.NotaFiscal.DICI_NFModelo62.DICI.eTipoTecnologia)int.Parse(row["TipoTecnologia"].ToString()),
                    QtdeBanda = decimal.Parse(row["QtdeBanda"].ToString()),
                    QtdeAcessos = decimal.Parse(row["QtdeAcessos"].ToString())
                });
            }

            return itens;
        }

        #endregion

        #region "UPDATES ESPECIAIS"

        /// <summary>
        /// Clears the DICIID_Normal link; see the overload below.
        /// </summary>
        public bool Update_NFModelo62_Importada_DICIId_SetNUll(int DICIId)
        {
            return Update_NFModelo62_Importada_DICIId_SetNUll(DICIId, "Normal");
        }

        /// <summary>
        /// Clears the link in every NFModelo62 row that points to DICIId. It uses DICIID_Substituta
        /// when Status's text contains "Substit" in any case, and DICIID_Normal otherwise; a null
        /// Status counts as Normal. For example, "Substituta" clears DICIID_Substituta. The column
        /// name comes from two fixed strings, so only the id is a parameter. Returns Error.Success,
        /// which doesn't show whether any row changed.
        /// </summary>
        public bool Update_NFModelo62_Importada_DICIId_SetNUll(int DICIId, object Status)
        {
            var tipo = Status == null ? "Normal" : Status.ToString();
            var campo = !string.IsNullOrWhiteSpace(tipo) && tipo.IndexOf("Substit", StringComparison.OrdinalIgnoreCase) >= 0
                ? "DICIID_Substituta"
                : "DICIID_Normal";

            string SQLUpdate = $"UPDATE NFModelo62 SET {campo} = NULL WHERE {campo} = @DICIID";

            _cn.ComandoSQL.CommandText = SQLUpdate;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DICIID", DICIId));

            var Error = _cn.ExecutaComando(false);

            return Error.Success;
        }

        #endregion

        #region "LOGS"

        /// <summary>
        /// Produces text such as "DICI 'X' excluído.", with the name placed between single quotes.
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder strLog = new StringBuilder();
            strLog.Append(strItem + " '" + Nome + "' excluído.");

            return strLog.ToString();
        }

        private string getLogInsert(string Nome)
        {
            StringBuilder strLog = new StringBuilder();
            strLog.Append(strItem + " '" + Nome + "' inserido.");

            return strLog.ToString();
        }

        /// <summary>
        /// Compares the editable fields one by one and appends a line for each one that differs. If
        /// nothing changed it returns "". The header naming NEW.Descricao is inserted at position 0
        /// only after at least one change line exists.
        /// </summary>
        private string getLogUpdate(AcessoDados.NotasFiscais.NFModelo62.NFModelo62_DICI OLD, AcessoDados.NotasFiscais.NFModelo62.NFModelo62_DICI NEW)
        {
            StringBuilder strLog = new StringBuilder();

            if (OLD.GUID != NEW.GUID)
                strLog.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID.ToString() + "' para '" + NEW.GUID.ToString() + "'.\n");

            if (OLD.Descricao != NEW.Descricao)
                strLog.Append("Descricao do " + strItem.ToLower() + " alterado de '" + OLD.Descricao + "' para '" + NEW.Descricao + "'.\n");

            if (OLD.Ano != NEW.Ano)
                strLog.Append("Ano do " + strItem.ToLower() + " alterado de '" + OLD.Ano + "' para '" + NEW.Ano + "'.\n");

            if (OLD.Mes != NEW.Mes)
                strLog.Append("Mes do " + strItem.ToLower() + " alterado de '" + OLD.Mes + "' para '" + NEW.Mes + "'.\n");

            if (OLD.NomeArquivo != NEW.NomeArquivo)
                strLog.Append("Nome do Arquivo do " + strItem.ToLower() + " alterado de '" + OLD.NomeArquivo + "' para '" + NEW.NomeArquivo + "'.\n");

            if (OLD.CaminhoArquivo != NEW.CaminhoArquivo)
                strLog.Append("Caminho do Arquivo do " + strItem.ToLower() + " alterado de '" + OLD.CaminhoArquivo + "' para '" + NEW.CaminhoArquivo + "'.\n");

            if (OLD.Arquivo != NEW.Arquivo)
                strLog.Append("Arquivo do " + strItem.ToLower() + " alterado de '" + OLD.Arquivo + "' para '" + NEW.Arquivo + "'.\n");

            if (strLog.ToString() != "")
                strLog.Insert(0, strItem + " '" + NEW.Descricao + "' alterado:\n");

            return strLog.ToString();
        }

        /// <summary>
        /// The flag picks the label: true gives CANCELADO and false gives ATIVO.
        /// </summary>
        private string getLogUpdateCancelar(string Nome, bool Cancelado)
        {
            StringBuilder strLog = new StringBuilder();
            strLog.Append("Status do " + strItem + " '" + Nome + "' alterado para '" + (Cancelado ? "CANCELADO" : "ATIVO") + "'.");

            return strLog.ToString();
        }

        /// <summary>
        /// true gives APROVADO and false gives NÃO APROVADO. UpdateAprovar passes the negation of
        /// the loaded row's Cancelado value.
        /// </summary>
        private string getLogUpdateAprovar(string Nome, bool Aprovado)
        {
            StringBuilder strLog = new StringBuilder();
            strLog.Append("Status do " + strItem + " '" + Nome + "' alterado para '" + (Aprovado ? "APROVADO" : "NÃO APROVADO") + "'.");

            return strLog.ToString();
        }
        #endregion
    }
}

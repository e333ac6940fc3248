/*
 * Stores SPED file records in the NFModelo2122_SPED table for the current user's company. It can
 * insert, edit, delete, mark records cancelled or approved, and page them for a grid. Every write
 * first checks that a UsuarioBO was supplied, limits its SQL to that user's EmpresaID and runs it
 * through the shared Connection. After a write that changed rows, it records an audit entry
 * through Logs. Delete, Update and the two status changes read the current row with SelectByGUID
 * before writing, so the log can carry its description and ID. SelectDataToDatatable turns the
 * grid's column filters, search box, sort and paging into one SQL batch and writes the totals back
 * into the request object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using SyriVia.BusinessObject;
using SyriVia.Classes;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo2122
{
    public partial class NFModelo2122_SPED
    {
        #region Variaveis de classe
        /// <summary>
        /// Single connection wrapper used by every method; each one sets ComandoSQL.CommandText and
        /// adds its own parameters before executing.
        /// </summary>
        Connection _cn;
        /// <summary>
        /// Current user; it supplies EmpresaID, UserID and IP for every query and log entry. When
        /// null, each write returns a failed ErrorComando with LinhasAfetadas -1, and the grid
        /// query returns null.
        /// </summary>
        UsuarioBO _userBO;
        #endregion Variaveis de classe


        #region Properts

        /// <summary>
        /// Set by Insert: it is reset to 0 before the insert and filled with the new SPEDID only
        /// when the OUTPUT row comes back, so 0 after Insert means no new ID was read.
        /// </summary>
        int _spedID;
        public int _SPEDID { get { return _spedID; } set { _spedID = value; } }


        #endregion Properts

        string strItem = "SPED";
        /// <summary>
        /// userBO is optional, but without it no method here reaches the database.
        /// </summary>
        public NFModelo2122_SPED(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Deletes the row with the given GUID only when it also matches the user's EmpresaID. A
        /// GUID from another company affects 0 rows, that result is returned and no log is written.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO == null)
                return new ErrorComando() { Success = false, LinhasAfetadas = -1, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };

            // Must run before the DELETE: once the row is gone, its Descricao and SPEDID can no
            // longer be read for the log.
            var classe = SelectByGUID(GUID);

            var log = getLogDelete(classe.Descricao);

            _cn.ComandoSQL.CommandText = "DELETE FROM NFModelo2122_SPED WHERE @GUID = GUID AND EmpresaID = @EmpresaID";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));
            ErrorComando retorno = _cn.ExecutaComando(false);

            // Logging depends on affected rows rather than on Success, so only a delete that
            // actually removed a row is audited.
            if (retorno.LinhasAfetadas > 0)
            {
                // The empty catch stops a failed log write from changing the result of the delete
                // that already ran; the same pattern repeats in every write method.
                try
                {
                    Logs cLogs = new(null);
                    Classes.AcessoDados.Logs logs = new();
                    logs.EmpresaID = _userBO.EmpresaID.Value;
                    logs.CadastroID = _userBO.UserID.Value;
                    logs.IDTabela = classe.SPEDID;
                    logs.Tabela = "NFModelo2122_SPED";
                    logs.Tela = "Notas Fiscais / Arquivo SPED";
                    logs.Log = log;
                    logs.IP = _userBO.IP;

                    cLogs.Insert(logs);
                }
                catch { }
            }

            return retorno;
        }
        /// <summary>
        /// Inserts the record and, on success, writes the generated SPEDID and GUID back into the
        /// caller's object through ref.
        /// </summary>
        public ErrorComando Insert(ref Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SPED classe)
        {
            if (_userBO == null)
                return new ErrorComando() { Success = false, LinhasAfetadas = -1, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };

            // The log text is built from Descricao, while the stored Descricao column receives
            // Descricao_Completa below.
            var log = getLogInsert(classe.Descricao);

            // The OUTPUT clause returns the new identity and GUID as a result set, which is why
            // this statement runs through ExecutaSelect rather than ExecutaComando.
            // Utils.Get_InsertSQL_DBCCCHECKIDENT receives the table name, the identity column and
            // this statement.
            var sql = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFModelo2122_SPED", "SPEDID", $@"
					INSERT INTO NFModelo2122_SPED 
					(EmpresaID, Descricao, Ano, Mes, Status, Perfil, Tipo, NomeArquivo, Arquivo, ContadorID, CadastroID) 
					OUTPUT INSERTED.SPEDID, INSERTED.GUID 
					VALUES 
					(@EmpresaID, @Descricao, @Ano, @Mes, @Status, @Perfil, @Tipo, @NomeArquivo, @Arquivo, @ContadorID, @CadastroID)");

            _cn.ComandoSQL.CommandText = sql;
            // EmpresaID and CadastroID come from the logged user, so any values set on classe for
            // these columns do not reach the insert.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao_Completa));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", classe.Ano));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", classe.Mes));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Status", classe.Status));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Perfil", classe.Perfil));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tipo", classe.Tipo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeArquivo", classe.NomeArquivo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Arquivo", classe.Arquivo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContadorID", classe.ContadorID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));

            _spedID = 0;

            ErrorComando retorno = new ErrorComando();
            DataTable dtId = _cn.ExecutaSelect(ref retorno);
            if (retorno.Success && dtId != null && dtId.Rows.Count > 0)
            {
                // SPEDID is parsed from its text form into both the field and classe; GUID is cast
                // directly from the OUTPUT row.
                _spedID = int.Parse(dtId.Rows[0]["SPEDID"].ToString());
                classe.SPEDID = int.Parse(dtId.Rows[0]["SPEDID"].ToString());
                classe.GUID = (Guid)dtId.Rows[0]["GUID"];

                try
                {
                    Logs cLogs = new(null);
                    Classes.AcessoDados.Logs logs = new();
                    logs.EmpresaID = _userBO.EmpresaID.Value;
                    logs.CadastroID = _userBO.UserID.Value;
                    logs.IDTabela = classe.SPEDID;
                    logs.Tabela = "NFModelo2122_SPED";
                    logs.Tela = "Notas Fiscais / Arquivo SPED";
                    logs.Log = log;
                    logs.IP = _userBO.IP;

                    cLogs.Insert(logs);
                }
                catch { }
            }

            return retorno;
        }
        /// <summary>
        /// Overwrites the editable columns of the row matched by classe.GUID within the user's
        /// company. EmpresaID, CadastroID and the cancel and approval columns are left unchanged.
        /// </summary>
        public ErrorComando Update(Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SPED classe)
        {
            if (_userBO == null)
                return new ErrorComando() { Success = false, LinhasAfetadas = -1, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };

            // classe.GUID.Value throws InvalidOperationException when GUID is null, so callers
            // must pass an object whose GUID is set. The stored version is fetched first so
            // getLogUpdate can receive both the old and the new values.
            var classeBase = SelectByGUID(classe.GUID.Value);

            var log = getLogUpdate(classeBase, classe);

            _cn.ComandoSQL.CommandText = $@"
						UPDATE NFModelo2122_SPED SET 
						Descricao = @Descricao, 
						Ano = @Ano, 
						Mes = @Mes, 
						Status = @Status, 
						Perfil = @Perfil, 
						Tipo = @Tipo, 
						NomeArquivo = @NomeArquivo, 
						Arquivo = @Arquivo, 
						ContadorID = @ContadorID
						WHERE GUID = @GUID AND EmpresaID = @EmpresaID";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", classe.Ano));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", classe.Mes));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Status", classe.Status));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Perfil", classe.Perfil));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tipo", classe.Tipo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeArquivo", classe.NomeArquivo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Arquivo", classe.Arquivo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContadorID", classe.ContadorID));

            ErrorComando retorno = _cn.ExecutaComando(false);

            if (retorno.LinhasAfetadas > 0)
            {
                try
                {
                    Logs cLogs = new(null);
                    Classes.AcessoDados.Logs logs = new();
                    logs.EmpresaID = _userBO.EmpresaID.Value;
                    logs.CadastroID = _userBO.UserID.Value;
                    // IDTabela is taken from the stored row rather than from classe, so the log
                    // carries the database ID even when classe.SPEDID was never filled.
                    logs.IDTabela = classeBase.SPEDID;
                    logs.Tabela = "NFModelo2122_SPED";
                    logs.Tela = "Notas Fiscais / Arquivo SPED";
                    logs.Log = log;
                    logs.IP = _userBO.IP;

                    cLogs.Insert(logs);
                }
                catch { }
            }

            return retorno;
        }
        /// <summary>
        /// Marks the row cancelled: Cancelado becomes 1, CanceladoID records who did it and
        /// DataCancelado takes the database server's clock. Calling it on a row that is already
        /// cancelled overwrites CanceladoID and DataCancelado again.
        /// </summary>
        public ErrorComando UpdateCancelar(Guid GUID, int CanceladoID)
        {
            if (_userBO == null)
                return new ErrorComando() { Success = false, LinhasAfetadas = -1, Mensagem = "Erro ao processar a ação UpdateAtivo. UsuarioBO é NULL." };

            var classe = SelectByGUID(GUID);

            // The flag passed to the log builder is the inverse of Cancelado as stored before this
            // update.
            var log = getLogUpdateCancelar(classe.Descricao, !classe.Cancelado);

            _cn.ComandoSQL.CommandText = $@"
				UPDATE NFModelo2122_SPED SET 
				CanceladoID = @CanceladoID, Cancelado = 1 , DataCancelado = GETDATE()
				WHERE GUID = @GUID AND EmpresaID = @EmpresaID
				";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CanceladoID", CanceladoID));

            ErrorComando retorno = _cn.ExecutaComando(false);

            if (retorno.LinhasAfetadas > 0)
            {
                try
                {
                    Logs cLogs = new(null);
                    Classes.AcessoDados.Logs logs = new();
                    logs.EmpresaID = _userBO.EmpresaID.Value;
                    logs.CadastroID = _userBO.UserID.Value;
                    logs.IDTabela = classe.SPEDID;
                    logs.Tabela = "NFModelo2122_SPED";
                    logs.Tela = "Notas Fiscais / Arquivo SPED";
                    logs.Log = log;
                    logs.IP = _userBO.IP;

                    cLogs.Insert(logs);
                }
                catch { }
            }

            return retorno;
        }

        /// <summary>
        /// Follows the same pattern as UpdateCancelar for the approval columns: Aprovada becomes 1,
        /// AprovadaID records the approver and DataAprovada takes the server time.
        /// </summary>
        public ErrorComando UpdateAprovar(Guid GUID, int AprovadaID)
        {
            if (_userBO == null)
                return new ErrorComando() { Success = false, LinhasAfetadas = -1, Mensagem = "Erro ao processar a ação UpdateAprovar. UsuarioBO é NULL." };

            var classe = SelectByGUID(GUID);

            var log = getLogUpdateAprovar(classe.Descricao, !classe.Cancelado);

            _cn.ComandoSQL.CommandText = $@"
				UPDATE NFModelo2122_SPED SET 
				AprovadaID = @AprovadaID, Aprovada = 1 , DataAprovada = GETDATE()
				WHERE GUID = @GUID AND EmpresaID = @EmpresaID
				";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AprovadaID", AprovadaID));

            ErrorComando retorno = _cn.ExecutaComando(false);

            if (retorno.LinhasAfetadas > 0)
            {
                try
                {
                    Logs cLogs = new(null);
                    Classes.AcessoDados.Logs logs = new();
                    logs.EmpresaID = _userBO.EmpresaID.Value;
                    logs.CadastroID = _userBO.UserID.Value;
                    logs.IDTabela = classe.SPEDID;
                    logs.Tabela = "NFModelo2122_SPED";
                    logs.Tela = "Notas Fiscais / Arquivo SPED";
                    logs.Log = log;
                    logs.IP = _userBO.IP;

                    cLogs.Insert(logs);
                }
                catch { }
            }

            return retorno;
        }

        /// <summary>
        /// Serves a server-side grid request. It builds filters from the column searches, sorts and
        /// pages with OFFSET/FETCH, maps each row to an object and writes recordsTotal and
        /// recordsFiltered back into datatable. It returns an empty list when nothing matches or
        /// the query fails.
        /// </summary>
        public List<Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SPED> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO == null)
                return null;

            List<Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SPED> retorno = new List<Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SPED>();

            StringBuilder sql = new StringBuilder();

            // Filtro do status na coluna do datatable
            string cancelado = "";
            // Each filter below is read only when its column exists, has a search object and has a
            // non-empty value; otherwise the filter stays empty or null and adds nothing to the
            // WHERE clause.
            if (datatable.columns.Find(x => x.data == "Cancelado") != null)
                if (datatable.columns.Find(x => x.data == "Cancelado").search != null)
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Cancelado").search.value))
                        cancelado = string.Join(",", datatable.columns.Find(x => x.data == "Cancelado").search.value.GetValue(""));
            // Keeps only comma-separated tokens that parse as integers before they are placed into
            // the IN list. For example, "0, 1,x" becomes "0,1" and then " AND s.Cancelado IN
            // (0,1)"; input with no integer tokens produces no filter.
            cancelado = string.Join(",", (cancelado ?? "").Split(',').Select(x => x.Trim()).Where(x => int.TryParse(x, out _)));
            cancelado = string.IsNullOrEmpty(cancelado) ? "" : $" AND s.Cancelado IN ({cancelado})";

            // The DataCadastro column carries a date range: search.value holds the start date and
            // search.regex holds the end date.
            DateTime? dtInicio = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.value))
                        dtInicio = datatable.columns.Find(x => x.data == "DataCadastro").search.value.GetValue<DateTime?>(null);

            // A regex value of "false", in any letter case, means no end date was sent.
            DateTime? dtFim = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.regex))
                        if (datatable.columns.Find(x => x.data == "DataCadastro").search.regex.ToLower() != "false")
                            dtFim = datatable.columns.Find(x => x.data == "DataCadastro").search.regex.GetValue<DateTime?>(null);

            int? mes = null;
            if (datatable.columns.Find(x => x.data == "Mes") != null)
                if (datatable.columns.Find(x => x.data == "Mes").search != null)
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Mes").search.value))
                        mes = datatable.columns.Find(x => x.data == "Mes").search.value.GetValue<int?>(null);

            int? ano = null;
            if (datatable.columns.Find(x => x.data == "Ano") != null)
                if (datatable.columns.Find(x => x.data == "Ano").search != null)
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ano").search.value))
                        ano = datatable.columns.Find(x => x.data == "Ano").search.value.GetValue<int?>(null);

            // Shared FROM/WHERE text, used by both the total count and the page query so both
            // apply the same filters. The inner join keeps only rows whose CadastroID has a
            // matching user. Date bounds are inclusive and compare only the date part, so a start
            // and end on the same day match every row created that day. Each optional text filter
            // is off when its parameter is NULL, and the global search is off when @Search is an
            // empty string.
            var sqlBase = $@"       FROM NFModelo2122_SPED s WITH (NOLOCK) 
								INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = s.CadastroID
                                WHERE s.EmpresaID = @EmpresaID 
								{(dtInicio != null ? "AND CAST(s.DataCadastro AS DATE) >= '" + dtInicio.Value.ToString("yyyy-MM-dd") + "'" : "")}
                                {(dtFim != null ? "AND CAST(s.DataCadastro AS DATE) <= '" + dtFim.Value.ToString("yyyy-MM-dd") + "'" : "")}
								{(mes != null ? "AND CAST(s.Mes AS INT) = '" + mes + "'" : "")}
								{(ano != null ? "AND CAST(s.Ano AS INT) = '" + ano + "'" : "")}
                                {cancelado}
                                AND (@Descricao IS NULL OR s.Descricao LIKE '%' + @Descricao + '%' )
								AND (@Tipo IS NULL OR s.Tipo LIKE '%' + @Tipo + '%' )
								AND (@Perfil IS NULL OR s.Perfil LIKE '%' + @Perfil + '%' )
								AND (@Search = '' 
									OR s.Descricao LIKE '%' + @Search + '%'
                                    OR s.Tipo LIKE '%' + @Search + '%' 
									OR s.Perfil LIKE '%' + @Search + '%' 
									OR s.Mes LIKE '%' + @Search + '%'
									OR s.Ano LIKE '%' + @Search + '%'
									OR s.Status LIKE '%' + @Search + '%'
                                )
                                ";



            // A recordsTotal of 0 means the client has no total yet, so the batch first counts the
            // matching rows into @QuantidadeTotal. On later pages the known total is written into
            // the SQL as a number and the extra count is skipped.
            if (datatable.recordsTotal == 0)
            {
                sql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sql.AppendLine(sqlBase + "); ");
            }

            // Resultados uses COUNT_BIG(1) OVER(), which is evaluated before OFFSET/FETCH, so it
            // gives the number of matching rows rather than the page size.
            sql.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                s.SPEDID,
				s.GUID,
				s.Descricao,
				s.Mes,
				s.Ano,
				s.Status,
				s.Perfil,
				s.Tipo,
				s.Cancelado,
				s.DataCadastro,
				uc.Nome AS Cadastro 
            ");

            sql.AppendLine(sqlBase);

            // Only the first requested sort is applied; any further sort columns are ignored.
            if (datatable.order.Count > 0)
            {
                var first = datatable.order[0];
                var column = datatable.columns[first.column];

                var colName = column.data;
                // The grid's GUID column is sorted by SPEDID instead.
                if (column.data == "GUID")
                    colName = "SPEDID";

                // The column name is written directly into ORDER BY, so only these names are used
                // as given. Any other name falls back to ordinal 1, the first column of the select
                // list. The direction is DESC unless the request says "asc".
                var colunasPermitidas = new[] { "SPEDID", "Descricao", "Mes", "Ano", "Status", "Perfil", "Tipo", "Cancelado", "DataCadastro", "Cadastro" };
                if (!colunasPermitidas.Contains(colName))
                    colName = "1";
                var direcao = string.Equals(first.dir, "asc", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";

                sql.AppendLine($"ORDER BY {colName} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
                sql.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");

            _cn.ComandoSQL.CommandText = sql.ToString();
            // Paging values are passed as parameters; for example, start 20 and length 10 return
            // rows 21 to 30 of the sorted result.
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            // A null search object or an empty value becomes '', so the global search branch
            // matches every row; a non-empty value is trimmed.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search == null ? "" : string.IsNullOrEmpty(datatable.search.value) ? "" : datatable.search.value.Trim() ?? "");
            // Blank or whitespace-only column searches become DBNull, which turns the matching
            // LIKE filter off. These lines expect the Descricao, Tipo and Perfil columns to be
            // present in the request.
            _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Descricao").search.value?.Trim()) ? (object)DBNull.Value : datatable.columns.Find(x => x.data == "Descricao").search.value.Trim());
            _cn.ComandoSQL.Parameters.AddWithValue("@Tipo", string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Tipo").search.value?.Trim()) ? (object)DBNull.Value : datatable.columns.Find(x => x.data == "Tipo").search.value.Trim());
            _cn.ComandoSQL.Parameters.AddWithValue("@Perfil", string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Perfil").search.value?.Trim()) ? (object)DBNull.Value : datatable.columns.Find(x => x.data == "Perfil").search.value.Trim());

            ErrorComando ret = new();
            var dados = _cn.ExecutaSelect(ref ret);
            if (ret.Success && dados != null && dados.Rows.Count > 0)
            {
                foreach (DataRow item in dados.Rows)
                {
                    // Ano, Mes and Tipo map to null when the database value is NULL, because
                    // DBNull.ToString() returns an empty string; Cancelado and DataCadastro are
                    // cast directly.
                    retorno.Add(new Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SPED()
                    {
                        SPEDID = int.Parse(item["SPEDID"].ToString()),
                        GUID = (Guid)item["GUID"],
                        Descricao = item["Descricao"].ToString(),
                        Ano = item["Ano"].ToString() == "" ? (int?)null : (int?)item["Ano"],
                        Mes = item["Mes"].ToString() == "" ? (int?)null : (int?)item["Mes"],
                        Status = item["Status"].ToString(),
                        Perfil = item["Perfil"].ToString(),
                        Tipo = item["Tipo"].ToString() == "" ? (int?)null : (int?)item["Tipo"],
                        Cancelado = (bool)item["Cancelado"],
                        DataCadastro = (DateTime)item["DataCadastro"],
                        Cadastro = item["Cadastro"].ToString(),
                    });
                }
                // Both totals repeat on every row, so reading the first row is enough. They are
                // written back only when at least one row came back; otherwise datatable keeps the
                // values it arrived with.
                datatable.recordsTotal = dados.Rows[0]["QuantidadeTotal"].GetValue(0L);
                datatable.recordsFiltered = dados.Rows[0]["Resultados"].GetValue(0L);
            }

            return retorno;
        }
    }
}

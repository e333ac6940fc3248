/*
 * Data access for the NFModelo62_SICI table: it inserts, edits, cancels, approves and deletes SICI
 * file records, lists them for a paged grid or a full print, reads single rows by key or GUID,
 * counts active rows per period and clears references to a SICI from NFModelo62. Every method runs
 * its SQL through the single Connection created in the constructor, so one instance issues one
 * statement at a time on that shared command; only UpdateCaminhoArquivo and
 * Update_NFModelo62_SICIId_SetNUll clear its parameter list before adding their own. Insert,
 * Update, UpdateCancelar, UpdateAprovar and Delete build the audit text before writing, using the
 * row as read beforehand. They add a Logs entry only after the write reports success, and they
 * swallow any failure of that logging. Most methods need the UsuarioBO given to the constructor
 * and return an error result or null without it; SelectByCountAmf and
 * Update_NFModelo62_SICIId_SetNUll do not check it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Data;
using System.Data.SqlClient;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.NotasFiscais;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{
    /// <summary>
    /// Holds no row data of its own; rows travel as the AcessoDados NFModelo62_SICI type of the
    /// same name, which is why that type is always written fully qualified here.
    /// </summary>
    public class NFModelo62_SICI 
    {
        /// <summary>
        /// Created once per instance; its ComandoSQL is reused by every method, so its CommandText
        /// is overwritten at the start of each call.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Optional caller identity: supplies EmpresaID for the list filters and EmpresaID, UserID
        /// and IP for audit entries; null makes the guarded methods bail out early.
        /// </summary>
        private UsuarioBO _userBO;

        /// <summary>
        /// Key of the last row inserted by this instance; Insert resets it to 0 first, so it stays
        /// 0 when an insert fails or returns no key.
        /// </summary>
        private int _siciID;
        public int _SICIID
        {
            get { return _siciID; }
            set { _siciID = value; }
        }

        /// <summary>
        /// Prefix for every audit text built below; getLogUpdate uses it lower-cased inside
        /// sentences and as given in its header.
        /// </summary>
        string strItem = "SICI";

        /// <summary>
        /// userBO defaults to null so the class can be built for the unguarded calls; with null,
        /// Insert, Update and Delete return LinhasAfetadas -1 and the selects return null.
        /// </summary>
        public NFModelo62_SICI(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Result codes: -1 with no user, 0 with a "not found" message for an unknown GUID,
        /// otherwise whatever the DELETE returned.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                // The row is read before the DELETE because afterwards there is nothing left to
                // take the description and SICIID from for the audit entry. A GUID that does not
                // exist makes _classe null and returns an error result here.
                SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SICI _classe = SelectByGUID(GUID);
                if (_classe == null)
                    return new ErrorComando() { LinhasAfetadas = 0, Success = false, Mensagem = "Erro ao processar a ação Delete. Registro não encontrado." };

                // The log text is taken from Descricao as stored, not from anything the caller
                // passed.
                string strlogD = getLogDelete(_classe.Descricao);

                // string.Format without arguments returns the literal unchanged; the GUID reaches
                // the query only as a parameter.
                string sql = string.Format(@"DELETE FROM NFModelo62_SICI WHERE GUID = @GUID");

                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                ErrorComando error = _cn.ExecutaComando();

                // The audit entry is written only when the DELETE removed at least one row, so a
                // GUID deleted by someone else in between produces no log.
                if (error.LinhasAfetadas > 0)
                {
                    // Any exception here, including a null EmpresaID or UserID on the user object
                    // throwing at .Value, is swallowed, so the delete result is still returned.
                    try
                    {
                        Logs _logVagas = new Logs();
                        SyriVia.Classes.AcessoDados.Logs _dataLog = new SyriVia.Classes.AcessoDados.Logs();
                        _dataLog.EmpresaID = _userBO.EmpresaID.Value;
                        _dataLog.CadastroID = _userBO.UserID.Value;
                        _dataLog.IDTabela = _classe.SICIID;
                        _dataLog.Tabela = "NFModelo62_SICI";
                        _dataLog.Tela = "Notas Fiscais / Arquivo SICI";
                        _dataLog.Log = strlogD;
                        _dataLog.IP = _userBO.IP;

                        _logVagas.Insert(_dataLog);
                    }
                    catch { }
                }

                return error;
            }
            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
        }

        /// <summary>
        /// classe is passed by ref and is written back on success: SICIID gets the new key and GUID
        /// gets the value generated by the database.
        /// </summary>
        public ErrorComando Insert(ref SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SICI classe)
        {
            if (_userBO != null)
            {
                // The audit text uses Descricao, while the stored Descricao column receives
                // Descricao_Completa below.
                string strlogI = getLogInsert(classe.Descricao);

                // The plain INSERT is handed to Utils.Get_InsertSQL_DBCCCHECKIDENT with the table
                // and key column names; the SQL it returns is what runs, and the new key comes
                // back through the out argument of ExecutaComando.
                string sql = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFModelo62_SICI", "SICIID", string.Format(@"
					INSERT INTO NFModelo62_SICI 
					(EmpresaID, Descricao, Ano, Mes, NomeArquivo, CaminhoArquivo, Arquivo, CadastroID)
					VALUES 
					(@EmpresaID, @Descricao, @Ano, @Mes, @NomeArquivo, @CaminhoArquivo, @Arquivo, @CadastroID)
					"));

                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", classe.EmpresaID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao_Completa));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", classe.Ano));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", classe.Mes));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeArquivo", classe.NomeArquivo));
                // A SqlParameter whose Value is null counts as not supplied in ADO.NET, so a
                // missing path is sent as DBNull to store NULL instead.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CaminhoArquivo", classe.CaminhoArquivo ?? (object)DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Arquivo", classe.Arquivo));
                // The author is always the logged-in user, never classe.CadastroID; the long cast
                // makes the parameter infer a bigint type.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));

                _siciID = 0;
                int intSICIID;
                ErrorComando error = _cn.ExecutaComando(false, out intSICIID);

                // Both checks are needed: a successful command that yields no positive key skips
                // the reread and the audit entry and returns the result as is.
                if (error.Success && intSICIID > 0)
                {
                    _siciID = intSICIID;

                    classe.SICIID = intSICIID;
                    // GUID is not in the INSERT column list, so it is filled by the database and
                    // reading the row back by its new key is the only way this method learns it.
                    var insertedSici = SelectByID(intSICIID);
                    // Covers a missing row and a row with a null GUID alike; the record is already
                    // inserted, yet the result is flipped to failure and no audit entry is
                    // written.
                    if (insertedSici?.GUID == null)
                    {
                        error.Success = false;
                        error.Mensagem = "SICI inserido, mas nao foi possivel recuperar o GUID gerado.";
                        return error;
                    }
                    classe.GUID = insertedSici.GUID;

                    try
                    {
                        Logs _logVagas = new Logs();
                        SyriVia.Classes.AcessoDados.Logs _dataLog = new SyriVia.Classes.AcessoDados.Logs();
                        _dataLog.EmpresaID = _userBO.EmpresaID.Value;
                        _dataLog.CadastroID = _userBO.UserID.Value;
                        _dataLog.IDTabela = classe.SICIID;
                        _dataLog.Tabela = "NFModelo62_SICI";
                        _dataLog.Tela = "Notas Fiscais / Arquivo SICI";
                        _dataLog.Log = strlogI;
                        _dataLog.IP = _userBO.IP;

                        _logVagas.Insert(_dataLog);
                    }
                    catch { }
                }

                return error;
            }
            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
        }

        /// <summary>
        /// classe.GUID must be set: .Value on a null GUID throws before any SQL runs. EmpresaID,
        /// CadastroID and the cancel and approval fields are never changed by this statement.
        /// </summary>
        public ErrorComando Update(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SICI classe)
        {
            if (_userBO != null)
            {
                // The stored row is read first so getLogUpdate can compare old and new values
                // field by field.
                SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SICI _classe = SelectByGUID(classe.GUID.Value);
                if (_classe == null)
                    return new ErrorComando() { LinhasAfetadas = 0, Success = false, Mensagem = "Erro ao processar a ação Update. Registro não encontrado." };
                string strlogU = getLogUpdate(_classe, classe);

                string sql = string.Format(@"
						UPDATE NFModelo62_SICI SET 
						Descricao = @Descricao, 
						Ano = @Ano, 
						Mes = @Mes, 
						NomeArquivo = @NomeArquivo, 
						CaminhoArquivo = @CaminhoArquivo,
						Arquivo = @Arquivo
						WHERE GUID = @GUID");

                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                // Unlike Insert, which stores Descricao_Completa, an update writes plain
                // Descricao.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", classe.Ano));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", classe.Mes));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeArquivo", classe.NomeArquivo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CaminhoArquivo", classe.CaminhoArquivo ?? (object)DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Arquivo", classe.Arquivo));

                ErrorComando error = _cn.ExecutaComando();

                // When no compared field differs, strlogU is an empty string, but the audit entry
                // is still written as long as a row was updated.
                if (error.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs _logVagas = new Logs();
                        SyriVia.Classes.AcessoDados.Logs _dataLog = new SyriVia.Classes.AcessoDados.Logs();
                        _dataLog.EmpresaID = _userBO.EmpresaID.Value;
                        _dataLog.CadastroID = _userBO.UserID.Value;
                        _dataLog.IDTabela = _classe.SICIID;
                        _dataLog.Tabela = "NFModelo62_SICI";
                        _dataLog.Tela = "Notas Fiscais / Arquivo SICI";
                        _dataLog.Log = strlogU;
                        _dataLog.IP = _userBO.IP;

                        _logVagas.Insert(_dataLog);
                    }
                    catch { }
                }

                return error;
            }
            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }

        /// <summary>
        /// CanceladoID comes from the caller, not from the logged-in user; the cancel date is taken
        /// from the database server clock.
        /// </summary>
        public ErrorComando UpdateCancelar(Guid GUID, int CanceladoID)
        {
            if (_userBO != null)
            {
                SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SICI _classe = SelectByGUID(GUID);
                if (_classe == null)
                    return new ErrorComando() { LinhasAfetadas = 0, Success = false, Mensagem = "Erro ao processar a ação UpdateCancelar. Registro não encontrado." };

                // The status text is the inverse of the flag before the change: a row with
                // Cancelado false gives "CANCELADO", one already true gives "ATIVO", while the
                // UPDATE sets Cancelado to 1 in both cases.
                string strlogU = getLogUpdateCancelar(_classe.Descricao, !_classe.Cancelado);

                // There is no condition on the current flag, so cancelling twice succeeds again
                // and overwrites CanceladoID and DataCancelado.
                string sql = @"
				UPDATE NFModelo62_SICI SET 
				CanceladoID = @CanceladoID, Cancelado = 1 , DataCancelado = GETDATE()
				WHERE GUID = @GUID
				";

                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CanceladoID", CanceladoID));

                ErrorComando error = _cn.ExecutaComando();

                if (error.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs _logVagas = new Logs();
                        SyriVia.Classes.AcessoDados.Logs _dataLog = new SyriVia.Classes.AcessoDados.Logs();
                        _dataLog.EmpresaID = _userBO.EmpresaID.Value;
                        _dataLog.CadastroID = _userBO.UserID.Value;
                        _dataLog.IDTabela = _classe.SICIID;
                        _dataLog.Tabela = "NFModelo62_SICI";
                        _dataLog.Tela = "Notas Fiscais / Arquivo SICI";
                        _dataLog.Log = strlogU;
                        _dataLog.IP = _userBO.IP;

                        _logVagas.Insert(_dataLog);
                    }
                    catch { }
                }

                return error;
            }
            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação UpdateCancelar. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Mirrors UpdateCancelar for the Aprovada, AprovadaID and DataAprovada columns, again
        /// stamping the date from the server clock.
        /// </summary>
        public ErrorComando UpdateAprovar(Guid GUID, int AprovadaID)
        {
            if (_userBO != null)
            {
                SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SICI _classe = SelectByGUID(GUID);
                if (_classe == null)
                    return new ErrorComando() { LinhasAfetadas = 0, Success = false, Mensagem = "Erro ao processar a ação UpdateAprovar. Registro não encontrado." };

                // The approval text is picked from the row's Cancelado flag: a row not cancelled
                // gives "APROVADO", a cancelled one "NÃO APROVADO".
                string strlogU = getLogUpdateAprovar(_classe.Descricao, !_classe.Cancelado);

                string sql = @"
				UPDATE NFModelo62_SICI SET 
				AprovadaID = @AprovadaID, Aprovada = 1 , DataAprovada = GETDATE()
				WHERE GUID = @GUID
				";

                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AprovadaID", AprovadaID));

                ErrorComando error = _cn.ExecutaComando();

                if (error.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs _logVagas = new Logs();
                        SyriVia.Classes.AcessoDados.Logs _dataLog = new SyriVia.Classes.AcessoDados.Logs();
                        _dataLog.EmpresaID = _userBO.EmpresaID.Value;
                        _dataLog.CadastroID = _userBO.UserID.Value;
                        _dataLog.IDTabela = _classe.SICIID;
                        _dataLog.Tabela = "NFModelo62_SICI";
                        _dataLog.Tela = "Notas Fiscais / Arquivo SICI";
                        _dataLog.Log = strlogU;
                        _dataLog.IP = _userBO.IP;

                        _logVagas.Insert(_dataLog);
                    }
                    catch { }
                }

                return error;
            }
            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação UpdateAprovar. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Needs a user like the other writes but adds no audit entry; the result comes straight
        /// from ExecutaComando, so an unknown GUID returns whatever that reports for zero affected
        /// rows.
        /// </summary>
        public ErrorComando UpdateCaminhoArquivo(Guid GUID, string caminhoArquivo)
        {
            if (_userBO == null)
            {
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a acao UpdateCaminhoArquivo. UsuarioBO e NULL." };
            }

            string sql = @"
				UPDATE NFModelo62_SICI
				   SET CaminhoArquivo = @CaminhoArquivo
				 WHERE GUID = @GUID";

            _cn.ComandoSQL.CommandText = sql;
            // Clearing first leaves only the two parameters added below on the shared command.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CaminhoArquivo", caminhoArquivo ?? (object)DBNull.Value));

            return _cn.ExecutaComando();
        }

        /// <summary>
        /// Serves a paged grid: reads filters from the grid's columns by their data name, runs one
        /// batch that pages with OFFSET/FETCH and writes recordsTotal and recordsFiltered back into
        /// the datatable object it was given.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SICI> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO == null)
            {
                return null;
            }

            List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SICI> lstRetorno = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SICI>();
            StringBuilder _sqlComando = new StringBuilder();

            string Cancelado = "";
            // Each filter below looks its column up by data name; a missing column or a null
            // search object simply leaves that filter off.
            if (datatable.columns.Find(x => x.data == "Cancelado") != null)
            {
                if (datatable.columns.Find(x => x.data == "Cancelado").search != null)
                {
                    if (string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Cancelado").search.value) == false)
                    {
                        // With a single string argument string.Join returns it unchanged, so
                        // Cancelado holds the raw search text here.
                        Cancelado = string.Join(",", datatable.columns.Find(x => x.data == "Cancelado").search.value.GetValue(""));
                    }
                }
            }
            // Only integer tokens survive: "1, x,0" becomes "1,0" and then " AND si.Cancelado IN
            // (1,0)"; an empty or all-invalid value adds no clause.
            Cancelado = string.Join(",", Cancelado.Split(',').Select(x => x.Trim()).Where(x => int.TryParse(x, out _)));
            Cancelado = string.IsNullOrEmpty(Cancelado) ? "" : " AND si.Cancelado IN (" + Cancelado + ")";

            DateTime? DataInicial = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
            {
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                {
                    if (string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.value) == false)
                    {
                        DataInicial = datatable.columns.Find(x => x.data == "DataCadastro").search.value.GetValue((DateTime?)null);
                    }
                }
            }
            // The DataCadastro column carries the range in two fields: search.value is the start
            // date and search.regex is the end date.
            DateTime? DataFinal = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
            {
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                {
                    if (string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.regex) == false)
                    {
                        // A regex field holding "false", in any case, means no end date rather
                        // than a value to parse.
                        if (datatable.columns.Find(x => x.data == "DataCadastro").search.regex.ToLower() != "false")
                        {
                            DataFinal = datatable.columns.Find(x => x.data == "DataCadastro").search.regex.GetValue((DateTime?)null);
                        }
                    }
                }
            }

            int? Mes = null;
            if (datatable.columns.Find(x => x.data == "Mes") != null)
            {
                if (datatable.columns.Find(x => x.data == "Mes").search != null)
                {
                    if (string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Mes").search.value) == false)
                    {
                        Mes = datatable.columns.Find(x => x.data == "Mes").search.value.GetValue((int?)null);
                    }
                }
            }

            int? Ano = null;
            if (datatable.columns.Find(x => x.data == "Ano") != null)
            {
                if (datatable.columns.Find(x => x.data == "Ano").search != null)
                {
                    if (string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ano").search.value) == false)
                    {
                        Ano = datatable.columns.Find(x => x.data == "Ano").search.value.GetValue((int?)null);
                    }
                }
            }

            // Shared by the count and the page query so both apply the same filters. Dates are
            // written as yyyy-MM-dd literals and compared against DataCadastro cast to DATE, so
            // the end date includes the whole day. An empty @Search drops the search block, and an
            // empty @Descricao turns into LIKE '%%', which matches every non-null Descricao.
            string sqlFrom = $@"       FROM NFModelo62_SICI si WITH (NOLOCK) 
								INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = si.CadastroID
                                WHERE si.EmpresaID = @EmpresaID 
								{(DataInicial == null ? "" : "AND CAST(si.DataCadastro AS DATE) >= '" + DataInicial.Value.ToString("yyyy-MM-dd") + "'")}
                                {(DataFinal == null ? "" : "AND CAST(si.DataCadastro AS DATE) <= '" + DataFinal.Value.ToString("yyyy-MM-dd") + "'")}
								{(Mes == null ? "" : "AND CAST(si.Mes AS INT) = '" + Mes.Value.ToString() + "'")}
								{(Ano == null ? "" : "AND CAST(si.Ano AS INT) = '" + Ano.Value.ToString() + "'")}
								{Cancelado}
                                AND (@Descricao IS NULL OR si.Descricao LIKE '%' + @Descricao + '%' )
								AND (@Search = '' 
                                    OR si.Descricao LIKE '%' + @Search + '%'
									OR si.Mes LIKE '%' + @Search + '%'
									OR si.Ano LIKE '%' + @Search + '%'
									)
                                ";

            // A recordsTotal of 0 means the grid has no total yet, so the batch declares
            // @QuantidadeTotal from a COUNT over the filtered rows; later pages pass the stored
            // total and it is embedded as a number instead of being counted again.
            if (datatable.recordsTotal == 0)
            {
                _sqlComando.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                _sqlComando.AppendLine(sqlFrom + "); ");
            }

            _sqlComando.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                si.SICIID,
				si.GUID,
				si.Descricao,
				si.Mes,
				si.Ano,
				si.NomeArquivo,
				si.CaminhoArquivo,
				si.Cancelado,
				si.DataCadastro,
				uc.Nome AS Cadastro 
            ");

            _sqlComando.AppendLine(sqlFrom);

            // Only the first order entry is used; its column index selects a grid column whose
            // data name becomes the sort column.
            if (datatable.order.Count > 0)
            {
                var order = datatable.order[0];
                var column = datatable.columns[order.column];
                string colName = column.data;
                // The grid's GUID column is sorted by the key instead.
                if (column.data == "GUID") colName = "si.SICIID";
                // Any name with characters outside letters, digits, underscore and dot is replaced
                // by the ordinal 1, which names the first column in the SELECT list.
                if (!Regex.IsMatch(colName ?? "", @"^[A-Za-z0-9_.]+$")) colName = "1";
                // Only "asc" in any case gives ASC; null or any other text sorts DESC. Example:
                // column 2 with data "Descricao" and dir "asc" appends "ORDER BY Descricao ASC
                // OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY".
                string dir = (order.dir ?? "").ToUpper() == "ASC" ? "ASC" : "DESC";
                _sqlComando.AppendLine($"ORDER BY {colName} {dir} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                _sqlComando.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            _cn.ComandoSQL.CommandText = _sqlComando.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search == null ? "" : (!string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : ""));
            // The grid must send a Descricao column with a search object: Find returns null
            // otherwise and this line throws. A null value is sent as an empty string.
            _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", datatable.columns.Find(x => x.data == "Descricao").search.value == null ? "" : datatable.columns.Find(x => x.data == "Descricao").search.value.Trim());

            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);

            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SICI classe = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SICI();
                    classe.SICIID = int.Parse(dr["SICIID"].ToString());
                    classe.GUID = (Guid)dr["GUID"];
                    classe.Descricao = dr["Descricao"].ToString();
                    // DBNull.ToString() is the empty string, which is how nullable columns are
                    // detected before the cast; a direct (int) cast of DBNull would throw.
                    classe.Ano = dr["Ano"].ToString() == "" ? (int?)null : (int)dr["Ano"];
                    classe.Mes = dr["Mes"].ToString() == "" ? (int?)null : (int)dr["Mes"];
                    classe.NomeArquivo = dr["NomeArquivo"].ToString();
                    classe.CaminhoArquivo = dr["CaminhoArquivo"].ToString();
                    classe.Cancelado = (bool)dr["Cancelado"];
                    classe.DataCadastro = (DateTime)dr["DataCadastro"];
                    classe.Cadastro = dr["Cadastro"].ToString();

                    lstRetorno.Add(classe);
                }

                // Totals are read from the first row only; when the page is empty they are left as
                // they were on the datatable object.
                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>(0L);
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>(0L);
            }

            return lstRetorno;
        }

        /// <summary>
        /// Same filters and SQL shape as SelectDataToDatatable, taken from plain members of a
        /// dynamic object (Cancelado, DataIni, DataFim, Mes, Ano, Search, Descricao, Order,
        /// OrderColumn), with no paging so every matching row is returned with all columns,
        /// including Arquivo.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SICI> SelectDataToDatatablePrint(dynamic datatable)
        {
            if (_userBO == null)
            {
                return null;
            }

            List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SICI> lstRetorno = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SICI>();
            StringBuilder _sqlComando = new StringBuilder();

            string Cancelado = "";
            if (datatable.Cancelado != null && !string.IsNullOrEmpty(datatable.Cancelado))
            {
                Cancelado = string.Join(",", SNExtensions.GetValue<string>(datatable.Cancelado, ""));
            }
            // Same integer-only sanitising as the grid version: "0" yields " AND si.Cancelado in
            // (0)", and anything unparseable is dropped.
            Cancelado = string.Join(",", Cancelado.Split(',').Select(x => x.Trim()).Where(x => int.TryParse(x, out _)));
            Cancelado = string.IsNullOrEmpty(Cancelado) ? "" : " AND si.Cancelado in (" + Cancelado + ")";

            DateTime? DataInicio = null;
            if (datatable.DataIni != null && !string.IsNullOrEmpty(datatable.DataIni))
            {
                DataInicio = SNExtensions.GetValue<DateTime?>(datatable.DataIni, null);
            }
            DateTime? DataFinal = null;
            if (datatable.DataFim != null && !string.IsNullOrEmpty(datatable.DataFim))
            {
                DataFinal = SNExtensions.GetValue<DateTime?>(datatable.DataFim, null);
            }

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

            string sqlFrom = $@"       FROM NFModelo62_SICI si WITH (NOLOCK)
								INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = si.CadastroID
                                WHERE si.EmpresaID = @EmpresaID 
								{(DataInicio == null ? "" : "AND CAST(si.DataCadastro AS DATE) >= '" + DataInicio.Value.ToString("yyyy-MM-dd") + "'")}
                                {(DataFinal == null ? "" : "AND CAST(si.DataCadastro AS DATE) <= '" + DataFinal.Value.ToString("yyyy-MM-dd") + "'")}
								{(Mes == null ? "" : "AND CAST(si.Mes AS INT) = '" + Mes.Value.ToString() + "'")}
								{(Ano == null ? "" : "AND CAST(si.Ano AS INT) = '" + Ano.Value.ToString() + "'")}
								{Cancelado}
                                AND (@Descricao IS NULL OR si.Descricao LIKE '%' + @Descricao + '%' )
								AND (@Search = '' 
                                    OR si.Descricao LIKE '%' + @Search + '%'
									OR si.Mes LIKE '%' + @Search + '%'
									OR si.Ano LIKE '%' + @Search + '%'
								)
                                ";

            // The total is always counted here, since there is no earlier total to reuse; it is
            // selected but never copied back to the caller.
            _sqlComando.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
            _sqlComando.AppendLine(sqlFrom + "); ");

            _sqlComando.AppendLine($@"
				SELECT @QuantidadeTotal AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                si.SICIID, si.GUID, si.EmpresaID, si.Descricao, si.Ano, si.Mes, si.NomeArquivo, si.CaminhoArquivo, si.Arquivo, si.CadastroID, si.DataCadastro, si.Cancelado, si.CanceladoID,
				si.DataCancelado, si.Aprovada, si.AprovadaID, si.DataAprovada, uc.Nome as Cadastro
                ");

            _sqlComando.AppendLine(sqlFrom);

            // The sort column name comes from OrderColumn and is checked against the same
            // character pattern; Order itself only decides the direction.
            if (datatable.Order != null)
            {
                string colName = datatable.OrderColumn;
                if (colName == "GUID") colName = "si.SICIID";
                if (!Regex.IsMatch(colName ?? "", @"^[A-Za-z0-9_.]+$")) colName = "1";
                string dir = ((string)datatable.Order).ToUpper() == "ASC" ? "ASC" : "DESC";
                _sqlComando.AppendLine($"ORDER BY {colName} {dir} ");
            }
            else
            {
                // Without an order the default is ascending on the first selected column, whereas
                // the grid version defaults to descending.
                _sqlComando.AppendLine("ORDER BY 1 ASC ");
            }

            _cn.ComandoSQL.CommandText = _sqlComando.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            // A null or empty Search becomes an empty string, which switches the search block off
            // in the SQL.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.Search != null ? (!string.IsNullOrEmpty(datatable.Search) ? datatable.Search.Trim() ?? "" : "") : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", datatable.Descricao != null ? datatable.Descricao.Trim() ?? "" : "");

            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);

            // An error or an empty result returns an empty list, not null; null is returned only
            // when there is no user.
            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SICI classe = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SICI();
                    classe.SICIID = int.Parse(dr["SICIID"].ToString());
                    classe.GUID = (Guid?)dr["GUID"];
                    classe.EmpresaID = (int)dr["EmpresaID"];
                    classe.Descricao = dr["Descricao"].ToString();
                    classe.Ano = dr["Ano"].ToString() == "" ? (int?)null : (int)dr["Ano"];
                    classe.Mes = dr["Mes"].ToString() == "" ? (int?)null : (int)dr["Mes"];
                    classe.NomeArquivo = dr["NomeArquivo"].ToString();
                    classe.CaminhoArquivo = dr["CaminhoArquivo"].ToString();
                    classe.Arquivo = dr["Arquivo"].ToString();
                    classe.Cadastro = dr["Cadastro"].ToString();
                    classe.CadastroID = (int)dr["CadastroID"];
                    classe.DataCadastro = (DateTime)dr["DataCadastro"];
                    classe.Cancelado = (bool)dr["Cancelado"];
                    classe.CanceladoID = dr["CanceladoID"].ToString() == "" ? (int?)null : (int)dr["CanceladoID"];
                    classe.DataCancelado = dr["DataCancelado"].ToString() == "" ? (DateTime?)null : (DateTime)dr["DataCancelado"];
                    classe.Aprovada = (bool)dr["Aprovada"];
                    classe.AprovadaID = dr["AprovadaID"].ToString() == "" ? (int?)null : (int)dr["AprovadaID"];
                    classe.DataAprovada = dr["DataAprovada"].ToString() == "" ? (DateTime?)null : (DateTime)dr["DataAprovada"];

                    lstRetorno.Add(classe);
                }
            }

            return lstRetorno;
        }

        /// <summary>
        /// Returns null when there is no user, when the select fails or when no row has that key.
        /// There is no join with Users, so Cadastro stays unset on the result.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SICI SelectByID(int SICIID)
        {
            if (_userBO == null)
            {
                return null;
            }

            string sql = string.Format(@"
				SELECT 
				SICIID, GUID, EmpresaID, Descricao, Ano, Mes, NomeArquivo, CaminhoArquivo, Arquivo, CadastroID, DataCadastro,
				Cancelado, CanceladoID, DataCancelado, Aprovada, AprovadaID, DataAprovada
				FROM NFModelo62_SICI WITH (NOLOCK) 
				WHERE SICIID = @SICIID");

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@SICIID", SICIID));

            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);

            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                // GUID, EmpresaID, CadastroID, DataCadastro, Cancelado and Aprovada are cast
                // directly and must not be NULL; the other nullable columns go through the
                // empty-string test.
                SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SICI classe = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SICI()
                {
                    SICIID = int.Parse(dt.Rows[0]["SICIID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                    Descricao = dt.Rows[0]["Descricao"].ToString(),
                    Ano = dt.Rows[0]["Ano"].ToString() == "" ? (int?)null : (int)dt.Rows[0]["Ano"],
                    Mes = dt.Rows[0]["Mes"].ToString() == "" ? (int?)null : (int)dt.Rows[0]["Mes"],
                    NomeArquivo = dt.Rows[0]["NomeArquivo"].ToString(),
                    CaminhoArquivo = dt.Rows[0]["CaminhoArquivo"].ToString(),
                    Arquivo = dt.Rows[0]["Arquivo"].ToString(),
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
                    Cancelado = (bool)dt.Rows[0]["Cancelado"],
                    CanceladoID = dt.Rows[0]["CanceladoID"].ToString() == "" ? (int?)null : (int)dt.Rows[0]["CanceladoID"],
                    DataCancelado = dt.Rows[0]["DataCancelado"].ToString() == "" ? (DateTime?)null : (DateTime)dt.Rows[0]["DataCancelado"],
                    Aprovada = (bool)dt.Rows[0]["Aprovada"],
                    AprovadaID = dt.Rows[0]["AprovadaID"].ToString() == "" ? (int?)null : (int)dt.Rows[0]["AprovadaID"],
                    DataAprovada = dt.Rows[0]["DataAprovada"].ToString() == "" ? (DateTime?)null : (DateTime)dt.Rows[0]["DataAprovada"]

                };
                return classe;
            }
            return null;
        }

        /// <summary>
        /// Unlike SelectByID it joins Users to fill Cadastro, so with the INNER JOIN a row whose
        /// CadastroID matches no user comes back as null, and Update, Delete, UpdateCancelar and
        /// UpdateAprovar then report it as not found.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SICI SelectByGUID(Guid GUID)
        {
            if (_userBO == null)
            {
                return null;
            }

            string sql = string.Format(@"
				SELECT 
				si.SICIID, si.GUID, si.EmpresaID, si.Descricao, si.Ano, si.Mes, si.NomeArquivo, si.CaminhoArquivo, si.Arquivo, si.CadastroID, si.DataCadastro,
				si.Cancelado, si.CanceladoID, si.DataCancelado, si.Aprovada, si.AprovadaID, si.DataAprovada, uc.Nome as Cadastro
				FROM NFModelo62_SICI si WITH (NOLOCK) 
				INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = si.CadastroID
				WHERE si.GUID = @GUID");

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);

            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SICI classe = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SICI()
                {
                    SICIID = int.Parse(dt.Rows[0]["SICIID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                    Descricao = dt.Rows[0]["Descricao"].ToString(),
                    Ano = dt.Rows[0]["Ano"].ToString() == "" ? (int?)null : (int)dt.Rows[0]["Ano"],
                    Mes = dt.Rows[0]["Mes"].ToString() == "" ? (int?)null : (int)dt.Rows[0]["Mes"],
                    NomeArquivo = dt.Rows[0]["NomeArquivo"].ToString(),
                    CaminhoArquivo = dt.Rows[0]["CaminhoArquivo"].ToString(),
                    Arquivo = dt.Rows[0]["Arquivo"].ToString(),
                    Cadastro = dt.Rows[0]["Cadastro"].ToString(),
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
                    Cancelado = (bool)dt.Rows[0]["Cancelado"],
                    CanceladoID = dt.Rows[0]["CanceladoID"].ToString() == "" ? (int?)null : (int)dt.Rows[0]["CanceladoID"],
                    DataCancelado = dt.Rows[0]["DataCancelado"].ToString() == "" ? (DateTime?)null : (DateTime)dt.Rows[0]["DataCancelado"],
                    Aprovada = (bool)dt.Rows[0]["Aprovada"],
                    AprovadaID = dt.Rows[0]["AprovadaID"].ToString() == "" ? (int?)null : (int)dt.Rows[0]["AprovadaID"],
                    DataAprovada = dt.Rows[0]["DataAprovada"].ToString() == "" ? (DateTime?)null : (DateTime)dt.Rows[0]["DataAprovada"]

                };
                return classe;
            }
            return null;
        }

        /// <summary>
        /// Counts the rows that are not cancelled for one company, year and month, with EmpresaID
        /// taken from the argument rather than the user; two active rows and one cancelled row for
        /// the same period return 2, and any failure returns 0.
        /// </summary>
        public int SelectByCountAmf(int EmpresaID, int Ano, int Mes)
        {
            string sql = string.Format(@"
            SELECT       Count(SICIID) as SICIID FROM         NFModelo62_SICI WITH (NOLOCK) 
            WHERE (EmpresaID = @EmpresaID) and (Ano = @Ano) AND (Mes = @Mes) 
            AND (Cancelado = 0)");

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", Ano));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", Mes));

            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);

            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                return int.Parse(dt.Rows[0]["SICIID"].ToString());
            }
            return 0;
        }

        /// <summary>
        /// Overload that uses the "Normal" status, so it always clears SICIID_Normal.
        /// </summary>
        public bool Update_NFModelo62_SICIId_SetNUll(int SICIId)
        {
            return Update_NFModelo62_SICIId_SetNUll(SICIId, "Normal");
        }

        /// <summary>
        /// Picks the NFModelo62 column from Status: any text containing "Substit", ignoring case,
        /// such as "substituta", selects SICIID_Substituta; null, blank or anything else selects
        /// SICIID_Normal.
        /// </summary>
        public bool Update_NFModelo62_SICIId_SetNUll(int SICIId, object Status)
        {
            string statusStr = Status == null ? "Normal" : Status.ToString();

            string key = !string.IsNullOrWhiteSpace(statusStr) && statusStr.IndexOf("Substit", StringComparison.OrdinalIgnoreCase) >= 0
                ? "SICIID_Substituta"
                : "SICIID_Normal";

            // The column name is interpolated, but it can only be one of the two literals above;
            // every NFModelo62 row pointing at this SICI in that column is set to NULL.
            string sql = $"UPDATE NFModelo62 SET {key} = NULL WHERE {key} = @SICIID";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@SICIID", SICIId));

            ErrorComando error = _cn.ExecutaComando();
            // Reports only the command's Success flag, not how many rows were changed.
            return error.Success;
        }

        /// <summary>
        /// Builds text such as "SICI 'name' excluído." from the stored description; getLogInsert
        /// below does the same with "inserido.".
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder s = new StringBuilder();

            s.Append(strItem + " '" + Nome + "' excluído.");

            return s.ToString();
        }

        private string getLogInsert(string Nome)
        {
            StringBuilder s = new StringBuilder();

            s.Append(strItem + " '" + Nome + "' inserido.");

            return s.ToString();
        }

        /// <summary>
        /// Appends one line per field whose old and new values differ, in a fixed field order.
        /// Nullable Ano and Mes compare null against a number as different, and the header is added
        /// only when at least one line exists. Example: only Mes going from 4 to 5 gives "SICI 'X'
        /// alterado:\nMes do sici alterado de '4' para '5'.\n", where X is the new description;
        /// with no differences the result is "".
        /// </summary>
        private string getLogUpdate(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SICI OLD, SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SICI NEW)
        {
            StringBuilder s = new StringBuilder();

            if (OLD.GUID != NEW.GUID)
                s.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID + "' para '" + NEW.GUID + "'.\n");
            if (OLD.Descricao != NEW.Descricao)
                s.Append("Descricao do " + strItem.ToLower() + " alterado de '" + OLD.Descricao + "' para '" + NEW.Descricao + "'.\n");
            if (OLD.Ano != NEW.Ano)
                s.Append("Ano do " + strItem.ToLower() + " alterado de '" + OLD.Ano + "' para '" + NEW.Ano + "'.\n");
            if (OLD.Mes != NEW.Mes)
                s.Append("Mes do " + strItem.ToLower() + " alterado de '" + OLD.Mes + "' para '" + NEW.Mes + "'.\n");
            if (OLD.NomeArquivo != NEW.NomeArquivo)
                s.Append("Nome do Arquivo " + strItem.ToLower() + " alterado de '" + OLD.NomeArquivo + "' para '" + NEW.NomeArquivo + "'.\n");
            if (OLD.CaminhoArquivo != NEW.CaminhoArquivo)
                s.Append("Caminho do Arquivo do " + strItem.ToLower() + " alterado de '" + OLD.CaminhoArquivo + "' para '" + NEW.CaminhoArquivo + "'.\n");
            if (OLD.Arquivo != NEW.Arquivo)
                s.Append("Arquivo do " + strItem.ToLower() + " alterado de '" + OLD.Arquivo + "' para '" + NEW.Arquivo + "'.\n");

            if (s.ToString() != "")
                s.Insert(0, strItem + " '" + NEW.Descricao + "' alterado:\n");

            return s.ToString();
        }

        /// <summary>
        /// true gives "CANCELADO" and false gives "ATIVO"; callers pass the negation of the stored
        /// Cancelado flag.
        /// </summary>
        private string getLogUpdateCancelar(string Nome, bool Cancelado)
        {
            StringBuilder s = new StringBuilder();

            s.Append("Status do " + strItem + " '" + Nome + "' alterado para '" + (Cancelado == true ? "CANCELADO" : "ATIVO") + "'.");

            return s.ToString();
        }

        /// <summary>
        /// true gives "APROVADO" and false gives "NÃO APROVADO"; the caller derives the flag from
        /// the row's Cancelado value.
        /// </summary>
        private string getLogUpdateAprovar(string Nome, bool Aprovado)
        {
            StringBuilder s = new StringBuilder();

            s.Append("Status do " + strItem + " '" + Nome + "' alterado para '" + (Aprovado == true ? "APROVADO" : "NÃO APROVADO") + "'.");

            return s.ToString();
        }
    }
}

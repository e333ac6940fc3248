/*
 * Reads and writes rows of the NFModelo5565_Emitente table through one shared Connection, whose
 * ComandoSQL each method sets and fills with parameters before running it. Insert, Update and
 * Delete run only when a UsuarioBO was supplied, and after a successful write they add an audit
 * row through Logs, built from the user's company, user id and IP. Update and Delete first call
 * SelectByGUID to confirm the row exists and to get the old values for the log text.
 * SelectDataToDatatable serves paged, sorted and filtered grid requests, scoped to the notas of
 * the user's company, and writes the totals back into the request model.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using NFModelo5565_EmitenteBO = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Emitente;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    /// <summary>
    /// Data-access class for the emitente rows of a NFModelo5565 nota. With no UsuarioBO every
    /// public method stops at once without touching the database: writes return a failed
    /// ErrorComando with LinhasAfetadas -1 and selects return null.
    /// </summary>
    public class NFModelo5565_Emitente
    {
        #region VARIAVEIS
        /// <summary>
        /// Created in the constructor and shared by every method; each call replaces CommandText
        /// and adds its parameters on the same ComandoSQL.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Optional user context; its EmpresaID scopes the grid query, and its UserID, EmpresaID
        /// and IP fill CadastroID and the audit rows.
        /// </summary>
        private UsuarioBO _userBO;

        /// <summary>
        /// Holds the ID of the last row created by Insert; Insert resets it to 0 first, so it stays
        /// 0 when the insert returns no row.
        /// </summary>
        private long _id;
        public long _ID
        {
            get { return _id; }
            set { _id = value; }
        }
        #endregion

        /// <summary>
        /// userBO defaults to null, and a null user turns every later call into the early-return
        /// path.
        /// </summary>
        public NFModelo5565_Emitente(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Prefix used in every log text built by the getLog methods, and lower-cased inside the
        /// per-field lines of getLogUpdate.
        /// </summary>
        private string strItem = "NFModelo5565_Emitente";
        /// <summary>
        /// Deletes the row with the given GUID. Returns a failed ErrorComando (LinhasAfetadas -1)
        /// when there is no user or the row is missing, otherwise the ErrorComando from
        /// ExecutaComando.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                // The lookup comes before the DELETE because the Razao for the log and the ID for
                // IDTabela can no longer be read once the row is gone.
                NFModelo5565_EmitenteBO _item = SelectByGUID(GUID);
                if (_item == null) { return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = $"Erro ao processar a ação Delete. Registro não encontrado." }; }
                // Built before the DELETE from the values just loaded, e.g. "NFModelo5565_Emitente
                // 'ACME' excluído.".
                string Log = getLogDelete(_item.Razao);

                string strSQL = string.Format(@"DELETE FROM NFModelo5565_Emitente WHERE @GUID = GUID");

                _cn.ComandoSQL.CommandText = strSQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                ErrorComando response = _cn.ExecutaComando();

                // An audit row is written only when at least one row was deleted; a delete that
                // matched nothing returns its response with no log.
                if (response.LinhasAfetadas > 0)
                {
                    // Logging errors, including a missing EmpresaID or UserID value, are swallowed
                    // by the empty catch, so they never change the response returned to the
                    // caller.
                    try
                    {
                        SyriVia.Classes.AcessoDados.Logs _itemLog = new SyriVia.Classes.AcessoDados.Logs();
                        Logs _classeLogs = new Logs(null);
                        _itemLog.EmpresaID = _userBO.EmpresaID.Value;
                        _itemLog.CadastroID = _userBO.UserID.Value;
                        _itemLog.IDTabela = _item.ID;
                        _itemLog.Tabela = "NFModelo5565_Emitente";
                        _itemLog.Tela = "NFModelo5565_Emitente";
                        _itemLog.Log = Log;
                        _itemLog.IP = _userBO.IP;
                        _classeLogs.Insert(_itemLog);
                    }
                    catch { }
                }

                return response;
            }

            return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = $"Erro ao processar a ação Delete. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Inserts a new row from classe and, on success, writes the generated ID and GUID back
        /// into classe and into _id. The result of ExecutaSelect is returned, so Success shows
        /// whether the statement ran.
        /// </summary>
        public ErrorComando Insert(NFModelo5565_EmitenteBO classe)
        {
            if (_userBO != null)
            {
                // The log text uses the Razao passed in, e.g. "NFModelo5565_Emitente 'ACME'
                // inserido.".
                string Log = getLogInsert(classe.Razao);

                // The INSERT text is passed to Utils.Get_InsertSQL_DBCCCHECKIDENT together with
                // the table and its identity column "ID". GUID is not in the column list, so its
                // value comes from the database and is read back through the OUTPUT clause.
                string SQLTransaction = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFModelo5565_Emitente", "ID", $@"
					INSERT INTO NFModelo5565_Emitente 
					(NotaFiscalID, CNPJCPF, Razao, NomeFantasia, IE, IEST, IM, CNAE, Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, Codigo_Pais, Pais, Telefone, CRT, CadastroID) 
					OUTPUT INSERTED.ID, INSERTED.GUID 
					VALUES 
					(@NotaFiscalID, @CNPJCPF, @Razao, @NomeFantasia, @IE, @IEST, @IM, @CNAE, @Logradouro, @Numero, @Complemento, @Bairro, 
                    @Codigo_Mun, @Municipio, @UF, @CEP, @Codigo_Pais, @Pais, @Telefone, @CRT, @CadastroID)");
                // The statement returns rows through OUTPUT INSERTED, so it is run with
                // ExecutaSelect rather than ExecutaComando.
                _cn.ComandoSQL.CommandText = SQLTransaction;

                // Every column value goes in as a SqlParameter, so the values from classe are
                // never joined into the SQL text.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCPF", classe.CNPJCPF));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Razao", classe.Razao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeFantasia", classe.NomeFantasia));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IE", classe.IE));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IEST", classe.IEST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IM", classe.IM));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNAE", classe.CNAE));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Logradouro", classe.Logradouro));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Numero", classe.Numero));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Complemento", classe.Complemento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Bairro", classe.Bairro));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo_Mun", classe.Codigo_Mun));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Municipio", classe.Municipio));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UF", classe.UF));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CEP", classe.CEP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo_Pais", classe.Codigo_Pais));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Pais", classe.Pais));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Telefone", classe.Telefone));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CRT", classe.CRT));
                // UserID.Value is read outside any try block, so Insert needs UserID to have a
                // value even though _userBO is not null.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));

                _id = 0;
                ErrorComando response = new ErrorComando();
                DataTable dtTable = _cn.ExecutaSelect(ref response);
                if (response.Success && dtTable != null && dtTable.Rows.Count > 0)
                {
                    // ID is read through ToString and long.Parse, which works whatever integer
                    // type the column returns. GUID is unboxed directly, so that column must hold
                    // a uniqueidentifier.
                    _id = long.Parse(dtTable.Rows[0]["ID"].ToString());
                    classe.ID = long.Parse(dtTable.Rows[0]["ID"].ToString());
                    classe.GUID = (Guid)dtTable.Rows[0]["GUID"];
                    // Same swallowed logging as Delete; a failed log leaves the inserted row and
                    // the successful response as they are.
                    try
                    {
                        SyriVia.Classes.AcessoDados.Logs _itemLog = new SyriVia.Classes.AcessoDados.Logs();
                        Logs _classeLogs = new Logs(null);
                        _itemLog.EmpresaID = _userBO.EmpresaID.Value;
                        _itemLog.CadastroID = _userBO.UserID.Value;
                        _itemLog.IDTabela = classe.ID;
                        _itemLog.Tabela = "NFModelo5565_Emitente";
                        _itemLog.Tela = "NFModelo5565_Emitente";
                        _itemLog.Log = Log;
                        _itemLog.IP = _userBO.IP;
                        _classeLogs.Insert(_itemLog);
                    }
                    catch { }
                }

                return response;
            }

            return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = $"Erro ao processar a ação Insert. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Overwrites the editable columns of the row whose GUID matches classe.GUID. NotaFiscalID,
        /// CadastroID and DataCadastro are not in the SET list, so Update cannot move an emitente
        /// to another nota.
        /// </summary>
        public ErrorComando Update(NFModelo5565_EmitenteBO classe)
        {
            if (_userBO != null)
            {
                // Loads the stored row before the write, both to return "Registro não encontrado"
                // when it is missing and to compare old and new values in getLogUpdate.
                NFModelo5565_EmitenteBO _itemOLD = SelectByGUID(classe.GUID);
                if (_itemOLD == null) { return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = $"Erro ao processar a ação Update. Registro não encontrado." }; }
                // Built before the UPDATE, while _itemOLD still holds the values as they were
                // stored.
                string Log = getLogUpdate(_itemOLD, classe);

                string Strsql = string.Format(@"
					UPDATE NFModelo5565_Emitente SET 
					CNPJCPF = @CNPJCPF, 
					Razao = @Razao, 
					NomeFantasia = @NomeFantasia, 
					IE = @IE, 
					IEST = @IEST, 
					IM = @IM, 
					CNAE = @CNAE, 
					Logradouro = @Logradouro, 
					Numero = @Numero, 
					Complemento = @Complemento, 
					Bairro = @Bairro, 
					Codigo_Mun = @Codigo_Mun, 
					Municipio = @Municipio, 
					UF = @UF, 
					CEP = @CEP, 
					Codigo_Pais = @Codigo_Pais, 
					Pais = @Pais, 
					Telefone = @Telefone, 
					CRT = @CRT 
					WHERE GUID = @GUID");

                _cn.ComandoSQL.CommandText = Strsql;

                // Parameters are matched by name, so the order they are added in does not have to
                // follow the SET list (IM is added before IEST here).
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCPF", classe.CNPJCPF));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Razao", classe.Razao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeFantasia", classe.NomeFantasia));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IE", classe.IE));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IM", classe.IM));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IEST", classe.IEST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNAE", classe.CNAE));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Logradouro", classe.Logradouro));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Numero", classe.Numero));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Complemento", classe.Complemento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Bairro", classe.Bairro));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo_Mun", classe.Codigo_Mun));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Municipio", classe.Municipio));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UF", classe.UF));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CEP", classe.CEP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo_Pais", classe.Codigo_Pais));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Pais", classe.Pais));
                // Only here does Telefone go through Utils.FiltraNumeros before being stored;
                // Insert stores classe.Telefone as given.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Telefone", Utils.FiltraNumeros(classe.Telefone)));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CRT", classe.CRT));

                ErrorComando response = _cn.ExecutaComando();

                // An UPDATE whose values equal the stored ones still counts as an affected row in
                // SQL Server, so a log is written even when getLogUpdate returned an empty string.
                if (response.LinhasAfetadas > 0)
                {
                    try
                    {
                        SyriVia.Classes.AcessoDados.Logs _itemLog = new SyriVia.Classes.AcessoDados.Logs();
                        Logs _classeLogs = new Logs(null);
                        _itemLog.EmpresaID = _userBO.EmpresaID.Value;
                        _itemLog.CadastroID = _userBO.UserID.Value;
                        _itemLog.IDTabela = _itemOLD.ID;
                        _itemLog.Tabela = "NFModelo5565_Emitente";
                        _itemLog.Tela = "NFModelo5565_Emitente";
                        _itemLog.Log = Log;
                        _itemLog.IP = _userBO.IP;
                        _classeLogs.Insert(_itemLog);
                    }
                    catch { }
                }

                return response;
            }

            return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = $"Erro ao processar a ação Update. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Answers a grid request. It builds one batch that may first count the total, then returns
        /// a single page of rows, and copies QuantidadeTotal and Resultados from the first row into
        /// datatable.recordsTotal and recordsFiltered. It returns an empty list, not null, when
        /// nothing matches.
        /// </summary>
        public List<NFModelo5565_EmitenteBO> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO == null) { return null; }

            List<NFModelo5565_EmitenteBO> list = new List<NFModelo5565_EmitenteBO>();
            StringBuilder sbSql = new StringBuilder();
            string Ativo = "";
            // Optional filter on the Ativo column. The search value is split on commas, each piece
            // is trimmed, and only pieces that parse as int are kept, so "1, x ,0" becomes "1,0"
            // and then " AND Ativo in (1,0)".
            if (datatable.columns.Find(x => x.data == "Ativo") != null)
            {
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                {
                    Ativo = string.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue(""));
                    Ativo = string.Join(",", Ativo.Split(',').Select(v => v.Trim()).Where(v => int.TryParse(v, out _)));
                }
            }
            // If no piece survives, the filter is dropped completely instead of producing an empty
            // IN list.
            Ativo = string.IsNullOrEmpty(Ativo) ? "" : " AND Ativo in (" + Ativo + ")";

            // Shared FROM/WHERE used by both the count and the page query, so the two counts apply
            // the same filters. It keeps only emitentes whose NotaFiscalID belongs to an
            // NFModelo5565 row of the user's EmpresaID.
            string strFROM = $@" FROM NFModelo5565_Emitente WITH (NOLOCK) 
                                WHERE NotaFiscalID IN (SELECT NotaFiscalID FROM NFModelo5565 WITH (NOLOCK) WHERE EmpresaID = @EmpresaID) 
                                {Ativo}
                                AND (@Razao IS NULL OR Razao LIKE '%' + @Razao + '%' )
                                ";

            // recordsTotal 0 means the caller has no total yet, so the batch declares
            // @QuantidadeTotal and counts first. Otherwise the caller's value is placed in the
            // SELECT as a literal; for example, 250 becomes "SELECT 250 AS QuantidadeTotal" and
            // the count is skipped.
            if (datatable.recordsTotal == 0)
            {
                sbSql.AppendLine($@"DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sbSql.AppendLine($@"{strFROM}); ");
            }

            // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so every returned row carries
            // the number of matching rows, not the page size.
            sbSql.AppendLine($@"
				SELECT {((datatable.recordsTotal == 0) ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                ID, GUID, NotaFiscalID, CNPJCPF, Razao, NomeFantasia, IE, IEST, IM, CNAE, Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, Codigo_Pais, Pais, Telefone, CRT, CadastroID, DataCadastro
                ");

            sbSql.AppendLine($@"{strFROM}");

            // Only the first order entry is used, and order.column indexes datatable.columns to
            // get the sort field.
            if (datatable.order.Count > 0)
            {
                var order = datatable.order[0]; var item = datatable.columns[order.column];
                // A request to sort by GUID is sorted by ID instead.
                string columnName = item.data; if (item.data == "GUID") { columnName = "ID"; }
                // Any name containing something other than letters, digits or underscores falls
                // back to ID, because the name is inserted directly into the ORDER BY text.
                if (string.IsNullOrEmpty(columnName) || !columnName.All(ch => char.IsLetterOrDigit(ch) || ch == '_')) { columnName = "ID"; }
                // The direction is ASC only when dir equals "asc" in any case; every other value
                // gives DESC. With @Start 20 and @Length 10, rows 21 to 30 of the sorted set are
                // returned.
                sbSql.AppendLine($@"ORDER BY {columnName} {(order.dir.ToUpper() == "ASC" ? "ASC" : "DESC")} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                sbSql.AppendLine($@"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            _cn.ComandoSQL.CommandText = sbSql.ToString();

            // Parameters are added after the SQL text is complete; @EmpresaID is passed as the
            // nullable value itself.
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", (datatable.search == null) ? "" : (!string.IsNullOrEmpty(datatable.search.value) ? (datatable.search.value.Trim() ?? "") : ""));
            // A null Razao search becomes "", and since @Razao is then not NULL, the LIKE '%' + ''
            // + '%' test matches every row whose Razao is not NULL.
            _cn.ComandoSQL.Parameters.AddWithValue("@Razao", (datatable.columns.Find(x => x.data == "Razao").search.value == null) ? "" : ((datatable.columns.Find(x => x.data == "Razao").search.value.Trim() ?? "")));

            ErrorComando response = new ErrorComando();
            DataTable dtTable = _cn.ExecutaSelect(ref response);
            if (response.Success && dtTable != null && dtTable.Rows.Count > 0)
            {
                // The same column mapping appears in SelectByID, SelectByGUID and SelectListByXYZ,
                // and any column change has to be made in all four places.
                foreach (DataRow dr in dtTable.Rows)
                {
                    NFModelo5565_EmitenteBO itemBO = new NFModelo5565_EmitenteBO();
                    itemBO.ID = long.Parse(dr["ID"].ToString());
                    itemBO.GUID = (Guid)dr["GUID"];
                    // These direct casts unbox, so they need the exact column types: long for
                    // NotaFiscalID, int for Codigo_Mun, CRT and CadastroID, and a non-null
                    // DateTime for DataCadastro. Any other type or a NULL throws
                    // InvalidCastException.
                    itemBO.NotaFiscalID = (long)dr["NotaFiscalID"];
                    itemBO.CNPJCPF = dr["CNPJCPF"].ToString();
                    itemBO.Razao = dr["Razao"].ToString();
                    itemBO.NomeFantasia = dr["NomeFantasia"].ToString();
                    itemBO.IE = dr["IE"].ToString();
                    itemBO.IEST = dr["IEST"].ToString();
                    itemBO.IM = dr["IM"].ToString();
                    itemBO.CNAE = dr["CNAE"].ToString();
                    itemBO.Logradouro = dr["Logradouro"].ToString();
                    itemBO.Numero = dr["Numero"].ToString();
                    itemBO.Complemento = dr["Complemento"].ToString();
                    itemBO.Bairro = dr["Bairro"].ToString();
                    itemBO.Codigo_Mun = (int)dr["Codigo_Mun"];
                    itemBO.Municipio = dr["Municipio"].ToString();
                    itemBO.UF = dr["UF"].ToString();
                    itemBO.CEP = dr["CEP"].ToString();
                    // DBNull.ToString() is "", which is how a NULL Codigo_Pais is turned into a
                    // null int?.
                    itemBO.Codigo_Pais = (dr["Codigo_Pais"].ToString() == "") ? null : ((int?)dr["Codigo_Pais"]);
                    itemBO.Pais = dr["Pais"].ToString();
                    itemBO.Telefone = dr["Telefone"].ToString();
                    itemBO.CRT = (int)dr["CRT"];
                    itemBO.CadastroID = (int)dr["CadastroID"];
                    itemBO.DataCadastro = (DateTime)dr["DataCadastro"];
                    list.Add(itemBO);
                }

                // Both totals are read from the first row only, since the window count and
                // QuantidadeTotal repeat on every row. When no row comes back, datatable keeps the
                // values it came in with.
                datatable.recordsTotal = dtTable.Rows[0]["QuantidadeTotal"].GetValue(0L);
                datatable.recordsFiltered = dtTable.Rows[0]["Resultados"].GetValue(0L);
            }

            return list;
        }

        /// <summary>
        /// Returns the row with that ID, or null when there is no user, the query fails or nothing
        /// matches; only the first row is read.
        /// </summary>
        public NFModelo5565_EmitenteBO SelectByID(long ID)
        {
            if (_userBO == null) { return null; }

            string strSQL = string.Format(@"
				SELECT 
				ID, GUID, NotaFiscalID, CNPJCPF, Razao, NomeFantasia, IE, IEST, IM, CNAE, 
				Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, 
				Codigo_Pais, Pais, Telefone, CRT, CadastroID, DataCadastro
				FROM NFModelo5565_Emitente WITH (NOLOCK)  
				WHERE ID = @ID");

            _cn.ComandoSQL.CommandText = strSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", ID));

            ErrorComando response = new ErrorComando();
            DataTable dtTable = _cn.ExecutaSelect(ref response);
            if (response.Success && dtTable != null && dtTable.Rows.Count > 0)
            {
                // Same field mapping and type requirements as the grid loop, applied to a single
                // row.
                NFModelo5565_EmitenteBO _item = new NFModelo5565_EmitenteBO
                {
                    ID = long.Parse(dtTable.Rows[0]["ID"].ToString()),
                    GUID = (Guid)dtTable.Rows[0]["GUID"],
                    NotaFiscalID = (long)dtTable.Rows[0]["NotaFiscalID"],
                    CNPJCPF = dtTable.Rows[0]["CNPJCPF"].ToString(),
                    Razao = dtTable.Rows[0]["Razao"].ToString(),
                    NomeFantasia = dtTable.Rows[0]["NomeFantasia"].ToString(),
                    IE = dtTable.Rows[0]["IE"].ToString(),
                    IEST = dtTable.Rows[0]["IEST"].ToString(),
                    IM = dtTable.Rows[0]["IM"].ToString(),
                    CNAE = dtTable.Rows[0]["CNAE"].ToString(),
                    Logradouro = dtTable.Rows[0]["Logradouro"].ToString(),
                    Numero = dtTable.Rows[0]["Numero"].ToString(),
                    Complemento = dtTable.Rows[0]["Complemento"].ToString(),
                    Bairro = dtTable.Rows[0]["Bairro"].ToString(),
                    Codigo_Mun = (int)dtTable.Rows[0]["Codigo_Mun"],
                    Municipio = dtTable.Rows[0]["Municipio"].ToString(),
                    UF = dtTable.Rows[0]["UF"].ToString(),
                    CEP = dtTable.Rows[0]["CEP"].ToString(),
                    Codigo_Pais = (dtTable.Rows[0]["Codigo_Pais"].ToString()=="") ? null : ((int?)dtTable.Rows[0]["Codigo_Pais"]),
                    Pais = dtTable.Rows[0]["Pais"].ToString(),
                    Telefone = dtTable.Rows[0]["Telefone"].ToString(),
                    CRT = (int)dtTable.Rows[0]["CRT"],
                    CadastroID = (int)dtTable.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dtTable.Rows[0]["DataCadastro"],
                };

                return _item;
            }

            return null;
        }

        /// <summary>
        /// Returns the row with that GUID, or null in the same cases as SelectByID. Delete and
        /// Update treat that null as "Registro não encontrado".
        /// </summary>
        public NFModelo5565_EmitenteBO SelectByGUID(Guid GUID)
        {
            if (_userBO == null) { return null; }

            string strSQL = string.Format(@"
				SELECT 
				ID, GUID, NotaFiscalID, CNPJCPF, Razao, NomeFantasia, IE, IEST, IM, CNAE, 
				Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, 
				Codigo_Pais, Pais, Telefone, CRT, CadastroID, DataCadastro
				FROM NFModelo5565_Emitente WITH (NOLOCK)   
				WHERE GUID = @GUID");

            _cn.ComandoSQL.CommandText = strSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            ErrorComando response = new ErrorComando();
            DataTable dtTable = _cn.ExecutaSelect(ref response);
            if (response.Success && dtTable != null && dtTable.Rows.Count > 0)
            {
                NFModelo5565_EmitenteBO _item = new NFModelo5565_EmitenteBO
                {
                    ID = long.Parse(dtTable.Rows[0]["ID"].ToString()),
                    GUID = (Guid)dtTable.Rows[0]["GUID"],
                    NotaFiscalID = (long)dtTable.Rows[0]["NotaFiscalID"],
                    CNPJCPF = dtTable.Rows[0]["CNPJCPF"].ToString(),
                    Razao = dtTable.Rows[0]["Razao"].ToString(),
                    NomeFantasia = dtTable.Rows[0]["NomeFantasia"].ToString(),
                    IE = dtTable.Rows[0]["IE"].ToString(),
                    IEST = dtTable.Rows[0]["IEST"].ToString(),
                    IM = dtTable.Rows[0]["IM"].ToString(),
                    CNAE = dtTable.Rows[0]["CNAE"].ToString(),
                    Logradouro = dtTable.Rows[0]["Logradouro"].ToString(),
                    Numero = dtTable.Rows[0]["Numero"].ToString(),
                    Complemento = dtTable.Rows[0]["Complemento"].ToString(),
                    Bairro = dtTable.Rows[0]["Bairro"].ToString(),
                    Codigo_Mun = (int)dtTable.Rows[0]["Codigo_Mun"],
                    Municipio = dtTable.Rows[0]["Municipio"].ToString(),
                    UF = dtTable.Rows[0]["UF"].ToString(),
                    CEP = dtTable.Rows[0]["CEP"].ToString(),
                    Codigo_Pais = (dtTable.Rows[0]["Codigo_Pais"].ToString()=="") ? null : ((int?)dtTable.Rows[0]["Codigo_Pais"]),
                    Pais = dtTable.Rows[0]["Pais"].ToString(),
                    Telefone = dtTable.Rows[0]["Telefone"].ToString(),
                    CRT = (int)dtTable.Rows[0]["CRT"],
                    CadastroID = (int)dtTable.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dtTable.Rows[0]["DataCadastro"],
                };

                return _item;
            }

            return null;
        }

        public List<NFModelo5565_EmitenteBO> SelectListByXYZ(object XYZ)
        {
            if (_userBO == null) { return null; }

            string strSQL = string.Format(@"
				SELECT 
				ID, GUID, NotaFiscalID, CNPJCPF, Razao, NomeFantasia, IE, IEST, IM, CNAE, 
				Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, 
				Codigo_Pais, Pais, Telefone, CRT, CadastroID, DataCadastro
				FROM NFModelo5565_Emitente WITH (NOLOCK)  
				WHERE XYZ = @XYZ");

            _cn.ComandoSQL.CommandText = strSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

            ErrorComando response = new ErrorComando();
            DataTable dtTable = _cn.ExecutaSelect(ref response);
            if (response.Success && dtTable != null && dtTable.Rows.Count > 0)
            {
                List<NFModelo5565_EmitenteBO> list = new List<NFModelo5565_EmitenteBO>();
                foreach (DataRow dr in dtTable.Rows)
                {
                    NFModelo5565_EmitenteBO _item = new NFModelo5565_EmitenteBO();
                    _item.ID = long.Parse(dr["ID"].ToString());
                    _item.GUID = (Guid)dr["GUID"];
                    _item.NotaFiscalID = (long)dr["NotaFiscalID"];
                    _item.CNPJCPF = dr["CNPJCPF"].ToString();
                    _item.Razao = dr["Razao"].ToString();
                    _item.NomeFantasia = dr["NomeFantasia"].ToString();
                    _item.IE = dr["IE"].ToString();
                    _item.IEST = dr["IEST"].ToString();
                    _item.IM = dr["IM"].ToString();
                    _item.CNAE = dr["CNAE"].ToString();
                    _item.Logradouro = dr["Logradouro"].ToString();
                    _item.Numero = dr["Numero"].ToString();
                    _item.Complemento = dr["Complemento"].ToString();
                    _item.Bairro = dr["Bairro"].ToString();
                    _item.Codigo_Mun = (int)dr["Codigo_Mun"];
                    _item.Municipio = dr["Municipio"].ToString();
                    _item.UF = dr["UF"].ToString();
                    _item.CEP = dr["CEP"].ToString();
                    _item.Codigo_Pais = (dr["Codigo_Pais"].ToString() == "") ? null : ((int?)dr["Codigo_Pais"]);
                    _item.Pais = dr["Pais"].ToString();
                    _item.Telefone = dr["Telefone"].ToString();
                    _item.CRT = (int)dr["CRT"];
                    _item.CadastroID = (int)dr["CadastroID"];
                    _item.DataCadastro = (DateTime)dr["DataCadastro"];
                    list.Add(_item);
                }

                return list;
            }

            return null;
        }


        /// <summary>
        /// Builds the delete log line, e.g. Nome "ACME" gives "NFModelo5565_Emitente 'ACME'
        /// excluído.".
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder sbLog = new StringBuilder();
            sbLog.Append(strItem + " '" + Nome + "' excluído.");
            return sbLog.ToString();
        }

        /// <summary>
        /// Builds the insert log line in the same format, ending in "inserido.".
        /// </summary>
        private string getLogInsert(string Nome)
        {
            StringBuilder sbLog = new StringBuilder();
            sbLog.Append(strItem + " '" + Nome + "' inserido.");
            return sbLog.ToString();
        }

        /// <summary>
        /// Lists one line for each field whose old and new values differ, each ending in "\n".
        /// Strings are compared by value, and a null Codigo_Pais prints as an empty string between
        /// the quotes.
        /// </summary>
        private string getLogUpdate(NFModelo5565_EmitenteBO OLD, NFModelo5565_EmitenteBO NEW)
        {
            StringBuilder sbLog = new StringBuilder();

            // The old record is loaded by NEW.GUID, so this line only appears if the database
            // returns a GUID that compares different.
            if (OLD.GUID != NEW.GUID) { sbLog.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID.ToString() + "' para '" + NEW.GUID.ToString() + "'.\n"); }
            // NotaFiscalID, CadastroID and DataCadastro are compared against the object passed to
            // Update, although the UPDATE does not write them. Their lines therefore describe
            // differences in that object, not changes to the stored row.
            if (OLD.NotaFiscalID != NEW.NotaFiscalID) { sbLog.Append("NotaFiscalID do " + strItem.ToLower() + " alterado de '" + OLD.NotaFiscalID.ToString() + "' para '" + NEW.NotaFiscalID.ToString() + "'.\n"); }
            if (OLD.CNPJCPF != NEW.CNPJCPF) { sbLog.Append("CNPJCPF do " + strItem.ToLower() + " alterado de '" + OLD.CNPJCPF + "' para '" + NEW.CNPJCPF + "'.\n"); }
            if (OLD.Razao != NEW.Razao) { sbLog.Append("Razao do " + strItem.ToLower() + " alterado de '" + OLD.Razao + "' para '" + NEW.Razao + "'.\n"); }
            if (OLD.NomeFantasia != NEW.NomeFantasia) { sbLog.Append("NomeFantasia do " + strItem.ToLower() + " alterado de '" + OLD.NomeFantasia + "' para '" + NEW.NomeFantasia + "'.\n"); }
            if (OLD.IE != NEW.IE) { sbLog.Append("IE do " + strItem.ToLower() + " alterado de '" + OLD.IE + "' para '" + NEW.IE + "'.\n"); }
            if (OLD.IEST != NEW.IEST) { sbLog.Append("IEST do " + strItem.ToLower() + " alterado de '" + OLD.IEST + "' para '" + NEW.IEST + "'.\n"); }
            if (OLD.IM != NEW.IM) { sbLog.Append("IM do " + strItem.ToLower() + " alterado de '" + OLD.IM + "' para '" + NEW.IM + "'.\n"); }
            if (OLD.CNAE != NEW.CNAE) { sbLog.Append("CNAE do " + strItem.ToLower() + " alterado de '" + OLD.CNAE + "' para '" + NEW.CNAE + "'.\n"); }
            if (OLD.Logradouro != NEW.Logradouro) { sbLog.Append("Logradouro do " + strItem.ToLower() + " alterado de '" + OLD.Logradouro + "' para '" + NEW.Logradouro + "'.\n"); }
            if (OLD.Numero != NEW.Numero) { sbLog.Append("Numero do " + strItem.ToLower() + " alterado de '" + OLD.Numero + "' para '" + NEW.Numero + "'.\n"); }
            if (OLD.Complemento != NEW.Complemento) { sbLog.Append("Complemento do " + strItem.ToLower() + " alterado de '" + OLD.Complemento + "' para '" + NEW.Complemento + "'.\n"); }
            if (OLD.Bairro != NEW.Bairro) { sbLog.Append("Bairro do " + strItem.ToLower() + " alterado de '" + OLD.Bairro + "' para '" + NEW.Bairro + "'.\n"); }
            if (OLD.Codigo_Mun != NEW.Codigo_Mun) { sbLog.Append("Codigo_Mun do " + strItem.ToLower() + " alterado de '" + OLD.Codigo_Mun.ToString() + "' para '" + NEW.Codigo_Mun.ToString() + "'.\n"); }
            if (OLD.Municipio != NEW.Municipio) { sbLog.Append("Municipio do " + strItem.ToLower() + " alterado de '" + OLD.Municipio + "' para '" + NEW.Municipio + "'.\n"); }
            if (OLD.UF != NEW.UF) { sbLog.Append("UF do " + strItem.ToLower() + " alterado de '" + OLD.UF + "' para '" + NEW.UF + "'.\n"); }
            if (OLD.CEP != NEW.CEP) { sbLog.Append("CEP do " + strItem.ToLower() + " alterado de '" + OLD.CEP + "' para '" + NEW.CEP + "'.\n"); }
            if (OLD.Codigo_Pais != NEW.Codigo_Pais) { sbLog.Append("Codigo_Pais do " + strItem.ToLower() + " alterado de '" + OLD.Codigo_Pais.ToString() + "' para '" + NEW.Codigo_Pais.ToString() + "'.\n"); }
            if (OLD.Pais != NEW.Pais) { sbLog.Append("Pais do " + strItem.ToLower() + " alterado de '" + OLD.Pais + "' para '" + NEW.Pais + "'.\n"); }
            if (OLD.Telefone != NEW.Telefone) { sbLog.Append("Telefone do " + strItem.ToLower() + " alterado de '" + OLD.Telefone + "' para '" + NEW.Telefone + "'.\n"); }
            if (OLD.CRT != NEW.CRT) { sbLog.Append("CRT do " + strItem.ToLower() + " alterado de '" + OLD.CRT.ToString() + "' para '" + NEW.CRT.ToString() + "'.\n"); }
            if (OLD.CadastroID != NEW.CadastroID) { sbLog.Append("CadastroID do " + strItem.ToLower() + " alterado de '" + OLD.CadastroID.ToString() + "' para '" + NEW.CadastroID.ToString() + "'.\n"); }
            if (OLD.DataCadastro != NEW.DataCadastro) { sbLog.Append("DataCadastro do " + strItem.ToLower() + " alterado de '" + OLD.DataCadastro.ToString() + "' para '" + NEW.DataCadastro.ToString() + "'.\n"); }

            // The header with the new Razao is put in front only when at least one field changed.
            // For example, changing Razao from "A" to "B" gives "NFModelo5565_Emitente 'B'
            // alterado:\nRazao do nfmodelo5565_emitente alterado de 'A' para 'B'.\n". With no
            // changes the result is "".
            if (sbLog.ToString() != "")
                sbLog.Insert(0, strItem + " '" + NEW.Razao + "' alterado:\n");

            return sbLog.ToString();
        }
    }
}

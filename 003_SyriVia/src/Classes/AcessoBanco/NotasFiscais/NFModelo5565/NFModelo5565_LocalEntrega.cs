/*
 * Reads and writes rows of the NFModelo5565_LocalEntrega table through one Connection held per
 * instance, mapping each row onto the AcessoDados entity of the same name. Every public method
 * first requires the UsuarioBO given to the constructor; without it, writes return an ErrorComando
 * with LinhasAfetadas -1 and reads return null. Delete and Update first load the stored row with
 * SelectByGUID, whose ID and old values feed the audit text. Each successful write then inserts a
 * Logs record tagged with the user's company, user ID and IP. SelectDataToDatatable serves a paged
 * grid request and writes the total and filtered counts back into the request object.
 */
using SyriVia.BusinessObject;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    /// <summary>
    /// Each instance keeps one Connection and reuses its ComandoSQL for every call, setting
    /// CommandText and adding parameters before executing. Delete and Update call SelectByGUID
    /// first, so they run two statements in sequence on the same command object.
    /// </summary>
    public class NFModelo5565_LocalEntrega
    {
        /// <summary>
        /// Created in the constructor and shared by all methods of the instance, so calls on one
        /// instance are sequential uses of the same command.
        /// </summary>
        Connection _cn;
        /// <summary>
        /// Optional caller identity; when null, every public method returns early. Its EmpresaID
        /// scopes the grid query, its EmpresaID, UserID and IP stamp each audit log, and its UserID
        /// becomes CadastroID on insert.
        /// </summary>
        UsuarioBO _userBO;

        public NFModelo5565_LocalEntrega(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            this._userBO = userBO;
        }

        private long _id;
        /// <summary>
        /// Holds the ID returned by the last Insert; Insert resets it to 0 before running, so it
        /// stays 0 when the insert returns no row.
        /// </summary>
        public long _ID
        {
            get { return _id; }
            set { _id = value; }
        }
        /// <summary>
        /// Used as the table name in the INSERT text, as both Tabela and Tela of every audit log,
        /// and as the prefix of the log messages.
        /// </summary>
        string strItem = "NFModelo5565_LocalEntrega";

        /// <summary>
        /// Deletes the row with the given GUID and logs it. The row is read first so the log can
        /// carry its ID and CNPJCPF; a missing row returns LinhasAfetadas 0 without running the
        /// DELETE. The ErrorComando from ExecutaComando is returned as is, and the log is written
        /// only when at least one row was removed.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                var LOG = SelectByGUID(GUID);
                if (LOG == null)
                    return new ErrorComando() { LinhasAfetadas = 0, Success = false, Mensagem = "Erro ao processar a ação Delete. Registro não encontrado." };
                // The message is built while the row still exists, from the values just read.
                String LOGDELETE = getLogDelete(LOG.CNPJCPF);
                // The order of the two sides in WHERE does not matter; it matches the row whose
                // GUID equals the parameter.
                string SQL = string.Format(@"DELETE FROM NFModelo5565_LocalEntrega WHERE @GUID = GUID");
                _cn.ComandoSQL.CommandText = SQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                var ret = _cn.ExecutaComando();

                if (ret.LinhasAfetadas > 0)
                {
                    // Any failure while writing the audit log is swallowed, so a deleted row is
                    // still reported as deleted even when logging fails.
                    try
                    {
                        var _Logs = new Logs();
                        var log = new SyriVia.Classes.AcessoDados.Logs();
                        log.EmpresaID = _userBO.EmpresaID.Value;
                        log.CadastroID = _userBO.UserID.Value;
                        log.IDTabela = LOG.ID;
                        log.Tabela = strItem;
                        log.Tela = strItem;
                        log.Log = LOGDELETE;
                        log.IP = _userBO.IP;
                        _Logs.Insert(log);
                    }
                    catch { }
                }
                return ret;

            }
            else
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Inserts the entity and, on success, copies the generated ID and GUID back into it and
        /// into _id. NotaFiscalID through Exterior come from the entity, while CadastroID comes
        /// from the current user, so any CadastroID set on the entity is ignored. Returns the
        /// ErrorComando filled by ExecutaSelect.
        /// </summary>
        public ErrorComando Insert(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalEntrega classe)
        {
            if (_userBO != null)
            {
                String LOGINSERT = getLogInsert(classe.CNPJCPF);

         // The INSERT text is passed to Utils.Get_InsertSQL_DBCCCHECKIDENT together with the table
         // name and the ID column, and the string it returns is the command that runs. The OUTPUT
         // clause returns the new ID and GUID as a one-row result, which is why the statement goes
         // through ExecutaSelect instead of ExecutaComando.
         string SQL = Utils.Get_InsertSQL_DBCCCHECKIDENT(strItem, "ID", $@"
					INSERT INTO {strItem} 
					(NotaFiscalID, CNPJCPF, Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, Exterior, CadastroID) 
					OUTPUT INSERTED.ID, INSERTED.GUID 
					VALUES 
					(@NotaFiscalID, @CNPJCPF, @Logradouro, @Numero, @Complemento, @Bairro, @Codigo_Mun, @Municipio, @UF, @CEP, @Exterior, @CadastroID)");
                _cn.ComandoSQL.CommandText = SQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCPF", classe.CNPJCPF));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Logradouro", classe.Logradouro));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Numero", classe.Numero));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Complemento", classe.Complemento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Bairro", classe.Bairro));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo_Mun", classe.Codigo_Mun));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Municipio", classe.Municipio));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UF", classe.UF));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CEP", classe.CEP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Exterior", classe.Exterior));
                // UserID is nullable and .Value throws when it has no value, so the user must
                // carry a UserID.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));
                _id = 0;
                var err = new ErrorComando();
                var ret = _cn.ExecutaSelect(ref err);
                // A successful call that returns no rows still returns err unchanged, with no log
                // written and the entity's ID and GUID left as they were.
                if (err.Success && ret != null && ret.Rows.Count > 0)
                {
                    _id = long.Parse(ret.Rows[0]["ID"].ToString());
                    classe.ID = long.Parse(ret.Rows[0]["ID"].ToString());
                    // The INSERT supplies no GUID, so the value read here is the one the database
                    // assigned.
                    classe.GUID = (Guid)ret.Rows[0]["GUID"];

                    // Logging errors are swallowed so the insert result stands.
                    try
                    {
                        var _Logs = new Logs();
                        var log = new SyriVia.Classes.AcessoDados.Logs();
                        log.EmpresaID = _userBO.EmpresaID.Value;
                        log.CadastroID = _userBO.UserID.Value;
                        log.IDTabela = classe.ID;
                        log.Tabela = strItem;
                        log.Tela = strItem;
                        log.Log = LOGINSERT;
                        log.IP = _userBO.IP;
                        _Logs.Insert(log);
                    }
                    catch { }
                }
                return err;
            }
            else
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Overwrites the editable columns of the row whose GUID matches classe.GUID. CadastroID
        /// and DataCadastro are not in the SET list, so they keep their stored values. A missing
        /// row returns LinhasAfetadas 0 without running the UPDATE.
        /// </summary>
        public ErrorComando Update(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalEntrega classe)
        {
            if (_userBO != null)
            {
                var LOG = SelectByGUID(classe.GUID);
                if (LOG == null)
                    return new ErrorComando() { LinhasAfetadas = 0, Success = false, Mensagem = "Erro ao processar a ação Update. Registro não encontrado." };
                // The change text is computed before the UPDATE runs, comparing the stored row
                // with the incoming entity, because the old values are gone afterwards.
                var LOGUPDATE = getLogUpdate(LOG, classe);

                string SQL = string.Format(@"
						UPDATE NFModelo5565_LocalEntrega SET 
						NotaFiscalID = @NotaFiscalID, 
						CNPJCPF = @CNPJCPF, 
						Logradouro = @Logradouro, 
						Numero = @Numero, 
						Complemento = @Complemento, 
						Bairro = @Bairro, 
						Codigo_Mun = @Codigo_Mun, 
						Municipio = @Municipio, 
						UF = @UF, 
						CEP = @CEP,		
						Exterior = @Exterior
						WHERE GUID = @GUID");
                _cn.ComandoSQL.CommandText = SQL;
                // GUID serves only as the key. Because the stored row was found by this same GUID,
                // the GUID line of the change text never appears on this path.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCPF", classe.CNPJCPF));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Logradouro", classe.Logradouro));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Numero", classe.Numero));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Complemento", classe.Complemento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Bairro", classe.Bairro));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo_Mun", classe.Codigo_Mun));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Municipio", classe.Municipio));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UF", classe.UF));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CEP", classe.CEP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Exterior", classe.Exterior));

                var ret = _cn.ExecutaComando();

                // The log is written whenever a row matched, even when the change text is empty.
                if (ret.LinhasAfetadas > 0)
                {
                    try
                    {
                        var _Logs = new Logs();
                        var log = new SyriVia.Classes.AcessoDados.Logs();
                        log.EmpresaID = _userBO.EmpresaID.Value;
                        log.CadastroID = _userBO.UserID.Value;
                        log.IDTabela = LOG.ID;
                        log.Tabela = strItem;
                        log.Tela = strItem;
                        log.Log = LOGUPDATE;
                        log.IP = _userBO.IP;
                        _Logs.Insert(log);
                    }
                    catch { }
                }
                return ret;
            }
            else
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };

        }
        /// <summary>
        /// Returns one page of rows for a grid request, limited to invoices whose NFModelo5565 row
        /// belongs to the user's company and optionally filtered by Ativo values and a CNPJCPF
        /// substring. As a side effect it sets datatable.recordsTotal and recordsFiltered from the
        /// first row. Returns an empty list when nothing matches and null without a user.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalEntrega> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO != null)
            {
                var lista = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalEntrega>();
                StringBuilder sb = new StringBuilder();
                String valueDatatableStatus = "";
                // The Ativo filter applies only when the request has a column whose data is Ativo
                // with a non-empty search value.
                if (datatable.columns.Find(x => x.data == "Ativo") != null)
                {
                    if (!String.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                    {
                        valueDatatableStatus = $"{String.Join(",", (datatable.columns.Find(x => x.data == "Ativo").search.value).GetValue<string>())}";
                    }
                }
                var ativoParametros = new List<SqlParameter>();
                // Each comma-separated value becomes its own parameter rather than being pasted
                // into the SQL. For a search value of "1,0" the parameters are @Ativo0='1' and
                // @Ativo1='0', and the clause becomes AND Ativo in (@Ativo0,@Ativo1).
                if (!String.IsNullOrEmpty(valueDatatableStatus))
                {
                    var nomesAtivo = new List<string>();
                    foreach (var valorAtivo in valueDatatableStatus.Split(','))
                    {
                        // The name is taken before Add, so numbering starts at @Ativo0 and follows
                        // the order of the values.
                        var nomeAtivo = "@Ativo" + nomesAtivo.Count;
                        nomesAtivo.Add(nomeAtivo);
                        ativoParametros.Add(new SqlParameter(nomeAtivo, valorAtivo.Trim()));
                    }
                    valueDatatableStatus = String.Join(",", nomesAtivo);
                }
                valueDatatableStatus = String.IsNullOrEmpty(valueDatatableStatus) ? "" : " AND Ativo in (" + valueDatatableStatus + ")";

                // Shared FROM/WHERE text used by both the count and the page query, so both see
                // the same filter. With @CNPJCPF set to an empty string, '%' + '' + '%' becomes
                // '%%', which matches every non-null CNPJCPF. The IS NULL branch is not reached,
                // because the value sent is never null.
                var baseSQL = @$"       FROM NFModelo5565_LocalEntrega WITH (NOLOCK) 
                                WHERE NotaFiscalID IN (SELECT NotaFiscalID FROM NFModelo5565 WITH (NOLOCK) WHERE EmpresaID = @EmpresaID) 
                                {valueDatatableStatus}
                                AND (@CNPJCPF IS NULL OR CNPJCPF LIKE '%' + @CNPJCPF + '%' )
                                ";

                // A recordsTotal of 0 is treated as unknown, so the batch first declares
                // @QuantidadeTotal from a COUNT_BIG over the same filter. Otherwise the known
                // total is written into the SELECT as a number and the count is skipped; for
                // recordsTotal 57 the first column reads SELECT 57 AS QuantidadeTotal.
                if (datatable.recordsTotal == 0)
                {
                    sb.AppendLine(@"DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                    sb.AppendLine(baseSQL + "); ");
                }

                // COUNT_BIG(1) OVER() is computed over all filtered rows before OFFSET/FETCH trims
                // the page, so every returned row carries the full filtered count as Resultados.
                sb.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                ID, GUID, NotaFiscalID, CNPJCPF, Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, Exterior, CadastroID, DataCadastro 
                ");

                sb.AppendLine($"{baseSQL}");

                // Only the first ordering entry is used, and its column is looked up by index in
                // datatable.columns. A GUID column sorts by ID instead. Any name that is not a
                // single run of letters, digits or underscores also falls back to ID, since the
                // name is pasted into the SQL text. Direction is DESC only for a case-insensitive
                // "desc" and ASC for anything else, including null.
                if (datatable.order.Count > 0)
                {
                    var order = datatable.order[0];
                    var column = datatable.columns[order.column];
                    var OrderColumn = column.data;
                    if (column.data == "GUID")
                    {
                        OrderColumn = "ID";
                    }
                    if (!Regex.IsMatch(OrderColumn ?? "", @"^\w+$"))
                    {
                        OrderColumn = "ID";
                    }
                    var OrderDir = order.dir?.ToUpper() == "DESC" ? "DESC" : "ASC";

                    sb.AppendLine($"ORDER BY {OrderColumn} {OrderDir} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                }
                else
                {
                    // Without an ordering entry, the page is sorted by the first item of the
                    // select list, descending.
                    sb.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                }

                _cn.ComandoSQL.CommandText = sb.ToString();
                _cn.ComandoSQL.Parameters.AddRange(ativoParametros.ToArray());
                _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
                // start and length give the OFFSET and FETCH NEXT counts; for start 20 and length
                // 10, the query returns rows 21 to 30 of the ordered result.
                _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
                _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
                _cn.ComandoSQL.Parameters.AddWithValue("@Search", (datatable.search == null ? "" : !String.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : ""));
                // Find returns null when no column's data is CNPJCPF, and reading .search on that
                // null then throws, so the request must include that column. A null search value
                // is sent as an empty string.
                _cn.ComandoSQL.Parameters.AddWithValue("@CNPJCPF", (datatable.columns.Find(x => x.data == "CNPJCPF").search.value == null ? "" : datatable.columns.Find(x => x.data == "CNPJCPF").search.value.Trim()));

                var err = new ErrorComando();
                var ret = _cn.ExecutaSelect(ref err);

                // A failed query is not reported to the caller: it yields the same empty list as
                // no matches, and the counts on datatable keep their earlier values.
                if (err.Success && ret != null && ret.Rows.Count > 0)
                {
                    foreach (DataRow row in ret.Rows)
                    {
                        SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalEntrega obj = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalEntrega();
                        // ID goes through long.Parse and accepts any numeric type, but the other
                        // casts unbox directly. NotaFiscalID must therefore come back as bigint,
                        // and Codigo_Mun, CadastroID and Exterior as int, or the cast throws
                        // InvalidCastException.
                        obj.ID = long.Parse(row["ID"].ToString());
                        obj.GUID = (Guid)row["GUID"];
                        obj.NotaFiscalID = (long)row["NotaFiscalID"];
                        obj.CNPJCPF = row["CNPJCPF"].ToString();
                        obj.Logradouro = row["Logradouro"].ToString();
                        obj.Numero = row["Numero"].ToString();
                        obj.Complemento = row["Complemento"].ToString();
                        obj.Bairro = row["Bairro"].ToString();
                        obj.Codigo_Mun = (int)row["Codigo_Mun"];
                        obj.Municipio = row["Municipio"].ToString();
                        obj.UF = row["UF"].ToString();
                        obj.CEP = row["CEP"].ToString();
                        // DBNull.ToString() returns an empty string, so a NULL Exterior maps to
                        // null and any other value is unboxed as int.
                        obj.Exterior = row["Exterior"].ToString() == "" ? null : (int)row["Exterior"];
                        obj.CadastroID = (int)row["CadastroID"];
                        obj.DataCadastro = (DateTime)row["DataCadastro"];
                        lista.Add(obj);
                    }

                    // The counts are read from the first row only, because every row carries the
                    // same two values.
                    datatable.recordsTotal = ret.Rows[0]["QuantidadeTotal"].GetValue<long>();
                    datatable.recordsFiltered = ret.Rows[0]["Resultados"].GetValue<long>();
                }

                return lista;
            }
            else
                return null;

        }

        /// <summary>
        /// Loads one row by its numeric ID and maps it to an entity. Returns null without a user,
        /// when the query fails or when no row matches. Only the first returned row is read.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalEntrega SelectByID(long ID)
        {
            if (_userBO != null)
            {
                string SQL = @$"
				SELECT 
				ID, GUID, NotaFiscalID, CNPJCPF, Logradouro, Numero, Complemento, Bairro, 
				Codigo_Mun, Municipio, UF, CEP, Exterior, CadastroID, DataCadastro
				FROM NFModelo5565_LocalEntrega WITH (NOLOCK) 
				WHERE ID = @ID";
                _cn.ComandoSQL.CommandText = SQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", ID));

                var err = new ErrorComando();
                var ret = _cn.ExecutaSelect(ref err);

                if (err.Success && ret != null && ret.Rows.Count > 0)
                {
                    var obj = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalEntrega()
                    {
                        ID = long.Parse(ret.Rows[0]["ID"].ToString()),
                        GUID = (Guid)ret.Rows[0]["GUID"],
                        NotaFiscalID = (long)ret.Rows[0]["NotaFiscalID"],
                        CNPJCPF = ret.Rows[0]["CNPJCPF"].ToString(),
                        Logradouro = ret.Rows[0]["Logradouro"].ToString(),
                        Numero = ret.Rows[0]["Numero"].ToString(),
                        Complemento = ret.Rows[0]["Complemento"].ToString(),
                        Bairro = ret.Rows[0]["Bairro"].ToString(),
                        Codigo_Mun = (int)ret.Rows[0]["Codigo_Mun"],
                        Municipio = ret.Rows[0]["Municipio"].ToString(),
                        UF = ret.Rows[0]["UF"].ToString(),
                        CEP = ret.Rows[0]["CEP"].ToString(),
                        Exterior = ret.Rows[0]["Exterior"].ToString() == "" ? null : (int)ret.Rows[0]["Exterior"],
                        CadastroID = (int)ret.Rows[0]["CadastroID"],
                        DataCadastro = (DateTime)ret.Rows[0]["DataCadastro"]
                    };
                    return obj;
                }
                else return null;
            }
            else
                return null;
        }

        /// <summary>
        /// Uses the same mapping as SelectByID, keyed on GUID. Delete and Update rely on its null
        /// result to detect a missing row, and on the returned ID and old values for their logs.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalEntrega SelectByGUID(Guid GUID)
        {
            if (_userBO != null)
            {
                string SQL = @$"
				SELECT 
				ID, GUID, NotaFiscalID, CNPJCPF, Logradouro, Numero, Complemento, Bairro, 
				Codigo_Mun, Municipio, UF, CEP, Exterior, CadastroID, DataCadastro
				FROM NFModelo5565_LocalEntrega WITH (NOLOCK) 
				WHERE GUID = @GUID";
                _cn.ComandoSQL.CommandText = SQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                var err = new ErrorComando();
                var ret = _cn.ExecutaSelect(ref err);

                if (err.Success && ret != null && ret.Rows.Count > 0)
                {
                    var obj = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalEntrega()
                    {
                        ID = long.Parse(ret.Rows[0]["ID"].ToString()),
                        GUID = (Guid)ret.Rows[0]["GUID"],
                        NotaFiscalID = (long)ret.Rows[0]["NotaFiscalID"],
                        CNPJCPF = ret.Rows[0]["CNPJCPF"].ToString(),
                        Logradouro = ret.Rows[0]["Logradouro"].ToString(),
                        Numero = ret.Rows[0]["Numero"].ToString(),
                        Complemento = ret.Rows[0]["Complemento"].ToString(),
                        Bairro = ret.Rows[0]["Bairro"].ToString(),
                        Codigo_Mun = (int)ret.Rows[0]["Codigo_Mun"],
                        Municipio = ret.Rows[0]["Municipio"].ToString(),
                        UF = ret.Rows[0]["UF"].ToString(),
                        CEP = ret.Rows[0]["CEP"].ToString(),
                        Exterior = ret.Rows[0]["Exterior"].ToString() == "" ? null : (int)ret.Rows[0]["Exterior"],
                        CadastroID = (int)ret.Rows[0]["CadastroID"],
                        DataCadastro = (DateTime)ret.Rows[0]["DataCadastro"]
                    };
                    return obj;
                }
                else return null;
            }
            else
                return null;
        }

        /// <summary>
        /// Returns all rows whose XYZ column equals the given value, mapped like the other readers.
        /// Unlike SelectDataToDatatable, it returns null rather than an empty list when nothing
        /// matches or the query fails, so callers must check for null.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalEntrega> SelectListByXYZ(object XYZ)
        {
            if (_userBO != null)
            {
                string SQL = @$"
				SELECT ID, GUID, NotaFiscalID, CNPJCPF, Logradouro, Numero, Complemento, Bairro, 
				Codigo_Mun, Municipio, UF, CEP, Exterior, CadastroID, DataCadastro
				FROM NFModelo5565_LocalEntrega WITH (NOLOCK) 
				WHERE XYZ = @XYZ";
                _cn.ComandoSQL.CommandText = SQL;
                // The value is passed as object, so SqlParameter infers the SQL type from its
                // runtime type.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));


                var err = new ErrorComando();
                var ret = _cn.ExecutaSelect(ref err);

                if (err.Success && ret != null && ret.Rows.Count > 0)
                {
                    List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalEntrega> lista = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalEntrega>();

                    foreach (DataRow row in ret.Rows)
                    {
                        SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalEntrega obj = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalEntrega();
                        obj.ID = long.Parse(row["ID"].ToString());
                        obj.GUID = (Guid)row["GUID"];
                        obj.NotaFiscalID = (long)row["NotaFiscalID"];
                        obj.CNPJCPF = row["CNPJCPF"].ToString();
                        obj.Logradouro = row["Logradouro"].ToString();
                        obj.Numero = row["Numero"].ToString();
                        obj.Complemento = row["Complemento"].ToString();
                        obj.Bairro = row["Bairro"].ToString();
                        obj.Codigo_Mun = (int)row["Codigo_Mun"];
                        obj.Municipio = row["Municipio"].ToString();
                        obj.UF = row["UF"].ToString();
                        obj.CEP = row["CEP"].ToString();
                        obj.Exterior = row["Exterior"].ToString() == "" ? null : (int)row["Exterior"];
                        obj.CadastroID = (int)row["CadastroID"];
                        obj.DataCadastro = (DateTime)row["DataCadastro"];
                        lista.Add(obj);
                    }
                    return lista;
                }
                else return null;
            }
            else
                return null;
        }

        /// <summary>
        /// Builds the delete message from strItem and the given value, which Delete passes as
        /// CNPJCPF; for CNPJCPF "123" the result is NFModelo5565_LocalEntrega '123' excluído.
        /// </summary>
        private String getLogDelete(string Nome)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(strItem + " '" + Nome + "' excluído.");
            return sb.ToString();
        }

        /// <summary>
        /// Follows the same pattern as getLogDelete with "inserido." It is called before the
        /// insert, so it uses the CNPJCPF as sent in the entity.
        /// </summary>
        private String getLogInsert(string Nome)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(strItem + " '" + Nome + "' inserido.");
            return sb.ToString();
        }
        /// <summary>
        /// Appends one line per differing field, in a fixed order, naming the field with its old
        /// and new values and using strItem in lower case. The header with the new CNPJCPF is put
        /// in front only when something was appended, so a call with no changes returns an empty
        /// string. Bairro changing from "Centro" to "Norte" with CNPJCPF "123" gives
        /// NFModelo5565_LocalEntrega '123' alterado:\nBairro do nfmodelo5565_localentrega alterado
        /// de 'Centro' para 'Norte'.\n
        /// </summary>
        private String getLogUpdate(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalEntrega OLD, SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalEntrega NEW)
        {
            var sb = new System.Text.StringBuilder();
            if (OLD.GUID != NEW.GUID)
            {
                sb.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID + "' para '" + NEW.GUID + "'.\n");
            }
            if (OLD.NotaFiscalID != NEW.NotaFiscalID)
            {
                sb.Append("NotaFiscalID do " + strItem.ToLower() + " alterado de '" + OLD.NotaFiscalID + "' para '" + NEW.NotaFiscalID + "'.\n");
            }
            // String fields use string !=, which compares contents ordinally and case-sensitively,
            // so a change only in letter case is reported.
            if (OLD.CNPJCPF != NEW.CNPJCPF)
            {
                sb.Append("CNPJCPF do " + strItem.ToLower() + " alterado de '" + OLD.CNPJCPF + "' para '" + NEW.CNPJCPF + "'.\n");
            }
            if (OLD.Logradouro != NEW.Logradouro)
            {
                sb.Append("Logradouro do " + strItem.ToLower() + " alterado de '" + OLD.Logradouro + "' para '" + NEW.Logradouro + "'.\n");
            }
            if (OLD.Numero != NEW.Numero)
            {
                sb.Append("Numero do " + strItem.ToLower() + " alterado de '" + OLD.Numero + "' para '" + NEW.Numero + "'.\n");
            }
            if (OLD.Complemento != NEW.Complemento)
            {
                sb.Append("Complemento do " + strItem.ToLower() + " alterado de '" + OLD.Complemento + "' para '" + NEW.Complemento + "'.\n");
            }
            if (OLD.Bairro != NEW.Bairro)
            {
                sb.Append("Bairro do " + strItem.ToLower() + " alterado de '" + OLD.Bairro + "' para '" + NEW.Bairro + "'.\n");
            }
            if (OLD.Codigo_Mun != NEW.Codigo_Mun)
            {
                sb.Append("Codigo_Mun do " + strItem.ToLower() + " alterado de '" + OLD.Codigo_Mun + "' para '" + NEW.Codigo_Mun + "'.\n");
            }
            if (OLD.Municipio != NEW.Municipio)
            {
                sb.Append("Municipio do " + strItem.ToLower() + " alterado de '" + OLD.Municipio + "' para '" + NEW.Municipio + "'.\n");
            }
            if (OLD.UF != NEW.UF)
            {
                sb.Append("UF do " + strItem.ToLower() + " alterado de '" + OLD.UF + "' para '" + NEW.UF + "'.\n");
            }
            if (OLD.CEP != NEW.CEP)
            {
                sb.Append("CEP do " + strItem.ToLower() + " alterado de '" + OLD.CEP + "' para '" + NEW.CEP + "'.\n");
            }
            // Exterior is a nullable int, so != compares both value and nullness, and a null value
            // prints as nothing between the quotes.
            if (OLD.Exterior != NEW.Exterior)
            {
                sb.Append("Exterior do " + strItem.ToLower() + " alterado de '" + OLD.Exterior + "' para '" + NEW.Exterior + "'.\n");
            }
            if (OLD.CadastroID != NEW.CadastroID)
            {
                sb.Append("CadastroID do " + strItem.ToLower() + " alterado de '" + OLD.CadastroID + "' para '" + NEW.CadastroID + "'.\n");
            }
            if (OLD.DataCadastro != NEW.DataCadastro)
            {
                sb.Append("DataCadastro do " + strItem.ToLower() + " alterado de '" + OLD.DataCadastro + "' para '" + NEW.DataCadastro + "'.\n");
            }
            // Insert at index 0 places the header before all change lines already appended.
            if (sb.ToString() != "")
            {
                sb.Insert(0, strItem + " '" + NEW.CNPJCPF + "' alterado:\n");
            }

            return sb.ToString();
        }
    }
}

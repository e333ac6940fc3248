/*
 * Data access for the NFModelo5565_itens_ISSQN table: inserting, updating, deleting and reading
 * rows, and building a paged, sorted and filtered list for a grid request. Each write follows the
 * same path. Check that a user is present, read or describe the row for an audit text, run the SQL
 * through the shared Connection, and, only when the command reports success or affected rows,
 * write an entry through Logs with the user's company, id and IP. All queries share the single
 * `_cn` instance and its `ComandoSQL`, with parameters added just before execution, so one
 * instance runs one command at a time. Read methods map result rows into the AcessoDados model
 * aliased as ItemISSQN.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using ItemISSQN = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_ISSQN;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    /// <summary>
    /// Repository for the NFModelo5565_itens_ISSQN table. Every public method needs the UsuarioBO
    /// given to the constructor and returns a failure result or null without touching the database
    /// when it is missing.
    /// </summary>
    public class NFModelo5565_itens_ISSQN
    {
        /// <summary>
        /// Shared connection. Its `ComandoSQL` is reused by every method, which sets CommandText
        /// and adds parameters on it before each execution.
        /// </summary>
        Connection _cn;
        /// <summary>
        /// Current user. It supplies EmpresaID for filtering and logging, UserID for CadastroID and
        /// audit entries, and IP for audit entries. When it is null, every public method returns
        /// early.
        /// </summary>
        SyriVia.BusinessObject.UsuarioBO _userBO;

        /// <summary>
        /// Backing field for `_ID`. Insert resets it to 0 before running and sets it to the
        /// generated ID only on success, so after a failed insert it reads 0.
        /// </summary>
        long _id;
        public long _ID
        {
            set { _id = value; }
            get { return _id; }
        }

        /// <summary>
        /// Label used in audit texts. It is the prefix of the insert, delete and update-header
        /// messages, and is lower-cased inside each per-field update line.
        /// </summary>
        private string strItem = "NFModelo5565_itens_ISSQN";

        /// <summary>
        /// Whitelist of names that SelectDataToDatatable may splice into ORDER BY, compared
        /// case-insensitively. Any other requested column falls back to ID. QuantidadeTotal and
        /// Resultados are aliases from the select list, which SQL Server accepts in ORDER BY.
        /// </summary>
        private static readonly string[] colunasOrdenaveis =
        {
            "QuantidadeTotal", "Resultados", "ID", "NFItenID", "NotaFiscalID", "Tipo", "BaseCalculo", "Valor", "Aliquota",
            "CodigoMunicipioFatoGerador", "ItemListaServicos", "ValorDeducao", "Outro", "DescIncond", "DescCond", "ISSRet",
            "IndISS", "CodigoServico", "CodigoMunicipioIncideImposto", "CodigoPais", "NumeroProcesso", "IndIncentivo",
            "CadastroID", "DataCadastro"
        };

        /// <summary>
        /// The user is optional in the signature, but without it every operation refuses to run, so
        /// callers that need data must pass it. A new Connection is created per instance.
        /// </summary>
        public NFModelo5565_itens_ISSQN(SyriVia.BusinessObject.UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Deletes the row with the given GUID and, when at least one row was removed, records an
        /// audit entry. It returns the connection's result, or LinhasAfetadas = -1 with Success =
        /// false when no user is set.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO == null) return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };

            // The row is read before the delete because both the log text (its CodigoServico) and
            // the audit entry's IDTabela (its ID) come from the row as it existed. After the
            // delete it can no longer be read.
            var old = SelectByGUID(GUID);
            string log = getLogDelete(old.CodigoServico);

            string query = string.Format(@"DELETE FROM NFModelo5565_itens_ISSQN WHERE @GUID = GUID");
            _cn.ComandoSQL.CommandText = query;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            var retorno = _cn.ExecutaComando(false);

            // The audit entry is written only when the delete actually removed rows. A GUID that
            // matches nothing returns the command result without logging.
            if (retorno.LinhasAfetadas > 0)
            {
                // Any exception while writing the audit entry is swallowed, so the returned result
                // reflects only the DELETE itself.
                try
                {
                    Logs dal = new Logs(null);
                    AcessoDados.Logs model = new AcessoDados.Logs();
                    model.EmpresaID = _userBO.EmpresaID.Value;
                    model.CadastroID = _userBO.UserID.Value;
                    model.IDTabela = old.ID;
                    model.Tabela = "NFModelo5565_itens_ISSQN";
                    model.Tela = "NFModelo5565_itens_ISSQN";
                    model.Log = log;
                    model.IP = _userBO.IP;
                    dal.Insert(model);
                }
                catch { }
            }
            return retorno;
        }


        /// <summary>
        /// Inserts a new row and, on success, writes the generated ID and GUID back into `classe`
        /// and into `_ID`, then logs the insert. CadastroID always comes from the current user,
        /// never from `classe`.
        /// </summary>
        public ErrorComando Insert(ItemISSQN classe)
        {
            if (_userBO == null) return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };

            // The log text is built before the insert from the incoming CodigoServico, since that
            // value is not returned by the statement.
            string log = getLogInsert(classe.CodigoServico);

            // The INSERT uses OUTPUT INSERTED.ID, INSERTED.GUID, so the statement returns a row
            // with the values the database generated. That is why it runs through ExecutaSelect
            // rather than ExecutaComando. The text is passed through
            // Utils.Get_InsertSQL_DBCCCHECKIDENT with the table and identity column names before
            // execution.
            string query = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFModelo5565_itens_ISSQN", "ID",
                $@"
					INSERT INTO NFModelo5565_itens_ISSQN 
					(NFItenID, NotaFiscalID, Tipo, BaseCalculo, Valor, Aliquota, CodigoMunicipioFatoGerador, ItemListaServicos, 
                    ValorDeducao, Outro, DescIncond, DescCond, ISSRet, IndISS, CodigoServico, CodigoMunicipioIncideImposto, 
                    CodigoPais, NumeroProcesso, IndIncentivo, CadastroID) 
					OUTPUT INSERTED.ID, INSERTED.GUID 
					VALUES 
					(@NFItenID, @NotaFiscalID, @Tipo, @BaseCalculo, @Valor, @Aliquota, @CodigoMunicipioFatoGerador, @ItemListaServicos, 
                    @ValorDeducao, @Outro, @DescIncond, @DescCond, @ISSRet, @IndISS, @CodigoServico, @CodigoMunicipioIncideImposto, 
                    @CodigoPais, @NumeroProcesso, @IndIncentivo, @CadastroID)");
            _cn.ComandoSQL.CommandText = query;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFItenID", classe.NFItenID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tipo", classe.Tipo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculo", classe.BaseCalculo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", classe.Valor));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota", classe.Aliquota));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoMunicipioFatoGerador", classe.CodigoMunicipioFatoGerador));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ItemListaServicos", classe.ItemListaServicos));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorDeducao", classe.ValorDeducao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Outro", classe.Outro));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DescIncond", classe.DescIncond));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DescCond", classe.DescCond));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ISSRet", classe.ISSRet));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IndISS", classe.IndISS));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoServico", classe.CodigoServico));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoMunicipioIncideImposto", classe.CodigoMunicipioIncideImposto));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoPais", classe.CodigoPais));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroProcesso", classe.NumeroProcesso));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IndIncentivo", classe.IndIncentivo));
            // The acting user's id is used here, so any CadastroID already set on `classe` is
            // ignored on insert.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));

            // Cleared before execution so that `_ID` never keeps the id of a previous insert when
            // this one fails or returns no row.
            _id = 0;

            var retorno = new ErrorComando();
            var identity = _cn.ExecutaSelect(ref retorno);

            // The generated values are read back only when the command succeeded and returned at
            // least one row. Otherwise `classe.ID`, `classe.GUID` and `_ID` keep their pre-call or
            // reset values and no audit entry is written.
            if (retorno.Success && identity != null && identity.Rows.Count > 0)
            {
                _id = long.Parse(identity.Rows[0]["ID"].ToString());
                classe.ID = long.Parse(identity.Rows[0]["ID"].ToString());
                // GUID is cast directly from the OUTPUT row, so the column must come back as a
                // uniqueidentifier.
                classe.GUID = (Guid)identity.Rows[0]["GUID"];
                try
                {
                    Logs dal = new Logs(null);
                    AcessoDados.Logs model = new AcessoDados.Logs();
                    model.EmpresaID = _userBO.EmpresaID.Value;
                    model.CadastroID = _userBO.UserID.Value;
                    model.IDTabela = classe.ID;
                    model.Tabela = "NFModelo5565_itens_ISSQN";
                    model.Tela = "NFModelo5565_itens_ISSQN";
                    model.Log = log;
                    model.IP = _userBO.IP;
                    dal.Insert(model);
                }
                catch { }
            }
            return retorno;
        }

        /// <summary>
        /// Updates the row identified by `classe.GUID` and logs a field-by-field diff against the
        /// stored row. Only the columns listed in the SET clause are written: NFItenID,
        /// NotaFiscalID, Tipo, CadastroID and DataCadastro stay as stored whatever `classe` holds.
        /// </summary>
        public ErrorComando Update(ItemISSQN classe)
        {
            if (_userBO == null) return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };

            // The stored row is loaded first so getLogUpdate can compare old and new values, and
            // so the audit entry can use the stored ID (the incoming object is matched by GUID
            // only).
            var old = SelectByGUID(classe.GUID);
            string log = getLogUpdate(old, classe);

            string query = $@"
						UPDATE NFModelo5565_itens_ISSQN SET 
						BaseCalculo = @BaseCalculo, 
						Valor = @Valor, 
						Aliquota = @Aliquota, 
						CodigoMunicipioFatoGerador = @CodigoMunicipioFatoGerador, 
						ItemListaServicos = @ItemListaServicos, 
						ValorDeducao = @ValorDeducao, 
						Outro = @Outro, 
						DescIncond = @DescIncond, 
						DescCond = @DescCond, 
						ISSRet = @ISSRet, 
						IndISS = @IndISS, 
						CodigoServico = @CodigoServico, 
						CodigoMunicipioIncideImposto = @CodigoMunicipioIncideImposto, 
						CodigoPais = @CodigoPais, 
						NumeroProcesso = @NumeroProcesso, 
						IndIncentivo = @IndIncentivo
						WHERE GUID = @GUID";
            _cn.ComandoSQL.CommandText = query;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculo", classe.BaseCalculo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", classe.Valor));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota", classe.Aliquota));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoMunicipioFatoGerador", classe.CodigoMunicipioFatoGerador));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ItemListaServicos", classe.ItemListaServicos));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorDeducao", classe.ValorDeducao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Outro", classe.Outro));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DescIncond", classe.DescIncond));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DescCond", classe.DescCond));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ISSRet", classe.ISSRet));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IndISS", classe.IndISS));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoServico", classe.CodigoServico));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoMunicipioIncideImposto", classe.CodigoMunicipioIncideImposto));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoPais", classe.CodigoPais));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroProcesso", classe.NumeroProcesso));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IndIncentivo", classe.IndIncentivo));

            var retorno = _cn.ExecutaComando(false);
            // Logged whenever the UPDATE touched a row, even if getLogUpdate found no differences
            // and the log text is empty.
            if (retorno.LinhasAfetadas > 0)
            {
                try
                {
                    Logs dal = new Logs(null);
                    AcessoDados.Logs model = new AcessoDados.Logs();
                    model.EmpresaID = _userBO.EmpresaID.Value;
                    model.CadastroID = _userBO.UserID.Value;
                    model.IDTabela = old.ID;
                    model.Tabela = "NFModelo5565_itens_ISSQN";
                    model.Tela = "NFModelo5565_itens_ISSQN";
                    model.Log = log;
                    model.IP = _userBO.IP;
                    dal.Insert(model);
                }
                catch { }
            }
            return retorno;
        }

        /// <summary>
        /// Answers a grid request with one page of rows belonging to the current user's company,
        /// plus total and filtered counts written back into `datatable`. It returns null without a
        /// user, and an empty list when the query fails or finds nothing.
        /// </summary>
        public List<ItemISSQN> SelectDataToDatatable(BusinessObject.DataTableAjaxPostModelBO datatable)
        {
            if (_userBO == null) return null;

            List<ItemISSQN> lista = new List<ItemISSQN>();
            StringBuilder sb = new StringBuilder();

            // Optional filter on an Ativo column. The column's search text is split on commas,
            // trimmed, and only the tokens that parse as integers are kept and rejoined. For
            // example, "1, x ,0" becomes "1,0", which gives " AND Ativo in (1,0)". If no token
            // survives, no filter is added.
            var Ativo = "";
            if (datatable.columns.Find(x => x.data == "Ativo") != null)
            {
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                {
                    Ativo = string.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue("")
                        .Split(',').Select(x => x.Trim()).Where(x => int.TryParse(x, out _)));
                }
            }

            Ativo = string.IsNullOrEmpty(Ativo) ? "" : " AND Ativo in (" + Ativo + ")";

            // Shared FROM/WHERE tail used by both the count and the page query, so both apply
            // identical conditions. Rows are limited to invoices whose NFModelo5565 row has the
            // user's EmpresaID. The CodigoServico filter matches substrings, and since the
            // parameter is sent as "" when empty, LIKE '%%' then matches any non-null code.
            var SQLWhere = $@"       FROM NFModelo5565_itens_ISSQN WITH (NOLOCK) 
                                WHERE NotaFiscalID IN (SELECT NotaFiscalID FROM NFModelo5565 WITH (NOLOCK) WHERE EmpresaID = @EmpresaID) 
                                {Ativo}
                                AND (@CodigoServico IS NULL OR CodigoServico LIKE '%' + @CodigoServico + '%' )
                                ";

            // When the caller does not yet know the total (recordsTotal is 0), a separate
            // COUNT_BIG over the same filter is declared into @QuantidadeTotal. Otherwise the
            // known total is written into the SQL as a literal, and the count query is skipped.
            if (datatable.recordsTotal == 0)
            {
                sb.AppendLine($@"DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sb.AppendLine($@"{SQLWhere}); ");
            }
            // COUNT_BIG(1) OVER() counts all rows matching the filter before OFFSET/FETCH trims
            // them, so Resultados is the filtered count rather than the page size. For example,
            // 230 matches with length 10 gives Resultados = 230 on each of the 10 returned rows.
            sb.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                ID, GUID, NFItenID, NotaFiscalID, Tipo, BaseCalculo, Valor, Aliquota, CodigoMunicipioFatoGerador, ItemListaServicos, ValorDeducao, Outro, DescIncond, DescCond, ISSRet, IndISS, CodigoServico, CodigoMunicipioIncideImposto, CodigoPais, NumeroProcesso, IndIncentivo, CadastroID, DataCadastro 
                ");

            sb.AppendLine($@"{SQLWhere}");


            // Only the first requested ordering is honoured. The column name comes from the grid's
            // column at that index: GUID is mapped to ID, and any name not in colunasOrdenaveis
            // also becomes ID. The direction is ASC only for "asc" (any case) and DESC for
            // everything else, so only whitelisted text reaches ORDER BY.
            if (datatable.order.Count > 0)
            {
                var orderBO = datatable.order[0];
                var columnBO = datatable.columns[orderBO.column];
                string column = columnBO.data;
                if (columnBO.data == "GUID") column = "ID";
                if (!colunasOrdenaveis.Contains(column, StringComparer.OrdinalIgnoreCase)) column = "ID";
                string dir = string.Equals(orderBO.dir, "asc", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";

                sb.AppendLine($@"ORDER BY {column} {dir} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                // Without an ordering request, the page is sorted by the first column of the
                // select list. OFFSET/FETCH in T-SQL requires an ORDER BY, which is why one is
                // always appended.
                sb.AppendLine($@"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            _cn.ComandoSQL.CommandText = sb.ToString();
            // All parameters are added after the full text is built. @Start and @Length drive
            // OFFSET/FETCH, e.g. start 20 and length 10 return rows 21 to 30 of the ordered
            // result.
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", (datatable.search != null && !string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : "") ?? "");
            // Reads the CodigoServico column's search value, trimmed, or "" when it is null. The
            // grid request must contain a column whose data is "CodigoServico", since Find's
            // result is dereferenced directly.
            _cn.ComandoSQL.Parameters.AddWithValue("@CodigoServico", (datatable.columns.Find(x => x.data == "CodigoServico").search.value != null ? datatable.columns.Find(x => x.data == "CodigoServico").search.value.Trim() : "") ?? "");

            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);
            // Rows are mapped only when the query succeeded and returned data. Otherwise the list
            // stays empty and the counts in `datatable` are left as they were.
            if (retorno.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    ItemISSQN classe = new ItemISSQN();
                    classe.ID = long.Parse(row["ID"].ToString());
                    classe.GUID = (Guid)row["GUID"];
                    classe.NFItenID = (long)row["NFItenID"];
                    classe.NotaFiscalID = (long)row["NotaFiscalID"];
                    classe.Tipo = row["Tipo"].ToString();
                    classe.BaseCalculo = (decimal)row["BaseCalculo"];
                    classe.Valor = (decimal)row["Valor"];
                    classe.Aliquota = (decimal)row["Aliquota"];
                    classe.CodigoMunicipioFatoGerador = (int)row["CodigoMunicipioFatoGerador"];
                    classe.ItemListaServicos = (int)row["ItemListaServicos"];
                    classe.ValorDeducao = (decimal)row["ValorDeducao"];
                    classe.Outro = (decimal)row["Outro"];
                    classe.DescIncond = (decimal)row["DescIncond"];
                    classe.DescCond = (decimal)row["DescCond"];
                    classe.ISSRet = (decimal)row["ISSRet"];
                    classe.IndISS = (int)row["IndISS"];
                    classe.CodigoServico = row["CodigoServico"].ToString();
                    // CodigoMunicipioIncideImposto and CodigoPais are the only columns treated as
                    // nullable: a DBNull converts to "" via ToString, which maps to null. The
                    // other columns are cast directly, so they must be non-null and of exactly the
                    // cast type (for example int, not smallint, for CadastroID).
                    classe.CodigoMunicipioIncideImposto = row["CodigoMunicipioIncideImposto"].ToString() == "" ? (int?)null : (int?)row["CodigoMunicipioIncideImposto"];
                    classe.CodigoPais = row["CodigoPais"].ToString() == "" ? (int?)null : (int?)row["CodigoPais"];
                    classe.NumeroProcesso = row["NumeroProcesso"].ToString();
                    classe.IndIncentivo = (bool)row["IndIncentivo"];
                    classe.CadastroID = (int)row["CadastroID"];
                    classe.DataCadastro = (DateTime)row["DataCadastro"];
                    lista.Add(classe);
                }
                // Both counts are the same on every row, so they are taken from the first one.
                // GetValue(0L) supplies the fallback for the conversion. recordsTotal then lets
                // the next request for the same grid skip the count query.
                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue(0L);
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue(0L);
            }

            return lista;
        }

        /// <summary>
        /// Loads one row by its identity ID and returns null when the user is missing, the query
        /// fails or no row matches. The mapping rules are the same as in SelectDataToDatatable.
        /// </summary>
        public ItemISSQN SelectByID(long ID)
        {
            if (_userBO == null) return null;

            // string.Format with no arguments only returns the literal text. The value is sent as
            // the @ID parameter.
            string query = string.Format(@"
				SELECT 
				ID, GUID, NFItenID, NotaFiscalID, Tipo, BaseCalculo, Valor, Aliquota, 
				CodigoMunicipioFatoGerador, ItemListaServicos, ValorDeducao, Outro, DescIncond, 
				DescCond, ISSRet, IndISS, CodigoServico, CodigoMunicipioIncideImposto, CodigoPais, 
				NumeroProcesso, IndIncentivo, CadastroID, DataCadastro
				FROM NFModelo5565_itens_ISSQN WITH (NOLOCK) 
				WHERE ID = @ID");
            _cn.ComandoSQL.CommandText = query;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", ID));

            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);
            // Only the first row is mapped. Nullable handling is the same: only
            // CodigoMunicipioIncideImposto and CodigoPais become null on DBNull.
            if (retorno.Success && dt != null && dt.Rows.Count > 0)
            {
                ItemISSQN classe = new ItemISSQN
                {
                    ID = long.Parse(dt.Rows[0]["ID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    NFItenID = (long)dt.Rows[0]["NFItenID"],
                    NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"],
                    Tipo = dt.Rows[0]["Tipo"].ToString(),
                    BaseCalculo = (decimal)dt.Rows[0]["BaseCalculo"],
                    Valor = (decimal)dt.Rows[0]["Valor"],
                    Aliquota = (decimal)dt.Rows[0]["Aliquota"],
                    CodigoMunicipioFatoGerador = (int)dt.Rows[0]["CodigoMunicipioFatoGerador"],
                    ItemListaServicos = (int)dt.Rows[0]["ItemListaServicos"],
                    ValorDeducao = (decimal)dt.Rows[0]["ValorDeducao"],
                    Outro = (decimal)dt.Rows[0]["Outro"],
                    DescIncond = (decimal)dt.Rows[0]["DescIncond"],
                    DescCond = (decimal)dt.Rows[0]["DescCond"],
                    ISSRet = (decimal)dt.Rows[0]["ISSRet"],
                    IndISS = (int)dt.Rows[0]["IndISS"],
                    CodigoServico = dt.Rows[0]["CodigoServico"].ToString(),
                    CodigoMunicipioIncideImposto = dt.Rows[0]["CodigoMunicipioIncideImposto"].ToString() == "" ? (int?)null : (int?)dt.Rows[0]["CodigoMunicipioIncideImposto"],
                    CodigoPais = dt.Rows[0]["CodigoPais"].ToString() == "" ? (int?)null : (int?)dt.Rows[0]["CodigoPais"],
                    NumeroProcesso = dt.Rows[0]["NumeroProcesso"].ToString(),
                    IndIncentivo = (bool)dt.Rows[0]["IndIncentivo"],
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"]
                };
                return classe;
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// Loads one row by GUID, with the same null returns and mapping as SelectByID. Delete and
        /// Update rely on it to capture a row's state before changing it.
        /// </summary>
        public ItemISSQN SelectByGUID(Guid GUID)
        {
            if (_userBO == null) return null;

            string query = string.Format(@"
				SELECT 
				ID, GUID, NFItenID, NotaFiscalID, Tipo, BaseCalculo, Valor, Aliquota, 
				CodigoMunicipioFatoGerador, ItemListaServicos, ValorDeducao, Outro, DescIncond, 
				DescCond, ISSRet, IndISS, CodigoServico, CodigoMunicipioIncideImposto, CodigoPais, 
				NumeroProcesso, IndIncentivo, CadastroID, DataCadastro
				FROM NFModelo5565_itens_ISSQN WITH (NOLOCK) 
				WHERE GUID = @GUID");
            _cn.ComandoSQL.CommandText = query;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);
            // A null result here means no row matched or the read failed. Delete and Update use
            // the returned object directly.
            if (retorno.Success && dt != null && dt.Rows.Count > 0)
            {
                ItemISSQN classe = new ItemISSQN
                {
                    ID = long.Parse(dt.Rows[0]["ID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    NFItenID = (long)dt.Rows[0]["NFItenID"],
                    NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"],
                    Tipo = dt.Rows[0]["Tipo"].ToString(),
                    BaseCalculo = (decimal)dt.Rows[0]["BaseCalculo"],
                    Valor = (decimal)dt.Rows[0]["Valor"],
                    Aliquota = (decimal)dt.Rows[0]["Aliquota"],
                    CodigoMunicipioFatoGerador = (int)dt.Rows[0]["CodigoMunicipioFatoGerador"],
                    ItemListaServicos = (int)dt.Rows[0]["ItemListaServicos"],
                    ValorDeducao = (decimal)dt.Rows[0]["ValorDeducao"],
                    Outro = (decimal)dt.Rows[0]["Outro"],
                    DescIncond = (decimal)dt.Rows[0]["DescIncond"],
                    DescCond = (decimal)dt.Rows[0]["DescCond"],
                    ISSRet = (decimal)dt.Rows[0]["ISSRet"],
                    IndISS = (int)dt.Rows[0]["IndISS"],
                    CodigoServico = dt.Rows[0]["CodigoServico"].ToString(),
                    CodigoMunicipioIncideImposto = dt.Rows[0]["CodigoMunicipioIncideImposto"].ToString() == "" ? (int?)null : (int?)dt.Rows[0]["CodigoMunicipioIncideImposto"],
                    CodigoPais = dt.Rows[0]["CodigoPais"].ToString() == "" ? (int?)null : (int?)dt.Rows[0]["CodigoPais"],
                    NumeroProcesso = dt.Rows[0]["NumeroProcesso"].ToString(),
                    IndIncentivo = (bool)dt.Rows[0]["IndIncentivo"],
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"]
                };
                return classe;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns every row whose XYZ column equals the given value, mapped like the other
        /// readers. Unlike SelectDataToDatatable, it returns null, not an empty list, when nothing
        /// matches or the query fails.
        /// </summary>
        public List<ItemISSQN> SelectListByXYZ(object XYZ)
        {
            if (_userBO == null) return null;

            string query = string.Format(@"
				SELECT 
				ID, GUID, NFItenID, NotaFiscalID, Tipo, BaseCalculo, Valor, Aliquota, 
				CodigoMunicipioFatoGerador, ItemListaServicos, ValorDeducao, Outro, DescIncond, 
				DescCond, ISSRet, IndISS, CodigoServico, CodigoMunicipioIncideImposto, CodigoPais, 
				NumeroProcesso, IndIncentivo, CadastroID, DataCadastro
				FROM NFModelo5565_itens_ISSQN WITH (NOLOCK) 
				WHERE XYZ = @XYZ");
            _cn.ComandoSQL.CommandText = query;
            // The value is passed as an object, so SqlParameter infers the SQL type from its
            // runtime type.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);
            if (retorno.Success && dt != null && dt.Rows.Count > 0)
            {
                List<ItemISSQN> lista = new List<ItemISSQN>();
                foreach (DataRow row in dt.Rows)
                {
                    ItemISSQN classe = new ItemISSQN();
                    classe.ID = long.Parse(row["ID"].ToString());
                    classe.GUID = (Guid)row["GUID"];
                    classe.NFItenID = (long)row["NFItenID"];
                    classe.NotaFiscalID = (long)row["NotaFiscalID"];
                    classe.Tipo = row["Tipo"].ToString();
                    classe.BaseCalculo = (decimal)row["BaseCalculo"];
                    classe.Valor = (decimal)row["Valor"];
                    classe.Aliquota = (decimal)row["Aliquota"];
                    classe.CodigoMunicipioFatoGerador = (int)row["CodigoMunicipioFatoGerador"];
                    classe.ItemListaServicos = (int)row["ItemListaServicos"];
                    classe.ValorDeducao = (decimal)row["ValorDeducao"];
                    classe.Outro = (decimal)row["Outro"];
                    classe.DescIncond = (decimal)row["DescIncond"];
                    classe.DescCond = (decimal)row["DescCond"];
                    classe.ISSRet = (decimal)row["ISSRet"];
                    classe.IndISS = (int)row["IndISS"];
                    classe.CodigoServico = row["CodigoServico"].ToString();
                    classe.CodigoMunicipioIncideImposto = row["CodigoMunicipioIncideImposto"].ToString() == "" ? (int?)null : (int?)row["CodigoMunicipioIncideImposto"];
                    classe.CodigoPais = row["CodigoPais"].ToString() == "" ? (int?)null : (int?)row["CodigoPais"];
                    classe.NumeroProcesso = row["NumeroProcesso"].ToString();
                    classe.IndIncentivo = (bool)row["IndIncentivo"];
                    classe.CadastroID = (int)row["CadastroID"];
                    classe.DataCadastro = (DateTime)row["DataCadastro"];
                    lista.Add(classe);
                }
                return lista;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the delete audit text from `strItem` and the given name, e.g.
        /// NFModelo5565_itens_ISSQN 'abc' excluído.
        /// </summary>
        private string getLogDelete(string Nome)
        {
            var sbLog = new StringBuilder();
            sbLog.Append($"{strItem} '{Nome}' excluído.");
            return sbLog.ToString();
        }

        /// <summary>
        /// Builds the insert audit text in the same shape as the delete text, ending in "inserido."
        /// </summary>
        private string getLogInsert(string Nome)
        {
            var sbLog = new StringBuilder();
            sbLog.Append($"{strItem} '{Nome}' inserido.");
            return sbLog.ToString();
        }

        /// <summary>
        /// Compares two snapshots field by field and writes one line per differing field, with old
        /// and new values in quotes, then adds a header naming the new CodigoServico. It returns ""
        /// when nothing differs. For example, Valor 10 to 12 with code "abc" yields
        /// "NFModelo5565_itens_ISSQN 'abc' alterado:\nValor do nfmodelo5565_itens_issqn alterado de
        /// '10' para '12'.\n".
        /// </summary>
        private string getLogUpdate(ItemISSQN OLD, ItemISSQN NEW)
        {
            StringBuilder Log = new StringBuilder();
            if (OLD.GUID != NEW.GUID) Log.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID + "' para '" + NEW.GUID + "'.\n");
            if (OLD.NFItenID != NEW.NFItenID) Log.Append("NFItenID do " + strItem.ToLower() + " alterado de '" + OLD.NFItenID + "' para '" + NEW.NFItenID + "'.\n");
            if (OLD.NotaFiscalID != NEW.NotaFiscalID) Log.Append("NotaFiscalID do " + strItem.ToLower() + " alterado de '" + OLD.NotaFiscalID + "' para '" + NEW.NotaFiscalID + "'.\n");
            if (OLD.Tipo != NEW.Tipo) Log.Append("Tipo do " + strItem.ToLower() + " alterado de '" + OLD.Tipo + "' para '" + NEW.Tipo + "'.\n");
            if (OLD.BaseCalculo != NEW.BaseCalculo) Log.Append("BaseCalculo do " + strItem.ToLower() + " alterado de '" + OLD.BaseCalculo + "' para '" + NEW.BaseCalculo + "'.\n");
            if (OLD.Valor != NEW.Valor) Log.Append("Valor do " + strItem.ToLower() + " alterado de '" + OLD.Valor + "' para '" + NEW.Valor + "'.\n");
            if (OLD.Aliquota != NEW.Aliquota) Log.Append("Aliquota do " + strItem.ToLower() + " alterado de '" + OLD.Aliquota + "' para '" + NEW.Aliquota + "'.\n");
            if (OLD.CodigoMunicipioFatoGerador != NEW.CodigoMunicipioFatoGerador) Log.Append("CodigoMunicipioFatoGerador do " + strItem.ToLower() + " alterado de '" + OLD.CodigoMunicipioFatoGerador + "' para '" + NEW.CodigoMunicipioFatoGerador + "'.\n");
            if (OLD.ItemListaServicos != NEW.ItemListaServicos) Log.Append("ItemListaServicos do " + strItem.ToLower() + " alterado de '" + OLD.ItemListaServicos + "' para '" + NEW.ItemListaServicos + "'.\n");
            if (OLD.ValorDeducao != NEW.ValorDeducao) Log.Append("ValorDeducao do " + strItem.ToLower() + " alterado de '" + OLD.ValorDeducao + "' para '" + NEW.ValorDeducao + "'.\n");
            if (OLD.Outro != NEW.Outro) Log.Append("Outro do " + strItem.ToLower() + " alterado de '" + OLD.Outro + "' para '" + NEW.Outro + "'.\n");
            if (OLD.DescIncond != NEW.DescIncond) Log.Append("DescIncond do " + strItem.ToLower() + " alterado de '" + OLD.DescIncond + "' para '" + NEW.DescIncond + "'.\n");
            if (OLD.DescCond != NEW.DescCond) Log.Append("DescCond do " + strItem.ToLower() + " alterado de '" + OLD.DescCond + "' para '" + NEW.DescCond + "'.\n");
            if (OLD.ISSRet != NEW.ISSRet) Log.Append("ISSRet do " + strItem.ToLower() + " alterado de '" + OLD.ISSRet + "' para '" + NEW.ISSRet + "'.\n");
            if (OLD.IndISS != NEW.IndISS) Log.Append("IndISS do " + strItem.ToLower() + " alterado de '" + OLD.IndISS + "' para '" + NEW.IndISS + "'.\n");
            if (OLD.CodigoServico != NEW.CodigoServico) Log.Append("CodigoServico do " + strItem.ToLower() + " alterado de '" + OLD.CodigoServico + "' para '" + NEW.CodigoServico + "'.\n");
            // The nullable ints compare with lifted `!=`: null against a value counts as a change,
            // null against null does not, and a null prints as empty quotes.
            if (OLD.CodigoMunicipioIncideImposto != NEW.CodigoMunicipioIncideImposto) Log.Append("CodigoMunicipioIncideImposto do " + strItem.ToLower() + " alterado de '" + OLD.CodigoMunicipioIncideImposto + "' para '" + NEW.CodigoMunicipioIncideImposto + "'.\n");
            if (OLD.CodigoPais != NEW.CodigoPais) Log.Append("CodigoPais do " + strItem.ToLower() + " alterado de '" + OLD.CodigoPais + "' para '" + NEW.CodigoPais + "'.\n");
            if (OLD.NumeroProcesso != NEW.NumeroProcesso) Log.Append("NumeroProcesso do " + strItem.ToLower() + " alterado de '" + OLD.NumeroProcesso + "' para '" + NEW.NumeroProcesso + "'.\n");
            if (OLD.IndIncentivo != NEW.IndIncentivo) Log.Append("IndIncentivo do " + strItem.ToLower() + " alterado de '" + OLD.IndIncentivo + "' para '" + NEW.IndIncentivo + "'.\n");
            if (OLD.CadastroID != NEW.CadastroID) Log.Append("CadastroID do " + strItem.ToLower() + " alterado de '" + OLD.CadastroID + "' para '" + NEW.CadastroID + "'.\n");
            if (OLD.DataCadastro != NEW.DataCadastro) Log.Append("DataCadastro do " + strItem.ToLower() + " alterado de '" + OLD.DataCadastro + "' para '" + NEW.DataCadastro + "'.\n");
            // The header goes in at index 0 only after all fields are checked, so it appears only
            // when at least one line was produced.
            if (Log.ToString() != "") Log.Insert(0, strItem + " '" + NEW.CodigoServico + "' alterado:\n");
            return Log.ToString();
        }

    }
}

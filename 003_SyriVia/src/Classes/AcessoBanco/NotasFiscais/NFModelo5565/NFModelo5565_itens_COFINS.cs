/*
 * Reads and writes rows of the NFModelo5565_itens_COFINS table through one Connection object held
 * per instance, and writes an audit entry after each successful insert, update or delete. Each
 * data method first checks that a UsuarioBO was given to the constructor; without one, writes
 * return an ErrorComando with LinhasAfetadas -1 and reads return null. Update and Delete look the
 * row up by GUID before changing it, so the audit text can describe it, and that text is built
 * before the write runs. Reads map result rows into the data class with direct casts, so column
 * types must match exactly. SelectDataToDatatable answers a paged, sorted and filtered grid
 * request and writes the totals back into the request object.
 */
using SyriVia.BusinessObject;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using NFModelo5565_itens_COFINSDados = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_COFINS;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
   /// <summary>
   /// Data access for COFINS item rows; the audit entries use the user's company, user id and IP
   /// taken from the UsuarioBO.
   /// </summary>
   public class NFModelo5565_itens_COFINS
    {
        /// <summary>
        /// One Connection per instance, reused by every method, so a lookup and the write that
        /// follows it run one after the other on the same command object.
        /// </summary>
        private Connection _cn;


        /// <summary>
        /// Holds the user context; when null, every data method refuses to run. Its EmpresaID and
        /// UserID are read with .Value, so they must be set for logging and for Insert.
        /// </summary>
        private UsuarioBO _userBO;
        /// <summary>
        /// Key of the last row inserted through this instance; Insert resets it to 0 before
        /// running, so it stays 0 when the insert returns no row.
        /// </summary>
        private long _id;

        public long _ID
        {
            get
            {
                return _id;
            }

            set
            {
                _id = value;
            }
        }

        /// <summary>
        /// Table name, also written as both Tabela and Tela in each audit entry and used as the
        /// prefix of every log message.
        /// </summary>
        private string strItem = "NFModelo5565_itens_COFINS";


        /// <summary>
        /// Construction never fails without a user, but an instance built with the default null can
        /// only return refusals and nulls.
        /// </summary>
        public NFModelo5565_itens_COFINS(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Deletes the row with the given GUID. It returns a not-found error without touching the
        /// table when the lookup finds nothing, and otherwise returns the connection's own result.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (this._userBO != null)
            {
                // The row must be read before deleting, since its ID and CST are needed for the
                // audit entry and are gone afterwards.
                var classeItem = SelectByGUID(GUID);
                if (classeItem == null)
                {
                    return new ErrorComando()
                    {
                        LinhasAfetadas = -1,
                        Success = false,
                        Mensagem = "Erro ao processar a ação Delete. Registro não encontrado."
                    };
                }
                // The log names the row by its CST value, e.g. CST 50 gives
                // "NFModelo5565_itens_COFINS '50' excluído.".
                string vLog = getLogDelete(classeItem.CST.ToString());
                // Equality is symmetric, so "@GUID = GUID" matches the same rows as "GUID =
                // @GUID".
                string sql = string.Format(@"DELETE FROM NFModelo5565_itens_COFINS WHERE @GUID = GUID");
                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));

                var ret = _cn.ExecutaComando();

                // Only a delete that removed at least one row is logged; zero affected rows still
                // returns ret unchanged.
                if (ret.LinhasAfetadas > 0)
                {
                    // Any failure while writing the audit entry is discarded, so the caller sees
                    // the delete's result whether or not logging worked.
                    try
                    {
                        Logs logBO = new Logs();

                        Classes.AcessoDados.Logs logDados = new AcessoDados.Logs();
                        logDados.EmpresaID = this._userBO.EmpresaID.Value;
                        logDados.CadastroID = this._userBO.UserID.Value;
                        logDados.IDTabela = classeItem.ID;
                        logDados.Tabela = strItem;
                        logDados.Tela = strItem;
                        logDados.Log = vLog;
                        logDados.IP = this._userBO.IP;

                        logBO.Insert(logDados);
                    }
                    catch
                    {

                    }
                }

                return ret;
            }
            else
            {
                // Refusal when no user was supplied; nothing is queried.
                return new ErrorComando()
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL."
                };
            }
        }

        /// <summary>
        /// Inserts a new row and, on success, copies the database-generated ID and GUID back into
        /// the passed object and into _ID.
        /// </summary>
        public ErrorComando Insert(NFModelo5565_itens_COFINSDados classe)
        {
            if (this._userBO != null)
            {
                // The message is built from the incoming CST before the insert, so it does not
                // depend on the insert succeeding.
                string vLog = getLogInsert(classe.CST.ToString());
                // The OUTPUT clause makes the INSERT return the new ID and GUID as a result set,
                // which is why ExecutaSelect is used below instead of ExecutaComando.
                string sql = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFModelo5565_itens_COFINS", "ID", string.Format(@"
						INSERT INTO NFModelo5565_itens_COFINS 
						(NFItenID, NotaFiscalID, Tipo, CST, BaseCalculo, Quantidade, Aliquota, AliquotaReais, Valor, CadastroID) 
						OUTPUT INSERTED.ID, INSERTED.GUID 
						VALUES 
						(@NFItenID, @NotaFiscalID, @Tipo, @CST, @BaseCalculo, @Quantidade, @Aliquota, @AliquotaReais, @Valor, @CadastroID)"));

                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NFItenID", classe.NFItenID));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Tipo", classe.Tipo));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CST", classe.CST));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@BaseCalculo", classe.BaseCalculo));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Quantidade", classe.Quantidade));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Aliquota", classe.Aliquota));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@AliquotaReais", classe.AliquotaReais));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Valor", classe.Valor));
                // CadastroID always comes from the current user, not from the passed object;
                // UserID must have a value or this line throws before any SQL runs.
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CadastroID", (long)this._userBO.UserID.Value));

                this._id = 0;
                ErrorComando ret = new ErrorComando();
                // ret is filled by reference; its Success flag, not only the returned table,
                // decides whether the insert counts as done.
                DataTable DT = _cn.ExecutaSelect(ref ret);
                if (ret.Success && DT != null && DT.Rows.Count > 0)
                {
                    // Parsing through ToString accepts the key whatever integer type the column
                    // returns.
                    this._id = long.Parse(DT.Rows[0]["ID"].ToString());
                    classe.ID = long.Parse(DT.Rows[0]["ID"].ToString());
                    classe.GUID = (System.Guid)DT.Rows[0]["GUID"];

                    // As in Delete, logging errors are swallowed and do not change ret.
                    try
                    {
                        Logs logBO = new Logs();

                        Classes.AcessoDados.Logs logDados = new AcessoDados.Logs();
                        logDados.EmpresaID = this._userBO.EmpresaID.Value;
                        logDados.CadastroID = this._userBO.UserID.Value;
                        logDados.IDTabela = classe.ID;
                        logDados.Tabela = strItem;
                        logDados.Tela = strItem;
                        logDados.Log = vLog;
                        logDados.IP = this._userBO.IP;

                        logBO.Insert(logDados);
                    }
                    catch
                    { }
                }

                return ret;
            }
            else
            {
                return new ErrorComando()
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL."
                };
            }
        }

        /// <summary>
        /// Updates the row identified by classe.GUID and logs the differences from the stored row.
        /// </summary>
        public ErrorComando Update(NFModelo5565_itens_COFINSDados classe)
        {
            if (this._userBO != null)
            {
                // The stored row is fetched first so getLogUpdate can compare old and new values;
                // a missing row returns a not-found error and no UPDATE runs.
                var classeItem = SelectByGUID(classe.GUID);
                if (classeItem == null)
                {
                    return new ErrorComando()
                    {
                        LinhasAfetadas = -1,
                        Success = false,
                        Mensagem = "Erro ao processar a ação Update. Registro não encontrado."
                    };
                }
                // The diff compares every field, including ones this UPDATE never writes, so a
                // differing NFItenID, Tipo or CadastroID in the passed object appears in the log
                // even though the table keeps its old value.
                string vLog = getLogUpdate(classeItem, classe);
                // Only CST, BaseCalculo, Quantidade, Aliquota, AliquotaReais and Valor are
                // written; NFItenID, NotaFiscalID, Tipo, CadastroID and DataCadastro keep their
                // stored values.
                string sql = string.Format(@"
						UPDATE NFModelo5565_itens_COFINS SET 
						CST = @CST, 
						BaseCalculo = @BaseCalculo, 
						Quantidade = @Quantidade, 
						Aliquota = @Aliquota, 
						AliquotaReais = @AliquotaReais, 
						Valor = @Valor
						WHERE GUID = @GUID");

                _cn.ComandoSQL.CommandText = sql;

                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CST", classe.CST));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@BaseCalculo", classe.BaseCalculo));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Quantidade", classe.Quantidade));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Aliquota", classe.Aliquota));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@AliquotaReais", classe.AliquotaReais));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Valor", classe.Valor));

                var ret = _cn.ExecutaComando();

                // Logged only when a row changed, even if vLog is empty because no field differed.
                if (ret.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs logBO = new Logs();

                        Classes.AcessoDados.Logs logDados = new AcessoDados.Logs();
                        logDados.EmpresaID = this._userBO.EmpresaID.Value;
                        logDados.CadastroID = this._userBO.UserID.Value;
                        logDados.IDTabela = classeItem.ID;
                        logDados.Tabela = strItem;
                        logDados.Tela = strItem;
                        logDados.Log = vLog;
                        logDados.IP = this._userBO.IP;

                        logBO.Insert(logDados);
                    }
                    catch
                    {

                    }
                }

                return ret;
            }
            else
            {
                return new ErrorComando()
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."
                };
            }
        }

        /// <summary>
        /// Returns one page of rows for a grid request, limited to notes of the user's company, and
        /// sets datatable.recordsTotal and recordsFiltered from the first returned row.
        /// </summary>
        public List<NFModelo5565_itens_COFINSDados> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (this._userBO != null)
            {
                List<NFModelo5565_itens_COFINSDados> classes = new List<NFModelo5565_itens_COFINSDados>();

                StringBuilder SQL = new StringBuilder();
                string ativos = "";
                // An "Ativo" column filter is optional; with no such column or an empty search
                // value, ativos stays empty.
                if (datatable.columns.Find(x => x.data == "Ativo") != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                    {
                        // Joining a single-element array yields that element unchanged, so ativos
                        // is just the search value as a string.
                        ativos = string.Join(",", new string[] { datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue<string>() });
                    }
                }

                // The value is put into the SQL text only when it is a comma-separated list of
                // integers, e.g. "1, 0" becomes " AND Ativo in (1, 0)"; anything else, such as
                // "1;x", drops the Ativo filter entirely.
                ativos = string.IsNullOrEmpty(ativos) || !Regex.IsMatch(ativos, @"^\s*\d+(\s*,\s*\d+)*\s*$") ? "" : " AND Ativo in (" + ativos + ")";
                // The FROM and WHERE part is shared by the count query and the page query, so both
                // count the same filtered set.
                string where = $@"       FROM NFModelo5565_itens_COFINS WITH (NOLOCK) 
                                WHERE NotaFiscalID IN (SELECT NotaFiscalID FROM NFModelo5565 WITH (NOLOCK) WHERE EmpresaID = @EmpresaID) 
                                {ativos}
                                AND (@CST IS NULL OR CST LIKE '%' + @CST + '%' )
                                ";

                // recordsTotal 0 means no total is known yet, so a COUNT_BIG over the same WHERE
                // is stored in @QuantidadeTotal; a nonzero value is reused as a literal and the
                // count is skipped.
                if (datatable.recordsTotal == 0)
                {
                    SQL.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                    SQL.AppendLine(where + "); ");
                }

                // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so Resultados holds the
                // whole filtered count, not the page size, on every row.
                SQL.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                ID, GUID, NFItenID, NotaFiscalID, Tipo, CST, BaseCalculo, Quantidade, Aliquota, AliquotaReais, Valor, CadastroID, DataCadastro 
                ");
                SQL.AppendLine(where);

                // Only the first sort entry is used; further ones are ignored.
                if (datatable.order.Count > 0)
                {
                    Order colunaOrdem = datatable.order[0];
                    // colunaOrdem.column is an index into datatable.columns, and the column's data
                    // name is used as the SQL column name.
                    Column coluna = datatable.columns[colunaOrdem.column];
                    string colunaNome = coluna.data;
                    // Sorting on GUID is turned into sorting on ID.
                    if (coluna.data == "GUID")
                        colunaNome = "ID";
                    // A name that is empty or has characters outside letters, digits and
                    // underscore is replaced by "1", meaning the first selected column.
                    if (string.IsNullOrEmpty(colunaNome) || !Regex.IsMatch(colunaNome, @"^\w+$"))
                        colunaNome = "1";
                    // Anything other than "asc" in any case, including null, sorts descending.
                    string direcao = colunaOrdem.dir?.ToUpper() == "ASC" ? "ASC" : "DESC";

                    SQL.AppendLine($"ORDER BY {colunaNome} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                }
                else
                {
                    // Without a sort request the page is ordered by the first selected column,
                    // descending.
                    SQL.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                }
                _cn.ComandoSQL.CommandText = SQL.ToString();
                _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
                _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
                _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
                _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search != null ? (!string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : "") : "");
                // A missing CST column or search value sends an empty string, and LIKE '%' + '' +
                // '%' matches every non-null CST, so no CST filtering happens.
                _cn.ComandoSQL.Parameters.AddWithValue("@CST", datatable.columns.Find(x => x.data == "CST")?.search?.value != null ? datatable.columns.Find(x => x.data == "CST").search.value.Trim() : "");

                ErrorComando ret = new ErrorComando();
                DataTable result = _cn.ExecutaSelect(ref ret);
                // With no rows, the list stays empty and recordsTotal and recordsFiltered keep
                // their incoming values.
                if (ret.Success && result != null && result.Rows.Count > 0)
                {
                    foreach (DataRow row in result.Rows)
                    {
                        NFModelo5565_itens_COFINSDados classe = new NFModelo5565_itens_COFINSDados();
                        classe.ID = long.Parse(row["ID"].ToString());
                        classe.GUID = (System.Guid)row["GUID"];
                        // Direct casts require NFItenID and NotaFiscalID to come back as bigint,
                        // CST and CadastroID as int, and the amounts as decimal; a NULL in any of
                        // these columns throws here.
                        classe.NFItenID = (long)row["NFItenID"];
                        classe.NotaFiscalID = (long)row["NotaFiscalID"];
                        classe.Tipo = row["Tipo"].ToString();
                        classe.CST = (int)row["CST"];
                        classe.BaseCalculo = (decimal)row["BaseCalculo"];
                        classe.Quantidade = (decimal)row["Quantidade"];
                        classe.Aliquota = (decimal)row["Aliquota"];
                        classe.AliquotaReais = (decimal)row["AliquotaReais"];
                        classe.Valor = (decimal)row["Valor"];
                        classe.CadastroID = (int)row["CadastroID"];
                        classe.DataCadastro = (DateTime)row["DataCadastro"];
                        classes.Add(classe);
                    }
                    // Totals are read from the first row only, since every row carries the same
                    // values.
                    datatable.recordsTotal = (long)result.Rows[0]["QuantidadeTotal"].GetValue<long>();
                    datatable.recordsFiltered = result.Rows[0]["Resultados"].GetValue<long>();
                }

                // An empty list, not null, means the user was present but nothing matched.
                return classes;
            }
            else
            {
                // Null only signals the missing user.
                return null;
            }
        }

        /// <summary>
        /// Returns the row with the given ID, or null when there is no user, no match or the query
        /// failed; only the first row is used.
        /// </summary>
        public NFModelo5565_itens_COFINSDados SelectByID(long ID)
        {
            if (this._userBO != null)
            {
                string sql = string.Format(@"
				SELECT 
				ID, GUID, NFItenID, NotaFiscalID, Tipo, CST, 
				BaseCalculo, Quantidade, Aliquota, AliquotaReais, Valor, CadastroID, DataCadastro
				FROM NFModelo5565_itens_COFINS WITH (NOLOCK) 
				WHERE ID = @ID");
                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ID", ID));

                ErrorComando ret = new ErrorComando();
                DataTable DT = _cn.ExecutaSelect(ref ret);
                if (ret.Success && DT != null && DT.Rows.Count > 0)
                {
                    // Same casts as the grid mapping, so the same column types and non-null values
                    // are required.
                    var classe = new NFModelo5565_itens_COFINSDados()
                    {
                        ID = long.Parse(DT.Rows[0]["ID"].ToString()),
                        GUID = (System.Guid)DT.Rows[0]["GUID"],
                        NFItenID = (long)DT.Rows[0]["NFItenID"],
                        NotaFiscalID = (long)DT.Rows[0]["NotaFiscalID"],
                        Tipo = DT.Rows[0]["Tipo"].ToString(),
                        CST = (int)DT.Rows[0]["CST"],
                        BaseCalculo = (decimal)DT.Rows[0]["BaseCalculo"],
                        Quantidade = (decimal)DT.Rows[0]["Quantidade"],
                        Aliquota = (decimal)DT.Rows[0]["Aliquota"],
                        AliquotaReais = (decimal)DT.Rows[0]["AliquotaReais"],
                        Valor = (decimal)DT.Rows[0]["Valor"],
                        CadastroID = (int)DT.Rows[0]["CadastroID"],
                        DataCadastro = (DateTime)DT.Rows[0]["DataCadastro"]
                    };
                    return classe;
                }


                return null;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Same mapping as SelectByID but keyed by GUID; Delete and Update depend on its null
        /// result to detect a missing row.
        /// </summary>
        public NFModelo5565_itens_COFINSDados SelectByGUID(Guid GUID)
        {
            if (this._userBO != null)
            {
                string sql = string.Format(@"
				SELECT 
				ID, GUID, NFItenID, NotaFiscalID, Tipo, CST, 
				BaseCalculo, Quantidade, Aliquota, AliquotaReais, Valor, CadastroID, DataCadastro
				FROM NFModelo5565_itens_COFINS WITH (NOLOCK) 
				WHERE GUID = @GUID");
                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));

                ErrorComando ret = new ErrorComando();
                DataTable DT = _cn.ExecutaSelect(ref ret);
                if (ret.Success && DT != null && DT.Rows.Count > 0)
                {
                    var classe = new NFModelo5565_itens_COFINSDados()
                    {
                        ID = long.Parse(DT.Rows[0]["ID"].ToString()),
                        GUID = (System.Guid)DT.Rows[0]["GUID"],
                        NFItenID = (long)DT.Rows[0]["NFItenID"],
                        NotaFiscalID = (long)DT.Rows[0]["NotaFiscalID"],
                        Tipo = DT.Rows[0]["Tipo"].ToString(),
                        CST = (int)DT.Rows[0]["CST"],
                        BaseCalculo = (decimal)DT.Rows[0]["BaseCalculo"],
                        Quantidade = (decimal)DT.Rows[0]["Quantidade"],
                        Aliquota = (decimal)DT.Rows[0]["Aliquota"],
                        AliquotaReais = (decimal)DT.Rows[0]["AliquotaReais"],
                        Valor = (decimal)DT.Rows[0]["Valor"],
                        CadastroID = (int)DT.Rows[0]["CadastroID"],
                        DataCadastro = (DateTime)DT.Rows[0]["DataCadastro"]
                    };
                    return classe;
                }


                return null;
            }
            else
            {
                return null;
            }
        }

        public List<NFModelo5565_itens_COFINSDados> SelectListByXYZ(object XYZ)
        {
            if (this._userBO != null)
            {
                string sql = string.Format(@"
				SELECT 
				ID, GUID, NFItenID, NotaFiscalID, Tipo, CST, 
				BaseCalculo, Quantidade, Aliquota, AliquotaReais, Valor, CadastroID, DataCadastro
				FROM NFModelo5565_itens_COFINS WITH (NOLOCK)  
				WHERE XYZ = @XYZ");
                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@XYZ", XYZ));

                ErrorComando ret = new ErrorComando();
                DataTable DT = _cn.ExecutaSelect(ref ret);
                if (ret.Success && DT != null && DT.Rows.Count > 0)
                {
                    List<NFModelo5565_itens_COFINSDados> lista = new List<NFModelo5565_itens_COFINSDados>();
                    foreach (DataRow row in DT.Rows)
                    {
                        var classe = new NFModelo5565_itens_COFINSDados();
                        classe.ID = long.Parse(row["ID"].ToString());
                        classe.GUID = (System.Guid)row["GUID"];
                        classe.NFItenID = (long)row["NFItenID"];
                        classe.NotaFiscalID = (long)row["NotaFiscalID"];
                        classe.Tipo = row["Tipo"].ToString();
                        classe.CST = (int)row["CST"];
                        classe.BaseCalculo = (decimal)row["BaseCalculo"];
                        classe.Quantidade = (decimal)row["Quantidade"];
                        classe.Aliquota = (decimal)row["Aliquota"];
                        classe.AliquotaReais = (decimal)row["AliquotaReais"];
                        classe.Valor = (decimal)row["Valor"];
                        classe.CadastroID = (int)row["CadastroID"];
                        classe.DataCadastro = (DateTime)row["DataCadastro"];
                        lista.Add(classe);
                    }

                    return lista;
                }


                return null;
            }
            else
            {
                return null;
            }
        }


        #region LOG
        /// <summary>
        /// Builds the delete message, e.g. Nome "50" gives "NFModelo5565_itens_COFINS '50'
        /// excluído.".
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder vLog = new StringBuilder();
            vLog.Append(this.strItem + " '" + Nome + "' excluído.");

            return vLog.ToString();
        }

        /// <summary>
        /// Builds the insert message in the same form as the delete message, ending with
        /// "inserido.".
        /// </summary>
        private string getLogInsert(string Nome)
        {
            StringBuilder vLog = new StringBuilder();
            vLog.Append(this.strItem + " '" + Nome + "' inserido.");

            return vLog.ToString();
        }

        /// <summary>
        /// Returns one line per field whose old and new values differ, each ending in a newline, or
        /// an empty string when nothing differs.
        /// </summary>
        private string getLogUpdate(NFModelo5565_itens_COFINSDados OLD, NFModelo5565_itens_COFINSDados NEW)
        {
            StringBuilder vLog = new StringBuilder();

            // Each check appends "<field> do nfmodelo5565_itens_cofins alterado de '<old>' para
            // '<new>'." using the lowercased table name.
            if (OLD.GUID != NEW.GUID)
            {
                vLog.Append("GUID do " + this.strItem.ToLower() + " alterado de '" + OLD.GUID.ToString() + "' para '" + NEW.GUID.ToString() + "'.\n");
            }
            if (OLD.NFItenID != NEW.NFItenID)
            {
                vLog.Append("NFItenID do " + this.strItem.ToLower() + " alterado de '" + OLD.NFItenID.ToString() + "' para '" + NEW.NFItenID.ToString() + "'.\n");
            }
            if (OLD.NotaFiscalID != NEW.NotaFiscalID)
            {
                vLog.Append("NotaFiscalID do " + this.strItem.ToLower() + " alterado de '" + OLD.NotaFiscalID.ToString() + "' para '" + NEW.NotaFiscalID.ToString() + "'.\n");
            }
            if (OLD.Tipo != NEW.Tipo)
            {
                vLog.Append("Tipo do " + this.strItem.ToLower() + " alterado de '" + OLD.Tipo + "' para '" + NEW.Tipo + "'.\n");
            }
            if (OLD.CST != NEW.CST)
            {
                vLog.Append("CST do " + this.strItem.ToLower() + " alterado de '" + OLD.CST.ToString() + "' para '" + NEW.CST.ToString() + "'.\n");
            }
            if (OLD.BaseCalculo != NEW.BaseCalculo)
            {
                vLog.Append("BaseCalculo do " + this.strItem.ToLower() + " alterado de '" + OLD.BaseCalculo.ToString() + "' para '" + NEW.BaseCalculo.ToString() + "'.\n");
            }
            if (OLD.Quantidade != NEW.Quantidade)
            {
                vLog.Append("Quantidade do " + this.strItem.ToLower() + " alterado de '" + OLD.Quantidade.ToString() + "' para '" + NEW.Quantidade.ToString() + "'.\n");
            }
            if (OLD.Aliquota != NEW.Aliquota)
            {
                vLog.Append("Aliquota do " + this.strItem.ToLower() + " alterado de '" + OLD.Aliquota.ToString() + "' para '" + NEW.Aliquota.ToString() + "'.\n");
            }
            if (OLD.AliquotaReais != NEW.AliquotaReais)
            {
                vLog.Append("AliquotaReais do " + this.strItem.ToLower() + " alterado de '" + OLD.AliquotaReais.ToString() + "' para '" + NEW.AliquotaReais.ToString() + "'.\n");
            }
            if (OLD.Valor != NEW.Valor)
            {
                vLog.Append("Valor do " + this.strItem.ToLower() + " alterado de '" + OLD.Valor.ToString() + "' para '" + NEW.Valor.ToString() + "'.\n");
            }
            if (OLD.CadastroID != NEW.CadastroID)
            {
                vLog.Append("CadastroID do " + this.strItem.ToLower() + " alterado de '" + OLD.CadastroID.ToString() + "' para '" + NEW.CadastroID.ToString() + "'.\n");
            }
            if (OLD.DataCadastro != NEW.DataCadastro)
            {
                vLog.Append("DataCadastro do " + this.strItem.ToLower() + " alterado de '" + OLD.DataCadastro.ToString() + "' para '" + NEW.DataCadastro.ToString() + "'.\n");
            }

            // The header is added only when at least one field changed, so an unchanged row yields
            // an empty log string.
            if (vLog.ToString() != "")
            {
                // The header names the row by its new CST; for example CST 50 to 60 gives
                // "NFModelo5565_itens_COFINS '60' alterado:" followed by the CST line showing '50'
                // and '60'.
                vLog.Insert(0, this.strItem + " '" + NEW.CST.ToString() + "' alterado:\n");
            }

            return vLog.ToString();
        }
        #endregion
    }
}

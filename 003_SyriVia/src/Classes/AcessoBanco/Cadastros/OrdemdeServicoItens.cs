/*
 * Reads and writes rows of the OrdemdeServicoItens table through one shared Connection, whose
 * command text and parameters each method fills in before calling ExecutaComando or ExecutaSelect.
 * Every public method first checks the UsuarioBO given to the constructor: without it, writes
 * return a failed ErrorComando with LinhasAfetadas -1 and reads return null. Delete and Update
 * first load the stored row with SelectByGUID so the audit text can describe it. They then run
 * their statement and, when a row was affected, write a Logs entry stamped with the user's
 * company, ID and IP. Insert reads back the generated ID and GUID through OUTPUT and copies them
 * onto the caller's object, while SelectDataToDatatable serves a paged, searchable, sortable grid
 * and writes its counts back into the request model.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.BusinessObject;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public class OrdemdeServicoItens
    {
        /// <summary>
        /// Whitelist of names a grid request may put into ORDER BY. Column names cannot be passed
        /// as SQL parameters, so SelectDataToDatatable pastes a name into the query text only when
        /// it is found here. The Ordinal comparer makes the match case-sensitive: "discriminacao"
        /// is not found and falls back to ordering by position 1.
        /// </summary>
        private static readonly HashSet<string> ColunasOrdenaveis = new HashSet<string>(StringComparer.Ordinal)
        {
            "OrdemdeServicoItemID", "OrdemServicoID", "Discriminacao", "Quantidade", "ValorUnit", "ValorTotal",
            "CadastroID", "DataCadastro", "Cadastro"
        };

        /// <summary>
        /// One command object shared by every method of an instance; each method sets its
        /// CommandText and adds its parameters to this same command before executing it.
        /// </summary>
        private Connection _cn;

        /// <summary>
        /// Acting user. Its EmpresaID, UserID and IP stamp the audit logs, and UserID becomes
        /// CadastroID on insert, so those nullable values must be set whenever an instance is used
        /// for writing.
        /// </summary>
        private UsuarioBO _userBO = null;

        private long _ordemdeServicoItemID;
        /// <summary>
        /// Set to 0 at the start of each Insert and to the new identity after a successful one, so
        /// it stays 0 when the insert returned no row.
        /// </summary>
        public long _OrdemdeServicoItemID
        {
            get { return _ordemdeServicoItemID; }
            set { _ordemdeServicoItemID = value; }
        }

        /// <summary>
        /// Label placed at the front of every audit text built by the getLog methods; getLogUpdate
        /// also lower-cases it inside its field lines.
        /// </summary>
        private string strItem = "Ordem de Servico Itens";

        public OrdemdeServicoItens(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        public ErrorComando Delete(Guid? GUID)
        {
            if (_userBO != null)
            {
                // The row is read before it is removed so the audit text can name its
                // Discriminacao and the log can carry its numeric ID. With no match, objOld is
                // null and the name in the text comes out empty.
                var objOld = SelectByGUID(GUID);
                var log = getLogDelete(objOld?.Discriminacao);

                string strComandoSQL = string.Format(@"DELETE FROM OrdemdeServicoItens WHERE @GUID = GUID");
                _cn.ComandoSQL.CommandText = strComandoSQL;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                ErrorComando ret = _cn.ExecutaComando();
                // The log is written only when the DELETE removed a row; a GUID that matches
                // nothing gives LinhasAfetadas 0 and no log entry.
                if (ret.LinhasAfetadas > 0)
                {
                    // Any failure while writing the audit entry is swallowed, so the caller still
                    // receives the ErrorComando of the delete itself.
                    try
                    {
                        Logs logs = new Logs();
                        AcessoDados.Logs l = new AcessoDados.Logs();
                        l.EmpresaID = _userBO.EmpresaID.Value;
                        l.CadastroID = _userBO.UserID.Value;
                        l.IDTabela = objOld.OrdemdeServicoItemID;
                        l.Tabela = "OrdemdeServicoItens";
                        l.Tela = "Cadastros de Ordem de Serviço";
                        l.Log = log;
                        l.IP = _userBO.IP;
                        logs.Insert(l);
                    }
                    catch { }
                }
                return ret;
            }
            else
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
        }

        public ErrorComando Insert(ref AcessoDados.Cadastros.OrdemdeServicoItens classe)
        {
            if (_userBO != null)
            {
                // Audit text is built from the incoming Discriminacao before execution, e.g. Ordem
                // de Servico Itens 'Troca de óleo' inserido.
                var log = getLogInsert(classe.Discriminacao);

                // OUTPUT INSERTED returns the identity and GUID generated by the database as a
                // result set, which is why this statement runs through ExecutaSelect rather than
                // ExecutaComando. The ID, GUID and DataCadastro columns are not supplied here.
                string strComandoSQL0 = @"INSERT INTO OrdemdeServicoItens 
									(OrdemServicoID, Discriminacao, Quantidade, ValorUnit, ValorTotal, CadastroID) 
									OUTPUT INSERTED.OrdemdeServicoItemID, INSERTED.GUID 
									VALUES 
									(@OrdemServicoID, @Discriminacao, @Quantidade, @ValorUnit, @ValorTotal, @CadastroID)";

                // The statement is passed through Utils.Get_InsertSQL_DBCCCHECKIDENT together with
                // the table and identity column names, and the text it returns is what actually
                // runs.
                string strComandoSQL = Utils.Get_InsertSQL_DBCCCHECKIDENT("OrdemdeServicoItens", "OrdemdeServicoItemID", string.Format(strComandoSQL0));

                _cn.ComandoSQL.CommandText = strComandoSQL;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@OrdemServicoID", classe.OrdemServicoID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Discriminacao", classe.Discriminacao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Quantidade", classe.Quantidade));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorUnit", classe.ValorUnit));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorTotal", classe.ValorTotal));
                // CadastroID always records the acting user, whatever value classe carries.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));

                _OrdemdeServicoItemID = 0;

                ErrorComando ret = new ErrorComando();
                DataTable dtRegistro = _cn.ExecutaSelect(ref ret);
                // Requires both a successful command and at least one returned row; only then are
                // the IDs copied back and the log written.
                if (ret.Success && dtRegistro != null && dtRegistro.Rows.Count > 0)
                {
                    _OrdemdeServicoItemID = long.Parse(dtRegistro.Rows[0]["OrdemdeServicoItemID"].ToString());

                    // Copied into the caller's object, which is passed by ref, so after a
                    // successful Insert it holds the same ID and GUID as the stored row.
                    classe.OrdemdeServicoItemID = long.Parse(dtRegistro.Rows[0]["OrdemdeServicoItemID"].ToString());
                    classe.GUID = (Guid)dtRegistro.Rows[0]["GUID"];

                    try
                    {
                        Logs logs = new Logs();
                        AcessoDados.Logs l = new AcessoDados.Logs();
                        l.EmpresaID = _userBO.EmpresaID.Value;
                        l.CadastroID = _userBO.UserID.Value;
                        l.IDTabela = classe.OrdemdeServicoItemID;
                        l.Tabela = "OrdemdeServicoItens";
                        l.Tela = "Cadastros de Ordem de Serviço";
                        l.Log = log;
                        l.IP = _userBO.IP;
                        logs.Insert(l);
                    }
                    catch { }
                }
                return ret;
            }
            else
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
        }

        public ErrorComando Update(AcessoDados.Cadastros.OrdemdeServicoItens classe)
        {
            if (_userBO != null)
            {
                // Precondition: classe.GUID must have a value, since .Value on an empty Guid?
                // throws InvalidOperationException before any SQL runs. The stored row is loaded
                // first so getLogUpdate can compare old and new values; when no row matches, log
                // stays null.
                var objOld = SelectByGUID(classe.GUID.Value);
                var log = objOld != null ? getLogUpdate(objOld, classe) : null;

                // Only the four editable fields are written, so OrdemServicoID, CadastroID and
                // DataCadastro keep their stored values whatever classe holds. ValorTotal is
                // stored as given and is not computed here from Quantidade and ValorUnit.
                string strComandoSQL = string.Format(@"
						UPDATE OrdemdeServicoItens SET 
						Discriminacao = @Discriminacao, 
						Quantidade = @Quantidade, 
						ValorUnit = @ValorUnit, 
						ValorTotal = @ValorTotal
						WHERE GUID = @GUID");

                _cn.ComandoSQL.CommandText = strComandoSQL;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Discriminacao", classe.Discriminacao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Quantidade", classe.Quantidade));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorUnit", classe.ValorUnit));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorTotal", classe.ValorTotal));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));

                ErrorComando ret = _cn.ExecutaComando();
                // Logged whenever the UPDATE matched a row, even if none of the four fields
                // changed, in which case the log text is an empty string.
                if (ret.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs logs = new Logs();
                        AcessoDados.Logs l = new AcessoDados.Logs();
                        l.EmpresaID = _userBO.EmpresaID.Value;
                        l.CadastroID = _userBO.UserID.Value;
                        l.IDTabela = objOld.OrdemdeServicoItemID;
                        l.Tabela = "OrdemdeServicoItens";
                        l.Tela = "Cadastros de Ordem de Serviço";
                        l.Log = log;
                        l.IP = _userBO.IP;
                        logs.Insert(l);
                    }
                    catch { }
                }
                return ret;
            }
            else
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Returns one page of an order's items for a server-side grid. The request supplies paging
        /// (start, length), sorting (order, columns) and the Discriminacao search box, and its
        /// recordsTotal on input tells whether the total still has to be counted. Returns null
        /// without a user and an empty list when nothing matches.
        /// </summary>
        public List<AcessoDados.Cadastros.OrdemdeServicoItens> SelectDataToDatatable(DataTableAjaxPostModelBO datatable,
            long OrdemServicoID)
        {
            if (_userBO == null)
                return null;

            List<AcessoDados.Cadastros.OrdemdeServicoItens> Lst = new List<AcessoDados.Cadastros.OrdemdeServicoItens>();
            StringBuilder strComandoSQL = new StringBuilder();

            // Shared FROM/WHERE used by both the optional count and the page query, so both apply
            // the same order filter and the same Discriminacao search.
            string strFrom = @"       FROM OrdemdeServicoItens o WITH (NOLOCK) 
                                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = o.CadastroID
                                WHERE o.OrdemServicoID = @OrdemServicoID 
                                AND (@Discriminacao IS NULL OR o.Discriminacao LIKE '%' + @Discriminacao + '%' )
                                ";

            // A recordsTotal of 0 means no total is known yet, so a COUNT_BIG over the same filter
            // is stored in @QuantidadeTotal ahead of the page query. A non-zero value from the
            // request is written into the SELECT as a literal, and no counting is done.
            if (datatable.recordsTotal == 0)
            {
                strComandoSQL.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                strComandoSQL.AppendLine(strFrom + "); ");
            }

            // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so every row of the page
            // carries the size of the whole filtered set. With 57 matches, start 20 and length 10,
            // rows 21 to 30 come back and each has Resultados 57.
            strComandoSQL.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal, 
                COUNT_BIG(1) OVER() AS Resultados, 
                OrdemdeServicoItemID, GUID, OrdemServicoID, Discriminacao, Quantidade, ValorUnit, ValorTotal, 
                CadastroID, DataCadastro, uc.Nome as Cadastro
                ");

            strComandoSQL.AppendLine(strFrom);

            // Only the first sort entry is used; its column index selects the entry in columns
            // whose data field names the sort column.
            if (datatable.order.Count > 0)
            {
                var colOrder = datatable.order[0];
                var column = datatable.columns[colOrder.column];
                string strOrder = column.data;
                // GUID is sorted by the identity column instead, qualified with the alias o.
                if (column.data == "GUID")
                {
                    strOrder = "o.OrdemdeServicoItemID";
                }
                else if (!ColunasOrdenaveis.Contains(column.data))
                {
                    // Any name outside the whitelist becomes ordinal position 1, the first
                    // selected column, so no request text reaches the SQL.
                    strOrder = "1";
                }
                // Only "desc", in any casing, gives DESC; every other value, including null, gives
                // ASC.
                string strDir = string.Equals(colOrder.dir, "desc", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";
                strComandoSQL.AppendLine($"ORDER BY {strOrder} {strDir} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
                strComandoSQL.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");

            _cn.ComandoSQL.CommandText = strComandoSQL.ToString();

            _cn.ComandoSQL.Parameters.AddWithValue("@OrdemServicoID", OrdemServicoID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            // Precondition: columns must contain an entry whose data is "Discriminacao"; otherwise
            // Find returns null and reading its search throws. A missing search value becomes an
            // empty string rather than NULL, so the IS NULL branch is not taken and LIKE '%%'
            // matches every non-null Discriminacao.
            _cn.ComandoSQL.Parameters.AddWithValue("@Discriminacao", datatable.columns.Find(x => x.data == "Discriminacao").search.value?.Trim() ?? "");

            ErrorComando ret = new ErrorComando();
            DataTable dtRegistros = new DataTable();

            dtRegistros = _cn.ExecutaSelect(ref ret);
            if (ret.Success && dtRegistros != null && dtRegistros.Rows.Count > 0)
            {
                foreach (DataRow row in dtRegistros.Rows)
                {
                    AcessoDados.Cadastros.OrdemdeServicoItens clas = new AcessoDados.Cadastros.OrdemdeServicoItens();
                    clas.OrdemdeServicoItemID = long.Parse(row["OrdemdeServicoItemID"].ToString());
                    clas.GUID = (Guid)row["GUID"];
                    // These are unboxing casts, which need the exact stored types: bigint for
                    // OrdemServicoID, decimal for the amounts, int for CadastroID and datetime for
                    // DataCadastro. Any other type throws InvalidCastException.
                    clas.OrdemServicoID = (long)row["OrdemServicoID"];
                    clas.Discriminacao = row["Discriminacao"].ToString();
                    clas.Quantidade = (decimal)row["Quantidade"];
                    clas.ValorUnit = (decimal)row["ValorUnit"];
                    clas.ValorTotal = (decimal)row["ValorTotal"];
                    clas.Cadastro = row["Cadastro"].ToString();
                    clas.CadastroID = (int)row["CadastroID"];
                    clas.DataCadastro = (DateTime)row["DataCadastro"];
                    Lst.Add(clas);
                }
                // Both counts are read from the first row and written back into the request model.
                // When the page is empty they keep the values the request arrived with.
                datatable.recordsTotal = dtRegistros.Rows[0]["QuantidadeTotal"].GetValue<long>();
                datatable.recordsFiltered = dtRegistros.Rows[0]["Resultados"].GetValue<long>();
            }

            return Lst;
        }

        public AcessoDados.Cadastros.OrdemdeServicoItens SelectByID(long OrdemdeServicoItemID)
        {
            if (_userBO == null)
                return null;

            // No join with Users here, so Cadastro stays unset on the returned object. Returns
            // null without a user, on a failed command, or when no row has this ID.
            string strComandoSQL = string.Format(@"
				SELECT OrdemdeServicoItemID, GUID, OrdemServicoID, Discriminacao, Quantidade, ValorUnit, ValorTotal, 
                CadastroID, DataCadastro
				FROM OrdemdeServicoItens WITH (NOLOCK)  
                WHERE OrdemdeServicoItemID = @OrdemdeServicoItemID");

            _cn.ComandoSQL.CommandText = strComandoSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@OrdemdeServicoItemID", OrdemdeServicoItemID));

            ErrorComando ret = new ErrorComando();
            DataTable dtRegistro = _cn.ExecutaSelect(ref ret);
            if (ret.Success && dtRegistro != null && dtRegistro.Rows.Count > 0)
            {
                return new AcessoDados.Cadastros.OrdemdeServicoItens
                {
					OrdemdeServicoItemID = long.Parse(dtRegistro.Rows[0]["OrdemdeServicoItemID"].ToString()), 
					GUID = (Guid)dtRegistro.Rows[0]["GUID"], 
					OrdemServicoID = (long)dtRegistro.Rows[0]["OrdemServicoID"], 
					Discriminacao = dtRegistro.Rows[0]["Discriminacao"].ToString(), 
					Quantidade = (decimal)dtRegistro.Rows[0]["Quantidade"], 
					ValorUnit = (decimal)dtRegistro.Rows[0]["ValorUnit"], 
					ValorTotal = (decimal)dtRegistro.Rows[0]["ValorTotal"], 
					CadastroID = (int)dtRegistro.Rows[0]["CadastroID"], 
					DataCadastro = (DateTime)dtRegistro.Rows[0]["DataCadastro"]
				};
			}

            return null;
        }

        public AcessoDados.Cadastros.OrdemdeServicoItens SelectByGUID(Guid? GUID)
        {
            if (_userBO == null)
                return null;

            // Because of the INNER JOIN, a row whose CadastroID has no matching user is not found,
            // and null is returned just as for an unknown GUID.
            string strComandoSQL = string.Format(@"
				SELECT o.OrdemdeServicoItemID, o.GUID, o.OrdemServicoID, o.Discriminacao, o.Quantidade, o.ValorUnit, o.ValorTotal, 
                o.CadastroID, o.DataCadastro, uc.Nome as Cadastro
				FROM OrdemdeServicoItens o WITH (NOLOCK)
                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = o.CadastroID
				WHERE o.GUID = @GUID");

            _cn.ComandoSQL.CommandText = strComandoSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            ErrorComando ret = new ErrorComando();
            DataTable dtRegistro = _cn.ExecutaSelect(ref ret);
            if (ret.Success && dtRegistro != null && dtRegistro.Rows.Count > 0)
            {
                return new AcessoDados.Cadastros.OrdemdeServicoItens
                {
                    OrdemdeServicoItemID = long.Parse(dtRegistro.Rows[0]["OrdemdeServicoItemID"].ToString()),
                    GUID = (Guid)dtRegistro.Rows[0]["GUID"],
                    OrdemServicoID = (long)dtRegistro.Rows[0]["OrdemServicoID"],
                    Discriminacao = dtRegistro.Rows[0]["Discriminacao"].ToString(),
                    Quantidade = (decimal)dtRegistro.Rows[0]["Quantidade"],
                    ValorUnit = (decimal)dtRegistro.Rows[0]["ValorUnit"],
                    ValorTotal = (decimal)dtRegistro.Rows[0]["ValorTotal"],
                    Cadastro = dtRegistro.Rows[0]["Cadastro"].ToString(),
                    CadastroID = (int)dtRegistro.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dtRegistro.Rows[0]["DataCadastro"]
                };
            }

            return null;
        }

        /// <summary>
        /// Returns every item of the given order with its creator's name. It returns null, not an
        /// empty list, when the order has no items, the command fails or there is no user.
        /// </summary>
        public List<AcessoDados.Cadastros.OrdemdeServicoItens> SelectListByOrdemdeServicoItemID(long OrdemServicoID)
        {
            if (_userBO == null)
                return null;

            string strComandoSQL = string.Format(@"
				SELECT o.OrdemdeServicoItemID, o.GUID, o.OrdemServicoID, o.Discriminacao, o.Quantidade, o.ValorUnit, o.ValorTotal, 
                o.CadastroID, o.DataCadastro, uc.Nome as Cadastro
				FROM OrdemdeServicoItens o WITH (NOLOCK)
                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = o.CadastroID
                WHERE o.OrdemServicoID = @OrdemServicoID");

            _cn.ComandoSQL.CommandText = strComandoSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@OrdemServicoID", OrdemServicoID));

            ErrorComando ret = new ErrorComando();
            DataTable dtRegistro = _cn.ExecutaSelect(ref ret);
            if (ret.Success && dtRegistro != null && dtRegistro.Rows.Count > 0)
            {
                List<AcessoDados.Cadastros.OrdemdeServicoItens> Lst = new List<AcessoDados.Cadastros.OrdemdeServicoItens>();
                foreach (DataRow row in dtRegistro.Rows)
                {
                    var classe = new AcessoDados.Cadastros.OrdemdeServicoItens();
                    classe.OrdemdeServicoItemID = long.Parse(row["OrdemdeServicoItemID"].ToString());
                    classe.GUID = (Guid)row["GUID"];
                    classe.OrdemServicoID = (long)row["OrdemServicoID"];
                    classe.Discriminacao = row["Discriminacao"].ToString();
                    classe.Quantidade = (decimal)row["Quantidade"];
                    classe.ValorUnit = (decimal)row["ValorUnit"];
                    classe.ValorTotal = (decimal)row["ValorTotal"];
                    classe.Cadastro = row["Cadastro"].ToString();
                    classe.CadastroID = (int)row["CadastroID"];
                    classe.DataCadastro = (DateTime)row["DataCadastro"];
                    Lst.Add(classe);
                }
                return Lst;
            }

            return null;
        }

        public List<AcessoDados.Cadastros.OrdemdeServicoItens> SelectListByXYZ(object XYZ)
        {
            if (_userBO == null)
                return null;

            string strComandoSQL = string.Format(@"
				SELECT OrdemdeServicoItemID, GUID, OrdemServicoID, Discriminacao, Quantidade, ValorUnit, ValorTotal, 
                CadastroID, DataCadastro
				FROM OrdemdeServicoItens WITH (NOLOCK) 
				WHERE XYZ = @XYZ");

            _cn.ComandoSQL.CommandText = strComandoSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

            ErrorComando ret = new ErrorComando();
            DataTable dtRegistro = _cn.ExecutaSelect(ref ret);
            if (ret.Success && dtRegistro != null && dtRegistro.Rows.Count > 0)
            {
                List<AcessoDados.Cadastros.OrdemdeServicoItens> Lst = new List<AcessoDados.Cadastros.OrdemdeServicoItens>();
                foreach (DataRow row in dtRegistro.Rows)
                {
                    var classe = new AcessoDados.Cadastros.OrdemdeServicoItens();
                    classe.OrdemdeServicoItemID = long.Parse(row["OrdemdeServicoItemID"].ToString());
                    classe.GUID = (Guid)row["GUID"];
                    classe.OrdemServicoID = (long)row["OrdemServicoID"];
                    classe.Discriminacao = row["Discriminacao"].ToString();
                    classe.Quantidade = (decimal)row["Quantidade"];
                    classe.ValorUnit = (decimal)row["ValorUnit"];
                    classe.ValorTotal = (decimal)row["ValorTotal"];
                    classe.CadastroID = (int)row["CadastroID"];
                    classe.DataCadastro = (DateTime)row["DataCadastro"];
                    Lst.Add(classe);
                }
                return Lst;
            }

            return null;
        }

        /// <summary>
        /// A null Nome yields empty quotes, as in Ordem de Servico Itens '' excluída., because
        /// string concatenation treats null as empty.
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder sbLog = new StringBuilder();

            sbLog.Append(strItem + " '" + Nome + "' excluída.");

            return sbLog.ToString();
        }

        private string getLogInsert(string Nome)
        {
            StringBuilder sbLog = new StringBuilder();

            sbLog.Append(strItem + " '" + Nome + "' inserido.");

            return sbLog.ToString();
        }

        /// <summary>
        /// Adds one line per changed field, then prepends a header naming the new Discriminacao
        /// only if at least one line was added; with no changes it returns an empty string. For
        /// example, a Quantidade change from 2 to 3 alone gives the header line followed by the
        /// single Quantidade line.
        /// </summary>
        private string getLogUpdate(AcessoDados.Cadastros.OrdemdeServicoItens OLD, AcessoDados.Cadastros.OrdemdeServicoItens NEW)
        {
            StringBuilder sbLog = new StringBuilder();

            if (OLD.Discriminacao != NEW.Discriminacao)
            {
                sbLog.Append("Discriminacao da " + strItem.ToLower() + " alterado de '" + OLD.Discriminacao + "' para '" + NEW.Discriminacao + "'.\n");
            }
            // The decimal != operator compares numeric values, so 2.5 and 2.50 count as unchanged
            // even though their ToString forms differ. ToString follows the current culture, so
            // logged numbers use its decimal separator.
            if (OLD.Quantidade != NEW.Quantidade)
            {
                sbLog.Append("Quantidade da " + strItem.ToLower() + " alterado de '" + OLD.Quantidade.ToString() + "' para '" + NEW.Quantidade.ToString() + "'.\n");
            }
            if (OLD.ValorUnit != NEW.ValorUnit)
            {
                sbLog.Append("Valor Unitário do " + strItem.ToLower() + " alterado de '" + OLD.ValorUnit.ToString() + "' para '" + NEW.ValorUnit.ToString() + "'.\n");
            }
            if (OLD.ValorTotal != NEW.ValorTotal)
            {
                sbLog.Append("Valor Total do " + strItem.ToLower() + " alterado de '" + OLD.ValorTotal.ToString() + "' para '" + NEW.ValorTotal.ToString() + "'.\n");
            }

            if (sbLog.ToString() != "")
            {
                // Inserting at index 0 puts the header before the field lines already appended.
                sbLog.Insert(0, strItem + " '" + NEW.Discriminacao + "' alterado:\n");
            }

            return sbLog.ToString();
        }
    }
}

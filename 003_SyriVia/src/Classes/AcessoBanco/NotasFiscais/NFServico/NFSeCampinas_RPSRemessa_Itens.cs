/*
 * Reads and writes the service-invoice RPS remittance item rows kept in table
 * NFSeCampinas_RPSRemessa_Itens, mapping each row onto the AcessoDados item class. Every method
 * runs its SQL through the one Connection created per instance, setting CommandText and adding
 * parameters on its command. Writes and most reads need the UsuarioBO given to the constructor;
 * without it they return a failed ErrorComando or null. Delete, Insert and Update build a text
 * message with the private getLog helpers before running their SQL, then store an audit Logs
 * entry, and ignore any error while logging. Delete and Update first read the stored row on the
 * same connection. SelectDataToDatatable builds a paged, sorted grid query and writes its totals
 * back into the request model.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFServico;
using SyriVia.Models.Funcoes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFServico
{
    public class NFSeCampinas_RPSRemessa_Itens
    {
        /// <summary>
        /// One connection per instance, used by every method; each call sets CommandText and adds
        /// its parameters on this same command before executing.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Supplies company, user ID and IP for filters, for the CadastroID fallback and for audit
        /// entries; when null, the guarded methods refuse to run.
        /// </summary>
        private SyriVia.BusinessObject.UsuarioBO _userBO;
        /// <summary>
        /// Holds the ID of the row created by the last Insert call; Insert resets it to 0 first, so
        /// it stays 0 when that insert returns no row.
        /// </summary>
        private Int64 _nFSeCampinas_RPSRemessa_ItensID;
        public Int64 _NFSeCampinas_RPSRemessa_ItensID { get { return _nFSeCampinas_RPSRemessa_ItensID; } set { _nFSeCampinas_RPSRemessa_ItensID = value; } }

        /// <summary>
        /// Table label placed at the start of every audit message, e.g.
        /// "NFSeCampinas_RPSRemessa_Itens '42' excluído.".
        /// </summary>
        private string strItem = "NFSeCampinas_RPSRemessa_Itens";

        /// <summary>
        /// The user is optional, but without one only SelectByRPSRemessaID and
        /// DeleteByNFSeCampinas_RPSRemessaID do any work.
        /// </summary>
        public NFSeCampinas_RPSRemessa_Itens(SyriVia.BusinessObject.UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Deletes one item by GUID and, when a row was removed, records an audit entry holding
        /// that row's numeric ID.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                // The row is read before the DELETE because its numeric ID is needed for both the
                // message and IDTabela, and it is gone afterwards.
                var item = SelectByGUID(GUID);
                // When no row has this GUID, the null-conditional yields null and the message
                // carries empty quotes.
                var logtemp = getLogDelete(item?.NFSeCampinas_RPSRemessa_ItensID.ToString());

                // Placing the parameter on the left of = compares the same as GUID = @GUID;
                // string.Format with no arguments just returns the interpolated text.
                var sql = string.Format($"DELETE FROM NFSeCampinas_RPSRemessa_Itens WHERE @{nameof(GUID)} = GUID");
                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                var err = _cn.ExecutaComando(false);

                // Logging happens only when the DELETE removed a row, so a GUID that matches
                // nothing writes no audit entry and simply returns the zero-row result.
                if (err.LinhasAfetadas > 0)
                {
                    // Any failure while writing the log is swallowed so the caller still gets the
                    // delete result.
                    try
                    {
                        //Faz a inserção de log
                        Logs lg = new Logs(null);
                        SyriVia.Classes.AcessoDados.Logs logNotasEntrada = new SyriVia.Classes.AcessoDados.Logs
                        {
                            EmpresaID = (long)_userBO.EmpresaID,
                            CadastroID = _userBO.UserID.Value,
                            IDTabela = item.NFSeCampinas_RPSRemessa_ItensID,
                            Tabela = "NFSeCampinas_RPSRemessa_Itens",
                            Tela = "NFSeCampinas_RPSRemessa_Itens",
                            Log = logtemp.ToString(),
                            IP = _userBO.IP
                        };
                        lg.Insert(logNotasEntrada);
                    }
                    catch
                    {
                    }
                }

                return err;
            }
            else
            {
                // LinhasAfetadas -1 marks that no SQL ran, as distinct from 0 rows affected.
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
            }
        }

        public ErrorComando Insert(SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa_Itens classe)
        {
            if (_userBO != null)
            {
                // Service text is normalised before both the insert and the log; null stays null.
                classe.DiscriminacaoServico = classe.DiscriminacaoServico == null ? null : StringUtils.NormalizeFiscalText(classe.DiscriminacaoServico, true);
                // The message is built from the ID on classe before the INSERT runs, so it shows
                // whatever value the caller left there.
                var logtemp = getLogInsert(classe.NFSeCampinas_RPSRemessa_ItensID.ToString());

                // COL_LENGTH returns NULL when the column is missing, so the batch inserts
                // CadastroID only where the table has it; both branches OUTPUT the generated ID
                // and GUID as a one-row result, which is why ExecutaSelect is used instead of
                // ExecutaComando.
                string sql = @"
                    IF COL_LENGTH('NFSeCampinas_RPSRemessa_Itens', 'CadastroID') IS NOT NULL
                    BEGIN
					    INSERT INTO NFSeCampinas_RPSRemessa_Itens 
					    (NFSeCampinas_RPSRemessaID, DiscriminacaoServico, Quantidade, ValorUnitario, ValorTotal, Tributavel, CadastroID) 
					    OUTPUT INSERTED.NFSeCampinas_RPSRemessa_ItensID, INSERTED.GUID 
					    VALUES 
					    (@NFSeCampinas_RPSRemessaID, @DiscriminacaoServico, @Quantidade, @ValorUnitario, @ValorTotal, @Tributavel, @CadastroID)
                    END
                    ELSE
                    BEGIN
					    INSERT INTO NFSeCampinas_RPSRemessa_Itens 
					    (NFSeCampinas_RPSRemessaID, DiscriminacaoServico, Quantidade, ValorUnitario, ValorTotal, Tributavel) 
					    OUTPUT INSERTED.NFSeCampinas_RPSRemessa_ItensID, INSERTED.GUID 
					    VALUES 
					    (@NFSeCampinas_RPSRemessaID, @DiscriminacaoServico, @Quantidade, @ValorUnitario, @ValorTotal, @Tributavel)
                    END
					";

                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSeCampinas_RPSRemessaID", classe.NFSeCampinas_RPSRemessaID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DiscriminacaoServico", classe.DiscriminacaoServico));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Quantidade", classe.Quantidade));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorUnitario", classe.ValorUnitario));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorTotal", classe.ValorTotal));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tributavel", classe.Tributavel));
                // Bound in both cases even though the ELSE branch does not use it; a positive
                // CadastroID on the object wins, otherwise the current user is used, e.g.
                // CadastroID 0 with user 15 stores 15.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", classe.CadastroID > 0 ? classe.CadastroID : _userBO.UserID.Value));

                // Reset before executing so a failed insert leaves 0, not the ID from an earlier
                // call.
                _NFSeCampinas_RPSRemessa_ItensID = 0;
                var err = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref err);

                // Both the property and the passed object get the database-generated ID, and the
                // object also gets its GUID, so the caller can use classe straight after the call.
                if (err.Success == true && dt != null && dt.Rows.Count > 0)
                {
                    // The value goes through ToString and long.Parse, so any integer column type
                    // is accepted.
                    _NFSeCampinas_RPSRemessa_ItensID = long.Parse(dt.Rows[0]["NFSeCampinas_RPSRemessa_ItensID"].ToString());
                    classe.NFSeCampinas_RPSRemessa_ItensID = long.Parse(dt.Rows[0]["NFSeCampinas_RPSRemessa_ItensID"].ToString());
                    classe.GUID = Guid.Parse(dt.Rows[0]["GUID"].ToString());

                    try
                    {
                        //Faz a inserção de log
                        Logs lg = new Logs(null);
                        SyriVia.Classes.AcessoDados.Logs logNotasEntrada = new SyriVia.Classes.AcessoDados.Logs
                        {
                            EmpresaID = (long)_userBO.EmpresaID,
                            CadastroID = _userBO.UserID.Value,
                            IDTabela = classe.NFSeCampinas_RPSRemessa_ItensID,
                            Tabela = "NFSeCampinas_RPSRemessa_Itens",
                            Tela = "NFSeCampinas_RPSRemessa_Itens",
                            Log = logtemp.ToString(),
                            IP = _userBO.IP
                        };
                        lg.Insert(logNotasEntrada);
                    }
                    catch
                    {
                    }
                }

                return err;
            }
            else
            {
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
            }
        }
        
        /// <summary>
        /// Updates one item by its numeric ID and logs the field-by-field differences from the
        /// stored row.
        /// </summary>
        public ErrorComando Update(SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa_Itens classe)
        {
            if (_userBO != null)
            {
                // Normalised before the comparison below so the logged difference matches what
                // gets stored.
                classe.DiscriminacaoServico = classe.DiscriminacaoServico == null ? null : StringUtils.NormalizeFiscalText(classe.DiscriminacaoServico, true);
                // The stored row is read before the UPDATE so getLogUpdate can compare old and new
                // values.
                var itemanterior = SelectByID(classe.NFSeCampinas_RPSRemessa_ItensID);

                // When no row has this ID the message is empty.
                var logtemp = itemanterior == null ? "" : getLogUpdate(itemanterior, classe);

                // Only the five data columns change; the parent remittance ID, GUID, CadastroID
                // and DataCadastro are never rewritten here, so an item stays attached to its
                // remittance.
                var sql = @"
					UPDATE NFSeCampinas_RPSRemessa_Itens SET 
					DiscriminacaoServico = @DiscriminacaoServico, 
					Quantidade = @Quantidade, 
					ValorUnitario = @ValorUnitario, 
					ValorTotal = @ValorTotal, 
					Tributavel = @Tributavel
					WHERE NFSeCampinas_RPSRemessa_ItensID = @NFSeCampinas_RPSRemessa_ItensID";

                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSeCampinas_RPSRemessa_ItensID", classe.NFSeCampinas_RPSRemessa_ItensID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DiscriminacaoServico", classe.DiscriminacaoServico));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Quantidade", classe.Quantidade));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorUnitario", classe.ValorUnitario));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorTotal", classe.ValorTotal));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tributavel", classe.Tributavel));

                var err = _cn.ExecutaComando(false);

                // The audit entry is written only when the UPDATE touched a row; any exception
                // while logging is swallowed.
                if (err.LinhasAfetadas > 0)
                {
                    try
                    {
                        //Faz a inserção de log
                        Logs lg = new Logs(null);
                        SyriVia.Classes.AcessoDados.Logs logNotasEntrada = new SyriVia.Classes.AcessoDados.Logs
                        {
                            EmpresaID = (long)_userBO.EmpresaID,
                            CadastroID = _userBO.UserID.Value,
                            IDTabela = itemanterior.NFSeCampinas_RPSRemessa_ItensID,
                            Tabela = "NFSeCampinas_RPSRemessa_Itens",
                            Tela = "NFSeCampinas_RPSRemessa_Itens",
                            Log = logtemp.ToString(),
                            IP = _userBO.IP
                        };
                        lg.Insert(logNotasEntrada);
                    }
                    catch
                    {
                    }
                }

                return err;
            }
            else
            {
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Returns every item of the user's company as a raw DataTable; ORDER BY 1 DESC sorts on
        /// the first selected column, the item ID, so newest first. The error object is not
        /// inspected; the table is returned as ExecutaSelect gives it.
        /// </summary>
        public DataTable SelectDataByEmpresaID()
        {
            if (_userBO == null) return null;

            var sql = string.Format(@"
				SELECT NFSeCampinas_RPSRemessa_ItensID, GUID, NFSeCampinas_RPSRemessaID, DiscriminacaoServico, Quantidade, ValorUnitario, ValorTotal, Tributavel, DataCadastro
				FROM NFSeCampinas_RPSRemessa_Itens WITH (NOLOCK) 
				where EmpresaID = @EmpresaID order by 1 desc");

            _cn.ComandoSQL.CommandText = sql;

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID));

            var err = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref err);

            return dt;
        }

        /// <summary>
        /// Serves a paged grid request: builds one SQL batch from the request's filters, sorting
        /// and paging, maps the page's rows, and writes the total and filtered counts back into
        /// datatable.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa_Itens> SelectDataToDatatable(SyriVia.BusinessObject.DataTableAjaxPostModelBO datatable)
        {
            if (_userBO == null) return null;

            List<SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa_Itens> data = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa_Itens>();

            StringBuilder sql = new StringBuilder();
            string inAtivo = "";
            // Only numeric entries of the Ativo column search survive, e.g. "1, x,0" becomes "1,0"
            // and then " AND Ativo in (1,0)"; with none left no Ativo clause is added.
            if (datatable.columns.Find(x => x.data == "Ativo") != null)
                if (!String.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                    inAtivo = string.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue("").Split(',').Select(v => v.Trim()).Where(v => long.TryParse(v, out _)));
            inAtivo = String.IsNullOrEmpty(inAtivo) ? "" : " AND Ativo in (" + inAtivo + ")";

            // One shared FROM/WHERE fragment feeds both the count and the page query, so the total
            // and the page use the same company and filters.
            string strings = "       FROM NFSeCampinas_RPSRemessa_Itens WITH (NOLOCK) \r\n                                WHERE EmpresaID = @EmpresaID \r\n                                " + inAtivo + "\r\n                                AND (@NFSeCampinas_RPSRemessa_ItensID IS NULL OR NFSeCampinas_RPSRemessa_ItensID LIKE '%' + @NFSeCampinas_RPSRemessa_ItensID + '%' )\r\n                                ";
            // A recordsTotal of 0 means the total is not yet known, so the batch first counts
            // every row matching the filter into @QuantidadeTotal.
            if (datatable.recordsTotal == 0)
            {
                sql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sql.AppendLine(strings + "); ");
            }

            // A known total is written as a literal instead of being recounted; COUNT_BIG(1)
            // OVER() is evaluated before OFFSET/FETCH, so Resultados is the full filtered count,
            // not the page size.
            sql.AppendLine(
				$@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal": datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                NFSeCampinas_RPSRemessa_ItensID, GUID, NFSeCampinas_RPSRemessaID, DiscriminacaoServico, Quantidade, ValorUnitario, ValorTotal, Tributavel, DataCadastro 
                ");
            sql.AppendLine(strings);

            // Only the first requested sort is honoured; order.column is an index into
            // datatable.columns.
            if (datatable.order.Count > 0)
            {
                var order = datatable.order[0];
                var column = datatable.columns[order.column];
                var col = column.data;
                // Sorting by GUID is turned into sorting by the item ID.
                if (column.data == "GUID") { col = "NFSeCampinas_RPSRemessa_ItensID"; }
                var colunasPermitidas = new[] { "NFSeCampinas_RPSRemessa_ItensID", "NFSeCampinas_RPSRemessaID", "DiscriminacaoServico", "Quantidade", "ValorUnitario", "ValorTotal", "Tributavel", "DataCadastro" };
                // Any column not in this list is replaced by ordinal 1, the item ID, so only
                // listed names are spliced into ORDER BY.
                if (!colunasPermitidas.Contains(col)) { col = "1"; }
                // Anything other than "asc", in any case, sorts descending.
                var dir = string.Equals(order.dir, "asc", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";
	            // OFFSET/FETCH needs the ORDER BY; e.g. start 20 and length 10 return rows 21 to
	            // 30 of the sorted result.
	            sql.AppendLine($"ORDER BY {col} {dir} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
                sql.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");

            _cn.ComandoSQL.CommandText = sql.ToString();

            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);

            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);

            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);

            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search != null ? (!String.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : "") : "");

            // The item ID search is bound as trimmed text, or an empty string when absent, never
            // as a database null.
            _cn.ComandoSQL.Parameters.AddWithValue("@NFSeCampinas_RPSRemessa_ItensID", datatable.columns.Find(x => x.data == "NFSeCampinas_RPSRemessa_ItensID").search.value != null ? datatable.columns.Find(x => x.data == "NFSeCampinas_RPSRemessa_ItensID").search.value.Trim() : "");

            var err = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref err);

            // Counts are read only when rows came back; otherwise recordsTotal and recordsFiltered
            // keep the values passed in.
            if (err.Success == true && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    var obj = new SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa_Itens();
                    obj.NFSeCampinas_RPSRemessa_ItensID = long.Parse(dr["NFSeCampinas_RPSRemessa_ItensID"].ToString());
                    obj.GUID = Guid.Parse(dr["GUID"].ToString());
                    obj.NFSeCampinas_RPSRemessaID = (Int64)dr["NFSeCampinas_RPSRemessaID"];
                    obj.DiscriminacaoServico = dr["DiscriminacaoServico"].ToString();
                    obj.Quantidade = (decimal)dr["Quantidade"];
                    obj.ValorUnitario = (decimal)dr["ValorUnitario"];
                    obj.ValorTotal = (decimal)dr["ValorTotal"];
                    obj.Tributavel = Convert.ToChar(dr["Tributavel"]);
                    obj.DataCadastro = (DateTime)dr["DataCadastro"];
                    data.Add(obj);
                }

                // Every row carries the same QuantidadeTotal and Resultados, so the first row is
                // enough.
                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>();
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>();
            }

            // Returns an empty list when nothing matches, but null when no user is set.
            return data;
        }

        /// <summary>
        /// Loads one item by numeric ID, or null when there is no user, no row or the query failed.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa_Itens SelectByID(Int64 NFSeCampinas_RPSRemessa_ItensID)
        {
            if (_userBO == null) return null;

            var sql = string.Format(@"
				SELECT NFSeCampinas_RPSRemessa_ItensID, GUID, NFSeCampinas_RPSRemessaID, DiscriminacaoServico, Quantidade, ValorUnitario, ValorTotal, Tributavel, DataCadastro 
			    FROM NFSeCampinas_RPSRemessa_Itens WITH (NOLOCK)  
				WHERE NFSeCampinas_RPSRemessa_ItensID = @NFSeCampinas_RPSRemessa_ItensID");

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSeCampinas_RPSRemessa_ItensID", NFSeCampinas_RPSRemessa_ItensID));

            var err = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref err);

            if (err.Success == true && dt != null && dt.Rows.Count > 0)
            {
                var obj = new SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa_Itens();
                obj.NFSeCampinas_RPSRemessa_ItensID = long.Parse(dt.Rows[0]["NFSeCampinas_RPSRemessa_ItensID"].ToString());
                obj.GUID = Guid.Parse(dt.Rows[0]["GUID"].ToString());
                obj.NFSeCampinas_RPSRemessaID = (Int64)dt.Rows[0]["NFSeCampinas_RPSRemessaID"];
                obj.DiscriminacaoServico = dt.Rows[0]["DiscriminacaoServico"].ToString();
                obj.Quantidade = (decimal)dt.Rows[0]["Quantidade"];
                obj.ValorUnitario = (decimal)dt.Rows[0]["ValorUnitario"];
                obj.ValorTotal = (decimal)dt.Rows[0]["ValorTotal"];
                // A blank or null Tributavel becomes '\0'; otherwise the first character after
                // trimming is used, e.g. " S" gives 'S'.
                obj.Tributavel = string.IsNullOrWhiteSpace(dt.Rows[0]["Tributavel"]?.ToString()) ? '\0' : dt.Rows[0]["Tributavel"].ToString().Trim()[0];
                obj.DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"];
                return obj;
            }
            else
                return null;
        }

        /// <summary>
        /// Loads one item by GUID; Delete uses it to get the numeric ID before removing the row.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa_Itens SelectByGUID(Guid GUID)
        {
            if (_userBO == null) return null;

            var sql = string.Format(@"
				SELECT NFSeCampinas_RPSRemessa_ItensID, GUID, NFSeCampinas_RPSRemessaID, DiscriminacaoServico, Quantidade, ValorUnitario, ValorTotal, Tributavel, DataCadastro  
				FROM NFSeCampinas_RPSRemessa_Itens WITH (NOLOCK) 
				WHERE GUID = @GUID");

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            var err = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref err);

            if (err.Success == true && dt != null && dt.Rows.Count > 0)
            {
                var obj = new SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa_Itens();
                obj.NFSeCampinas_RPSRemessa_ItensID = long.Parse(dt.Rows[0]["NFSeCampinas_RPSRemessa_ItensID"].ToString());
                obj.GUID = Guid.Parse(dt.Rows[0]["GUID"].ToString());
                obj.NFSeCampinas_RPSRemessaID = (Int64)dt.Rows[0]["NFSeCampinas_RPSRemessaID"];
                obj.DiscriminacaoServico = dt.Rows[0]["DiscriminacaoServico"].ToString();
                obj.Quantidade = (decimal)dt.Rows[0]["Quantidade"];
                obj.ValorUnitario = (decimal)dt.Rows[0]["ValorUnitario"];
                obj.ValorTotal = (decimal)dt.Rows[0]["ValorTotal"];
                // Convert.ToChar needs a single-character value here.
                obj.Tributavel = Convert.ToChar(dt.Rows[0]["Tributavel"]);
                obj.DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"];
                return obj;
            }
            else
                return null;
        }

        /// <summary>
        /// Returns every item whose XYZ column equals the given value, or null when nothing
        /// matches, the query fails or no user is set.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa_Itens> SelectListByXYZ(object XYZ)
        {
            if (_userBO == null) return null;

            var sql = string.Format(@"
				SELECT NFSeCampinas_RPSRemessa_ItensID, GUID, NFSeCampinas_RPSRemessaID, DiscriminacaoServico, Quantidade, ValorUnitario, ValorTotal, Tributavel, DataCadastro
			    FROM NFSeCampinas_RPSRemessa_Itens WITH (NOLOCK) 
				WHERE XYZ = @XYZ");

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

            var err = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref err);

            if (err.Success == true && dt != null && dt.Rows.Count > 0)
            {
                var data = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa_Itens>();

                foreach (DataRow dr in dt.Rows)
                {
                    var obj = new SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa_Itens();
                    obj.NFSeCampinas_RPSRemessa_ItensID = long.Parse(dr["NFSeCampinas_RPSRemessa_ItensID"].ToString());
                    obj.GUID = Guid.Parse(dr["GUID"].ToString());
                    obj.NFSeCampinas_RPSRemessaID = (Int64)dr["NFSeCampinas_RPSRemessaID"];
                    obj.DiscriminacaoServico = dr["DiscriminacaoServico"].ToString();
                    obj.Quantidade = (decimal)dr["Quantidade"];
                    obj.ValorUnitario = (decimal)dr["ValorUnitario"];
                    obj.ValorTotal = (decimal)dr["ValorTotal"];
                    obj.Tributavel = Convert.ToChar(dr["Tributavel"]);
                    obj.DataCadastro = (DateTime)dr["DataCadastro"];
                    data.Add(obj);
                }

                return data;
            }
            else
                return null;
        }

        /// <summary>
        /// Loads all items of one remittance without the user check or the NOLOCK hint used by the
        /// other reads.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa_Itens> SelectByRPSRemessaID(Int64 RemessaID)
        {            
            var sql = string.Format(@"
                        SELECT NFSeCampinas_RPSRemessa_ItensID,[GUID], NFSeCampinas_RPSRemessaID, DiscriminacaoServico, Quantidade, ValorUnitario,
                        ValorTotal, Tributavel, DataCadastro
                        FROM NFSeCampinas_RPSRemessa_Itens
                        WHERE NFSeCampinas_RPSRemessaID = @NFSeCampinas_RPSRemessaID
                        ");

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSeCampinas_RPSRemessaID", RemessaID));

            var err = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref err);

            // Only the table is checked, not err.Success, and the result is null rather than an
            // empty list when the remittance has no items.
            if (dt != null && dt.Rows.Count > 0)
            {
                var data = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa_Itens>();

                foreach (DataRow dr in dt.Rows)
                {
                    var obj = new SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa_Itens();
                    // Cast directly, so the column must come back as a 64-bit integer.
                    obj.NFSeCampinas_RPSRemessa_ItensID = (Int64)dr["NFSeCampinas_RPSRemessa_ItensID"];
                    obj.GUID = Guid.Parse(dr["GUID"].ToString());
                    obj.NFSeCampinas_RPSRemessaID = (Int64)dr["NFSeCampinas_RPSRemessaID"];
                    obj.DiscriminacaoServico = dr["DiscriminacaoServico"].ToString();
                    obj.Quantidade = (decimal)dr["Quantidade"];
                    obj.ValorUnitario = (decimal)dr["ValorUnitario"];
                    obj.ValorTotal = (decimal)dr["ValorTotal"];
                    // Convert.ToChar on a string needs it to be exactly one character long.
                    obj.Tributavel = Convert.ToChar(dr["Tributavel"].ToString());
                    obj.DataCadastro = (DateTime)dr["DataCadastro"];
                    data.Add(obj);
                }

                return data;
            }
            else
                return null;
        }
        /// <summary>
        /// Removes every item of one remittance in a single statement, with no user check and no
        /// audit entry.
        /// </summary>
        public bool DeleteByNFSeCampinas_RPSRemessaID(Int64 NFSeCampinas_RPSRemessaID)
        {
            var sql = string.Format(@"DELETE FROM NFSeCampinas_RPSRemessa_Itens WHERE NFSeCampinas_RPSRemessaID = @NFSeCampinas_RPSRemessaID");
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSeCampinas_RPSRemessaID", NFSeCampinas_RPSRemessaID));
            var err = _cn.ExecutaComando(false);
            // Returns false both on failure and when the remittance had no items to delete.
            if (err.LinhasAfetadas > 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Builds the delete message, e.g. Nome "42" gives "NFSeCampinas_RPSRemessa_Itens '42'
        /// excluído.".
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder str = new StringBuilder();
            str.Append(strItem + " '" + Nome + "' excluído.");
            return str.ToString();
        }

        /// <summary>
        /// Builds the insert message in the same "label 'Nome' inserido." form.
        /// </summary>
        private string getLogInsert(string Nome)
        {
            StringBuilder str = new StringBuilder();
            str.Append(strItem + " '" + Nome + "' inserido.");
            return str.ToString();
        }

        /// <summary>
        /// Produces one line per differing field, then a header naming the NEW item ID; it compares
        /// fields the UPDATE never writes (GUID, parent ID, DataCadastro), so the text shows how
        /// the passed object differs from the stored row. E.g. Quantidade 2 to 3 gives "Quantidade
        /// do nfsecampinas_rpsremessa_itens alterado de '2' para '3'.".
        /// </summary>
        private string getLogUpdate(SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa_Itens OLD, SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa_Itens NEW)
        {
            StringBuilder str = new StringBuilder();
            if (OLD.GUID != NEW.GUID)
                str.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID.ToString() + "' para '" + NEW.GUID.ToString() + "'.\n");
            if (OLD.NFSeCampinas_RPSRemessaID != NEW.NFSeCampinas_RPSRemessaID)
                str.Append("NFSeCampinas_RPSRemessaID do " + strItem.ToLower() + " alterado de '" + OLD.NFSeCampinas_RPSRemessaID.ToString() + "' para '" + NEW.NFSeCampinas_RPSRemessaID.ToString() + "'.\n");
            if (OLD.DiscriminacaoServico != NEW.DiscriminacaoServico)
                str.Append("DiscriminacaoServico do " + strItem.ToLower() + " alterado de '" + OLD.DiscriminacaoServico + "' para '" + NEW.DiscriminacaoServico + "'.\n");
            if (OLD.Quantidade != NEW.Quantidade)
                str.Append("Quantidade do " + strItem.ToLower() + " alterado de '" + OLD.Quantidade.ToString() + "' para '" + NEW.Quantidade.ToString() + "'.\n");
            if (OLD.ValorUnitario != NEW.ValorUnitario)
                str.Append("ValorUnitario do " + strItem.ToLower() + " alterado de '" + OLD.ValorUnitario.ToString() + "' para '" + NEW.ValorUnitario.ToString() + "'.\n");
            if (OLD.ValorTotal != NEW.ValorTotal)
                str.Append("ValorTotal do " + strItem.ToLower() + " alterado de '" + OLD.ValorTotal.ToString() + "' para '" + NEW.ValorTotal.ToString() + "'.\n");
            if (OLD.Tributavel != NEW.Tributavel)
                str.Append("Tributavel do " + strItem.ToLower() + " alterado de '" + OLD.Tributavel.ToString() + "' para '" + NEW.Tributavel.ToString() + "'.\n");
            if (OLD.DataCadastro != NEW.DataCadastro)
                str.Append("DataCadastro do " + strItem.ToLower() + " alterado de '" + OLD.DataCadastro.ToString() + "' para '" + NEW.DataCadastro.ToString() + "'.\n");

            // The header is added only when at least one field differs, so an unchanged item
            // yields an empty string.
            if (str.ToString() != "")
                str.Insert(0, strItem + " '" + NEW.NFSeCampinas_RPSRemessa_ItensID.ToString() + "' alterado:\n");
            return str.ToString();
        }

        /// <summary>
        /// Builds a status message that shows ATIVO for true and INATIVO for false.
        /// </summary>
        private string getLogUpdateAtivo(string Nome, bool Ativo)
        {
            StringBuilder str = new StringBuilder();
            str.Append("Status da " + strItem + " '" + Nome + "' alterado para '" + (Ativo ? "ATIVO" : "INATIVO") + "'.");
            return str.ToString();
        }
    }

}

/*
 * Provides create, read, update and delete operations against the
 * NFModelo5565_itens_Imposto_Importacao table, plus a paged, sorted, filtered listing for a
 * data-table grid. Every public method first checks the user context given to the constructor.
 * That context supplies the company filter, the creator ID and the log fields. All statements run
 * through one shared Connection, where each method sets the command text and adds its parameters.
 * Delete and Update read the current row by GUID before changing it, so that the audit text and
 * the logged ID come from the stored row. The log text itself is built by the private getLog
 * helpers at the end of the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using SyriVia;
using SyriVia.BusinessObject;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_itens_Imposto_Importacao
    {
        /// <summary>
        /// Single Connection shared by every method of this instance; each call replaces
        /// ComandoSQL.CommandText and adds its own parameters to the same command object.
        /// </summary>
        Connection _cn;
        /// <summary>
        /// User context that gates every method: when it is null, writes return a failed
        /// ErrorComando with LinhasAfetadas = -1 and reads return null. It also supplies the
        /// EmpresaID, UserID and IP used in queries and audit logs.
        /// </summary>
        UsuarioBO _userBO;

        /// <summary>
        /// Holds the ID generated by the most recent Insert on this instance; Insert resets it to 0
        /// first, so a failed insert leaves 0 here.
        /// </summary>
        long _id;
        public long _ID
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// Table name used as the prefix of every audit message built by the getLog helpers.
        /// </summary>
        private string strItem = "NFModelo5565_itens_Imposto_Importacao";

        /// <summary>
        /// The user context is optional, but an instance built without one short-circuits every
        /// public method to its failure or null result.
        /// </summary>
        public NFModelo5565_itens_Imposto_Importacao(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                // The row is read before the DELETE because it no longer exists afterwards; its ID
                // is what the audit entry points to.
                var itemObj = SelectByGUID(GUID);

                string sLog = getLogDelete("Imposto_Importacao");
                // The row is matched by GUID through the bound parameter, so the GUID value is
                // never concatenated into the SQL text.
                string SQL = string.Format($"DELETE FROM NFModelo5565_itens_Imposto_Importacao WHERE @GUID = GUID");
                _cn.ComandoSQL.CommandText = SQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                ErrorComando retorno = _cn.ExecutaComando();

                //grava log
                if (retorno.LinhasAfetadas > 0)
                {
                    // The audit entry is written only when the DELETE actually removed a row. The
                    // empty catch means a logging failure never changes the result returned to the
                    // caller.
                    try
                    {
                        Logs logBO = new Logs(null);
                        SyriVia.Classes.AcessoDados.Logs logsDAL = new SyriVia.Classes.AcessoDados.Logs();
                        logsDAL.EmpresaID = _userBO.EmpresaID.Value;
                        logsDAL.CadastroID = _userBO.UserID.Value;
                        logsDAL.IDTabela = itemObj.ID;
                        logsDAL.Tabela = "NFModelo5565_itens_Imposto_Importacao";
                        logsDAL.Tela = "NFModelo5565_itens_Imposto_Importacao";
                        logsDAL.Log = sLog;
                        logsDAL.IP = _userBO.IP;
                        logBO.Insert(logsDAL);
                    }
                    catch { }
                }

                return retorno;
            }
            else
            {
                // Failure sentinel returned without touching the database when no user context
                // exists.
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL."};
            }
        }

        public ErrorComando Insert(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Imposto_Importacao classe)
        {
            if (_userBO != null)
            {
                var strLog = getLogInsert("Imposto_Importacao");

                // The OUTPUT INSERTED.ID, INSERTED.GUID clause makes the INSERT return a row with
                // the generated keys, which is why it runs through ExecutaSelect rather than
                // ExecutaComando. The statement text is also passed through
                // Utils.Get_InsertSQL_DBCCCHECKIDENT together with the table name and the identity
                // column name.
                string SQL = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFModelo5565_itens_Imposto_Importacao", "ID",
                string.Format(@"INSERT INTO NFModelo5565_itens_Imposto_Importacao 
									(NFItenID, NotaFiscalID, Tipo, BaseCalculo, Valor, Aliquota, DespesaAduaneira, IOF, CadastroID) 
									OUTPUT INSERTED.ID, INSERTED.GUID 
									VALUES 
									(@NFItenID, @NotaFiscalID, @Tipo, @BaseCalculo, @Valor, @Aliquota, @DespesaAduaneira, @IOF, @CadastroID)"));

                _cn.ComandoSQL.CommandText = SQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFItenID", classe.NFItenID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tipo", classe.Tipo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculo", classe.BaseCalculo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", classe.Valor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota", classe.Aliquota));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DespesaAduaneira", classe.DespesaAduaneira));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IOF", classe.IOF));
                // CadastroID comes from the session user, not from classe, so whatever the caller
                // set on the object is not stored.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));

                // Reset before executing, so a failed insert or an insert that returns no row
                // leaves _id at 0.
                _id = 0;
                ErrorComando retorno = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref retorno);
                if (retorno.Success && dt != null && dt.Rows.Count > 0)
                {
                    // The ID is parsed through ToString, so it works whatever integer type the
                    // driver returns for the identity column.
                    _id = long.Parse(dt.Rows[0]["ID"].ToString());
                    classe.ID = long.Parse(dt.Rows[0]["ID"].ToString());
                    // GUID is not in the insert column list, so it is produced by the database. It
                    // is written back here so the caller can later use this object with Update or
                    // Delete, which both match by GUID.
                    classe.GUID = (Guid)dt.Rows[0]["GUID"];

                    //grava log
                    try
                    {
                        // The audit entry is written only after the database returned the new
                        // keys. Any logging exception is swallowed, so the insert result stands.
                        Logs logBO = new Logs(null);
                        SyriVia.Classes.AcessoDados.Logs logsDAL = new SyriVia.Classes.AcessoDados.Logs();
                        logsDAL.EmpresaID = _userBO.EmpresaID.Value;
                        logsDAL.CadastroID = _userBO.UserID.Value;
                        logsDAL.IDTabela = classe.ID;
                        logsDAL.Tabela = "NFModelo5565_itens_Imposto_Importacao";
                        logsDAL.Tela = "NFModelo5565_itens_Imposto_Importacao";
                        logsDAL.Log = strLog;
                        logsDAL.IP = _userBO.IP;
                        logBO.Insert(logsDAL);
                    }
                    catch { }
                }
                return retorno;
            }
            else
            {
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL."};
            }
        }

        public ErrorComando Update(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Imposto_Importacao classe)
        {
            if (_userBO != null)
            {
                // The stored row is snapshotted before the UPDATE so the diff compares stored
                // values against the new ones; when no row has this GUID, the log text stays
                // empty.
                var old = SelectByGUID(classe.GUID);
                var sLog = old != null ? getLogUpdate(old, classe) : "";

                // Only five value columns are written and the row is matched by GUID. NFItenID,
                // NotaFiscalID, Tipo and CadastroID keep the values they had at insert.
                string SQL = string.Format($@"
						UPDATE NFModelo5565_itens_Imposto_Importacao SET 
						BaseCalculo = @BaseCalculo, 
						Valor = @Valor, 
						Aliquota = @Aliquota, 
						DespesaAduaneira = @DespesaAduaneira, 
						IOF = @IOF
						WHERE GUID = @GUID");

                _cn.ComandoSQL.CommandText = SQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculo", classe.BaseCalculo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", classe.Valor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota", classe.Aliquota));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DespesaAduaneira", classe.DespesaAduaneira));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IOF", classe.IOF));
               
                ErrorComando retorno = _cn.ExecutaComando();

                //grava log
                if (retorno.LinhasAfetadas > 0)
                {
                    // Logging happens only when a row was updated; here the logged ID comes from
                    // the pre-update snapshot, and exceptions from logging are swallowed.
                    try
                    {
                        Logs logBO = new Logs(null);
                        SyriVia.Classes.AcessoDados.Logs logsDAL = new SyriVia.Classes.AcessoDados.Logs();
                        logsDAL.EmpresaID = _userBO.EmpresaID.Value;
                        logsDAL.CadastroID = _userBO.UserID.Value;
                        logsDAL.IDTabela = old.ID;
                        logsDAL.Tabela = "NFModelo5565_itens_Imposto_Importacao";
                        logsDAL.Tela = "NFModelo5565_itens_Imposto_Importacao";
                        logsDAL.Log = sLog;
                        logsDAL.IP = _userBO.IP;
                        logBO.Insert(logsDAL);
                    }
                    catch { }
                }

                return retorno;
            }
            else
            {
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."};
            }
        }

        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Imposto_Importacao> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            // Returns null rather than an empty list when there is no user context, so callers
            // must handle both.
            if (_userBO == null) return null;

            List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Imposto_Importacao> lista = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Imposto_Importacao>();
            StringBuilder sql = new StringBuilder();

            // Builds an optional filter on Ativo from the grid column whose data name is "Ativo",
            // used only when that column has a non-empty search value.
            string sAtivos = "";
            if (datatable.columns.Find(x => x.data == "Ativo") != null)
            {
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                {
                    sAtivos = string.Join(",", new string[] { datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue("") });
                }
            }

            List<string> ativosValores = new List<string>();
            if (!string.IsNullOrEmpty(sAtivos))
            {
                // Each comma-separated value gets its own parameter. For example, "1, 0" becomes "
                // AND Ativo in (@Ativo0,@Ativo1)" with the trimmed values "1" and "0", which are
                // bound further down.
                string[] valores = sAtivos.Split(',');
                List<string> ativosParametros = new List<string>();
                for (int i = 0; i < valores.Length; i++)
                {
                    ativosParametros.Add("@Ativo" + i);
                    ativosValores.Add(valores[i].Trim());
                }
                sAtivos = " AND Ativo in (" + string.Join(",", ativosParametros) + ")";
            }

            // The same FROM/WHERE text is reused by the total count and the page query, so both
            // apply identical filters. Rows are limited to invoices whose NFModelo5565 row belongs
            // to the user's EmpresaID.
            string sWhere = $@"       FROM NFModelo5565_itens_Imposto_Importacao WITH (NOLOCK) 
                                WHERE NotaFiscalID IN (SELECT NotaFiscalID FROM NFModelo5565 WITH (NOLOCK) WHERE EmpresaID = @EmpresaID) 
                                {sAtivos}
                                AND (@ID IS NULL OR ID LIKE '%' + @ID + '%' )
                                ";

            // The total is counted only when the caller passes recordsTotal = 0. Otherwise the
            // known total is inlined as a literal, which skips the extra COUNT on later page
            // requests.
            if (datatable.recordsTotal == 0)
            {
                sql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sql.AppendLine(sWhere + "); ");
            }

            // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so every returned row carries
            // the count of all filtered rows. For example, with 250 matches, start 20 and length
            // 10, ten rows come back and each has Resultados = 250.
            sql.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                ID, GUID, NFItenID, NotaFiscalID, Tipo, BaseCalculo, Valor, Aliquota, DespesaAduaneira, IOF, CadastroID, DataCadastro 
                ");

            sql.AppendLine(sWhere);

            if (datatable.order.Count > 0)
            {
                var order = datatable.order[0];
                // order.column is an index into the grid's column list, so an index outside that
                // list throws here.
                var Column = datatable.columns[order.column];
                string column = Column.data;
                // Sorting by GUID is turned into sorting by ID.
                if (Column.data == "GUID") column = "ID";

                // Column names cannot be bound as parameters, so the sort column is checked
                // against this whitelist and anything else falls back to ID. Any direction other
                // than "ASC" (compared case-insensitively) becomes DESC.
                string[] colunasValidas = { "ID", "NFItenID", "NotaFiscalID", "Tipo", "BaseCalculo", "Valor", "Aliquota", "DespesaAduaneira", "IOF", "CadastroID", "DataCadastro" };
                if (!colunasValidas.Contains(column)) column = "ID";
                string direcao = order.dir.ToUpper() == "ASC" ? "ASC" : "DESC";

                sql.AppendLine($"ORDER BY {column} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                // Fallback clause used when the grid sends no ordering; paging still uses @Start
                // and @Length.
                sql.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            _cn.ComandoSQL.CommandText = sql.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search != null && !string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : "");
            // The ID filter uses the trimmed search value of the "ID" column, or an empty string
            // when the column or its search is missing. An empty string gives LIKE '%%', which
            // matches every row.
            _cn.ComandoSQL.Parameters.AddWithValue("@ID", datatable.columns.Find(x => x.data == "ID")?.search?.value != null ? datatable.columns.Find(x => x.data == "ID").search.value.Trim() : "");
            for (int i = 0; i < ativosValores.Count; i++)
            {
                _cn.ComandoSQL.Parameters.AddWithValue("@Ativo" + i, ativosValores[i]);
            }

            ErrorComando retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);
            // When nothing matches, or the query fails, the list is returned empty and
            // recordsTotal/recordsFiltered keep the values the caller passed in.
            if (retorno.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Imposto_Importacao obj = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Imposto_Importacao();
                    obj.ID = long.Parse(dr["ID"].ToString());
                    obj.GUID = (Guid)dr["GUID"];
                    // Direct casts require the exact column types (bigint to long, decimal, int,
                    // datetime); a NULL in any of these columns arrives as DBNull and the cast
                    // throws InvalidCastException.
                    obj.NFItenID = (long)dr["NFItenID"];
                    obj.NotaFiscalID = (long)dr["NotaFiscalID"];
                    obj.Tipo = dr["Tipo"].ToString();
                    obj.BaseCalculo = (decimal)dr["BaseCalculo"];
                    obj.Valor = (decimal)dr["Valor"];
                    obj.Aliquota = (decimal)dr["Aliquota"];
                    obj.DespesaAduaneira = (decimal)dr["DespesaAduaneira"];
                    obj.IOF = (decimal)dr["IOF"];
                    obj.CadastroID = (int)dr["CadastroID"];
                    obj.DataCadastro = (DateTime)dr["DataCadastro"];
					lista.Add(obj);
                }
                // Both totals are read from the first row, because every row of the result carries
                // the same QuantidadeTotal and Resultados values.
                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue(0L);
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue(0L);
            }

            return lista;
        }

        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Imposto_Importacao SelectByID(long ID)
        {
            if (_userBO == null) return null;

            string SQL = string.Format($@"
				SELECT 
				ID, GUID, NFItenID, NotaFiscalID, Tipo, BaseCalculo, Valor, 
				Aliquota, DespesaAduaneira, IOF, CadastroID, DataCadastro
				FROM NFModelo5565_itens_Imposto_Importacao WITH (NOLOCK) 
				WHERE ID = @ID");

            _cn.ComandoSQL.CommandText = SQL;
            // Single-row lookup by identity; the mapping below uses the same direct casts as the
            // listing.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", ID));
            ErrorComando retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);

            if (retorno.Success && dt != null && dt.Rows.Count > 0)
            {
                return new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Imposto_Importacao()
                {
                        ID = long.Parse(dt.Rows[0]["ID"].ToString())
                        ,GUID = (Guid)dt.Rows[0]["GUID"]
                        ,NFItenID = (long)dt.Rows[0]["NFItenID"]
                        ,NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"]
                        ,Tipo = dt.Rows[0]["Tipo"].ToString()
                        ,BaseCalculo = (decimal)dt.Rows[0]["BaseCalculo"]
                        ,Valor = (decimal)dt.Rows[0]["Valor"]
                        ,Aliquota = (decimal)dt.Rows[0]["Aliquota"]
                        ,DespesaAduaneira = (decimal)dt.Rows[0]["DespesaAduaneira"]
                        ,IOF = (decimal)dt.Rows[0]["IOF"]
                        ,CadastroID = (int)dt.Rows[0]["CadastroID"]
                        ,DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"]
				};
            }
            // Null means either the query failed or no row has this ID; the two cases are not
            // distinguished.
            return null;
        }

        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Imposto_Importacao SelectByGUID(Guid GUID)
        {
            if (_userBO == null) return null;

            string SQL = string.Format($@"
				SELECT 
				ID, GUID, NFItenID, NotaFiscalID, Tipo, BaseCalculo, Valor, 
				Aliquota, DespesaAduaneira, IOF, CadastroID, DataCadastro
				FROM NFModelo5565_itens_Imposto_Importacao WITH (NOLOCK) 
				WHERE GUID = @GUID");

            _cn.ComandoSQL.CommandText = SQL;
            // Used by Delete and Update to read the stored row before they modify it.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            ErrorComando retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);

            if (retorno.Success && dt != null && dt.Rows.Count > 0)
            {
                return new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Imposto_Importacao()
                {
                        ID = long.Parse(dt.Rows[0]["ID"].ToString())
                        ,GUID = (Guid)dt.Rows[0]["GUID"]
                        ,NFItenID = (long)dt.Rows[0]["NFItenID"]
                        ,NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"]
                        ,Tipo = dt.Rows[0]["Tipo"].ToString()
                        ,BaseCalculo = (decimal)dt.Rows[0]["BaseCalculo"]
                        ,Valor = (decimal)dt.Rows[0]["Valor"]
                        ,Aliquota = (decimal)dt.Rows[0]["Aliquota"]
                        ,DespesaAduaneira = (decimal)dt.Rows[0]["DespesaAduaneira"]
                        ,IOF = (decimal)dt.Rows[0]["IOF"]
                        ,CadastroID = (int)dt.Rows[0]["CadastroID"]
                        ,DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"]
				};
            }
            // Null means either the query failed or no row has this GUID.
            return null;
        }

        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Imposto_Importacao> SelectListByXYZ(object XYZ)
        {
            if (_userBO == null) return null;

            string SQL = string.Format($@"
				SELECT 
				ID, GUID, NFItenID, NotaFiscalID, Tipo, BaseCalculo, Valor, 
				Aliquota, DespesaAduaneira, IOF, CadastroID, DataCadastro
				FROM NFModelo5565_itens_Imposto_Importacao WITH (NOLOCK) 
				WHERE XYZ = @XYZ");

            _cn.ComandoSQL.CommandText = SQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));
            ErrorComando retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);
            if (retorno.Success && dt != null && dt.Rows.Count > 0)
            {
                List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Imposto_Importacao> listaObj = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Imposto_Importacao>();
                foreach (DataRow item in dt.Rows)
                {
                    SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Imposto_Importacao obj = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Imposto_Importacao();
                    obj.ID = long.Parse(item["ID"].ToString());
                    obj.GUID = (Guid)item["GUID"];
                    obj.NFItenID = (long)item["NFItenID"];
                    obj.NotaFiscalID = (long)item["NotaFiscalID"];
                    obj.Tipo = item["Tipo"].ToString();
                    obj.BaseCalculo = (decimal)item["BaseCalculo"];
                    obj.Valor = (decimal)item["Valor"];
                    obj.Aliquota = (decimal)item["Aliquota"];
                    obj.DespesaAduaneira = (decimal)item["DespesaAduaneira"];
                    obj.IOF = (decimal)item["IOF"];
                    obj.CadastroID = (int)item["CadastroID"];
                    obj.DataCadastro = (DateTime)item["DataCadastro"];
                    listaObj.Add(obj);
                }
                return listaObj;
            }
            return null;
        }

        //ITENS DO LOG 

        string getLogDelete(string Nome)
        {
            // Produces "<strItem> '<Nome>' excluído."; Delete always passes "Imposto_Importacao",
            // so the text does not identify which row was removed beyond the logged ID.
            StringBuilder sLog = new StringBuilder();
            sLog.Append(strItem + " '" + Nome + "' excluído.");
            return sLog.ToString();
        }

        string getLogInsert(string Nome)
        {
            // Produces "<strItem> '<Nome>' inserido." with the same fixed name passed by Insert.
            StringBuilder sLog = new StringBuilder();
            sLog.Append(strItem + " '" + Nome + "' inserido.");
            return sLog.ToString();
        }

        string getLogUpdate(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Imposto_Importacao OLD, SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Imposto_Importacao NEW)
        {
            // Appends one line per field whose value differs between OLD and NEW, in a fixed field
            // order, and returns an empty string when nothing differs. Update still writes that
            // empty text when a row is affected.
            StringBuilder sLog = new StringBuilder();
            if (OLD.GUID != NEW.GUID)
            {
                sLog.Append(("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID.ToString() + "' para '" + NEW.GUID.ToString() + "'.\n"));
            }

            // The comparison includes fields that Update does not write, so the text reflects the
            // object passed in, even for columns whose stored values stay unchanged.
            if (OLD.NFItenID != NEW.NFItenID)
            {
                sLog.Append(("NFItenID do " + strItem.ToLower() + " alterado de '" + OLD.NFItenID.ToString() + "' para '" + NEW.NFItenID.ToString() + "'.\n"));
            }

            if (OLD.NotaFiscalID != NEW.NotaFiscalID)
            {
                sLog.Append(("NotaFiscalID do " + strItem.ToLower() + " alterado de '" + OLD.NotaFiscalID.ToString() + "' para '" + NEW.NotaFiscalID.ToString() + "'.\n"));
            }

            if (OLD.Tipo != NEW.Tipo)
            {
                sLog.Append(("Tipo do " + strItem.ToLower() + " alterado de '" + OLD.Tipo + "' para '" + NEW.Tipo + "'.\n"));
            }

            // Decimals compare by value, so 10.0 and 10.00 count as equal and produce no line,
            // even though their ToString output differs.
            if (OLD.BaseCalculo != NEW.BaseCalculo)
            {
                sLog.Append(("BaseCalculo do " + strItem.ToLower() + " alterado de '" + OLD.BaseCalculo.ToString() + "' para '" + NEW.BaseCalculo.ToString() + "'.\n"));
            }

            if (OLD.Valor != NEW.Valor)
            {
                // Each line uses the lower-cased table name, for example a Valor change from 10.00
                // to 12.50 yields "Valor do nfmodelo5565_itens_imposto_importacao alterado de
                // '10.00' para '12.50'." followed by a newline.
                sLog.Append(("Valor do " + strItem.ToLower() + " alterado de '" + OLD.Valor.ToString() + "' para '" + NEW.Valor.ToString() + "'.\n"));
            }

            if (OLD.Aliquota != NEW.Aliquota)
            {
                sLog.Append(("Aliquota do " + strItem.ToLower() + " alterado de '" + OLD.Aliquota.ToString() + "' para '" + NEW.Aliquota.ToString() + "'.\n"));
            }

            if (OLD.DespesaAduaneira != NEW.DespesaAduaneira)
            {
                sLog.Append(("DespesaAduaneira do " + strItem.ToLower() + " alterado de '" + OLD.DespesaAduaneira.ToString() + "' para '" + NEW.DespesaAduaneira.ToString() + "'.\n"));
            }

            if (OLD.IOF != NEW.IOF)
            {
                sLog.Append(("IOF do " + strItem.ToLower() + " alterado de '" + OLD.IOF.ToString() + "' para '" + NEW.IOF.ToString() + "'.\n"));
            }

            if (OLD.CadastroID != NEW.CadastroID)
            {
                sLog.Append(("CadastroID do " + strItem.ToLower() + " alterado de '" + OLD.CadastroID.ToString() + "' para '" + NEW.CadastroID.ToString() + "'.\n"));
            }

            if (OLD.DataCadastro != NEW.DataCadastro)
            {
                sLog.Append(("DataCadastro do " + strItem.ToLower() + " alterado de '" + OLD.DataCadastro.ToString() + "' para '" + NEW.DataCadastro.ToString() + "'.\n"));
            }

            // A header is prepended only when at least one change line was appended, so an
            // unchanged record yields an empty string instead of a header alone.
            if (sLog.ToString() != "")
                sLog.Insert(0, (strItem + " 'ICMS_InterEstaduais' alterado:\n"));


            return sLog.ToString();
        }
    }
}

/*
 * Stores, edits, deletes and reads rows of the NFModelo62_Erros table, where each row is an error
 * text and date tied to a NotaFiscalID. All work goes through one shared Connection, _cn: each
 * method sets its CommandText and adds Parameters to that same command before executing it. Every
 * public method needs a UsuarioBO, for the company filter and the audit log. Without one, the
 * method returns null or a failed ErrorComando and runs no SQL. After a successful insert, update
 * or delete, a Logs entry is written, and any exception from that logging is swallowed.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SyriVia.BusinessObject;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{
	/// <summary>
	/// Data access class for one table; the row type it fills and accepts is the class with the
	/// same name under AcessoDados.
	/// </summary>
	public class NFModelo62_Erros
	{
		/// <summary>
		/// Shared command object; each method overwrites its CommandText and adds its own
		/// Parameters to it.
		/// </summary>
		Connection _cn;

		/// <summary>
		/// Caller context that supplies EmpresaID, UserID and IP; when it is null, every public
		/// method refuses to run.
		/// </summary>
		UsuarioBO _userBO;

		/// <summary>
		/// Key of the last row created by Insert; it is set to 0 at the start of each insert
		/// attempt.
		/// </summary>
		long _iD;

        public long _ID
        {
            get { return _iD; }
            set { _iD = value; }
        }
        /// <summary>
        /// Entity label used both in log messages and in the log Tabela/Tela fields.
        /// </summary>
        string strItem = "NFModelo62_Erros";

		
		/// <summary>
		/// userBO is optional only in the signature; without it, the instance can do no database
		/// work.
		/// </summary>
		public NFModelo62_Erros (UsuarioBO userBO = null)
		{
			_cn = new Connection ();
			_userBO = userBO;
		}

		/// <summary>
		/// Uses its own Connection, so checking the schema does not disturb the command being built
		/// on _cn.
		/// </summary>
		private bool TabelaPossuiCadastroID()
		{
			var cn = new Connection();
			// COL_LENGTH returns NULL when the column does not exist, which makes this query yield
			// 0 or 1.
			cn.ComandoSQL.CommandText = "SELECT CASE WHEN COL_LENGTH('NFModelo62_Erros', 'CadastroID') IS NOT NULL THEN 1 ELSE 0 END AS PossuiCadastroID";
			var error = new ErrorComando();
			var dt = cn.ExecutaSelect(ref error);

			// Any failure, an empty result or a value other than "1" is treated as the column
			// being absent.
			return error.Success && dt != null && dt.Rows.Count > 0 && dt.Rows[0]["PossuiCadastroID"].ToString() == "1";
		}

		
		/// <summary>
		/// Método para deletar registro de NFModelo62_Erros por ID
		/// </summary>
		public ErrorComando Delete(long ID)
		{
			// The user check comes first, so no SQL runs and no log is written for an anonymous
			// call.
			if(_userBO != null)
			{
				// Loaded before the delete so the log entry can refer to the record's ID after the
				// row is gone.
				var classe = SelectByID(ID);
				string strLog = getLogDelete (ID.ToString());

				// The comparison is written as @ID = ID, which is the same test as ID = @ID.
				string strComandoSQL = $@"DELETE FROM NFModelo62_Erros WHERE @ID = ID";

				_cn.ComandoSQL.CommandText = strComandoSQL;

				_cn.ComandoSQL.Parameters.Add (new SqlParameter ("@ID", ID));

				var error = _cn.ExecutaComando (false);

				// The log is written only when a row was actually removed, so deleting an ID that
				// does not exist leaves no trace.
				if(error.LinhasAfetadas > 0)
				{
					// Log failures are swallowed, so the delete result is returned even if
					// auditing fails.
					try
					{
						//log
						Logs logBLL = new Logs ();
						var log = new SyriVia.Classes.AcessoDados.Logs ();
						log.EmpresaID = _userBO.EmpresaID.Value;
						log.CadastroID = _userBO.UserID.Value;
						log.IDTabela = classe.ID;
						log.Tabela = "NFModelo62_Erros";
						log.Tela = "NFModelo62_Erros";
						log.Log = strLog;
						log.IP = _userBO.IP;
						logBLL.Insert (log);
					}
					catch {}
				}
				return error;
			}
			else
			{
				// LinhasAfetadas -1 tells a refused call apart from a run that matched 0 rows.
				return new ErrorComando () {LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL."};
			}
		}

		/// <summary>
		/// Método para inserir registro para NFModelo62_Erros
		/// </summary>
		public ErrorComando Insert(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Erros classe)
		{
			if(_userBO != null)
			{						
				string strLog = getLogInsert(classe.ID.ToString());

				// Estratégia para múltiplos ambientes: se a coluna não existir, continua gravando sem quebrar aprovação SEFAZ.
				var incluirCadastroID = TabelaPossuiCadastroID();
				// The two statements differ only in the CadastroID column, chosen by the schema
				// check above. OUTPUT INSERTED.ID returns the new key as a result set, which is
				// why this runs through ExecutaSelect.
				string strComandoSQL = incluirCadastroID ? @"
                        INSERT INTO NFModelo62_Erros
                        (
                            NotaFiscalID, DataErro, Erro, CadastroID
                        )
                        OUTPUT INSERTED.ID
                        VALUES
                        (
                            @NotaFiscalID, @DataErro, @Erro, @CadastroID
                        )" : @"
                        INSERT INTO NFModelo62_Erros
                        (
                            NotaFiscalID, DataErro, Erro
                        )
                        OUTPUT INSERTED.ID
                        VALUES
                        (
                            @NotaFiscalID, @DataErro, @Erro
                        )";
				_cn.ComandoSQL.CommandText = strComandoSQL;

				_cn.ComandoSQL.Parameters.Add (new SqlParameter ("@NotaFiscalID", classe.NotaFiscalID));
_cn.ComandoSQL.Parameters.Add (new SqlParameter ("@DataErro", classe.DataErro));
_cn.ComandoSQL.Parameters.Add (new SqlParameter ("@Erro", classe.Erro));
				_cn.ComandoSQL.Parameters.Add (new SqlParameter ("@CadastroID", _userBO.UserID.Value));

				// The key is reset so that a failed insert leaves _ID at 0 and not at the previous
				// row's key.
				_iD = 0;

				var error = new ErrorComando();
				var dt = _cn.ExecutaSelect(ref error);
				if (error.Success && dt != null && dt.Rows.Count > 0)
				{
					// The new key is copied both to _ID and to the caller's object, so the caller
					// can use classe.ID right away.
					_iD = long.Parse(dt.Rows[0]["ID"].ToString());
					classe.ID = long.Parse(dt.Rows[0]["ID"].ToString());

					// Unlike Update, this log entry also records the user's IP.
					try
					{
						//log
						Logs logBLL = new Logs ();
						var log = new SyriVia.Classes.AcessoDados.Logs ();
						log.EmpresaID = _userBO.EmpresaID.Value;
						log.CadastroID = _userBO.UserID.Value;
						log.IDTabela = classe.ID;
						log.Tabela = "NFModelo62_Erros";
						log.Tela = "NFModelo62_Erros";
						log.Log = strLog;
						log.IP = _userBO.IP;
						logBLL.Insert (log);
					}
					catch {}
				}

				return error;
			}
			else
			{
				return new ErrorComando () {LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL."};
			}
		}

		/// <summary>
		/// Método para atualizar registro de NFModelo62_Erros
		/// </summary>
		public ErrorComando Update(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Erros classe)
		{
			if(_userBO != null)
			{
				// The previous state is read by ID to build the change text, but the UPDATE
				// matches on GUID, so classe.ID and classe.GUID must refer to the same row.
				var store = SelectByID(classe.ID);
				// When the ID is not found, the log text is empty, but the update is still
				// attempted.
				string strLog = store != null ? getLogUpdate(store, classe) : "";

				// Only NotaFiscalID, DataErro and Erro are written; the key and any CadastroID
				// column are left as they are.
				string strComandoSQL = $@"
						UPDATE NFModelo62_Erros SET 
						NotaFiscalID = @NotaFiscalID, 
						DataErro = @DataErro, 
						Erro = @Erro
						WHERE GUID = @GUID";

				_cn.ComandoSQL.CommandText = strComandoSQL;

				_cn.ComandoSQL.Parameters.Add (new SqlParameter ("@NotaFiscalID", classe.NotaFiscalID));
_cn.ComandoSQL.Parameters.Add (new SqlParameter ("@DataErro", classe.DataErro));
_cn.ComandoSQL.Parameters.Add (new SqlParameter ("@Erro", classe.Erro));
_cn.ComandoSQL.Parameters.Add (new SqlParameter ("@GUID", classe.GUID));

				var error = _cn.ExecutaComando (false);

				// Logging happens only if the GUID matched a row.
				if(error.LinhasAfetadas > 0)
				{
					try
					{
						//log
						Logs logBLL = new Logs ();
						var log = new SyriVia.Classes.AcessoDados.Logs ();
						log.EmpresaID = _userBO.EmpresaID.Value;
						log.CadastroID = _userBO.UserID.Value;
						log.IDTabela = classe.ID;
						log.Tabela = "NFModelo62_Erros";
						log.Tela = "NFModelo62_Erros";
						log.Log = strLog;
						logBLL.Insert (log);
					}
					catch {}
				}

				return error;
			}
			else
			{
				return new ErrorComando () {LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."};
			}
		}

		/// <summary>
		/// Método para selecionar registros de NFModelo62_Erros baseado no EmpresaID do Usuario
		/// </summary>
		public DataTable SelectDataByEmpresaID()
		{
			if(_userBO == null)
			{
				return null;
			}	

			// Restricts rows to notes of the user's company through the join on NotaFiscalID;
			// "order by 1 desc" sorts by ID, newest first.
			string strComandoSQL = $@"
				SELECT e.ID, e.NotaFiscalID, e.DataErro, e.Erro
                FROM NFModelo62_Erros e WITH (NOLOCK)
                INNER JOIN NFModelo62 n WITH (NOLOCK) ON n.NotaFiscalID = e.NotaFiscalID
                WHERE n.EmpresaID = @EmpresaID order by 1 desc";
			_cn.ComandoSQL.CommandText = strComandoSQL;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID));

            var error = new ErrorComando();

            // The ErrorComando is discarded, so the caller gets whatever ExecutaSelect returns,
            // with no status.
            return _cn.ExecutaSelect(ref error);
		}

		/// <summary>
        /// Método para selecionar registros de NFModelo62_Erros paginando no método POST para o Datatable
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Erros> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            //Precisa ser informado EmpresaID do usuário para pegar registros, caso contrário, retornar null.
            if(this._userBO == null)
            {
                // Returns null, not an empty list, so callers can tell a refused call from an
                // empty page.
                return null;
            }

            List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Erros> lista = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Erros>();
            
            StringBuilder SQL = new StringBuilder();
            
            

            #region FILTRO
            // Optional filter on the "Ativo" column, built from the grid's column search value.
            string filtroAtivos = "";
            if (datatable.columns.Find(x => x.data == "Ativo") != null)
            {
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                {
                    filtroAtivos = string.Join(",", SNExtensions.GetValue<string>(
                        datatable.columns.Find(x => x.data == "Ativo").search.value, ""));
                }
            }
            // Only digits, commas and whitespace pass this check before being spliced into SQL;
            // for example, "1,0" is kept, while any text with letters or quotes is dropped and no
            // filter is applied.
            if (!string.IsNullOrEmpty(filtroAtivos) && !Regex.IsMatch(filtroAtivos, @"^[\d,\s]+$"))
            {
                filtroAtivos = "";
            }
            // For example, "1,0" becomes " AND Ativo in (1,0)".
            filtroAtivos = string.IsNullOrEmpty(filtroAtivos) ? "" : " AND Ativo in (" + filtroAtivos + ")";

            // Shared FROM/WHERE used by both the count and the page query. With @ID set to "", the
            // test becomes ID LIKE '%%', which matches every row.
            string strWhere = $@"       FROM NFModelo62_Erros WITH (NOLOCK) 
                                WHERE NotaFiscalID IN (SELECT NotaFiscalID FROM NFModelo62 WITH (NOLOCK) WHERE EmpresaID = @EmpresaID) 
                                {filtroAtivos}
                                AND (@ID IS NULL OR ID LIKE '%' + @ID + '%' )
                                ";
            // A recordsTotal of 0 means first load: the total is counted in SQL. Later pages reuse
            // the total that the grid sends back.
            if (datatable.recordsTotal == 0)
            {
                // obtém a quantidade total de registros SOMENTE na primeira vez.
                SQL.AppendLine($@"DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                SQL.AppendLine(strWhere + "); ");
            }

            // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so Resultados is the filtered
            // count and not the page size.
            SQL.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal":datatable.recordsTotal.ToString())} AS QuantidadeTotal, COUNT_BIG(1) OVER() AS Resultados, 
                ID, NotaFiscalID, DataErro, Erro 
                ");
            SQL.AppendLine(strWhere);
            if (datatable.order.Count > 0)
            {
                var order = datatable.order[0];
                // order.column is an index into the grid's columns list, not a column name.
                var column = datatable.columns[order.column];
                string col = column.data;

                //troca campo GUID para ID para se ter melhor performance na query
                if (column.data == "GUID")
                {
                    col = "ID";
                }

                // Any column outside this list falls back to ID, so only these known names are
                // ever spliced into ORDER BY.
                if (col != "ID" && col != "NotaFiscalID" && col != "DataErro" && col != "Erro")
                {
                    col = "ID";
                }
                // Any direction other than a case-insensitive "asc" sorts descending.
                string dir = string.Equals(order.dir, "asc", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";
                
                // OFFSET/FETCH needs an ORDER BY, so both branches always add one. For example,
                // start=20 and length=10 return rows 21–30.
                SQL.AppendLine($@"ORDER BY {col} {dir} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                SQL.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            this._cn.ComandoSQL.CommandText = SQL.ToString();

            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", this._userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);            
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            // @Search is set here but is not referenced by the SQL built above.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search != null ? (!string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : "") : "");
		    // A null search value on the "ID" column becomes "", which then matches every row.
		    _cn.ComandoSQL.Parameters.AddWithValue("@ID", datatable.columns.Find(x => x.data == "ID").search.value != null ? datatable.columns.Find(x => x.data == "ID").search.value.Trim() : "");
			var error = new ErrorComando();

            var dt = _cn.ExecutaSelect(ref error);

            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    var item = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Erros ();
					item.ID = long.Parse(row["ID"].ToString());
					item.NotaFiscalID = (System.Int64)row["NotaFiscalID"];
					// A NULL DataErro reads back as an empty string through ToString(), and is
					// mapped to a null DateTime?.
					item.DataErro = (row["DataErro"].ToString() == "" ? default(System.DateTime?) : (System.DateTime?)row["DataErro"]);
					item.Erro = row["Erro"].ToString();
                    lista.Add(item);
                }

                //atribui aos totalizadiores do datatable as informações 
                datatable.recordsTotal = SNExtensions.GetValue<long>(dt.Rows[0]["QuantidadeTotal"], 0);
                datatable.recordsFiltered = SNExtensions.GetValue<long>(dt.Rows[0]["Resultados"], 0);
            }
            
            // On failure or an empty page, the result is an empty list.
            return lista;
            #endregion
        }

		/// <summary>
		/// Método para selecionar registro de NFModelo62_Erros por ID
		/// </summary>
		public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Erros SelectByID(long ID)
		{
			if(_userBO == null)
			{
				return null;
			}

			// GUID is used to match rows but is not selected, so the objects returned here have no
			// GUID set.
			string strComandoSQL = $@"
				SELECT ID, NotaFiscalID, DataErro, Erro
				FROM NFModelo62_Erros WITH (NOLOCK)  WHERE ID = @ID";

			_cn.ComandoSQL.CommandText = strComandoSQL;

			_cn.ComandoSQL.Parameters.Add (new SqlParameter ("@ID", ID));

			var error = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref error);

			// Null covers all three cases: not found, query failure and a missing user.
			if(error.Success && dt != null && dt.Rows.Count > 0)
			{
				return new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Erros () 
				{
					ID = long.Parse(dt.Rows[0]["ID"].ToString())
,
					NotaFiscalID = (System.Int64)dt.Rows[0]["NotaFiscalID"]
,
					DataErro = (dt.Rows[0]["DataErro"].ToString() == "" ? default(System.DateTime?) : (System.DateTime?)dt.Rows[0]["DataErro"])
,
					Erro = dt.Rows[0]["Erro"].ToString()
				};
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Método para selecionar registro de NFModelo62_Erros por GUID
		/// </summary>
		public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Erros SelectByGUID(Guid GUID)
		{
			if(_userBO == null)
			{
				return null;
			}

			// Same column mapping as SelectByID, but looked up by GUID.
			string strComandoSQL = $@"
				SELECT ID, NotaFiscalID, DataErro, Erro
				FROM NFModelo62_Erros WITH (NOLOCK) 
				WHERE GUID = @GUID";

			_cn.ComandoSQL.CommandText = strComandoSQL;

			_cn.ComandoSQL.Parameters.Add (new SqlParameter ("@GUID", GUID));

			var error = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref error);

			if(error.Success && dt != null && dt.Rows.Count > 0)
			{
				return new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Erros () 
				{
					ID = long.Parse(dt.Rows[0]["ID"].ToString())
,
					NotaFiscalID = (System.Int64)dt.Rows[0]["NotaFiscalID"]
,
					DataErro = (dt.Rows[0]["DataErro"].ToString() == "" ? default(System.DateTime?) : (System.DateTime?)dt.Rows[0]["DataErro"])
,
					Erro = dt.Rows[0]["Erro"].ToString()
				};
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Método para selecionar lista de NFModelo62_Erros por XYZ
		/// </summary>
		public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Erros> SelectListByXYZ(object XYZ)
		{
			// Returns null both when nothing matches and when the query fails; it never returns an
			// empty list.
			if(_userBO == null)
			{
				return null;
			}

			// XYZ is used as a column name here and is passed straight into the WHERE clause.
			string strComandoSQL = $@"
				SELECT ID, NotaFiscalID, DataErro, Erro
				FROM NFModelo62_Erros WITH (NOLOCK) 
				WHERE XYZ = @XYZ";

			_cn.ComandoSQL.CommandText = strComandoSQL;

			_cn.ComandoSQL.Parameters.Add (new SqlParameter ("@XYZ", XYZ));

			var error = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref error);

			if(error.Success && dt != null && dt.Rows.Count > 0)
			{
				var lista = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Erros>();
				foreach(DataRow dr in dt.Rows)
				{
					lista.Add (new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Erros () 
					{
						ID = long.Parse(dr["ID"].ToString())
,
						NotaFiscalID = (System.Int64)dr["NotaFiscalID"]
,
						DataErro = (dr["DataErro"].ToString() == "" ? default(System.DateTime?) : (System.DateTime?)dr["DataErro"])
,
						Erro = dr["Erro"].ToString()
					});
				}
				return lista;
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Método para pegar a string de Log de Delete
		/// </summary>
		private string getLogDelete(string Nome = null)
		{
			StringBuilder strLog = new StringBuilder ();

			// For example, Nome "15" gives "NFModelo62_Erros '15' excluído."
			strLog.Append (strItem + " '" + Nome + "' excluído.");

			return strLog.ToString ();
		}

		/// <summary>
		/// Método para pegar a string de Log de Insert
		/// </summary>
		private string getLogInsert(string Nome = null)
		{
			StringBuilder strLog = new StringBuilder ();

			// For example, Nome "15" gives "NFModelo62_Erros '15' inserido."
			strLog.Append (strItem + " '" + Nome + "' inserido.");
			return strLog.ToString ();
		}

		/// <summary>
		/// Método para pegar os dados alterados da NFModelo62_Erros
		/// </summary>
		private string getLogUpdate(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Erros OLD, SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Erros NEW)
		{
			// Builds one line for each changed field, then adds a header only if something
			// changed.
			StringBuilder strLog = new StringBuilder ();

			// For example, if Erro changes from "A" to "B", the result is "NFModelo62_Erros '<ID>'
			// alterado:\nErro do nfmodelo62_erros alterado de 'A' para 'B'.\n".
			if(OLD.NotaFiscalID != NEW.NotaFiscalID)
                strLog.Append("NotaFiscalID do " + strItem.ToLower() + " alterado de '" + OLD.NotaFiscalID + "' para '" + NEW.NotaFiscalID + "'.\n");
            if(OLD.DataErro != NEW.DataErro)
                strLog.Append("DataErro do " + strItem.ToLower() + " alterado de '" + OLD.DataErro + "' para '" + NEW.DataErro + "'.\n");
            if(OLD.Erro != NEW.Erro)
                strLog.Append("Erro do " + strItem.ToLower() + " alterado de '" + OLD.Erro + "' para '" + NEW.Erro + "'.\n");

			// When no field differs, an empty string is returned, and Update still writes that
			// empty text as the log.
			if(strLog.ToString () != "")
			{
				strLog.Insert (0, strItem + " '" + NEW.ID + "' alterado:\n");
			}

			return strLog.ToString ();
		}

		/// <summary>
		/// Builds a status change message, labelling the flag as ATIVO or INATIVO.
		/// </summary>
		private string getLogUpdateAtivo(string Nome, bool Ativo)
		{
			StringBuilder strLog = new StringBuilder();

			strLog.Append("Status da " + strItem + " '" + Nome + "' alterado para '" + (Ativo ? "ATIVO" : "INATIVO") + "'.");

			return strLog.ToString();
		}
	}
}

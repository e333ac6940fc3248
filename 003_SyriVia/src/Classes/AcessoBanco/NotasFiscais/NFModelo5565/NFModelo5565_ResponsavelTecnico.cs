/*
 * Data access for the NFModelo5565_ResponsavelTecnico table: inserts, updates and deletes rows,
 * and reads them back as single objects, lists, a raw DataTable or a server-side page for a grid.
 * Each method sets CommandText and adds parameters on the one shared _cn.ComandoSQL before running
 * it. Every public method needs the UsuarioBO given to the constructor. Delete and Update first
 * load the current row through SelectByGUID on that same connection, then run their own command.
 * After a write changes rows, a text built by the private getLog helpers is stored through the
 * Logs class.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565 { 
	public class NFModelo5565_ResponsavelTecnico
	{ 		
		#region Propriedades
		/// <summary>
		/// One Connection is created per instance, and every method reuses its ComandoSQL.
		/// </summary>
		private Connection _cn;
		private BusinessObject.UsuarioBO _userBO;
		private int _iD;
		/// <summary>
		/// Set only by Insert, to 0 before the command runs and to the new key on success, so it
		/// stays 0 when the insert returns no row.
		/// </summary>
		public int _ID { get => _iD; set => _iD = value; }
		/// <summary>
		/// Prefix for every log message, lower-cased inside the per-field lines of getLogUpdate.
		/// </summary>
		private string strItem = "NFModelo5565_ResponsavelTecnico";
		#endregion
		#region Construtor
		/// <summary>
		/// With no userBO, each DML method returns a failed ErrorComando with LinhasAfetadas -1,
		/// and each select returns null.
		/// </summary>
		public NFModelo5565_ResponsavelTecnico(BusinessObject.UsuarioBO userBO = null)
		{
			_cn = new Connection();
			_userBO = userBO;
		}
		#endregion
		#region DML
		public ErrorComando Delete(System.Guid GUID)
		{
			if (_userBO == null)
				return new ErrorComando { Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL.", Success = false, LinhasAfetadas = -1 };

			// This reads the existing row before the delete, so a missing GUID returns
			// LinhasAfetadas 0 without a DELETE and the log can still use the old ID.
			SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_ResponsavelTecnico itemOLD = this.SelectByGUID(GUID);
			if (itemOLD == null)
				return new ErrorComando { Mensagem = "Erro ao processar a ação Delete. Registro não encontrado.", Success = false, LinhasAfetadas = 0 };

			var logTela = this.getLogDelete(itemOLD.ID.ToString());

			// "@GUID = GUID" is the same comparison as "GUID = @GUID". The GUID is sent as a
			// parameter and not placed in the text.
			string strSQL = string.Format($@"DELETE FROM NFModelo5565_ResponsavelTecnico WHERE @GUID = GUID");
			_cn.ComandoSQL.CommandText = strSQL;
			_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter($"@GUID", GUID));
			SyriVia.ErrorComando Result = _cn.ExecutaComando();
			// The audit log is written only when at least one row was removed. The empty catch
			// drops any logging error, including a null EmpresaID or UserID, so Result is still
			// returned.
			if (Result.LinhasAfetadas > 0)
			{
				try
				{
					SyriVia.Classes.AcessoBanco.Logs class_logs = new SyriVia.Classes.AcessoBanco.Logs();
					SyriVia.Classes.AcessoDados.Logs logs = new SyriVia.Classes.AcessoDados.Logs();
					logs.EmpresaID = _userBO.EmpresaID.Value;
					logs.CadastroID = _userBO.UserID.Value;
					logs.IDTabela = itemOLD.ID;
					logs.Tabela = "NFModelo5565_ResponsavelTecnico";
					logs.Tela = "NFModelo5565_ResponsavelTecnico";
					logs.Log = logTela;
					logs.IP = _userBO.IP;
					class_logs.Insert(logs);
				}
				catch { }
			}
			return Result;
		}
		public ErrorComando Insert(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_ResponsavelTecnico classe)
		{
			if (_userBO == null)
				return new ErrorComando { Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL.", Success = false, LinhasAfetadas = -1 };

			var logTela = this.getLogInsert(classe.ID.ToString());

			// The INSERT text is passed to Utils.Get_InsertSQL_DBCCCHECKIDENT with the table name
			// and the identity column "ID", and the returned SQL is run as a select. GUID is not
			// in the column list, so its value comes from the database and is read back through
			// OUTPUT.
			string strSQL = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFModelo5565_ResponsavelTecnico", "ID", string.Format(@"
					INSERT INTO NFModelo5565_ResponsavelTecnico 
					(NotaFiscalID, CNPJ, Contato, Email, TeleFone, CadastroID)
					OUTPUT INSERTED.ID, INSERTED.GUID 
					VALUES 
					(@NotaFiscalID, @CNPJ, @Contato, @Email, @TeleFone, @CadastroID)
					"));
			_cn.ComandoSQL.CommandText = strSQL;
			_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
			_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CNPJ", classe.CNPJ));
			_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Contato", classe.Contato));
			_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Email", classe.Email));
			_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@TeleFone", classe.TeleFone));
			// CadastroID is taken from the current user, not from classe, and Update never changes
			// it.
			_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CadastroID", (long)_userBO.UserID.Value));

			_ID = 0;
			var Result = new ErrorComando();
			// ExecutaSelect is used instead of ExecutaComando because the OUTPUT clause returns
			// the new ID and GUID as a row.
			DataTable dataRetorno = _cn.ExecutaSelect(ref Result);
			if (Result.Success && dataRetorno != null && dataRetorno.Rows.Count > 0)
			{
				// The new key is copied both to this instance's _ID and back into the caller's
				// object, together with the generated GUID.
				_ID = int.Parse(dataRetorno.Rows[0]["ID"].ToString());
				classe.ID = int.Parse(dataRetorno.Rows[0]["ID"].ToString());
				classe.GUID = (System.Guid)(dataRetorno.Rows[0]["GUID"]);

				try
				{
					var class_logs = new SyriVia.Classes.AcessoBanco.Logs();
					var logs = new SyriVia.Classes.AcessoDados.Logs();
					logs.EmpresaID = _userBO.EmpresaID.Value;
					logs.CadastroID = _userBO.UserID.Value;
					logs.IDTabela = classe.ID;
					logs.Tabela = "NFModelo5565_ResponsavelTecnico";
					logs.Tela = "NFModelo5565_ResponsavelTecnico";
					logs.Log = logTela;
					logs.IP = _userBO.IP;
					class_logs.Insert(logs);
				}
				catch { }
			}
			return Result;
		}
		public ErrorComando Update(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_ResponsavelTecnico classe)
		{
			if (_userBO == null)
				return new ErrorComando { Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL.", Success = false, LinhasAfetadas = -1 };

			// The stored row is the "before" state for getLogUpdate. If it is missing, no UPDATE
			// runs and LinhasAfetadas is 0.
			SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_ResponsavelTecnico itemOLD = this.SelectByGUID(classe.GUID);
			if (itemOLD == null)
				return new ErrorComando { Mensagem = "Erro ao processar a ação Update. Registro não encontrado.", Success = false, LinhasAfetadas = 0 };
			var logTela = this.getLogUpdate(itemOLD, classe);

			// GUID is both set and matched with the same @GUID, so its value never changes here.
			// Only NotaFiscalID, CNPJ, Contato, Email and TeleFone can change.
			string strSQL = string.Format(@"
						UPDATE NFModelo5565_ResponsavelTecnico SET 
						GUID = @GUID, 
						NotaFiscalID = @NotaFiscalID, 
						CNPJ = @CNPJ, 
						Contato = @Contato, 
						Email = @Email, 
						TeleFone = @TeleFone
						WHERE GUID = @GUID");
			_cn.ComandoSQL.CommandText = strSQL;
			_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", classe.GUID));
			_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
			_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CNPJ", classe.CNPJ));
			_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Contato", classe.Contato));
			_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Email", classe.Email));
			_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@TeleFone", classe.TeleFone));
			SyriVia.ErrorComando Result = _cn.ExecutaComando();
			// As in Delete, the log is written only when rows changed, and logging errors are
			// swallowed. The log text may be empty if no field differed.
			if (Result.LinhasAfetadas > 0)
			{
				try
				{
					var class_logs = new SyriVia.Classes.AcessoBanco.Logs();
					var logs = new SyriVia.Classes.AcessoDados.Logs();
					logs.EmpresaID = _userBO.EmpresaID.Value;
					logs.CadastroID = _userBO.UserID.Value;
					logs.IDTabela = itemOLD.ID;
					logs.Tabela = "NFModelo5565_ResponsavelTecnico";
					logs.Tela = "NFModelo5565_ResponsavelTecnico";
					logs.Log = logTela;
					logs.IP = _userBO.IP;
					class_logs.Insert(logs);
				}
				catch { }
			}
			return Result;
		}
		/// <summary>
		/// Returns every row whose NotaFiscalID belongs to an NFModelo5565 of the user's company,
		/// newest ID first. The ErrorComando is discarded, so callers see only the table
		/// ExecutaSelect gives back.
		/// </summary>
		public DataTable SelectDataByEmpresaID()
		{
			if (_userBO == null)
				return null;
			string strSQL = string.Format($@"
				SELECT ID, GUID, NotaFiscalID, CNPJ, Contato, Email, TeleFone
				FROM NFModelo5565_ResponsavelTecnico WITH (NOLOCK) 
				where NotaFiscalID IN (SELECT NotaFiscalID FROM NFModelo5565 WITH (NOLOCK) WHERE EmpresaID = @EmpresaID) order by 1 desc");

			_cn.ComandoSQL.CommandText = strSQL;
			_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter($"@EmpresaID", _userBO.EmpresaID));
			SyriVia.ErrorComando Result = new SyriVia.ErrorComando();
			return _cn.ExecutaSelect(ref Result);
		}
		public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_ResponsavelTecnico> SelectDataToDatatable(BusinessObject.DataTableAjaxPostModelBO datatable)
		{
			if (_userBO == null)
				return null;

			// Returns an empty list, not null, when the query fails or finds nothing. In that case
			// recordsTotal and recordsFiltered on datatable are left unchanged.
			List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_ResponsavelTecnico> list = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_ResponsavelTecnico>();
			System.Text.StringBuilder strSQL = new System.Text.StringBuilder();

			var Ativo = "";
			if (datatable.columns.Find(x => x.data == "Ativo") != null)
				if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
				{
					// Only comma-separated tokens that parse as int reach the SQL text. For
					// example, "1, x ,0" becomes "1,0" and then " AND Ativo in (1,0)". A value
					// with no valid token adds no filter.
					Ativo = string.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue("").Split(',').Select(v => v.Trim()).Where(v => int.TryParse(v, out _)));
				}
			Ativo = string.IsNullOrEmpty(Ativo) ? "" : " AND Ativo in (" + Ativo + ")";

			// Shared FROM/WHERE used by both the count and the page query, so the two always apply
			// the same company, Ativo and ID filters. With an empty ID search, LIKE '%%' matches
			// any ID.
			var from = @"       FROM NFModelo5565_ResponsavelTecnico WITH (NOLOCK) 
                                WHERE NotaFiscalID IN (SELECT NotaFiscalID FROM NFModelo5565 WITH (NOLOCK) WHERE EmpresaID = @EmpresaID) 
                                " + Ativo + @"
                                AND (@ID IS NULL OR ID LIKE '%' + @ID + '%' )
                                ";

			// The total is counted in SQL only on the first request (recordsTotal 0). Later
			// requests inline the number the client sent back, which saves the extra COUNT_BIG.
			if (datatable.recordsTotal == 0)
			{
				strSQL.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
				strSQL.AppendLine(from + "); ");
			}

			// COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so every returned row carries
			// the full filtered count, not the page size.
			strSQL.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                ID, GUID, NotaFiscalID, CNPJ, Contato, Email, TeleFone 
                ");
			strSQL.AppendLine(from);

			#region ORDER BY
			if (datatable.order.Count > 0)
			{
				// Only the first sort entry is used. Its column index selects the column's data
				// name.
				var dt = datatable.order[0];
				var dc = datatable.columns[dt.column];
				var campoOrder = dc.data;
				if (dc.data == "GUID")
					campoOrder = "ID";

				// Column names are written into the SQL text, so only this whitelist is accepted,
				// and anything else falls back to ID. Any direction other than a case-insensitive
				// "ASC" becomes DESC.
				var colunasOrdenaveis = new[] { "ID", "NotaFiscalID", "CNPJ", "Contato", "Email", "TeleFone" };
				if (!colunasOrdenaveis.Contains(campoOrder))
					campoOrder = "ID";
				var direcao = string.Equals(dt.dir, "ASC", System.StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";

				strSQL.AppendLine($"ORDER BY {campoOrder} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
			}
			else
			{
				// With no sort requested, paging orders by the first selected column,
				// QuantidadeTotal. It holds the same value on every row, so the row order is not
				// fixed.
				strSQL.AppendLine($"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
			}
			#endregion

			_cn.ComandoSQL.CommandText = strSQL.ToString();
			_cn.ComandoSQL.Parameters.AddWithValue($"@EmpresaID", this._userBO.EmpresaID);
			// OFFSET/FETCH pages with these. For example, start 20 and length 10 return rows 21 to
			// 30 of the ordered result.
			_cn.ComandoSQL.Parameters.AddWithValue($"@Start", datatable.start);
			_cn.ComandoSQL.Parameters.AddWithValue($"@Length", datatable.length);
			_cn.ComandoSQL.Parameters.AddWithValue($"@Search", datatable.search == null ? "" : !string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : "");
			_cn.ComandoSQL.Parameters.AddWithValue($"@ID", datatable.columns.Find(x => x.data == "ID").search.value == null ? "" : datatable.columns.Find(x => x.data == "ID").search.value.Trim());
			SyriVia.ErrorComando Result = new SyriVia.ErrorComando();
			var data = _cn.ExecutaSelect(ref Result);
			if (Result.Success && data != null && data.Rows.Count > 0)
			{
				foreach (DataRow row in data.Rows)
				{
					SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_ResponsavelTecnico Item = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_ResponsavelTecnico();
					Item.ID = long.Parse(row["ID"].ToString());
					Item.GUID = (System.Guid)(row["GUID"]);
					// This direct cast needs NotaFiscalID to come back as a 64-bit integer, or it
					// throws InvalidCastException. For text columns, ToString turns DBNull into
					// "".
					Item.NotaFiscalID = (long)(row["NotaFiscalID"]);
					Item.CNPJ = row["CNPJ"].ToString();
					Item.Contato = row["Contato"].ToString();
					Item.Email = row["Email"].ToString();
					Item.TeleFone = row["TeleFone"].ToString();
					list.Add(Item);
				}

				// Both counters are read from the first row, since every row carries the same
				// values.
				datatable.recordsTotal = data.Rows[0]["QuantidadeTotal"].GetValue(0L);
				datatable.recordsFiltered = data.Rows[0]["Resultados"].GetValue(0L);
			}

			return list;
		}
		/// <summary>
		/// Returns null when there is no user, the query fails or no row has this ID. Otherwise it
		/// maps the first row the same way as the list methods.
		/// </summary>
		public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_ResponsavelTecnico SelectByID(int ID)
		{
			if (_userBO == null)
				return null;
			string strSQL = string.Format($@"
				SELECT ID, GUID, NotaFiscalID, CNPJ, Contato, Email, TeleFone 
			    FROM NFModelo5565_ResponsavelTecnico WITH (NOLOCK)  
				WHERE ID = @ID");

			_cn.ComandoSQL.CommandText = strSQL;
			_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ID", ID));
			SyriVia.ErrorComando Result = new SyriVia.ErrorComando();
			var data = _cn.ExecutaSelect(ref Result);
			if (Result.Success && data != null && data.Rows.Count > 0)
			{
				return new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_ResponsavelTecnico
				{ ID = long.Parse(data.Rows[0]["ID"].ToString()), GUID = (System.Guid)(data.Rows[0]["GUID"]), NotaFiscalID = (long)(data.Rows[0]["NotaFiscalID"]), CNPJ = data.Rows[0]["CNPJ"].ToString(), Contato = data.Rows[0]["Contato"].ToString(), Email = data.Rows[0]["Email"].ToString(), TeleFone = data.Rows[0]["TeleFone"].ToString() };
			}
			return null;

		}
		/// <summary>
		/// Delete and Update use this lookup to get the stored row. Its null result means "not
		/// found" to them.
		/// </summary>
		public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_ResponsavelTecnico SelectByGUID(System.Guid GUID)
		{
			if (_userBO == null)
				return null;
			string strSQL = string.Format($@"
				SELECT ID, GUID, NotaFiscalID, CNPJ, Contato, Email, TeleFone  
				FROM NFModelo5565_ResponsavelTecnico WITH (NOLOCK) 
				WHERE GUID = @GUID");

			_cn.ComandoSQL.CommandText = strSQL;
			_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));
			SyriVia.ErrorComando Result = new SyriVia.ErrorComando();
			var data = _cn.ExecutaSelect(ref Result);
			if (Result.Success && data != null && data.Rows.Count > 0)
			{
				return new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_ResponsavelTecnico
				{ ID = long.Parse(data.Rows[0]["ID"].ToString()), GUID = (System.Guid)(data.Rows[0]["GUID"]), NotaFiscalID = (long)(data.Rows[0]["NotaFiscalID"]), CNPJ = data.Rows[0]["CNPJ"].ToString(), Contato = data.Rows[0]["Contato"].ToString(), Email = data.Rows[0]["Email"].ToString(), TeleFone = data.Rows[0]["TeleFone"].ToString() };
			}
			return null;

		}
		/// <summary>
		/// Unlike SelectDataToDatatable, this returns null, not an empty list, when no rows come
		/// back.
		/// </summary>
		public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_ResponsavelTecnico> SelectListByXYZ(object XYZ)
		{
			if (_userBO == null)
				return null;
			string strSQL = string.Format($@"
				SELECT ID, GUID, NotaFiscalID, CNPJ, Contato, Email, TeleFone 
			    FROM NFModelo5565_ResponsavelTecnico WITH (NOLOCK) 
				WHERE XYZ = @XYZ");

			_cn.ComandoSQL.CommandText = strSQL;
			_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@XYZ", XYZ));
			SyriVia.ErrorComando Result = new SyriVia.ErrorComando();
			var data = _cn.ExecutaSelect(ref Result);
			if (Result.Success && data != null && data.Rows.Count > 0)
			{
				var list = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_ResponsavelTecnico>();
				foreach (DataRow row in data.Rows)
				{
					SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_ResponsavelTecnico Item = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_ResponsavelTecnico();
					Item.ID = long.Parse(row["ID"].ToString());
					Item.GUID = (System.Guid)(row["GUID"]);
					Item.NotaFiscalID = (long)(row["NotaFiscalID"]);
					Item.CNPJ = row["CNPJ"].ToString();
					Item.Contato = row["Contato"].ToString();
					Item.Email = row["Email"].ToString();
					Item.TeleFone = row["TeleFone"].ToString();
					list.Add(Item);
				}
				return list;
			}
			return null;

		}
		#endregion

		#region Logs
		/// <summary>
		/// Builds the delete message from strItem and the given text. Delete passes the old row's
		/// ID.
		/// </summary>
		private string getLogDelete(string Nome)
		{
			System.Text.StringBuilder str = new System.Text.StringBuilder();

			str.Append(strItem + " '" + Nome + "' excluído.");

			return str.ToString();
		}
		private string getLogInsert(string Nome)
		{
			System.Text.StringBuilder str = new System.Text.StringBuilder();

			str.Append(strItem + " '" + Nome + "' inserido.");

			return str.ToString();
		}
		/// <summary>
		/// Lists one line for each field whose old and new values differ. For example, if only
		/// Email changes from a to b on ID 7, the result is "NFModelo5565_ResponsavelTecnico '7'
		/// alterado:" followed by "Email do nfmodelo5565_responsaveltecnico alterado de 'a' para
		/// 'b'.", each ending in a newline.
		/// </summary>
		private string getLogUpdate(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_ResponsavelTecnico OLD, SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_ResponsavelTecnico NEW)
		{
			System.Text.StringBuilder str = new System.Text.StringBuilder();

			if (OLD.GUID != NEW.GUID)
				str.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID.ToString() + "' para '" + NEW.GUID.ToString() + "'.\n");
			if (OLD.NotaFiscalID != NEW.NotaFiscalID)
				str.Append("NotaFiscalID do " + strItem.ToLower() + " alterado de '" + OLD.NotaFiscalID.ToString() + "' para '" + NEW.NotaFiscalID.ToString() + "'.\n");
			if (OLD.CNPJ != NEW.CNPJ)
				str.Append("CNPJ do " + strItem.ToLower() + " alterado de '" + OLD.CNPJ + "' para '" + NEW.CNPJ + "'.\n");
			if (OLD.Contato != NEW.Contato)
				str.Append("Contato do " + strItem.ToLower() + " alterado de '" + OLD.Contato + "' para '" + NEW.Contato + "'.\n");
			if (OLD.Email != NEW.Email)
				str.Append("Email do " + strItem.ToLower() + " alterado de '" + OLD.Email + "' para '" + NEW.Email + "'.\n");
			if (OLD.TeleFone != NEW.TeleFone)
				str.Append("TeleFone do " + strItem.ToLower() + " alterado de '" + OLD.TeleFone + "' para '" + NEW.TeleFone + "'.\n");
			// The header is added only when at least one field changed, so an update with no
			// differences yields an empty string.
			if (str.ToString() != "")
				str.Insert(0, strItem + " '" + NEW.ID.ToString() + "' alterado:\n");
			return str.ToString();
		}
		/// <summary>
		/// Formats a status message as ATIVO when Ativo is true and INATIVO otherwise.
		/// </summary>
		private string getLogUpdateAtivo(string Nome, bool Ativo)
		{
			System.Text.StringBuilder str = new System.Text.StringBuilder();

			str.Append("Status do " + strItem + " '" + Nome + "' alterado para '" + (Ativo == true ? "ATIVO" : "INATIVO") + "'.");

			return str.ToString();
		}
		#endregion
	}
}

/*
 * Maps rows of the NFModelo2122_Remessa table into data objects, counts matching rows, clears
 * references to a remessa in NFModelo2122_Importada, and builds the text of log messages. Every
 * database method writes its SQL into the shared _cn.ComandoSQL, adds its parameters to that same
 * command, and then runs it through _cn.ExecutaSelect or _cn.ExecutaComando. The select methods
 * return null when _userBO is null, when the query reports failure, or when it returns no rows, so
 * callers cannot tell these cases apart. The private log helpers only build strings, prefixed or
 * worded with the strItem value, and touch no database state.
 */
#region Using public
	using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;
	using System.Collections.Generic;
	using System;
	using System.Data.SqlClient;
	using System.Text;
	using System.Data;
#endregion

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo2122
{
	/// <summary>
    /// Class de acesso a tabela NFModelo2122_Remessa
	/// </summary>
	public partial class NFModelo2122_Remessa
	{
        //##############################################################################################################################
        /// <summary>
        /// Retorna um objeto NFModelo2122_Remessa pesquisando pelo campo RemessaID - Primary Key da tabela
        /// </summary>
		public AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Remessa SelectByID(int RemessaId)
		{
			// With no _userBO, no query runs and the caller gets the same null as for a missing
			// row.
			if(_userBO == null) { return null; }
			// The column names here must match the names read from the DataTable below, or the
			// indexer will throw. NOLOCK reads without taking shared locks, so rows from
			// uncommitted transactions can be returned.
			string sqlCmd = string.Format(@"
				SELECT RemessaId, GUID, EmpresaID, Descricao, Ano, Mes, Status, NomeArquivoMestre, NomeArquivoItens, NomeArquivoCadastro, 
				ArquivoMestre, ArquivoItens, ArquivoCadastro, CadastroID, DataCadastro, Cancelado, CanceladoID, DataCancelado, 
				Aprovada, AprovadaID, DataAprovada, NomeArquivoMestre22, NomeArquivoItens22, NomeArquivoCadastro22, 
				ArquivoMestre22, ArquivoItens22, ArquivoCadastro22
				FROM NFModelo2122_Remessa WITH (NOLOCK)  
				WHERE RemessaId = @RemessaId
			");
			_cn.ComandoSQL.CommandText = sqlCmd;
			// The id is bound as a parameter rather than concatenated into the SQL text.
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@RemessaId", RemessaId));
			SyriVia.ErrorComando error = new SyriVia.ErrorComando();
			// ExecutaSelect reports its outcome through the error object passed by ref, and the
			// check below relies on error.Success.
			DataTable dt = _cn.ExecutaSelect(ref error);
			// Only the first row is read, since the filter is on the key.
			if (error.Success && dt != null && dt.Rows.Count > 0)
			{
				AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Remessa obj = new AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Remessa();
				// RemessaId is parsed from its text form rather than unboxed, so any numeric type
				// the provider returns that prints as an integer is accepted.
				obj.RemessaID = int.Parse(dt.Rows[0]["RemessaId"].ToString());
				// Direct casts such as this one assume the column is not NULL; unboxing
				// DBNull.Value to these types raises InvalidCastException.
				obj.GUID = (Guid?)dt.Rows[0]["GUID"];
				obj.EmpresaID = (int)dt.Rows[0]["EmpresaID"];
				obj.Descricao = dt.Rows[0]["Descricao"].ToString();
				// DBNull.ToString() yields "", which is how NULL is detected in nullable columns.
				// For example, a NULL Ano becomes null, while a stored 12 prints as "12" and is
				// unboxed to 12.
				obj.Ano = dt.Rows[0]["Ano"].ToString() == "" ? null : (Int32?)dt.Rows[0]["Ano"];
				obj.Mes = dt.Rows[0]["Mes"].ToString() == "" ? null : (Int32?)dt.Rows[0]["Mes"];
				// String columns go through ToString(), so NULL becomes "" rather than null;
				// getLogUpdate later compares these values directly.
				obj.Status = dt.Rows[0]["Status"].ToString();
				obj.NomeArquivoMestre = dt.Rows[0]["NomeArquivoMestre"].ToString();
				obj.NomeArquivoItens = dt.Rows[0]["NomeArquivoItens"].ToString();
				obj.NomeArquivoCadastro = dt.Rows[0]["NomeArquivoCadastro"].ToString();
				obj.ArquivoMestre = dt.Rows[0]["ArquivoMestre"].ToString();
				obj.ArquivoItens = dt.Rows[0]["ArquivoItens"].ToString();
				obj.ArquivoCadastro = dt.Rows[0]["ArquivoCadastro"].ToString();
				// CadastroID, DataCadastro and Cancelado are unboxed with no NULL check, so they
				// are expected to always have a value.
				obj.CadastroID = (int)dt.Rows[0]["CadastroID"];
				obj.DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"];
				obj.Cancelado = (Boolean)dt.Rows[0]["Cancelado"];
				obj.CanceladoID = dt.Rows[0]["CanceladoID"].ToString() == "" ? null : (Int32?)dt.Rows[0]["CanceladoID"];
				obj.DataCancelado = dt.Rows[0]["DataCancelado"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataCancelado"];
				obj.Aprovada = (Boolean)dt.Rows[0]["Aprovada"];
				obj.AprovadaID = dt.Rows[0]["AprovadaID"].ToString() == "" ? null : (Int32?)dt.Rows[0]["AprovadaID"];
				obj.DataAprovada = dt.Rows[0]["DataAprovada"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataAprovada"];
				obj.NomeArquivoMestre22 = dt.Rows[0]["NomeArquivoMestre22"].ToString();
				obj.NomeArquivoItens22 = dt.Rows[0]["NomeArquivoItens22"].ToString();
				obj.NomeArquivoCadastro22 = dt.Rows[0]["NomeArquivoCadastro22"].ToString();
				obj.ArquivoMestre22 = dt.Rows[0]["ArquivoMestre22"].ToString();
				obj.ArquivoItens22 = dt.Rows[0]["ArquivoItens22"].ToString();
				obj.ArquivoCadastro22 = dt.Rows[0]["ArquivoCadastro22"].ToString();
				return obj;
			}
			else
			{
				return null;
			}

		}
        //##############################################################################################################################
        /// <summary>
        /// Retorna um objeto NFModelo2122_Remessa pesquisando pelo campo GUID
        /// </summary>
        public AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Remessa SelectByGUID(Guid GUID)
		{
			if(_userBO == null) { return null; }
			// Unlike SelectByID, this query also fetches the names of the creating and cancelling
			// users. Because the join on CadastroID is INNER, a remessa whose CadastroID matches
			// no Users row is not found at all. The LEFT JOIN on CanceladoID keeps rows that were
			// never cancelled, with a NULL Cancelador.
			string sqlCmd = string.Format(@"
				SELECT r.RemessaId, r.GUID, r.EmpresaID, r.Descricao, r.Ano, r.Mes, r.Status, r.NomeArquivoMestre, r.NomeArquivoItens, r.NomeArquivoCadastro, 
				r.ArquivoMestre, r.ArquivoItens, r.ArquivoCadastro, r.CadastroID, r.DataCadastro, r.Cancelado, r.CanceladoID, r.DataCancelado, 
				r.Aprovada, r.AprovadaID, r.DataAprovada, r.NomeArquivoMestre22, r.NomeArquivoItens22, r.NomeArquivoCadastro22, 
				r.ArquivoMestre22, r.ArquivoItens22, r.ArquivoCadastro22, uc.Nome as Cadastro, uca.Nome as Cancelador
				FROM NFModelo2122_Remessa r WITH (NOLOCK)  
				INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = r.CadastroID
				LEFT JOIN Users uca WITH (NOLOCK) ON uca.UserID = r.CanceladoID
				WHERE r.GUID = @GUID");
			_cn.ComandoSQL.CommandText = sqlCmd;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
			SyriVia.ErrorComando error = new SyriVia.ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref error);
			if (error.Success && dt != null && dt.Rows.Count > 0)
			{
				AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Remessa obj = new AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Remessa();
				obj.RemessaID = int.Parse(dt.Rows[0]["RemessaId"].ToString());
				obj.GUID = (Guid?)dt.Rows[0]["GUID"];
				obj.EmpresaID = (int)dt.Rows[0]["EmpresaID"];
				obj.Descricao = dt.Rows[0]["Descricao"].ToString();
				obj.Ano = dt.Rows[0]["Ano"].ToString() == "" ? null : (Int32?)dt.Rows[0]["Ano"];
				obj.Mes = dt.Rows[0]["Mes"].ToString() == "" ? null : (Int32?)dt.Rows[0]["Mes"];
				obj.Status = dt.Rows[0]["Status"].ToString();
				obj.NomeArquivoMestre = dt.Rows[0]["NomeArquivoMestre"].ToString();
				obj.NomeArquivoItens = dt.Rows[0]["NomeArquivoItens"].ToString();
				obj.NomeArquivoCadastro = dt.Rows[0]["NomeArquivoCadastro"].ToString();
				obj.ArquivoMestre = dt.Rows[0]["ArquivoMestre"].ToString();
				obj.ArquivoItens = dt.Rows[0]["ArquivoItens"].ToString();
				obj.ArquivoCadastro = dt.Rows[0]["ArquivoCadastro"].ToString();
				// Cadastro is the creator's name from the joined Users alias and is filled only by
				// this method.
				obj.Cadastro = dt.Rows[0]["Cadastro"].ToString();
				obj.CadastroID = (int)dt.Rows[0]["CadastroID"];
				obj.DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"];
				obj.Cancelado = (Boolean)dt.Rows[0]["Cancelado"];
				obj.CanceladoID = dt.Rows[0]["CanceladoID"].ToString() == "" ? null : (Int32?)dt.Rows[0]["CanceladoID"];
				obj.DataCancelado = dt.Rows[0]["DataCancelado"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataCancelado"];
				// Cancelador ends up as "" when the LEFT JOIN found no cancelling user.
				obj.Cancelador = dt.Rows[0]["Cancelador"].ToString();
				obj.Aprovada = (Boolean)dt.Rows[0]["Aprovada"];
				obj.AprovadaID = dt.Rows[0]["AprovadaID"].ToString() == "" ? null : (Int32?)dt.Rows[0]["AprovadaID"];
				obj.DataAprovada = dt.Rows[0]["DataAprovada"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataAprovada"];
				obj.NomeArquivoMestre22 = dt.Rows[0]["NomeArquivoMestre22"].ToString();
				obj.NomeArquivoItens22 = dt.Rows[0]["NomeArquivoItens22"].ToString();
				obj.NomeArquivoCadastro22 = dt.Rows[0]["NomeArquivoCadastro22"].ToString();
				obj.ArquivoMestre22 = dt.Rows[0]["ArquivoMestre22"].ToString();
				obj.ArquivoItens22 = dt.Rows[0]["ArquivoItens22"].ToString();
				obj.ArquivoCadastro22 = dt.Rows[0]["ArquivoCadastro22"].ToString();
				return obj;
			}
			else
			{
				return null;
			}

		}
        //##############################################################################################################################
        /// <summary>
        /// Retorna uma Lista dos objetos NFModelo2122_Remessa pesquisando pelos campos XYZ
        /// </summary>
        public List<AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Remessa> SelectListByXYZ(Object XYZ)
		{
			// Same guard as the single-row selects: without _userBO, null is returned.
			if(_userBO == null) { return null; }
			string sqlCmd = string.Format(@"
				SELECT RemessaId, GUID, EmpresaID, Descricao, Ano, Mes, Status, NomeArquivoMestre, NomeArquivoItens, NomeArquivoCadastro, 
				ArquivoMestre, ArquivoItens, ArquivoCadastro, CadastroID, DataCadastro, Cancelado, CanceladoID, DataCancelado, 
				Aprovada, AprovadaID, DataAprovada, NomeArquivoMestre22, NomeArquivoItens22, NomeArquivoCadastro22, 
				ArquivoMestre22, ArquivoItens22, ArquivoCadastro22
				FROM NFModelo2122_Remessa WITH (NOLOCK)  
				WHERE XYZ = @XYZ");
			_cn.ComandoSQL.CommandText = sqlCmd;
			// The value is passed as object, so its SQL type is inferred by SqlParameter from the
			// runtime type.
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));
			SyriVia.ErrorComando error = new SyriVia.ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref error);
			if (error.Success && dt != null && dt.Rows.Count > 0)
			{
				// Each row is mapped with the same rules as SelectByID, and the list keeps the
				// order in which the rows came back.
				List<AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Remessa> lstObj = new List<AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Remessa>();
				foreach (DataRow row in dt.Rows)
				{
					AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Remessa obj = new AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Remessa();
					obj.RemessaID = int.Parse(row["RemessaId"].ToString());
					obj.GUID = (Guid?)row["GUID"];
					obj.EmpresaID = (int)row["EmpresaID"];
					obj.Descricao = row["Descricao"].ToString();
					obj.Ano = row["Ano"].ToString() == "" ? null : (Int32?)row["Ano"];
					obj.Mes = row["Mes"].ToString() == "" ? null : (Int32?)row["Mes"];
					obj.Status = row["Status"].ToString();
					obj.NomeArquivoMestre = row["NomeArquivoMestre"].ToString();
					obj.NomeArquivoItens = row["NomeArquivoItens"].ToString();
					obj.NomeArquivoCadastro = row["NomeArquivoCadastro"].ToString();
					obj.ArquivoMestre = row["ArquivoMestre"].ToString();
					obj.ArquivoItens = row["ArquivoItens"].ToString();
					obj.ArquivoCadastro = row["ArquivoCadastro"].ToString();
					obj.CadastroID = (int)row["CadastroID"];
					obj.DataCadastro = (DateTime)row["DataCadastro"];
					obj.Cancelado = (Boolean)row["Cancelado"];
					obj.CanceladoID = row["CanceladoID"].ToString() == "" ? null : (Int32?)row["CanceladoID"];
					obj.DataCancelado = row["DataCancelado"].ToString() == "" ? null : (DateTime?)row["DataCancelado"];
					obj.Aprovada = (Boolean)row["Aprovada"];
					obj.AprovadaID = row["AprovadaID"].ToString() == "" ? null : (Int32?)row["AprovadaID"];
					obj.DataAprovada = row["DataAprovada"].ToString() == "" ? null : (DateTime?)row["DataAprovada"];
					obj.NomeArquivoMestre22 = row["NomeArquivoMestre22"].ToString();
					obj.NomeArquivoItens22 = row["NomeArquivoItens22"].ToString();
					obj.NomeArquivoCadastro22 = row["NomeArquivoCadastro22"].ToString();
					obj.ArquivoMestre22 = row["ArquivoMestre22"].ToString();
					obj.ArquivoItens22 = row["ArquivoItens22"].ToString();
					obj.ArquivoCadastro22 = row["ArquivoCadastro22"].ToString();

					lstObj.Add(obj);
				}
				return lstObj;
			}
			else
			{
				// An empty result yields null, not an empty list, so callers must check for null
				// before iterating.
				return null;
			}

		}
        //##############################################################################################################################
        public int SelectByCountAmf(int EmpresaID, int Ano, int Mes, string Status)
		{
			// Counts the remessas that are not cancelled for one company, year, month and status.
			// This method has no _userBO guard. The count is aliased as RemessaId, which is the
			// name read back below. For example, with two matching rows, one of them cancelled,
			// the result is 1.
			string sqlCmd = string.Format(@"
            SELECT       Count(RemessaId) as RemessaId FROM         NFModelo2122_Remessa WITH (NOLOCK)
            WHERE (EmpresaID = @EmpresaID) and (Ano = @Ano) AND (Mes = @Mes) AND (Status = @Status) and (Cancelado = 0)");
			_cn.ComandoSQL.CommandText = sqlCmd;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", Ano));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", Mes));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Status", Status));
			SyriVia.ErrorComando error = new SyriVia.ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref error);
			// Only the table is checked here, not error.Success. A COUNT query returns one row
			// even when nothing matches, so 0 is read from that row, and the else branch is
			// reached only when no table came back.
			if (dt != null && dt.Rows.Count > 0)
			{
				return int.Parse(dt.Rows[0]["RemessaId"].ToString());
			}
			else
			{
				return 0;
			}
		}
		//##############################################################################################################################
		public SyriVia.ErrorComando Update_NFModelo2122_Importada_RemessaId_SetNUll(int RemessaID, SyriVia.Enuns.eStatus Status)
		{
			// Unlinks every NFModelo2122_Importada row from the given remessa by setting the
			// matching reference column to NULL.
			if (_userBO != null)
			{
				string sqlCmd = "";
				// Only eStatus.Normal clears RemessaId_Normal; every other status clears
				// RemessaId_Substituta.
				if (Status == Enuns.eStatus.Normal)
				{
					sqlCmd = string.Format(@"UPDATE NFModelo2122_Importada SET RemessaId_Normal = NULL WHERE RemessaId_Normal = @RemessaId");
				}
				else
				{
					sqlCmd = string.Format(@"UPDATE NFModelo2122_Importada SET RemessaId_Substituta = NULL WHERE RemessaId_Substituta = @RemessaId");
				}
				_cn.ComandoSQL.CommandText = sqlCmd;
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@RemessaId", RemessaID));
				// The ErrorComando from ExecutaComando is returned to the caller unchanged.
				return _cn.ExecutaComando(false);
			}
			else
			{
				// Without _userBO, nothing is executed and a failure is returned with
				// LinhasAfetadas set to -1.
				return new SyriVia.ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação UpdateCancelar. UsuarioBO é NULL." };
			}
		}
		#region Log
			/// <summary>
			/// Builds the deletion message: strItem, then the name in single quotes, then
			/// "excluído.".
			/// </summary>
			private string getLogDelete(string Nome)
			{
				StringBuilder str = new StringBuilder();
				str.Append(strItem + " '" + Nome + "' excluído.");
				return str.ToString();
			}
			/// <summary>
			/// Same shape as the delete message, ending in "inserido." instead.
			/// </summary>
			private string getLogInsert(string Nome)
			{
				StringBuilder str = new StringBuilder();
				str.Append(strItem + " '" + Nome + "' inserido.");
				return str.ToString();
			}
			/// <summary>
			/// Compares OLD and NEW field by field and appends one line, ending in \n, for each
			/// changed field. Fields that are not compared here, such as EmpresaID, CadastroID,
			/// Cancelado and Aprovada, never appear in this message. When nothing changed, the
			/// result is "".
			/// </summary>
			private string getLogUpdate(AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Remessa OLD, AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Remessa NEW)
			{
                StringBuilder str = new StringBuilder();
				// A GUID counts as changed when only one side has a value, or when both have
				// values that differ. Nullable ToString() prints a missing GUID as "".
				if ((OLD.GUID.HasValue != NEW.GUID.HasValue) || (OLD.GUID.HasValue && NEW.GUID.HasValue && OLD.GUID.GetValueOrDefault() != NEW.GUID.GetValueOrDefault())) { str.Append("GUID da " + strItem.ToLower() + " alterado de '" + OLD.GUID.ToString() + "' para '" + NEW.GUID.ToString() + "'.\n"); }
				// String fields are compared by value with !=, so null and "" count as different.
				if (OLD.Descricao != NEW.Descricao) { str.Append("Descricao da " + strItem.ToLower() + " alterado de '" + OLD.Descricao + "' para '" + NEW.Descricao + "'.\n"); }
				// GetValueOrDefault alone would treat null and 0 as equal, so HasValue is also
				// compared. For example, OLD.Ano null and NEW.Ano 0 both give 0, but HasValue
				// differs, so the change is logged.
				if (OLD.Ano.GetValueOrDefault() != NEW.Ano.GetValueOrDefault() || (OLD.Ano.HasValue != NEW.Ano.HasValue)) { str.Append("Ano da " + strItem.ToLower() + " alterado de '" + OLD.Ano.ToString() + "' para '" + NEW.Ano.ToString() + "'.\n"); }
				// Mes follows the same rule as Ano, with the two sides swapped in the comparison.
				if (NEW.Mes.GetValueOrDefault() != OLD.Mes.GetValueOrDefault() || (NEW.Mes.HasValue != OLD.Mes.HasValue)) { str.Append("Mes da " + strItem.ToLower() + " alterado de '" + OLD.Mes.ToString() + "' para '" + NEW.Mes.ToString() + "'.\n"); }
				if (OLD.Status != NEW.Status) { str.Append("Status da " + strItem.ToLower() + " alterado de '" + OLD.Status + "' para '" + NEW.Status + "'.\n"); }
				if (OLD.NomeArquivoMestre != NEW.NomeArquivoMestre) { str.Append("Nome do Arquivo Mestre da " + strItem.ToLower() + " alterado de '" + OLD.NomeArquivoMestre + "' para '" + NEW.NomeArquivoMestre + "'.\n"); }
				if (OLD.NomeArquivoItens != NEW.NomeArquivoItens) { str.Append("Nome do Arquivo Itens da " + strItem.ToLower() + " alterado de '" + OLD.NomeArquivoItens + "' para '" + NEW.NomeArquivoItens + "'.\n"); }
				if (OLD.NomeArquivoCadastro != NEW.NomeArquivoCadastro) { str.Append("Nome do Arquivo Cadastro da " + strItem.ToLower() + " alterado de '" + OLD.NomeArquivoCadastro + "' para '" + NEW.NomeArquivoCadastro + "'.\n"); }
				if (OLD.ArquivoMestre != NEW.ArquivoMestre) { str.Append("Arquivo Mestre da " + strItem.ToLower() + " alterado de '" + OLD.ArquivoMestre + "' para '" + NEW.ArquivoMestre + "'.\n"); }
				if (OLD.ArquivoItens != NEW.ArquivoItens) { str.Append("Arquivo Itens da " + strItem.ToLower() + " alterado de '" + OLD.ArquivoItens + "' para '" + NEW.ArquivoItens + "'.\n"); }
				if (OLD.ArquivoCadastro != NEW.ArquivoCadastro) { str.Append("Arquivo Cadastro da " + strItem.ToLower() + " alterado de '" + OLD.ArquivoCadastro + "' para '" + NEW.ArquivoCadastro + "'.\n"); }
				// The "22" file fields are worded with "do" instead of "da", but are otherwise
				// checked the same way as the fields above.
				if (OLD.NomeArquivoMestre22 != NEW.NomeArquivoMestre22) { str.Append("Nome Arquivo Mestre 22 do " + strItem.ToLower() + " alterado de '" + OLD.NomeArquivoMestre22 + "' para '" + NEW.NomeArquivoMestre22 + "'.\n"); }
				if (OLD.NomeArquivoItens22 != NEW.NomeArquivoItens22) { str.Append("Nome Arquivo Itens 22 do " + strItem.ToLower() + " alterado de '" + OLD.NomeArquivoItens22 + "' para '" + NEW.NomeArquivoItens22 + "'.\n"); }
				if (OLD.NomeArquivoCadastro22 != NEW.NomeArquivoCadastro22) { str.Append("Nome Arquivo Cadastro 22 do " + strItem.ToLower() + " alterado de '" + OLD.NomeArquivoCadastro22 + "' para '" + NEW.NomeArquivoCadastro22 + "'.\n"); }
				if (OLD.ArquivoMestre22 != NEW.ArquivoMestre22) { str.Append("Arquivo Mestre 22 do " + strItem.ToLower() + " alterado de '" + OLD.ArquivoMestre22 + "' para '" + NEW.ArquivoMestre22 + "'.\n"); }
				if (OLD.ArquivoItens22 != NEW.ArquivoItens22) { str.Append("Arquivo Itens 22 do " + strItem.ToLower() + " alterado de '" + OLD.ArquivoItens22 + "' para '" + NEW.ArquivoItens22 + "'.\n"); }
				if (OLD.ArquivoCadastro22 != NEW.ArquivoCadastro22) { str.Append("Arquivo Cadastro 22 do " + strItem.ToLower() + " alterado de '" + OLD.ArquivoCadastro22 + "' para '" + NEW.ArquivoCadastro22 + "'.\n"); }
				// The header is inserted at position 0 only if some change line was written, and
				// it names the remessa by NEW.Descricao.
				if (str.ToString() != "") {str.Insert(0, strItem + " '" + NEW.Descricao + "' alterado:\n");}
				return str.ToString();
			}
			/// <summary>
			/// Cancelado true produces 'CANCELADO' and false produces 'ATIVO', quoted after the
			/// name.
			/// </summary>
			private string getLogUpdateCancelar(string Nome, Boolean Cancelado)
			{
				StringBuilder str = new StringBuilder();
				str.Append("Status do " + strItem + " '" + Nome + "' alterado para '" + (Cancelado ? "CANCELADO" : "ATIVO") + "'.");
				return str.ToString();
			}
			/// <summary>
			/// Aprovado true produces 'APROVADO' and false produces 'NÃO APROVADO'.
			/// </summary>
			private string getLogUpdateAprovar(string Nome, Boolean Aprovado)
			{
				StringBuilder str = new StringBuilder();
				str.Append("Status do " + strItem + " '" + Nome + "' alterado para '" + (Aprovado ? "APROVADO" : "NÃO APROVADO") + "'.");
				return str.ToString();
			}
		#endregion
    }
}

/*
 * Reads user rows from the Users table into model objects and builds the text of the log messages
 * written when a user is inserted, deleted or changed. Both select methods return null when
 * _userBO is null. Otherwise each sets the text of the shared _cn.ComandoSQL, adds its parameter
 * and runs ExecutaSelect, which reports failure through an ErrorComando. The log builders start
 * each message with the strItem label.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using SyriVia.BusinessObject;
using UsersModel = SyriVia.Classes.AcessoDados.Cadastros.Users;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class Users
    {
        #region "ATRIBUTOS"

        /// <summary>
        /// Holds the three smallest int values, int.MinValue through int.MinValue + 2. The field is
        /// static, so every instance shares this one set.
        /// </summary>
        private static readonly HashSet<int> ReservedUserIds = new HashSet<int>() { int.MinValue, int.MinValue + 1, int.MinValue + 2 };

        #endregion

        #region "SELECT'S"

        /// <summary>
        /// Returns null when no user context was supplied, and otherwise always returns a list: it
        /// is empty when the query fails or matches no row. Callers must therefore handle both null
        /// and empty.
        /// </summary>
        public List<UsersModel> SelectListByEmpresaID(int EmpresaID)
		{
			if (_userBO == null) { return null; }

			string strcomando =
			@"SELECT UserID, EmpresaID, Login, Senha, Ativo, GUID, Nome, UserPrincipal, Recovery, RecoveryGUID, RecoveryData, Confirmado, ConfirmadoGUID, ConfirmadoDataValidade, Thumb_Imagem, Thumb_ImagemNome, Thumb_ImagemExtencao, Thumb_ImagemTamanho, CadastroID, DataCadastro, TipoAcesso, CNPJCPF FROM Users WITH (NOLOCK) WHERE EmpresaID = @EmpresaID";
			_cn.ComandoSQL.CommandText = strcomando; 

			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));

			ErrorComando _error = new ErrorComando();
			// Failure is reported through _error.Success rather than through the returned table,
			// so both are checked below.
			DataTable dt = _cn.ExecutaSelect(ref _error);
			var retorno = new List<UsersModel>();

			if (_error.Success)
			{
				if (dt != null && dt.Rows.Count > 0)
				{
					foreach(DataRow dr in dt.Rows)
					{
						// Every column is read as a string and then parsed. A DBNull converts to
						// "", so the nullable columns become null and Thumb_ImagemTamanho becomes
						// 0. A DBNull in a required column such as CadastroID makes int.Parse
						// throw. For example, a bit column holding 1 converts to "True", which
						// bool.Parse turns into true.
						retorno.Add(new UsersModel()
						{
							UserID = int.Parse(dr["UserID"].ToString()),
							EmpresaID = int.Parse(dr["EmpresaID"].ToString()),
							Login = dr["Login"].ToString(),
							Senha = dr["Senha"].ToString(),
							Ativo = bool.Parse(dr["Ativo"].ToString()),
							GUID = Guid.Parse(dr["GUID"].ToString()),
							Nome = dr["Nome"].ToString(),
							UserPrincipal = bool.Parse(dr["UserPrincipal"].ToString()),
							Recovery = bool.Parse(dr["Recovery"].ToString()),
							RecoveryGUID = string.IsNullOrWhiteSpace(dr["RecoveryGUID"].ToString()) ? null : Guid.Parse(dr["RecoveryGUID"].ToString()),
							RecoveryData = string.IsNullOrWhiteSpace(dr["RecoveryData"].ToString()) ? null : DateTime.Parse(dr["RecoveryData"].ToString()),
							Confirmado = bool.Parse(dr["Confirmado"].ToString()),
							ConfirmadoGUID = string.IsNullOrWhiteSpace(dr["ConfirmadoGUID"].ToString()) ? null : Guid.Parse(dr["ConfirmadoGUID"].ToString()),
							ConfirmadoDataValidade = string.IsNullOrWhiteSpace(dr["ConfirmadoDataValidade"].ToString()) ? null : DateTime.Parse(dr["ConfirmadoDataValidade"].ToString()),
							Thumb_Imagem = dr["Thumb_Imagem"].ToString(),
							Thumb_ImagemNome = dr["Thumb_ImagemNome"].ToString(),
							Thumb_ImagemExtencao = dr["Thumb_ImagemExtencao"].ToString(),
							Thumb_ImagemTamanho = string.IsNullOrWhiteSpace(dr["Thumb_ImagemTamanho"].ToString()) ? 0 : long.Parse(dr["Thumb_ImagemTamanho"].ToString()),
							CadastroID = int.Parse(dr["CadastroID"].ToString()),
							DataCadastro = DateTime.Parse(dr["DataCadastro"].ToString()),
							TipoAcesso = long.Parse(dr["TipoAcesso"].ToString()),
							CNPJCPF = dr["CNPJCPF"].ToString(),
						});
					}
				}
			}
			return retorno;
		}

		/// <summary>
		/// Unlike SelectListByEmpresaID, this returns null on failure and also when no row matches,
		/// never an empty list. The query does not select TipoAcesso or CNPJCPF, so those model
		/// fields keep their defaults. The string.Format call has no arguments, so the text passes
		/// through unchanged.
		/// </summary>
		public List<UsersModel> SelectListByXYZ(object XYZ)
		{
			if (_userBO == null) { return null; }

			string strcomando = string.Format(@"
				SELECT UserID, EmpresaID, Login, Senha, Ativo, GUID, Nome, UserPrincipal, Recovery, RecoveryGUID, RecoveryData, Confirmado, ConfirmadoGUID, ConfirmadoDataValidade, Thumb_Imagem, Thumb_ImagemNome, Thumb_ImagemExtencao, Thumb_ImagemTamanho, CadastroID, DataCadastro
				FROM Users WITH (NOLOCK) 
				WHERE XYZ = @XYZ");
			_cn.ComandoSQL.CommandText = strcomando;

			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

			ErrorComando _error = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref _error);

			if (_error.Success)
			{
				if (dt != null && dt.Rows.Count > 0)
				{
					var retorno = new List<UsersModel>();
					foreach(DataRow dr in dt.Rows)
					{
						// Here the values are unboxed by direct casts instead of parsed, so each
						// column must come back with exactly the CLR type cast to. For example,
						// (int)dr["CadastroID"] throws if the column is not an int. Comparing
						// ToString() with "" detects DBNull on the nullable columns.
						retorno.Add(new UsersModel()
						{
							UserID = int.Parse(dr["UserID"].ToString()),
							EmpresaID = (dr["EmpresaID"].ToString() == "" ? null : (int?)dr["EmpresaID"]),
							Login = dr["Login"].ToString(),
							Senha = dr["Senha"].ToString(),
							Ativo = (bool)dr["Ativo"],
							GUID = (Guid)dr["GUID"],
							Nome = dr["Nome"].ToString(),
							UserPrincipal = (bool)dr["UserPrincipal"],
							Recovery = (bool)dr["Recovery"],
							RecoveryGUID = (dr["RecoveryGUID"].ToString() == "" ? null : (Guid?)dr["RecoveryGUID"]),
							RecoveryData = (dr["RecoveryData"].ToString() == "" ? null : (DateTime?)dr["RecoveryData"]),
							Confirmado = (bool)dr["Confirmado"],
							ConfirmadoGUID = (dr["ConfirmadoGUID"].ToString() == "" ? null : (Guid?)dr["ConfirmadoGUID"]),
							ConfirmadoDataValidade = (dr["ConfirmadoDataValidade"].ToString() == "" ? null : (DateTime?)dr["ConfirmadoDataValidade"]),
							Thumb_Imagem = dr["Thumb_Imagem"].ToString(),
							Thumb_ImagemNome = dr["Thumb_ImagemNome"].ToString(),
							Thumb_ImagemExtencao = dr["Thumb_ImagemExtencao"].ToString(),
							Thumb_ImagemTamanho = dr["Thumb_ImagemTamanho"] == DBNull.Value ? 0 : (long)dr["Thumb_ImagemTamanho"],
							CadastroID = (int)dr["CadastroID"],
							DataCadastro = (DateTime)dr["DataCadastro"],
						});
					}
					return retorno;
				}
			}
			return null;
		}
		#endregion "SELECT'S"

		#region "MÉTODOS"
		/// <summary>
		/// Builds a single-sentence message from the strItem label and the quoted name, for example
		/// "&lt;strItem&gt; 'Ana' excluído.".
		/// </summary>
		private string getLogDelete(string Nome)
		{
			var retorno = new StringBuilder();
			retorno.Append(strItem + " '" + Nome + "' excluído.");

			return retorno.ToString();
		}

		private string getLogInsert(string Nome)
		{
			var retorno = new StringBuilder();
			retorno.Append(strItem + " '" + Nome + "' inserido.");

			return retorno.ToString();
		}

		/// <summary>
		/// Compares Nome, Login, Ativo and TipoAcesso, and adds one "\n"-terminated line for each
		/// field that differs. If any field differs, a header naming NEW.Login is put first. If
		/// none differs, it returns "". For example, if only Ativo goes from true to false, the
		/// result is the header followed by a status line that names OLD.Login and says 'INATIVO'.
		/// </summary>
		private string getLogUpdate(UsersModel OLD, UsersModel NEW)
		{
			var retorno = new StringBuilder();
			if (OLD.Nome != NEW.Nome)
			{
				retorno.Append("Nome do " + strItem.ToLower() + " alterado de '" + OLD.Nome + "' para '" + NEW.Nome + "'.\n");
			}
			if (OLD.Login != NEW.Login)
			{
				retorno.Append("Login do " + strItem.ToLower() + " alterado de '" + OLD.Login + "' para '" + NEW.Login + "'.\n");
			}
			if (OLD.Ativo != NEW.Ativo)
			{
				retorno.Append("Status do " + strItem + " '" + OLD.Login + "' alterado para '" + (NEW.Ativo ? "ATIVO" : "INATIVO") + "'.\n");
			}
			if (OLD.TipoAcesso != NEW.TipoAcesso)
			{
				retorno.Append("Tipo de Acesso do " + strItem.ToLower() + " alterado de '" + OLD.TipoAcesso.ToString() + "' para '" + NEW.TipoAcesso.ToString() + "'.\n");
			}
			// Skipping the header when nothing changed keeps the result empty, so an unchanged
			// record produces "".
			if (retorno.ToString() != "")
			{
				retorno.Insert(0, strItem + " '" + NEW.Login + "' alterado:\n");
			}

			return retorno.ToString();
		}

		/// <summary>
		/// Same status wording as the Ativo line in getLogUpdate, but without the trailing newline.
		/// It is meant for a change to the status alone.
		/// </summary>
		private string getLogUpdateAtivo(string Nome, bool Ativo)
		{
			var retorno = new StringBuilder();

			retorno.Append("Status do " + strItem + " '" + Nome + "' alterado para '" + (Ativo ? "ATIVO" : "INATIVO") + "'.");

			return retorno.ToString();
		}

		/// <summary>
		/// Public, unlike the builders above, so it can be called from outside the class.
		/// </summary>
		public string getLogUpdateGUID(string Login)
		{
			var retorno = new StringBuilder();
			retorno.Append(strItem + " '" + Login + "' alterou o GUID");
			return retorno.ToString();
		}

		public string getLogUpdatePass(string Login)
		{
			var retorno = new StringBuilder();
			retorno.Append(strItem + " '" + Login + "' alterou a senha de acesso.");

			return retorno.ToString();
		}
		#endregion "MÉTODOS"

	}
}

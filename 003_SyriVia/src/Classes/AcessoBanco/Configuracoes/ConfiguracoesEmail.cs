/*
 * Reads and writes per-company e-mail sending settings in the ConfiguracoesEmail table through one
 * Connection, and after a successful insert, update or delete records an audit entry through Logs.
 * Each public method calls TableExists before its own query, then sets the command text and
 * parameters on the same command object and runs it. Most methods require a UsuarioBO. Its
 * EmpresaID limits Insert, Update, Delete, the grid query and the ID and GUID lookups to one
 * company, and its UserID and IP go into the audit entry. Update and Delete read the current row
 * by GUID first, so the log can carry its ID and, for updates, the old and new values.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Configuracoes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace SyriVia.Classes.AcessoBanco.Configuracoes
{
	/// <summary>
	/// Maps rows of ConfiguracoesEmail to AcessoDados.Configuracoes.ConfiguracoesEmail objects and
	/// back, returning ErrorComando results for writes and null or empty results for reads that
	/// cannot run.
	/// </summary>
	public class ConfiguracoesEmail
	{
		#region Variáveis
		/// <summary>
		/// Stored as the Tabela value of every audit entry, and used in the missing-table error
		/// message.
		/// </summary>
		private const string TableName = "ConfiguracoesEmail";

		#region Pkeys & Indexes

        #region _configuracaoEmailID
        /// <summary>
        /// Holds the key produced by the last Insert on this instance, or 0 when that insert
        /// returned no row.
        /// </summary>
        public long _ConfiguracaoEmailID { get { return _configuracaoEmailID; } set { _configuracaoEmailID = value; } }
        private long _configuracaoEmailID;
        #endregion

        #endregion

        /// <summary>
        /// Prefix of the audit texts built by getLogDelete, getLogInsert and getLogUpdate.
        /// </summary>
        private string strItem = "Configurações de Envio de E-mail";
        /// <summary>
        /// Every query of this instance goes through this one command object, including the
        /// existence check that runs before each main query.
        /// </summary>
        Connection _cn;
		UsuarioBO _userBO;
		#endregion

		/// <summary>
		/// userBO may be omitted. Without it, the CRUD methods return an error ErrorComando and the
		/// lookups return null, except SelectByEmpresaID.
		/// </summary>
		public ConfiguracoesEmail(UsuarioBO userBO = null)
		{
			_cn = new Connection();
			_userBO = userBO;
		}

		#region CRUD
		/// <summary>
		/// Deletes the row with this GUID only if it belongs to the user's company. A GUID owned by
		/// another company affects 0 rows, and no log is written.
		/// </summary>
		public ErrorComando Delete(Guid GUID)
		{
			if (_userBO != null)
			{
				// Verifica se a tabela existe
				if (!TableExists())
				{
					return GetTableMissingError("Delete");
				}

  			// Read before the delete, because afterwards the row's ConfiguracaoEmailID can no
  			// longer be fetched for the audit entry.
  			AcessoDados.Configuracoes.ConfiguracoesEmail OLD = SelectByGUID(GUID);

			var logs = getLogDelete();

			// Filtering by EmpresaID as well as GUID keeps one company from deleting another
			// company's settings.
			string sql = string.Format(@"DELETE FROM ConfiguracoesEmail WHERE @GUID = GUID AND EmpresaID = @EmpresaID");
			_cn.ComandoSQL.CommandText = sql;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));
			ErrorComando response = _cn.ExecutaComando(false);
			// The audit entry is written only when a row was really removed.
			if (response.LinhasAfetadas > 0)
			{
				// insere log
				try
				{
					var BanLogs = new Logs(null);
					var log = new AcessoDados.Logs();
					log.EmpresaID = _userBO.EmpresaID.Value;
					log.CadastroID = _userBO.UserID.Value;
					log.IDTabela = OLD.ConfiguracaoEmailID;
					log.Tabela = TableName;
					log.Tela = "Configurações de Email";
					log.Log = logs;
					log.IP = _userBO.IP; ;
					BanLogs.Insert(log);
				}
				catch { }
			}

			return response;
			}

			// Reached only when no UsuarioBO was given. LinhasAfetadas -1 separates this case from
			// a query that ran and matched nothing.
			return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
		}

		/// <summary>
		/// Inserts a settings row for the user's company. On success it writes the new
		/// ConfiguracaoEmailID and GUID back into the caller's object through the ref parameter.
		/// </summary>
		public ErrorComando Insert(ref AcessoDados.Configuracoes.ConfiguracoesEmail classe)
		{
			if (_userBO != null)
			{
				// Verifica se a tabela existe
				if (!TableExists())
				{
					return GetTableMissingError("Insert");
				}

			var logs = getLogInsert();

			// The OUTPUT clause returns the new identity and GUID as a result set. That is why the
			// statement runs through ExecutaSelect and not ExecutaComando. GUID is not in the
			// column list, so its value comes from the table itself.
			string sql = Utils.Get_InsertSQL_DBCCCHECKIDENT(TableName, "ConfiguracaoEmailID", string.Format(@"
					INSERT INTO ConfiguracoesEmail 
					(EmpresaID, ServidorSMTP, EmailRemetente, Usuario, Senha, Porta, SSL, CadastroID) 
					OUTPUT INSERTED.ConfiguracaoEmailID, INSERTED.GUID 
					VALUES 
					(@EmpresaID, @ServidorSMTP, @EmailRemetente, @Usuario, @Senha, @Porta, @SSL, @CadastroID)
					"));
			_cn.ComandoSQL.CommandText = sql;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ServidorSMTP", classe.ServidorSMTP));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmailRemetente", classe.EmailRemetente));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Usuario", classe.Usuario));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Senha", classe.Senha));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Porta", classe.Porta));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@SSL", classe.SSL));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));

			// Reset first, so a failed insert or one with no output row leaves 0 and not the ID of
			// an earlier insert.
			_configuracaoEmailID = 0;

			ErrorComando response = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref response);
			if (response.Success)
			{
				if (dt != null)
				{
					if (dt.Rows.Count > 0)
					{
						// The ID is parsed from its text form, which accepts either an int or a
						// bigint identity column.
						_configuracaoEmailID = long.Parse(dt.Rows[0]["ConfiguracaoEmailID"].ToString());
						classe.ConfiguracaoEmailID = long.Parse(dt.Rows[0]["ConfiguracaoEmailID"].ToString());
						classe.GUID = (Guid)dt.Rows[0]["GUID"];
						// insere log
						try
						{
							var BanLogs = new Logs(null);
							var log = new AcessoDados.Logs();
							log.EmpresaID = _userBO.EmpresaID.Value;
							log.CadastroID = _userBO.UserID.Value;
							log.IDTabela = classe.ConfiguracaoEmailID;
							log.Tabela = TableName;
							log.Tela = "Configurações de Email";
							log.Log = logs;
							log.IP = _userBO.IP;
							BanLogs.Insert(log);
						}
						catch { }
					}
				}
			}
			return response;
			}

			return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
		}

		/// <summary>
		/// Updates the row identified by classe.GUID within the user's company. classe.GUID must
		/// have a value, because .Value is read before any query.
		/// </summary>
		public ErrorComando Update(AcessoDados.Configuracoes.ConfiguracoesEmail classe)
		{
			if (_userBO != null)
			{
				// Verifica se a tabela existe
				if (!TableExists())
				{
					return GetTableMissingError("Update");
				}

  			AcessoDados.Configuracoes.ConfiguracoesEmail OLD = SelectByGUID(classe.GUID.Value);
			// A GUID that is missing, or that belongs to another company, stops the update here
			// with LinhasAfetadas 0.
			if (OLD == null)
			{
				return new ErrorComando { LinhasAfetadas = 0, Success = false, Mensagem = "Erro ao processar a ação Update. Registro não encontrado." };
			}

			var logs = getLogUpdate(OLD, classe);

			// The stored password is overwritten only when SenhaPreenchida is 1 or the new
			// ServidorSMTP is an empty string. For example, SenhaPreenchida false with a non-empty
			// server keeps the existing Senha. An empty server replaces it with @Senha, even when
			// @Senha is empty.
			string sql = string.Format( @"
						UPDATE ConfiguracoesEmail SET 
						ServidorSMTP = @ServidorSMTP, 
						EmailRemetente = @EmailRemetente, 
						Usuario = @Usuario, 
						Senha = CASE WHEN @SenhaPreenchida = 1 OR @ServidorSMTP = '' THEN @Senha ELSE Senha END,
						Porta = @Porta, 
						SSL = @SSL
						WHERE GUID = @GUID AND EmpresaID = @EmpresaID");
			_cn.ComandoSQL.CommandText = sql;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ServidorSMTP", classe.ServidorSMTP));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmailRemetente", classe.EmailRemetente));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Usuario", classe.Usuario));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Porta", classe.Porta));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@SSL", classe.SSL));
			// The bool is sent as 1 or 0 so the SQL CASE can compare it to the literal 1.
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@SenhaPreenchida", classe.SenhaPreenchida ? 1 : 0));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Senha", classe.Senha));
			ErrorComando response = _cn.ExecutaComando(false);
			// As in Delete, the audit entry uses the ID read before the change and is written only
			// when a row was affected.
			if (response.LinhasAfetadas > 0)
			{
				// insere log
				try
				{
					var BanLogs = new Logs(null);
					var log = new AcessoDados.Logs();
					log.EmpresaID = _userBO.EmpresaID.Value;
					log.CadastroID = _userBO.UserID.Value;
					log.IDTabela = OLD.ConfiguracaoEmailID;
					log.Tabela = TableName;
					log.Tela = "Configurações de Email";
					log.Log = logs;
					log.IP = _userBO.IP; ;
					BanLogs.Insert(log);
				}
				catch { }
			}

			return response;
			}

			return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
		}
		#endregion

		#region Listar DataTables
		/// <summary>
		/// Returns one page of the company's settings for a grid request and writes the total and
		/// filtered counts back into datatable. It returns an empty list when the table is missing
		/// and null when there is no user.
		/// </summary>
		public List<AcessoDados.Configuracoes.ConfiguracoesEmail> SelectDataToDatatable( DataTableAjaxPostModelBO datatable)
		{
			if (_userBO != null)
			{
				// Verifica se a tabela existe
				if (!TableExists())
				{
					return new List<AcessoDados.Configuracoes.ConfiguracoesEmail>();
				}

				List<AcessoDados.Configuracoes.ConfiguracoesEmail> res = new List<AcessoDados.Configuracoes.ConfiguracoesEmail>();
			StringBuilder sql = new StringBuilder();


			string query_where_ativo = "";
			// The Ativo column filter accepts a comma-separated list. Only the items that parse as
			// int are kept, so "1, x,0" becomes " AND Ativo in (1,0)". If no item survives, the
			// clause is dropped.
			var searchAtivo = datatable.columns.Find(x => x.data == "Ativo");
			if (searchAtivo != null)
			{
				if(!string.IsNullOrEmpty(searchAtivo.search.value)){
					query_where_ativo = string.Join(",", searchAtivo.search.value.GetValue<string>("").Split(',').Select(x => x.Trim()).Where(x => int.TryParse(x, out _)));
				}
			}
			query_where_ativo = string.IsNullOrEmpty(query_where_ativo) ? "" : " AND Ativo in ("+query_where_ativo+")";

			// Shared by the count query and the page query, so both apply the same filters.
			var query_from_where = @"       FROM ConfiguracoesEmail WITH (NOLOCK) 
                                WHERE EmpresaID = @EmpresaID 
                                "+query_where_ativo+@"
                                AND (@Usuario IS NULL OR Usuario LIKE '%' + @Usuario + '%' )
                                ";

			// A recordsTotal of 0 means the total is not known yet. A separate COUNT_BIG stores it
			// in @QuantidadeTotal. A known total is written into the SELECT as a literal, which
			// saves the extra count.
			if (datatable.recordsTotal == 0)
			{
				sql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
				sql.AppendLine(query_from_where + "); ");
			}

            // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so Resultados holds the size
            // of the whole filtered set, not of the page.
            sql.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                ConfiguracaoEmailID, GUID, EmpresaID, ServidorSMTP, EmailRemetente, Usuario, Senha, Porta, SSL, CadastroID, DataCadastro 
                ");
			sql.AppendLine(query_from_where);

			// Only the first sort entry is used. Its column name goes into ORDER BY only if it is
			// in colunasValidas. GUID and any unknown name fall back to ConfiguracaoEmailID, and
			// any direction other than "ASC" becomes DESC.
			if (datatable.order.Count > 0)
			{
				var order = datatable.order[0];
				var areaRetorno = datatable.columns[order.column];
				string data = areaRetorno.data;
				string[] colunasValidas = { "ConfiguracaoEmailID", "EmpresaID", "ServidorSMTP", "EmailRemetente", "Usuario", "Senha", "Porta", "SSL", "CadastroID", "DataCadastro" };
				if (areaRetorno.data == "GUID")
				{
					data = "ConfiguracaoEmailID";
				}
				else if (!colunasValidas.Contains(data))
				{
					data = "ConfiguracaoEmailID";
				}
				string dir = order.dir.ToUpper() == "ASC" ? "ASC" : "DESC";
				sql.AppendLine($"ORDER BY {data} {dir} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
			}
			else
			{
				// SQL Server requires an ORDER BY before OFFSET/FETCH, so a request with no sort
				// orders by select-list ordinal 1.
				sql.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
			}

			_cn.ComandoSQL.CommandText = sql.ToString();
			_cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
			_cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
			_cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
			_cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search == null ? "" : (!string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : ""));
			// The request must contain a column whose data is "Usuario". A null search value is
			// sent as "", and the LIKE then becomes '%%', which matches any non-null Usuario.
			_cn.ComandoSQL.Parameters.AddWithValue("@Usuario",
				datatable.columns.Find(x => x.data == "Usuario").search.value == null ? "" : datatable.columns.Find(x => x.data == "Usuario").search.value.Trim()
				);
			ErrorComando response = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref response);
			if (response.Success)
			{
				if (dt != null)
				{
					if (dt.Rows.Count > 0)
					{
						foreach (DataRow dr in dt.Rows)
						{
								AcessoDados.Configuracoes.ConfiguracoesEmail classe = new AcessoDados.Configuracoes.ConfiguracoesEmail();
								classe.ConfiguracaoEmailID = long.Parse(dr["ConfiguracaoEmailID"].ToString());
								classe.GUID = (Guid)dr["GUID"];
								// These direct casts require EmpresaID and CadastroID to be int
								// columns and DataCadastro a datetime. Any other type throws
								// InvalidCastException.
								classe.EmpresaID = (int)dr["EmpresaID"];
								classe.ServidorSMTP = dr["ServidorSMTP"].ToString();
								classe.EmailRemetente = dr["EmailRemetente"].ToString();
								classe.Usuario = dr["Usuario"].ToString();
								classe.Senha = dr["Senha"].ToString();
								// A NULL column arrives as DBNull, whose ToString() is "", so a
								// NULL Porta or SSL maps to a null property.
								classe.Porta = dr["Porta"].ToString() == "" ? default(int?) : (int)dr["Porta"];
								classe.SSL = dr["SSL"].ToString() == "" ? default(bool?) : (bool)dr["SSL"];
								classe.CadastroID = (int)dr["CadastroID"];
								classe.DataCadastro = (DateTime)dr["DataCadastro"];
							res.Add(classe);
						}
						// The counts are read from the first row only, because every row carries
						// the same values. When the page comes back empty, recordsTotal and
						// recordsFiltered keep the values they had on input.
						datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>(0);
						datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>(0);
					}
				}
			}

				return res;
			}

			return null;
		}
		#endregion

		#region Consultas
		/// <summary>
		/// Returns the row with this ID only if it belongs to the user's company, otherwise null.
		/// Null also covers a missing table, a failed query and an absent user.
		/// </summary>
		public AcessoDados.Configuracoes.ConfiguracoesEmail SelectByID(long ConfiguracaoEmailID)
		{
			if (_userBO != null)
			{
				// Verifica se a tabela existe
				if (!TableExists())
				{
					return null;
				}

			string sql = string.Format( @"
				SELECT ConfiguracaoEmailID, GUID, EmpresaID, ServidorSMTP, EmailRemetente, Usuario, Senha, Porta, SSL, CadastroID, DataCadastro
			    FROM ConfiguracoesEmail WITH (NOLOCK)  
				WHERE ConfiguracaoEmailID = @ConfiguracaoEmailID AND EmpresaID = @EmpresaID");
			_cn.ComandoSQL.CommandText = sql;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ConfiguracaoEmailID", ConfiguracaoEmailID));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));

			ErrorComando response = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref response);
			if (response.Success)
			{
				if (dt != null)
				{
					if (dt.Rows.Count > 0)
					{
						AcessoDados.Configuracoes.ConfiguracoesEmail classe = new AcessoDados.Configuracoes.ConfiguracoesEmail
							{
								ConfiguracaoEmailID = long.Parse(dt.Rows[0]["ConfiguracaoEmailID"].ToString()),
								GUID = (Guid)dt.Rows[0]["GUID"],
								EmpresaID = (int)dt.Rows[0]["EmpresaID"],
								ServidorSMTP = dt.Rows[0]["ServidorSMTP"].ToString(),
								EmailRemetente = dt.Rows[0]["EmailRemetente"].ToString(),
								Usuario = dt.Rows[0]["Usuario"].ToString(),
								Senha = dt.Rows[0]["Senha"].ToString(),
								Porta = dt.Rows[0]["Porta"].ToString() == "" ? default(int?) : (int)dt.Rows[0]["Porta"],
								SSL = dt.Rows[0]["SSL"].ToString() == "" ? default(bool?) : (bool)dt.Rows[0]["SSL"],
								CadastroID = (int)dt.Rows[0]["CadastroID"],
								DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
							};
							return classe;
					}
				}
			}

			return null;
			}

			return null;
		}
        /// <summary>
        /// Same lookup as SelectByID but keyed by GUID. Update and Delete use it to capture the row
        /// before changing it.
        /// </summary>
        public AcessoDados.Configuracoes.ConfiguracoesEmail SelectByGUID(Guid GUID)
		{
			if (_userBO != null)
			{
				// Verifica se a tabela existe
				if (!TableExists())
				{
					return null;
				}

			string sql = string.Format( @"
				SELECT ConfiguracaoEmailID, GUID, EmpresaID, ServidorSMTP, EmailRemetente, Usuario, Senha, Porta, SSL, CadastroID, DataCadastro
				FROM ConfiguracoesEmail WITH (NOLOCK) 
				WHERE GUID = @GUID AND EmpresaID = @EmpresaID");
			_cn.ComandoSQL.CommandText = sql;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));

			ErrorComando response = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref response);
			if (response.Success)
			{
				if (dt != null)
				{
					if (dt.Rows.Count > 0)
					{
						AcessoDados.Configuracoes.ConfiguracoesEmail classe = new AcessoDados.Configuracoes.ConfiguracoesEmail
							{
								ConfiguracaoEmailID = long.Parse(dt.Rows[0]["ConfiguracaoEmailID"].ToString()),
								GUID = (Guid)dt.Rows[0]["GUID"],
								EmpresaID = (int)dt.Rows[0]["EmpresaID"],
								ServidorSMTP = dt.Rows[0]["ServidorSMTP"].ToString(),
								EmailRemetente = dt.Rows[0]["EmailRemetente"].ToString(),
								Usuario = dt.Rows[0]["Usuario"].ToString(),
								Senha = dt.Rows[0]["Senha"].ToString(),
								Porta = dt.Rows[0]["Porta"].ToString() == "" ? default(int?) : (int)dt.Rows[0]["Porta"],
								SSL = dt.Rows[0]["SSL"].ToString() == "" ? default(bool?) : (bool)dt.Rows[0]["SSL"],
								CadastroID = (int)dt.Rows[0]["CadastroID"],
								DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
							};
							return classe;
					}
				}
			}

			return null;
			}

			return null;
		}
		/// <summary>
		/// Runs without a UsuarioBO and trusts the EmpresaID passed in. If several rows exist for
		/// that company, only the first row returned is mapped.
		/// </summary>
		public AcessoDados.Configuracoes.ConfiguracoesEmail SelectByEmpresaID(long EmpresaID)
		{
			// Verifica se a tabela existe
			if (!TableExists())
			{
				return null;
			}

			string sql = string.Format( @"
				SELECT ConfiguracaoEmailID, GUID, EmpresaID, ServidorSMTP, EmailRemetente, Usuario, Senha, Porta, SSL, CadastroID, DataCadastro
				FROM ConfiguracoesEmail WITH (NOLOCK) 
				WHERE EmpresaID = @EmpresaID");
			_cn.ComandoSQL.CommandText = sql;
			// Passed as long, while the mapping below casts EmpresaID to int. The column value
			// must therefore fit the int cast.
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));

			ErrorComando response = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref response);
			if (response.Success)
			{
				if (dt != null)
				{
					if (dt.Rows.Count > 0)
					{
						AcessoDados.Configuracoes.ConfiguracoesEmail classe = new AcessoDados.Configuracoes.ConfiguracoesEmail
							{
								ConfiguracaoEmailID = long.Parse(dt.Rows[0]["ConfiguracaoEmailID"].ToString()),
								GUID = (Guid)dt.Rows[0]["GUID"],
								EmpresaID = (int)dt.Rows[0]["EmpresaID"],
								ServidorSMTP = dt.Rows[0]["ServidorSMTP"].ToString(),
								EmailRemetente = dt.Rows[0]["EmailRemetente"].ToString(),
								Usuario = dt.Rows[0]["Usuario"].ToString(),
								Senha = dt.Rows[0]["Senha"].ToString(),
								Porta = dt.Rows[0]["Porta"].ToString() == "" ? default(int?) : (int)dt.Rows[0]["Porta"],
								SSL = dt.Rows[0]["SSL"].ToString() == "" ? default(bool?) : (bool)dt.Rows[0]["SSL"],
								CadastroID = (int)dt.Rows[0]["CadastroID"],
								DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
							};
							return classe;
					}
				}
			}

			return null;
		}
		/// <summary>
		/// Filters on the column XYZ with the given value and, unlike the other lookups, adds no
		/// EmpresaID condition. An empty result returns null, not an empty list.
		/// </summary>
		public List<AcessoDados.Configuracoes.ConfiguracoesEmail> SelectListByXYZ(object XYZ)
		{
			if (_userBO != null)
			{
				// Verifica se a tabela existe
				if (!TableExists())
				{
					return null;
				}

			string sql = string.Format( @"
				SELECT ConfiguracaoEmailID, GUID, EmpresaID, ServidorSMTP, EmailRemetente, Usuario, Senha, Porta, SSL, CadastroID, DataCadastro
			    FROM ConfiguracoesEmail WITH (NOLOCK) 
				WHERE XYZ = @XYZ");
			_cn.ComandoSQL.CommandText = sql;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));
			ErrorComando response = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref response);
			if (response.Success)
			{
				if (dt != null)
				{
					if (dt.Rows.Count > 0)
					{
						List<AcessoDados.Configuracoes.ConfiguracoesEmail> res = new List<AcessoDados.Configuracoes.ConfiguracoesEmail>();
						foreach (DataRow dr in dt.Rows)
						{
								AcessoDados.Configuracoes.ConfiguracoesEmail classe = new AcessoDados.Configuracoes.ConfiguracoesEmail();
								classe.ConfiguracaoEmailID = long.Parse(dr["ConfiguracaoEmailID"].ToString());
								classe.GUID = (Guid)dr["GUID"];
								classe.EmpresaID = (int)dr["EmpresaID"];
								classe.ServidorSMTP = dr["ServidorSMTP"].ToString();
								classe.EmailRemetente = dr["EmailRemetente"].ToString();
								classe.Usuario = dr["Usuario"].ToString();
								classe.Senha = dr["Senha"].ToString();
								classe.Porta = dr["Porta"].ToString() == "" ? default(int?) : (int)dr["Porta"];
								classe.SSL = dr["SSL"].ToString() == "" ? default(bool?) : (bool)dr["SSL"];
								classe.CadastroID = (int)dr["CadastroID"];
								classe.DataCadastro = (DateTime)dr["DataCadastro"];
							res.Add(classe);
						}
						return res;
					}
				}
			}

			return null;
			}

			return null;
		}
		#endregion

		#region Métodos Privados
		/// <summary>
		/// Verifica se a tabela ConfiguracoesEmail existe no banco de dados
		/// </summary>
		/// <returns>True se a tabela existe, False caso contrário</returns>
		private bool TableExists()
		{
			// OBJECT_ID returns NULL when no object has that name, so Existe is 0 for a missing
			// table and 1 otherwise.
			string sql = @"
				SELECT CASE WHEN OBJECT_ID(@TableName) IS NULL THEN 0 ELSE 1 END AS Existe";
			_cn.ComandoSQL.CommandText = sql;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@TableName", "dbo.ConfiguracoesEmail"));

			ErrorComando response = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref response);
			
			// A failed query or an empty result is treated the same as a missing table. Callers
			// then report "table missing" even when the real cause was a query error.
			if (!response.Success || dt == null || dt.Rows.Count == 0)
			{
				return false;
			}

			return dt.Rows[0]["Existe"].ToString() == "1";
		}

		/// <summary>
		/// Retorna erro de tabela ausente
		/// </summary>
		/// <param name="action">Nome da ação que estava sendo executada</param>
		/// <returns>ErrorComando com mensagem formatada</returns>
		private ErrorComando GetTableMissingError(string action)
		{
			// LinhasAfetadas -1 matches the missing-user error, so callers cannot tell the two
			// failures apart by that field alone.
			return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = $"Erro ao processar a ação {action}. A tabela {TableName} não existe no banco de dados." };
		}

		private string getLogDelete()
		{
			StringBuilder logs = new StringBuilder();

			logs.Append(strItem + "' excluído.");

			return logs.ToString();
		}

		private string getLogInsert()
		{
			StringBuilder logs = new StringBuilder();

			logs.Append(strItem + "' inserido.");

			return logs.ToString();
		}

		/// <summary>
		/// Builds one line per changed field, each ending in "\n". When the password differs, the
		/// text only says that it changed and never includes either value. Nullable Porta and SSL
		/// print as an empty string when null.
		/// </summary>
		private string getLogUpdate(AcessoDados.Configuracoes.ConfiguracoesEmail OLD, AcessoDados.Configuracoes.ConfiguracoesEmail NEW)
		{
			StringBuilder logs = new StringBuilder();
			if (OLD.ServidorSMTP != NEW.ServidorSMTP)
			{
				logs.Append("ServidorSMTP do " + strItem.ToLower() + " alterado de '" + OLD.ServidorSMTP + "' para '" + NEW.ServidorSMTP + "'.\n");
			}
			if (OLD.EmailRemetente != NEW.EmailRemetente)
			{
				logs.Append("EmailRemetente do " + strItem.ToLower() + " alterado de '" + OLD.EmailRemetente + "' para '" + NEW.EmailRemetente + "'.\n");
			}
			if (OLD.Usuario != NEW.Usuario)
			{
				logs.Append("Usuario do " + strItem.ToLower() + " alterado de '" + OLD.Usuario + "' para '" + NEW.Usuario + "'.\n");
			}
			if (OLD.Senha != NEW.Senha)
			{
				logs.Append("Senha do " + strItem.ToLower() + " alterado.\n");
			}
			if (OLD.Porta != NEW.Porta)
			{
				logs.Append("Porta do " + strItem.ToLower() + " alterado de '" + OLD.Porta.ToString() + "' para '" + NEW.Porta.ToString() + "'.\n");
			}
			if (OLD.SSL != NEW.SSL)
			{
				logs.Append("SSL do " + strItem.ToLower() + " alterado de '" + OLD.SSL.ToString() + "' para '" + NEW.SSL.ToString() + "'.\n");
			}
			// The header is added at position 0 only when some field changed. With no changes the
			// method returns an empty string, and Update still logs it if a row was affected.
			if (logs.ToString() != "")
			{
				logs.Insert(0, strItem + " alterada:\n");
			}
			return logs.ToString();
		}
		#endregion
	}
}

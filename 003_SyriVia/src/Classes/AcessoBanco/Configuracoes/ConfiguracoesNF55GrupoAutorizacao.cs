/*
 * Reads and writes rows of the ConfiguracoesNF55GrupoAutorizacao table, limited to the company of
 * the user passed to the constructor. Each public method first checks that this user is present.
 * It then sets the SQL text and parameters on the command of the one Connection created in the
 * constructor and runs it through ExecutaComando or ExecutaSelect. Delete and Update first load
 * the stored row through SelectByGUID. That rejects GUIDs from other companies and supplies the
 * numeric ID and old values for the audit entry. After a successful write, a log entry built by
 * the private getLog methods is inserted, and any failure while logging is swallowed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using SyriVia.Classes.AcessoDados.Configuracoes;
using System.Data.Common;

namespace SyriVia.Classes.AcessoBanco.Configuracoes
{
	public class ConfiguracoesNF55GrupoAutorizacao
	{
        /// <summary>
        /// Created once per instance and used by every method, so each call overwrites the command
        /// text set by the previous call on this object.
        /// </summary>
        Connection _cn;
		/// <summary>
		/// Supplies EmpresaID, UserID and IP. When it is null, public methods return an error or
		/// null without running any SQL.
		/// </summary>
		SyriVia.BusinessObject.UsuarioBO _userBO;

		private long _configuracaoNF55GrupoAutorizacaoID;
		/// <summary>
		/// Holds the identity generated by the last Insert on this instance. Insert resets it to 0
		/// before running, so it stays 0 when that insert returns no row.
		/// </summary>
		public long _ConfiguracaoNF55GrupoAutorizacaoID
		{
			get { return _configuracaoNF55GrupoAutorizacaoID; }
			set { _configuracaoNF55GrupoAutorizacaoID = value; }
		}

		/// <summary>
		/// Base text shared by every audit message built in the LOG region.
		/// </summary>
		private string strItem = "Configurações de Notas Fiscais Modelo 55 - Grupo de Autorização";

		public ConfiguracoesNF55GrupoAutorizacao(SyriVia.BusinessObject.UsuarioBO userBO = null)
		{
			_cn = new Connection();
			_userBO = userBO;
		}

		/// <summary>
		/// The delete is filtered by GUID and by the user's EmpresaID. A GUID that belongs to
		/// another company therefore affects no rows, and the SelectByGUID check reports it as not
		/// found.
		/// </summary>
		public ErrorComando Delete(Guid? GUID)
		{
            if(_userBO != null)
            {
				// The row is loaded before it is removed because its numeric ID is needed later
				// for the log entry's IDTabela.
				var grupo = SelectByGUID(GUID);
				if (grupo == null)
				{
					return new ErrorComando { LinhasAfetadas = 0, Success = false, Mensagem = "Grupo de autorização não encontrado para a empresa atual." };
				}

				var _log = getLogDelete();

				string strQuery = $@"
                    DELETE FROM ConfiguracoesNF55GrupoAutorizacao
                    WHERE GUID = @GUID
                      AND EmpresaID = @EmpresaID";

				_cn.ComandoSQL.CommandText = strQuery;
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
				// Casting the nullable EmpresaID to long throws InvalidOperationException if it
				// has no value.
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID));

				var retorno = _cn.ExecutaComando();
                // A log entry is written only when at least one row was actually deleted. Zero
                // affected rows still returns the command result unchanged.
                if(retorno.LinhasAfetadas > 0)
                {
					try
					{
						Logs logs = new Logs();
						AcessoDados.Logs acessoLog = new AcessoDados.Logs();
						acessoLog.EmpresaID = _userBO.EmpresaID.Value;
						acessoLog.CadastroID = _userBO.UserID.Value;
						acessoLog.IDTabela = grupo.ConfiguracaoNF55GrupoAutorizacaoID;
						acessoLog.Tabela = "ConfiguracoesNF55GrupoAutorizacao";
						acessoLog.Tela = "Configurações de Modelo 5565";
						acessoLog.Log = _log;
						acessoLog.IP = _userBO.IP;
						logs.Insert(acessoLog);
					}
					catch { }
				}
				return retorno;
			}
			return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
		}

		/// <summary>
		/// The parameter is passed by ref so the caller's object receives the generated ID and GUID
		/// after a successful insert. Nome, TipoEmpresa and CNPJCPF come from it, while EmpresaID
		/// and CadastroID always come from the logged-in user.
		/// </summary>
		public ErrorComando Insert(ref AcessoDados.Configuracoes.ConfiguracoesNF55GrupoAutorizacao classe)
		{
			if(_userBO != null)
            {
				var _log = getLogInsert();
				string strInsert = $@"
					INSERT INTO ConfiguracoesNF55GrupoAutorizacao 
					(EmpresaID, Nome, TipoEmpresa, CNPJCPF, CadastroID) 
					OUTPUT INSERTED.ConfiguracaoNF55GrupoAutorizacaoID, INSERTED.GUID 
					VALUES 
					(@EmpresaID, @Nome, @TipoEmpresa, @CNPJCPF, @CadastroID)";

				// The INSERT text is passed through Utils.Get_InsertSQL_DBCCCHECKIDENT together
				// with the table and identity column names, and the returned text is what gets
				// executed.
				string strQuery = Utils.Get_InsertSQL_DBCCCHECKIDENT("ConfiguracoesNF55GrupoAutorizacao", "ConfiguracaoNF55GrupoAutorizacaoID", strInsert);

				_cn.ComandoSQL.CommandText = strQuery;
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Nome", classe.Nome));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoEmpresa", classe.TipoEmpresa));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCPF", classe.CNPJCPF));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID));

				_configuracaoNF55GrupoAutorizacaoID = 0;
				var retorno = new ErrorComando();
				// ExecutaSelect is used instead of ExecutaComando because the OUTPUT clause
				// returns the new ID and GUID as a result set.
				var dt = _cn.ExecutaSelect(ref retorno);
				// With no returned row, the caller's object keeps its previous ID and GUID and no
				// log entry is written, but the ErrorComando is still returned.
				if (retorno.Success && dt != null && dt.Rows.Count > 0)
                {
					_configuracaoNF55GrupoAutorizacaoID = long.Parse(dt.Rows[0]["ConfiguracaoNF55GrupoAutorizacaoID"].ToString());
					classe.ConfiguracaoNF55GrupoAutorizacaoID = long.Parse(dt.Rows[0]["ConfiguracaoNF55GrupoAutorizacaoID"].ToString());
					classe.GUID = (Guid)dt.Rows[0]["GUID"];

					try
					{
						Logs logs = new Logs();
						AcessoDados.Logs acessoLog = new AcessoDados.Logs();
						acessoLog.EmpresaID = _userBO.EmpresaID.Value;
						acessoLog.CadastroID = _userBO.UserID.Value;
						acessoLog.IDTabela = classe.ConfiguracaoNF55GrupoAutorizacaoID;
						acessoLog.Tabela = "ConfiguracoesNF55GrupoAutorizacao";
						acessoLog.Tela = "Configurações de Modelo 5565";
						acessoLog.Log = _log;
						acessoLog.IP = _userBO.IP;
						logs.Insert(acessoLog);
					}
					catch { }
				}
				return retorno;
			}
			return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
		}

		/// <summary>
		/// Only Nome, TipoEmpresa and CNPJCPF are changed. The row is matched by the incoming GUID
		/// plus the user's EmpresaID, so the GUID itself and the company cannot be altered here.
		/// </summary>
		public ErrorComando Update(AcessoDados.Configuracoes.ConfiguracoesNF55GrupoAutorizacao classe)
		{
			if(_userBO != null)
            {
				// The null-conditional passes a null GUID when classe is null. That lets
				// SelectByGUID run and return null, so a null classe ends here with the not-found
				// result.
				var grupo = SelectByGUID(classe?.GUID);
				if (grupo == null)
				{
					return new ErrorComando { LinhasAfetadas = 0, Success = false, Mensagem = "Grupo de autorização não encontrado para a empresa atual." };
				}

				// The stored row is compared against the incoming values, so the log lists only
				// the fields that really differ.
				var _log = getLogUpdate(grupo, classe);
				string strQuery = $@"
					UPDATE ConfiguracoesNF55GrupoAutorizacao SET 
					Nome = @Nome, 
					TipoEmpresa = @TipoEmpresa, 
					CNPJCPF = @CNPJCPF
					WHERE GUID = @GUID
                          AND EmpresaID = @EmpresaID";

				_cn.ComandoSQL.CommandText = strQuery;
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Nome", classe.Nome));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoEmpresa", classe.TipoEmpresa));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCPF", classe.CNPJCPF));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID));

				var retorno = _cn.ExecutaComando();
                // As in Delete, the audit entry uses the ID of the previously loaded row and is
                // written only when the update touched a row.
                if(retorno.LinhasAfetadas > 0)
                {
					try
					{
						Logs logs = new Logs();
						AcessoDados.Logs acessoLog = new AcessoDados.Logs();
						acessoLog.EmpresaID = _userBO.EmpresaID.Value;
						acessoLog.CadastroID = _userBO.UserID.Value;
						acessoLog.IDTabela = grupo.ConfiguracaoNF55GrupoAutorizacaoID;
						acessoLog.Tabela = "ConfiguracoesNF55GrupoAutorizacao";
						acessoLog.Tela = "Configurações de Modelo 5565";
						acessoLog.Log = _log;
						acessoLog.IP = _userBO.IP;
						logs.Insert(acessoLog);
					}
					catch { }
				}

                return retorno;
			}
			return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
		}

		#region SELECT

		/// <summary>
		/// Builds one page for a DataTables request and writes recordsTotal and recordsFiltered
		/// back into the datatable object. It returns null without a user and an empty list when no
		/// rows come back, in which case both counters are left as they were.
		/// </summary>
		public List<AcessoDados.Configuracoes.ConfiguracoesNF55GrupoAutorizacao> SelectDataToDatatable(BusinessObject.DataTableAjaxPostModelBO datatable)
		{
			if (_userBO == null) { return null; }

			var resultado = new List<AcessoDados.Configuracoes.ConfiguracoesNF55GrupoAutorizacao>();

			var strSelect = new StringBuilder();
			var _where = "";
			#region DATATABLE FIltros enviados pelo Datatable e outros filtros AQUI!
			var Status = datatable.columns.Find(x => x.data == "Ativo");
			if (Status != null)
			{
				if (!string.IsNullOrEmpty(Status.search.value))
				{
					// Tokens that do not parse as int are dropped, so only integer text reaches
					// the concatenated IN list. For example, "1, 0,x" becomes "1,0" and then " AND
					// Ativo in (1,0)".
					var StatusArray = Status.search.value.GetValue("").Split(',').Select(v => v.Trim()).Where(v => int.TryParse(v, out _));
					_where = string.Join(",", StatusArray);
				}
			}

			_where = string.IsNullOrEmpty(_where) ? "" : " AND Ativo in (" + _where + ")";
			#endregion

			var strFrom = $@"       FROM ConfiguracoesNF55GrupoAutorizacao WITH (NOLOCK) 
                                WHERE EmpresaID = @EmpresaID 
                                {_where}
                                AND (@Descricao IS NULL OR Descricao LIKE '%' + @Descricao + '%' )
                                ";

			// When the request carries no total yet, a COUNT_BIG over the same FROM and WHERE is
			// declared first. Otherwise the known total is inlined as a literal and that count
			// query is omitted.
			if (datatable.recordsTotal == 0)
			{
				strSelect.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
				strSelect.AppendLine(strFrom + "); ");
			}

			strSelect.AppendLine($@"
				SELECT {((datatable.recordsTotal == 0) ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                ConfiguracaoNF55GrupoAutorizacaoID, GUID, EmpresaID, Nome, TipoEmpresa, CNPJCPF, CadastroID, DataCadastro
                ");

			strSelect.AppendLine(strFrom);

			var orderColumns = datatable.order;
			if (orderColumns.Count > 0)
			{
				var order = orderColumns[0];

				var orderColumn = datatable.columns[order.column];
				string columnName = orderColumn.data;

				// The GUID column is sorted through the identity column instead.
				if (orderColumn.data == "GUID")
				{
					columnName = "ConfiguracaoNF55GrupoAutorizacaoID";
				}

				var colunasPermitidas = new[] { "ConfiguracaoNF55GrupoAutorizacaoID", "EmpresaID", "Nome", "TipoEmpresa", "CNPJCPF", "CadastroID", "DataCadastro" };
				// Only whitelisted names are concatenated into ORDER BY. Anything else falls back
				// to ordinal 1, the first column in the select list.
				if (!colunasPermitidas.Contains(columnName))
				{
					columnName = "1";
				}
				// Any direction other than a case-insensitive "asc" is treated as DESC.
				string direcao = string.Equals(order.dir, "asc", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";

				strSelect.AppendLine($@"ORDER BY {columnName} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
			}
			else
			{
				strSelect.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
			}

			_cn.ComandoSQL.CommandText = strSelect.ToString();

			#region DATATABLE Parametros enviados pelo JS
			_cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
			_cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
			_cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
			_cn.ComandoSQL.Parameters.AddWithValue("@Search", (datatable.search != null && !string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : ""));
			#endregion

			_cn.ComandoSQL.Parameters.AddWithValue("@Descricao", datatable.columns.Find(x => x.data == "Descricao").search.value != null ? datatable.columns.Find(x => x.data == "Descricao").search.value.Trim() : "");

			var retorno = new ErrorComando();

			var dt = _cn.ExecutaSelect(ref retorno);

			if (retorno.Success && dt != null && dt.Rows.Count > 0)
			{
				foreach (System.Data.DataRow row in dt.Rows)
				{
					var classe = new AcessoDados.Configuracoes.ConfiguracoesNF55GrupoAutorizacao();

					classe.ConfiguracaoNF55GrupoAutorizacaoID = long.Parse(row["ConfiguracaoNF55GrupoAutorizacaoID"].ToString());
					classe.GUID = (Guid)row["GUID"];
					// These are unboxing casts, so they need the columns to be SQL int; a bigint
					// column would throw InvalidCastException.
					classe.EmpresaID = (int)row["EmpresaID"];
					classe.Nome = row["Nome"].ToString();
					classe.TipoEmpresa = row["TipoEmpresa"].ToString();
					classe.CNPJCPF = row["CNPJCPF"].ToString();
					classe.CadastroID = (int)row["CadastroID"];
					classe.DataCadastro = (DateTime)row["DataCadastro"];

					resultado.Add(classe);
				}

				// Both counters are read from the first row, since every row carries the same two
				// values.
				datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue(0L);
				datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue(0L);
			}

			return resultado;
		}

		/// <summary>
		/// The row must match both the ID and the user's company, so an ID from another company
		/// returns null just like a missing one.
		/// </summary>
		public AcessoDados.Configuracoes.ConfiguracoesNF55GrupoAutorizacao SelectByID(long ConfiguracaoNF55GrupoAutorizacaoID)
		{
			if (_userBO == null) { return null; }
			string strSelect = $@"
				SELECT ConfiguracaoNF55GrupoAutorizacaoID, GUID, EmpresaID, Nome, TipoEmpresa, CNPJCPF, CadastroID, DataCadastro
				FROM ConfiguracoesNF55GrupoAutorizacao WITH (NOLOCK)  
				WHERE ConfiguracaoNF55GrupoAutorizacaoID = @ConfiguracaoNF55GrupoAutorizacaoID
                  AND EmpresaID = @EmpresaID";
			_cn.ComandoSQL.CommandText = strSelect;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ConfiguracaoNF55GrupoAutorizacaoID", ConfiguracaoNF55GrupoAutorizacaoID));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID));
			var retorno = new ErrorComando();

			var dt = _cn.ExecutaSelect(ref retorno);

			if (retorno.Success && dt != null && dt.Rows.Count > 0)
			{
				return new AcessoDados.Configuracoes.ConfiguracoesNF55GrupoAutorizacao()
				{
					ConfiguracaoNF55GrupoAutorizacaoID = long.Parse(dt.Rows[0]["ConfiguracaoNF55GrupoAutorizacaoID"].ToString()),
					GUID = (Guid)dt.Rows[0]["GUID"],
					EmpresaID = (int)dt.Rows[0]["EmpresaID"],
					Nome = dt.Rows[0]["Nome"].ToString(),
					TipoEmpresa = dt.Rows[0]["TipoEmpresa"].ToString(),
					CNPJCPF = dt.Rows[0]["CNPJCPF"].ToString(),
					CadastroID = (int)dt.Rows[0]["CadastroID"],
					DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"]
				};
			}
			return null;
		}

		/// <summary>
		/// Delete and Update use this method as their existence and ownership check. A null GUID is
		/// passed as a parameter and matches no row, so the result is null.
		/// </summary>
		public AcessoDados.Configuracoes.ConfiguracoesNF55GrupoAutorizacao SelectByGUID(Guid? GUID)
		{
			if (_userBO == null) { return null; }
			string strSelect = $@"
				SELECT ConfiguracaoNF55GrupoAutorizacaoID, GUID, EmpresaID, Nome, TipoEmpresa, CNPJCPF, CadastroID, DataCadastro
				FROM ConfiguracoesNF55GrupoAutorizacao WITH (NOLOCK) 
				WHERE GUID = @GUID
                  AND EmpresaID = @EmpresaID";
			_cn.ComandoSQL.CommandText = strSelect;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID));
			var retorno = new ErrorComando();

			var dt = _cn.ExecutaSelect(ref retorno);

			if (retorno.Success && dt != null && dt.Rows.Count > 0)
			{
				return new AcessoDados.Configuracoes.ConfiguracoesNF55GrupoAutorizacao()
				{
					ConfiguracaoNF55GrupoAutorizacaoID = long.Parse(dt.Rows[0]["ConfiguracaoNF55GrupoAutorizacaoID"].ToString()),
					GUID = (Guid)dt.Rows[0]["GUID"],
					EmpresaID = (int)dt.Rows[0]["EmpresaID"],
					Nome = dt.Rows[0]["Nome"].ToString(),
					TipoEmpresa = dt.Rows[0]["TipoEmpresa"].ToString(),
					CNPJCPF = dt.Rows[0]["CNPJCPF"].ToString(),
					CadastroID = (int)dt.Rows[0]["CadastroID"],
					DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"]
				};
			}
			return null;
		}

		/// <summary>
		/// The WHERE clause compares the column XYZ with the given value and adds no EmpresaID
		/// condition. It returns null rather than an empty list when nothing matches.
		/// </summary>
		public List<AcessoDados.Configuracoes.ConfiguracoesNF55GrupoAutorizacao> SelectListByXYZ(object XYZ)
		{
			if (_userBO == null) { return null; }

			string strSelect = $@"
				SELECT ConfiguracaoNF55GrupoAutorizacaoID, GUID, EmpresaID, Nome, TipoEmpresa, CNPJCPF, CadastroID, DataCadastro
				FROM ConfiguracoesNF55GrupoAutorizacao WITH (NOLOCK) 
				WHERE XYZ = @XYZ";
			_cn.ComandoSQL.CommandText = strSelect;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));
			var retorno = new ErrorComando();

			var dt = _cn.ExecutaSelect(ref retorno);

			if (retorno.Success && dt != null && dt.Rows.Count > 0)
			{
				var lista = new List<AcessoDados.Configuracoes.ConfiguracoesNF55GrupoAutorizacao>();
				foreach (System.Data.DataRow row in dt.Rows)
				{
					var classe = new AcessoDados.Configuracoes.ConfiguracoesNF55GrupoAutorizacao();
					classe.ConfiguracaoNF55GrupoAutorizacaoID = long.Parse(row["ConfiguracaoNF55GrupoAutorizacaoID"].ToString());
					classe.GUID = (Guid)row["GUID"];
					classe.EmpresaID = (int)row["EmpresaID"];
					classe.Nome = row["Nome"].ToString();
					classe.TipoEmpresa = row["TipoEmpresa"].ToString();
					classe.CNPJCPF = row["CNPJCPF"].ToString();
					classe.CadastroID = (int)row["CadastroID"];
					classe.DataCadastro = (DateTime)row["DataCadastro"];
					lista.Add(classe);
				}
				return lista;
			}
			return null;
		}

		/// <summary>
		/// A company other than the user's gives an empty list without querying. A matching company
		/// with no rows gives null, so callers have to handle both results.
		/// </summary>
		public List<AcessoDados.Configuracoes.ConfiguracoesNF55GrupoAutorizacao> SelectByEmpresaID(long EmpresaID)
		{
			if (_userBO == null) { return null; }

			var lista = new List<AcessoDados.Configuracoes.ConfiguracoesNF55GrupoAutorizacao>();
			if (EmpresaID != (long)_userBO.EmpresaID)
			{
				return lista;
			}

			string strSelect = $@"
				SELECT ConfiguracaoNF55GrupoAutorizacaoID, GUID, EmpresaID, Nome, TipoEmpresa, CNPJCPF, CadastroID, DataCadastro
				FROM ConfiguracoesNF55GrupoAutorizacao WITH (NOLOCK)  
				WHERE EmpresaID = @EmpresaID";
			_cn.ComandoSQL.CommandText = strSelect;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
			var retorno = new ErrorComando();

			var dt = _cn.ExecutaSelect(ref retorno);

			if (retorno.Success && dt != null && dt.Rows.Count > 0)
			{
				foreach (System.Data.DataRow row in dt.Rows)
				{
					var classe = new AcessoDados.Configuracoes.ConfiguracoesNF55GrupoAutorizacao();
					classe.ConfiguracaoNF55GrupoAutorizacaoID = long.Parse(row["ConfiguracaoNF55GrupoAutorizacaoID"].ToString());
					classe.GUID = (Guid)row["GUID"];
					classe.EmpresaID = (int)row["EmpresaID"];
					classe.Nome = row["Nome"].ToString();
					classe.TipoEmpresa = row["TipoEmpresa"].ToString();
					classe.CNPJCPF = row["CNPJCPF"].ToString();
					classe.CadastroID = (int)row["CadastroID"];
					classe.DataCadastro = (DateTime)row["DataCadastro"];
					lista.Add(classe);
				}
				return lista;
			}
			return null;
		}

		#endregion

		#region LOG

		private string getLogDelete()
		{
			StringBuilder log = new StringBuilder();
			log.Append(strItem + " excluída.");
			return log.ToString();
		}

		private string getLogInsert()
		{
			StringBuilder log = new StringBuilder();
			log.Append(strItem + " inserida.");
			return log.ToString();
		}

		/// <summary>
		/// Each field that changed adds one line, and a header is added at the start only if at
		/// least one line was written. For example, changing only Nome from "A" to "B" gives the
		/// header line followed by "Nome do … alterado de 'A' para 'B'.". With no changes the
		/// result is an empty string.
		/// </summary>
		private string getLogUpdate(AcessoDados.Configuracoes.ConfiguracoesNF55GrupoAutorizacao OLD, AcessoDados.Configuracoes.ConfiguracoesNF55GrupoAutorizacao NEW)
		{
			StringBuilder log = new StringBuilder();

			if (OLD.Nome != NEW.Nome) { log.Append($"Nome do {strItem.ToLower()} alterado de '{OLD.Nome}' para '{NEW.Nome}'." + "\n"); }
			if (OLD.TipoEmpresa != NEW.TipoEmpresa) { log.Append($"TipoEmpresa do {strItem.ToLower()} alterado de '{OLD.TipoEmpresa}' para '{NEW.TipoEmpresa}'." + "\n"); }
			if (OLD.CNPJCPF != NEW.CNPJCPF) { log.Append($"CNPJCPF do {strItem.ToLower()} alterado de '{OLD.CNPJCPF}' para '{NEW.CNPJCPF}'." + "\n"); }


			// An empty builder means no field differed, so no header is added and the empty string
			// is returned.
			if (log.ToString() != "")
			{
				log.Insert(0, strItem + " alterada:\n");
			}

			return log.ToString();
		}

		#endregion
	}
}

/*
 * Reads and writes rows of the ConfiguracoesNFServico table for the company of the user passed to
 * the constructor, and records an audit log entry after successful writes. Every public method
 * first checks that a user was supplied; without one, writes return a failing ErrorComando with
 * LinhasAfetadas -1 and reads return null or false. Each method sets the SQL text and adds
 * parameters on the one command held by the Connection created in the constructor, then runs it
 * through ExecutaComando or ExecutaSelect. Update and Delete read the current row by GUID before
 * changing it so the log can use its state from before the change, while Insert builds its fixed
 * log text up front. Log writes go through Logs.Insert inside a try whose failure is discarded, so
 * a logging error does not change the result returned to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Configuracoes;

namespace SyriVia.Classes.AcessoBanco.Configuracoes
{
	/// <summary>
	/// Each instance keeps one Connection and one user, so calls on the same instance share that
	/// command object; create a new instance rather than sharing one across threads.
	/// </summary>
	public class ConfiguracoesNFServico
	{
		/// <summary>
		/// Every method writes ComandoSQL.CommandText and appends to ComandoSQL.Parameters on this
		/// object before executing.
		/// </summary>
		private Connection _cn;

		/// <summary>
		/// Supplies EmpresaID, UserID and IP for inserted rows, the company filter of the paged
		/// query and every log entry; when null, every public method returns its failure value
		/// without touching the database.
		/// </summary>
		private UsuarioBO _userBO;
		private long _configuracaoNFServicoID;
		/// <summary>
		/// Written only by Insert: reset to 0 before the statement runs and set to the new identity
		/// when the OUTPUT row comes back, so it stays 0 after a failed insert.
		/// </summary>
		public long _ConfiguracaoNFServicoID
		{
			get { return _configuracaoNFServicoID; }
			set { _configuracaoNFServicoID = value; }
		}

		/// <summary>
		/// Subject text shared by all three log builders, used as the sentence start for insert and
		/// delete logs and lower-cased inside each update line.
		/// </summary>
		private string strItem = "Configurações de Notas Fiscais de Serviço da Prefeitura";

		/// <summary>
		/// The user is optional; an instance built without one can be created but every query or
		/// write on it returns its failure value.
		/// </summary>
		public ConfiguracoesNFServico(UsuarioBO userBO = null)
		{
			_cn = new Connection();
			_userBO = userBO;
		}

		// D

		public ErrorComando Delete(Guid GUID)
		{
			// The user check comes first because the log entry below needs EmpresaID, UserID and
			// IP from it.
			if (_userBO != null)
			{
				// Primeiro pegar o ID no GUID e adicionar as informações de
				// LOG - Precisa antes pegar as informações antes da alteração!

				Classes.AcessoDados.Configuracoes.ConfiguracoesNFServico NEW = null;

				// The row is read before the DELETE runs because its ConfiguracaoNFServicoID is
				// needed for the log entry after the row is gone.
				NEW = SelectByGUID(GUID);

				// Delete log text is fixed and does not describe the removed values.
				string LOG_pedidos = getLogDelete();

				// Após isso realmente faz a alteração no banco!

				string strSQL = string.Format(@"DELETE FROM ConfiguracoesNFServico WHERE @GUID = GUID");

				// The comparison is written as @GUID = GUID, which matches the same rows as GUID =
				// @GUID.
				_cn.ComandoSQL.CommandText = strSQL;
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
				// LinhasAfetadas from this result decides logging: an unknown GUID deletes 0 rows,
				// writes no log and is returned to the caller as is.
				var retornoLog = _cn.ExecutaComando();

				// Insere o log da alteração!
				if (retornoLog.LinhasAfetadas > 0)
				{
					// Any exception while writing the log is swallowed, so the caller still
					// receives the delete result.
					try
					{
						AcessoBanco.Logs logs = new AcessoBanco.Logs(null);
						Classes.AcessoDados.Logs logClasse = new Classes.AcessoDados.Logs();

						logClasse.EmpresaID = _userBO.EmpresaID.Value;
						logClasse.CadastroID = _userBO.UserID.Value;
						// IDTabela comes from the row read before deletion, not from the GUID
						// argument.
						logClasse.IDTabela = NEW.ConfiguracaoNFServicoID;
						logClasse.Tabela = "ConfiguracoesNFServico";
						logClasse.Tela = "Configurações de Nota de Serviço";
						logClasse.Log = LOG_pedidos;
						logClasse.IP = _userBO.IP;

						logs.Insert(logClasse);
					}
					catch
					{ }
				}

				return retornoLog;
			}
			// Returned without any database access when the instance has no user.
			return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
		}

		// I

		public ErrorComando Insert(ref Classes.AcessoDados.Configuracoes.ConfiguracoesNFServico classe)
		{
			// Without a user there is no EmpresaID or CadastroID to insert, so the method returns
			// the failure result below.
			if (_userBO != null)
			{
				// Primeiro pegar as informações que serão inseridas para LOG!

				string LOG = getLogInsert();

				// Após isso realmente faz a alteração no banco!

				var strSQL = Utils.Get_InsertSQL_DBCCCHECKIDENT("ConfiguracoesNFServico", "ConfiguracaoNFServicoID", string.Format(@"
					INSERT INTO ConfiguracoesNFServico 
					(EmpresaID, TipoAmbiente, NumeroInicial, Serie, SeriePrestacao, Situacao, Operacao, Tributacao, DescricaoPadrao, 
					UsarNumeroInicial, CadastroID) 
					OUTPUT INSERTED.ConfiguracaoNFServicoID, INSERTED.GUID 
					VALUES 
					(@EmpresaID, @TipoAmbiente, @NumeroInicial, @Serie, @SeriePrestacao, @Situacao, @Operacao, @Tributacao, @DescricaoPadrao, 
					@UsarNumeroInicial, @CadastroID)
					"));

				// The INSERT text is wrapped by Utils.Get_InsertSQL_DBCCCHECKIDENT with the table
				// and identity column names; its OUTPUT clause returns the new ID and GUID as a
				// result set, which is why it runs through ExecutaSelect instead of
				// ExecutaComando.
				_cn.ComandoSQL.CommandText = strSQL;
				// EmpresaID and CadastroID come from the user, not from classe, so any values the
				// caller set on those properties are not written.
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (Int64)_userBO.EmpresaID.Value));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", classe.TipoAmbiente));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroInicial", classe.NumeroInicial));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Serie", classe.Serie));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@SeriePrestacao", classe.SeriePrestacao));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Situacao", classe.Situacao));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Operacao", classe.Operacao));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tributacao", classe.Tributacao));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@DescricaoPadrao", classe.DescricaoPadrao));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@UsarNumeroInicial", classe.UsarNumeroInicial));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (Int64)_userBO.UserID.Value));

				// Cleared before execution so a failed insert never leaves the ID of an earlier
				// insert on this instance.
				_ConfiguracaoNFServicoID = 0;

				var retornoInsert = new ErrorComando();
				// ExecutaSelect reports success or failure through retornoInsert by reference and
				// returns the OUTPUT rows.
				DataTable dt = _cn.ExecutaSelect(ref retornoInsert);
				if (retornoInsert.Success && dt != null && dt.Rows.Count > 0)
				{
					// The identity is read through ToString and long.Parse, which accepts any
					// integer column type the database returns.
					_ConfiguracaoNFServicoID = long.Parse(dt.Rows[0]["ConfiguracaoNFServicoID"].ToString());
					classe.ConfiguracaoNFServicoID = long.Parse(dt.Rows[0]["ConfiguracaoNFServicoID"].ToString());
					// The GUID is generated by the database, since it is not in the VALUES list,
					// and is copied back into the caller's object through the ref parameter.
					classe.GUID = (Guid)dt.Rows[0]["GUID"];

					// Insere o log da alteração!
					try
					{
						AcessoBanco.Logs logs = new AcessoBanco.Logs(null);
						Classes.AcessoDados.Logs logClasse = new Classes.AcessoDados.Logs();

						logClasse.EmpresaID = _userBO.EmpresaID.Value;
						logClasse.CadastroID = _userBO.UserID.Value;
						logClasse.IDTabela = classe.ConfiguracaoNFServicoID;
						logClasse.Tabela = "ConfiguracoesNFServico";
						logClasse.Tela = "Configurações de Nota de Serviço";
						logClasse.Log = LOG;
						logClasse.IP = _userBO.IP;

						logs.Insert(logClasse);
					}
					catch
					{ }
				}
				// The status from ExecutaSelect is returned as is; a failed log write does not
				// change it.
				return retornoInsert;
			}
			return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
		}

		// U

		public ErrorComando Update(Classes.AcessoDados.Configuracoes.ConfiguracoesNFServico classe)
		{
			// The user check guards the log entry, which needs EmpresaID, UserID and IP.
			if (_userBO != null)
			{
				// Primeiro pegar o ID no GUID e adicionar as informações de
				// LOG - Precisa antes pegar as informações antes da alteração!

				Classes.AcessoDados.Configuracoes.ConfiguracoesNFServico OLD = null;

				// classe.GUID is a nullable Guid, so calling with no GUID set throws
				// InvalidOperationException here before any SQL runs; the stored row is read first
				// so getLogUpdate can compare old and new values.
				OLD = SelectByGUID(classe.GUID.Value);

				// Built before the UPDATE runs, while OLD still holds the stored values.
				string LOG_pedidos = getLogUpdate(OLD, classe);

				// Após isso realmente faz a alteração no banco!

				string strSQL = string.Format(@"
						UPDATE ConfiguracoesNFServico SET 
						TipoAmbiente = @TipoAmbiente, 
						NumeroInicial = @NumeroInicial, 
						Serie = @Serie, 
						SeriePrestacao = @SeriePrestacao, 
						Situacao = @Situacao, 
						Operacao = @Operacao, 
						Tributacao = @Tributacao, 
						DescricaoPadrao = @DescricaoPadrao, 
						UsarNumeroInicial = @UsarNumeroInicial
						WHERE GUID = @GUID");

				// EmpresaID, CadastroID and DataCadastro are not in the SET list, so an update
				// cannot move a row to another company or change who created it.
				_cn.ComandoSQL.CommandText = strSQL;
				// Rows are matched by GUID alone; the user's company is not part of this WHERE.
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", classe.TipoAmbiente));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroInicial", classe.NumeroInicial));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Serie", classe.Serie));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@SeriePrestacao", classe.SeriePrestacao));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Situacao", classe.Situacao));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Operacao", classe.Operacao));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tributacao", classe.Tributacao));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@DescricaoPadrao", classe.DescricaoPadrao));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@UsarNumeroInicial", classe.UsarNumeroInicial));

				// Logging below depends on at least one row being changed; a GUID that matches
				// nothing returns 0 rows and writes no log.
				var retornoLog = _cn.ExecutaComando();

				// Insere o log da alteração!
				if (retornoLog.LinhasAfetadas > 0)
				{
					try
					{
						AcessoBanco.Logs logs = new AcessoBanco.Logs(null);
						Classes.AcessoDados.Logs logClasse = new Classes.AcessoDados.Logs();

						logClasse.EmpresaID = _userBO.EmpresaID.Value;
						logClasse.CadastroID = _userBO.UserID.Value;
						// IDTabela comes from OLD because the caller's object may not have
						// ConfiguracaoNFServicoID filled in.
						logClasse.IDTabela = OLD.ConfiguracaoNFServicoID;
						logClasse.Tabela = "ConfiguracoesNFServico";
						logClasse.Tela = "Configurações de Nota de Serviço";
						logClasse.Log = LOG_pedidos;
						logClasse.IP = _userBO.IP;

						logs.Insert(logClasse);
					}
					catch
					{ }
				}

				return retornoLog;
			}
			return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
		}

		// R

		public List<Classes.AcessoDados.Configuracoes.ConfiguracoesNFServico> SelectDataToDatatable(
			DataTableAjaxPostModelBO datatable)
		{

			/*
				Coluns é onde se encontra os nomes dos campos do banco e como estão sendo vistos no datatable.
				Pesquisas e ordenamentos precisam verificar os campos, não as descrições como as vezes estão sendo apresentadas.
			*/

			if (_userBO == null)
			{
				// Returns null here, while a query that finds nothing returns an empty list, so
				// callers must handle both.
				return null;
			}
			// Filled only when the query succeeds with rows; otherwise returned empty.
			List<Classes.AcessoDados.Configuracoes.ConfiguracoesNFServico> listaRetorno = new List<Classes.AcessoDados.Configuracoes.ConfiguracoesNFServico>();

			var strSQL = new StringBuilder();

			// The Ativo column search is a comma list; only trimmed parts that parse as long are
			// kept. Example: "1, x ,0" becomes "1,0" and then " AND Ativo in (1,0)"; if nothing
			// survives, no Ativo condition is added.
			string filtroAtivo = "";
			var columnsAtivo = datatable.columns.Find(x => x.data == "Ativo");
			if (columnsAtivo != null)
			{
				if (!String.IsNullOrEmpty(columnsAtivo.search.value))
				{
					filtroAtivo = string.Join(",", (columnsAtivo.search.value.GetValue("") ?? "").Split(',').Select(v => v.Trim()).Where(v => long.TryParse(v, out _)));
				}
			}
			filtroAtivo = String.IsNullOrEmpty(filtroAtivo) ? "" : " AND Ativo in (" + filtroAtivo + ")";

			// One FROM and WHERE text is shared by the total count and the page query so both
			// count the same filtered set.
			string criterioSelectPaginado = $@"       FROM ConfiguracoesNFServico WITH (NOLOCK) 
                                WHERE EmpresaID = @EmpresaID 
                                {filtroAtivo}
                                AND (@Descricao IS NULL OR Descricao LIKE '%' + @Descricao + '%' )
                                ";

			// recordsTotal 0 marks the first request, which computes the total with COUNT_BIG into
			// @QuantidadeTotal; later requests embed the caller's number directly, e.g. 57 gives
			// SELECT 57 AS QuantidadeTotal.
			if (datatable.recordsTotal == 0)
			{
				strSQL.AppendLine($"DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
				strSQL.AppendLine($"{criterioSelectPaginado}); ");
			}

			// COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so every returned row carries
			// the count of all filtered rows, not just the page size.
			strSQL.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                ConfiguracaoNFServicoID, GUID, EmpresaID, TipoAmbiente, NumeroInicial, Serie, SeriePrestacao, Situacao, Operacao, Tributacao, DescricaoPadrao, UsarNumeroInicial, CadastroID, DataCadastro 
                ");

			strSQL.AppendLine($"{criterioSelectPaginado}");

			// Only the first order entry is used; secondary sort columns from the grid are
			// ignored.
			if (datatable.order.Count > 0)
			{
				// ordenacao.column is an index into datatable.columns, and coluna.data is the
				// database field name used for sorting.
				var ordenacao = datatable.order[0];
				var coluna = datatable.columns[ordenacao.column];
				string colunaOrdenar = coluna.data;
				// A sort requested on the GUID column is done on ConfiguracaoNFServicoID instead.
				if (coluna.data == "GUID")
				{
					colunaOrdenar = nameof(Classes.AcessoDados.Configuracoes.ConfiguracoesNFServico.ConfiguracaoNFServicoID);
				}
				// The column name is placed into the SQL text, so it must consist only of letters,
				// digits and underscores; anything else, including null, is replaced by ordinal 1,
				// the first column of the select list.
				if (!Regex.IsMatch(colunaOrdenar ?? "", "^[A-Za-z0-9_]+$"))
				{
					colunaOrdenar = "1";
				}
				// Any direction other than "desc" in any letter case becomes ASC.
				string direcao = (ordenacao.dir ?? "").ToUpper() == "DESC" ? "DESC" : "ASC";

				// SQL Server only accepts OFFSET and FETCH after an ORDER BY, so both branches
				// emit one.
				strSQL.AppendLine($"ORDER BY {colunaOrdenar} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
			}
			else
			{
				strSQL.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
			}

			_cn.ComandoSQL.CommandText = strSQL.ToString();
			// @Start and @Length come straight from the grid request and select the page window.
			_cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
			_cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
			_cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
			_cn.ComandoSQL.Parameters.AddWithValue("@Search", ((datatable.search == null) ? "" : (!string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : "")) ?? "");
			// A null search value on the Descricao column is sent as an empty string, so the LIKE
			// pattern becomes '%%'.
			_cn.ComandoSQL.Parameters.AddWithValue("@Descricao", (datatable.columns.Find(x => x.data == "Descricao").search.value == null ? "" : datatable.columns.Find(x => x.data == "Descricao").search.value.Trim()) ?? "");


			var retornoInsert = new ErrorComando();
			// Mapping below unboxes columns to exact types (int, Int64, bool, DateTime), so a
			// column of another type or holding DBNull throws InvalidCastException.
			DataTable dt = _cn.ExecutaSelect(ref retornoInsert);
			if (retornoInsert.Success && dt != null && dt.Rows.Count > 0)
			{
				foreach (DataRow row in dt.Rows)
				{
					var model = new Classes.AcessoDados.Configuracoes.ConfiguracoesNFServico();
					model.ConfiguracaoNFServicoID = long.Parse(row["ConfiguracaoNFServicoID"].ToString());
					model.GUID = (Guid)row["GUID"];
					model.EmpresaID = (int)row["EmpresaID"];
					model.TipoAmbiente = (int)row["TipoAmbiente"];
					model.NumeroInicial = (Int64)row["NumeroInicial"];
					model.Serie = row["Serie"].ToString();
					model.SeriePrestacao = row["SeriePrestacao"].ToString();
					model.Situacao = row["Situacao"].ToString();
					model.Operacao = row["Operacao"].ToString();
					model.Tributacao = row["Tributacao"].ToString();
					model.DescricaoPadrao = row["DescricaoPadrao"].ToString();
					model.UsarNumeroInicial = (bool)row["UsarNumeroInicial"];
					model.CadastroID = (int)row["CadastroID"];
					model.DataCadastro = (DateTime)row["DataCadastro"];

					listaRetorno.Add(model);
				}

				// The totals are written back into the request object; passing the same object on
				// the next page skips the count query through the recordsTotal check above.
				datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>(0);
				datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>(0);
			}
			return listaRetorno;

		}

		/// <summary>
		/// Looks up one row by its identity value; the user is required but its company is not part
		/// of the filter, and null means no row or a failed query.
		/// </summary>
		public Classes.AcessoDados.Configuracoes.ConfiguracoesNFServico SelectByID(Int64 ConfiguracaoNFServicoID)
		{
			if (_userBO == null)
			{
				return null;
			}

			string strSQL = string.Format(@"
				SELECT ConfiguracaoNFServicoID, GUID, EmpresaID, TipoAmbiente, NumeroInicial, Serie, SeriePrestacao, 
				Situacao, Operacao, Tributacao, DescricaoPadrao, UsarNumeroInicial, CadastroID, DataCadastro 
			    FROM ConfiguracoesNFServico WITH (NOLOCK)  
				WHERE ConfiguracaoNFServicoID = @ConfiguracaoNFServicoID");

			// Uses the same column list and mapping as SelectByGUID and SelectByEmpresaID, so a
			// schema change must be made in all three.
			_cn.ComandoSQL.CommandText = strSQL;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ConfiguracaoNFServicoID", ConfiguracaoNFServicoID));

			var retornoInsert = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref retornoInsert);
			if (retornoInsert.Success && dt != null && dt.Rows.Count > 0)
			{
				return new Classes.AcessoDados.Configuracoes.ConfiguracoesNFServico()
				{
					ConfiguracaoNFServicoID = long.Parse(dt.Rows[0]["ConfiguracaoNFServicoID"].ToString()),
					GUID = (Guid)dt.Rows[0]["GUID"],
					EmpresaID = (int)dt.Rows[0]["EmpresaID"],
					TipoAmbiente = (int)dt.Rows[0]["TipoAmbiente"],
					NumeroInicial = (Int64)dt.Rows[0]["NumeroInicial"],
					Serie = dt.Rows[0]["Serie"].ToString(),
					SeriePrestacao = dt.Rows[0]["SeriePrestacao"].ToString(),
					Situacao = dt.Rows[0]["Situacao"].ToString(),
					Operacao = dt.Rows[0]["Operacao"].ToString(),
					Tributacao = dt.Rows[0]["Tributacao"].ToString(),
					DescricaoPadrao = dt.Rows[0]["DescricaoPadrao"].ToString(),
					UsarNumeroInicial = (bool)dt.Rows[0]["UsarNumeroInicial"],
					CadastroID = (int)dt.Rows[0]["CadastroID"],
					DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"]
				};
			}
			return null;

		}

		/// <summary>
		/// Looks up one row by GUID; Update and Delete call it to capture a row's state before they
		/// change it.
		/// </summary>
		public Classes.AcessoDados.Configuracoes.ConfiguracoesNFServico SelectByGUID(Guid GUID)
		{
			if (_userBO == null)
			{
				return null;
			}

			string strSQL = string.Format(@"
				SELECT ConfiguracaoNFServicoID, GUID, EmpresaID, TipoAmbiente, NumeroInicial, Serie, SeriePrestacao, 
				Situacao, Operacao, Tributacao, DescricaoPadrao, UsarNumeroInicial, CadastroID, DataCadastro 
				FROM ConfiguracoesNFServico WITH (NOLOCK) 
				WHERE GUID = @GUID");

			_cn.ComandoSQL.CommandText = strSQL;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

			var retornoInsert = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref retornoInsert);
			// Returns null when the query fails or the GUID matches no row; Delete and Update then
			// read the ID from that null result inside the log try block.
			if (retornoInsert.Success && dt != null && dt.Rows.Count > 0)
			{
				return new Classes.AcessoDados.Configuracoes.ConfiguracoesNFServico()
				{
					ConfiguracaoNFServicoID = long.Parse(dt.Rows[0]["ConfiguracaoNFServicoID"].ToString()),
					GUID = (Guid)dt.Rows[0]["GUID"],
					EmpresaID = (int)dt.Rows[0]["EmpresaID"],
					TipoAmbiente = (int)dt.Rows[0]["TipoAmbiente"],
					NumeroInicial = (Int64)dt.Rows[0]["NumeroInicial"],
					Serie = dt.Rows[0]["Serie"].ToString(),
					SeriePrestacao = dt.Rows[0]["SeriePrestacao"].ToString(),
					Situacao = dt.Rows[0]["Situacao"].ToString(),
					Operacao = dt.Rows[0]["Operacao"].ToString(),
					Tributacao = dt.Rows[0]["Tributacao"].ToString(),
					DescricaoPadrao = dt.Rows[0]["DescricaoPadrao"].ToString(),
					UsarNumeroInicial = (bool)dt.Rows[0]["UsarNumeroInicial"],
					CadastroID = (int)dt.Rows[0]["CadastroID"],
					DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"]
				};
			}
			return null;

		}

		/// <summary>
		/// Ensures the company has a configuration row by inserting one with only EmpresaID and
		/// CadastroID when none exists, then reads it; if several rows share the EmpresaID, only
		/// the first is returned.
		/// </summary>
		public Classes.AcessoDados.Configuracoes.ConfiguracoesNFServico SelectByEmpresaID(Int64 EmpresaID)
		{
			if (_userBO == null)
			{
				return null;
			}

			string strSQL = string.Format(@"
				IF NOT EXISTS (SELECT 1 FROM ConfiguracoesNFServico WITH (NOLOCK) WHERE EmpresaID = @EmpresaID)
				BEGIN
					INSERT INTO ConfiguracoesNFServico (EmpresaID, CadastroID)
					VALUES (@EmpresaID, @CadastroID)
				END

				SELECT ConfiguracaoNFServicoID, GUID, EmpresaID, TipoAmbiente, NumeroInicial, Serie, SeriePrestacao, 
				Situacao, Operacao, Tributacao, DescricaoPadrao, UsarNumeroInicial, CadastroID, DataCadastro 
				FROM ConfiguracoesNFServico WITH (NOLOCK)
				WHERE EmpresaID = @EmpresaID");

			_cn.ComandoSQL.CommandText = strSQL;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
			// CadastroID for the row created automatically is the current user.
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", _userBO.UserID));

			var retornoInsert = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref retornoInsert);
			// The create and the select run as one batch, so the returned row can be the one just
			// created.
			if (retornoInsert.Success && dt != null && dt.Rows.Count > 0)
			{
				return new Classes.AcessoDados.Configuracoes.ConfiguracoesNFServico()
				{
					ConfiguracaoNFServicoID = long.Parse(dt.Rows[0]["ConfiguracaoNFServicoID"].ToString()),
					GUID = (Guid)dt.Rows[0]["GUID"],
					EmpresaID = (int)dt.Rows[0]["EmpresaID"],
					TipoAmbiente = (int)dt.Rows[0]["TipoAmbiente"],
					NumeroInicial = (Int64)dt.Rows[0]["NumeroInicial"],
					Serie = dt.Rows[0]["Serie"].ToString(),
					SeriePrestacao = dt.Rows[0]["SeriePrestacao"].ToString(),
					Situacao = dt.Rows[0]["Situacao"].ToString(),
					Operacao = dt.Rows[0]["Operacao"].ToString(),
					Tributacao = dt.Rows[0]["Tributacao"].ToString(),
					DescricaoPadrao = dt.Rows[0]["DescricaoPadrao"].ToString(),
					UsarNumeroInicial = (bool)dt.Rows[0]["UsarNumeroInicial"],
					CadastroID = (int)dt.Rows[0]["CadastroID"],
					DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"]
				};
			}
			return null;

		}


		/*
		 * Exemplo de um select todos ou por algum campo específico que se resumi em uma List<T>()
		 */
		public List<Classes.AcessoDados.Configuracoes.ConfiguracoesNFServico> SelectListByXYZ(object XYZ)
		{
			// Same user guard as the other readers.
			if (_userBO == null)
			{
				return null;
			}

			string strSQL = string.Format(@"
				SELECT ConfiguracaoNFServicoID, GUID, EmpresaID, TipoAmbiente, NumeroInicial, Serie, SeriePrestacao, 
				Situacao, Operacao, Tributacao, DescricaoPadrao, UsarNumeroInicial, CadastroID, DataCadastro
			    FROM ConfiguracoesNFServico WITH (NOLOCK) 
				WHERE XYZ = @XYZ");

			_cn.ComandoSQL.CommandText = strSQL;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

			var retornoInsert = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref retornoInsert);
			// Unlike SelectDataToDatatable, this returns null instead of an empty list when no row
			// matches.
			if (retornoInsert.Success && dt != null && dt.Rows.Count > 0)
			{
				List<Classes.AcessoDados.Configuracoes.ConfiguracoesNFServico> lista = new List<Classes.AcessoDados.Configuracoes.ConfiguracoesNFServico>();
				foreach (DataRow row in dt.Rows)
				{
					Classes.AcessoDados.Configuracoes.ConfiguracoesNFServico model = new Classes.AcessoDados.Configuracoes.ConfiguracoesNFServico();
					model.ConfiguracaoNFServicoID = long.Parse(row["ConfiguracaoNFServicoID"].ToString());
					model.GUID = (Guid)row["GUID"];
					model.EmpresaID = (int)row["EmpresaID"];
					model.TipoAmbiente = (int)row["TipoAmbiente"];
					model.NumeroInicial = (Int64)row["NumeroInicial"];
					model.Serie = row["Serie"].ToString();
					model.SeriePrestacao = row["SeriePrestacao"].ToString();
					model.Situacao = row["Situacao"].ToString();
					model.Operacao = row["Operacao"].ToString();
					model.Tributacao = row["Tributacao"].ToString();
					model.DescricaoPadrao = row["DescricaoPadrao"].ToString();
					model.UsarNumeroInicial = (bool)row["UsarNumeroInicial"];
					model.CadastroID = (int)row["CadastroID"];
					model.DataCadastro = (DateTime)row["DataCadastro"];

					lista.Add(model);
				}
				return lista;
			}
			return null;
		}

		/// <summary>
		/// Changes only the UsarNumeroInicial flag, matching by ID alone, and writes no log entry.
		/// </summary>
		public bool UpdateUsarNumeroInicialRPS_NFSe(long ConfiguracaoNFServicoID, bool UsarNumeroInicial)
		{
			if (_userBO == null)
			{
				return false;
			}
			try
			{
				string strSQL = string.Format(@"
						UPDATE ConfiguracoesNFServico SET UsarNumeroInicial = @UsarNumeroInicial
						WHERE ConfiguracaoNFServicoID = @ConfiguracaoNFServicoID");

				_cn.ComandoSQL.CommandText = strSQL;
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ConfiguracaoNFServicoID", ConfiguracaoNFServicoID));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@UsarNumeroInicial", UsarNumeroInicial));

				var retornoInsert = _cn.ExecutaComando();
				// True only when at least one row was changed; a missing ID or any exception gives
				// false.
				return retornoInsert.LinhasAfetadas > 0;

			}
			catch (Exception ex)
			{
				return false;
			}

		}
		

		// Logs - A ideia é sempre ter eles no Update e Delete.

		private string getLogDelete()
		{
			// Delete log text is constant and does not list the deleted values.
			StringBuilder txt = new StringBuilder();

			txt.Append(strItem + " excluída.");

			return txt.ToString();
		}

		/// <summary>
		/// Insert log text is constant and does not list the inserted values.
		/// </summary>
		private string getLogInsert()
		{
			StringBuilder txt = new StringBuilder();

			txt.Append(strItem + " inserida.");

			return txt.ToString();
		}

		/// <summary>
		/// Adds one line per field that differs between the two objects, comparing nine fields;
		/// string fields are compared by value with != and numbers and flags by ToString output.
		/// Example: Serie "1" changed to "2" adds "Serie do configurações de notas fiscais de
		/// serviço da prefeitura alterado de '1' para '2'."
		/// </summary>
		private string getLogUpdate(Classes.AcessoDados.Configuracoes.ConfiguracoesNFServico OLD, Classes.AcessoDados.Configuracoes.ConfiguracoesNFServico NEW)
		{
			StringBuilder txt = new StringBuilder();

			if (OLD.TipoAmbiente != NEW.TipoAmbiente)
				txt.Append("TipoAmbiente do " + strItem.ToLower() + " alterado de '" + OLD.TipoAmbiente.ToString() + "' para '" + NEW.TipoAmbiente.ToString() + "'.\n");

			if (OLD.NumeroInicial != NEW.NumeroInicial)
				txt.Append("NumeroInicial do " + strItem.ToLower() + " alterado de '" + OLD.NumeroInicial.ToString() + "' para '" + NEW.NumeroInicial.ToString() + "'.\n");

			if (OLD.Serie != NEW.Serie)
				txt.Append("Serie do " + strItem.ToLower() + " alterado de '" + OLD.Serie + "' para '" + NEW.Serie + "'.\n");

			if (OLD.SeriePrestacao != NEW.SeriePrestacao)
				txt.Append("SeriePrestacao do " + strItem.ToLower() + " alterado de '" + OLD.SeriePrestacao + "' para '" + NEW.SeriePrestacao + "'.\n");

			if (OLD.Situacao != NEW.Situacao)
				txt.Append("Situacao do " + strItem.ToLower() + " alterado de '" + OLD.Situacao + "' para '" + NEW.Situacao + "'.\n");

			if (OLD.Operacao != NEW.Operacao)
				txt.Append("Operacao do " + strItem.ToLower() + " alterado de '" + OLD.Operacao + "' para '" + NEW.Operacao + "'.\n");

			if (OLD.Tributacao != NEW.Tributacao)
				txt.Append("Tributacao do " + strItem.ToLower() + " alterado de '" + OLD.Tributacao + "' para '" + NEW.Tributacao + "'.\n");

			if (OLD.DescricaoPadrao != NEW.DescricaoPadrao)
				txt.Append("DescricaoPadrao do " + strItem.ToLower() + " alterado de '" + OLD.DescricaoPadrao + "' para '" + NEW.DescricaoPadrao + "'.\n");

			if (OLD.UsarNumeroInicial != NEW.UsarNumeroInicial)
				txt.Append("UsarNumeroInicial do " + strItem.ToLower() + " alterado de '" + OLD.UsarNumeroInicial.ToString() + "' para '" + NEW.UsarNumeroInicial.ToString() + "'.\n");

			// The header is inserted at the start only when at least one field changed; with no
			// differences the result is an empty string, and Update still logs it when a row was
			// updated.
			if (txt.ToString() != "")
			{
				txt.Insert(0, strItem + "' alterada:\n");
			}

			return txt.ToString();
		}
		
	}
}

/*
 * Reads and writes rows of the NFModelo62_Totais table, which holds tax and value totals keyed by
 * NotaFiscalID, and writes an audit entry through Logs after each insert, update or delete that
 * succeeds. Every public method first checks the user object given to the constructor: without it,
 * writes return a failed ErrorComando with LinhasAfetadas -1 and reads return null. Each call sets
 * CommandText and adds parameters on the one connection command the instance owns, then runs it
 * through ExecutaComando or ExecutaSelect. Result rows are mapped back into the business object
 * field by field, and the private builders below turn old and new values into readable log text.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Data;
using System.Data.SqlClient;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
using SyriVia.Classes.AcessoDados;
using SyriVia.BusinessObject;
using System.Collections.Generic;
using NFModelo62_totaisBO = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Totais;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{
	/// <summary>
	/// All methods write their SQL and parameters into the same command object of _cn, so two calls
	/// running at once on one instance would overwrite each other's command text; use one instance
	/// per sequence of calls.
	/// </summary>
	public class NFModelo62_Totais
	{
		#region "Variables"
		/// <summary>
		/// Created once in the constructor and reused by every method; each method replaces
		/// CommandText before adding its own parameters.
		/// </summary>
		private Connection _cn;
		/// <summary>
		/// Gate for every action and source of the EmpresaID that scopes list queries and log
		/// entries and of the UserID stamped as CadastroID on inserts and logs; when null, no
		/// database work is done.
		/// </summary>
		private UsuarioBO _userBO;
		/// <summary>
		/// Backing field of _ID, holding the key generated by the last Insert; Insert resets it to
		/// 0 first, so after a failed insert it reads 0 rather than an older key.
		/// </summary>
		private long _iD;
		public long _ID { get { return _iD; } set { _iD = value; } }
		#endregion

		#region "Variables LOG"
		/// <summary>
		/// Entity label placed at the start of every log message; getLogUpdate also uses it
		/// lowercased inside each changed-field line.
		/// </summary>
		private string strItem = "NFModelo62_Totais";
		#endregion

		#region "Construtores"
		/// <summary>
		/// Construtor geral da classe NFModelo62_Totais, UserBO pode ser passado Null.
		/// </summary>
		public NFModelo62_Totais(UsuarioBO userBO = null)
		{
			// The connection is built here, so even an instance created without a user holds one;
			// only the methods check for the user.
			_cn = new Connection();
			_userBO = userBO;
		}
		#endregion

		#region "ACTION DELETE"

		/// <summary>
		/// Deletes the row whose ID matches, and on success records who deleted it; returns the
		/// ErrorComando from the command so callers see the affected row count.
		/// </summary>
		public ErrorComando Delete(long ID)
		{
			if (_userBO != null)
			{
				// The row is read before the DELETE because afterwards it no longer exists, and
				// its ID is needed both for the log message and for IDTabela of the log entry.
				NFModelo62_totaisBO classeOLD = SelectByID(ID);

				// With no matching row the null-conditional yields null, and string concatenation
				// turns it into an empty name, giving "NFModelo62_Totais '' excluído.".
				string strLog = getLogDelete(classeOLD?.ID.ToString());

                // The parameter is only compared for equality with the ID column, so the order of
                // the operands does not change which row is removed.
                string strComandoSQL =
				$@"DELETE FROM NFModelo62_Totais WHERE @ID = ID";

				_cn.ComandoSQL.CommandText = strComandoSQL;

				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", ID));
				// ExecutaComando reports the affected row count; an ID that matches nothing comes
				// back with 0 rows, which skips the log below.
				ErrorComando retorno = _cn.ExecutaComando();

				// Logging happens only when a row was actually removed, so deleting a missing ID
				// leaves no audit entry.
				if (retorno.LinhasAfetadas > 0)
				{
					// Any exception while building or inserting the log entry is swallowed by the
					// empty catch, so a logging failure never changes the result returned to the
					// caller.
					try
					{
						Logs _logBLL = new Logs();

						SyriVia.Classes.AcessoDados.Logs log = new SyriVia.Classes.AcessoDados.Logs();
						log.EmpresaID = _userBO.EmpresaID.Value;
						log.CadastroID = _userBO.UserID.Value;
						log.IDTabela = classeOLD.ID; 
						log.Tabela = "NFModelo62_Totais";
						log.Tela = "NFModelo62_Totais";
						log.Log = strLog;

						_logBLL.Insert(log);
					}
					catch
					{ }
				}

				return retorno;

			}
			else
			{
				// Without a user no command is sent; -1 in LinhasAfetadas separates this case from
				// a delete that ran and matched 0 rows.
				return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
			}
		}

		#endregion

		#region "ACTION INSERT"

		/// <summary>
		/// Inserts one totals row from the given object, writes the generated key back into it and
		/// into _ID, and logs the insert; Success in the returned ErrorComando means the key was
		/// received.
		/// </summary>
		public ErrorComando Insert(NFModelo62_totaisBO classe)
		{ 
			if (_userBO != null)
			{
				// The message is built from classe.ID as the caller passed it, before the database
				// assigns a key, so a new object with ID 0 is logged as "NFModelo62_Totais '0'
				// inserido." while IDTabela below gets the new key.
				string strLog = getLogInsert(classe.ID.ToString());

                // OUTPUT INSERTED.ID makes the INSERT return a one-row result set with the
                // generated key, which is why the command is run through ExecutaSelect instead of
                // ExecutaComando; CadastroID comes from the current user, never from the object.
                string strComandoSQL =
				$@"INSERT INTO NFModelo62_Totais
									(NotaFiscalID, BaseCalculo_ICMS, Valor_ICMS, ICMS_Deson, Total_Prod_Serv, Seguro, Desconto, PIS, COFINS, OUTRO, Total_NF, TotTrib, TOT_Valor_ICMS_FCP_UF_Destino, TOT_Valor_ICMS_UF_Destino, TOT_Valor_ICMS_UF_Remetente, Total_Servico, Base_Calculo_ISSQN, Valor_ISSQN, PIS_ISSQN, COFINS_ISSQN, Data_Prestacao_ISSQN, Deducao_ISSQN, Outro_ISSQN, Descincond_ISSQN, Desccond_ISSQN, Issret_ISSQN, Regtrib_ISSQN, PIS_Retencao, COFINS_Retencao, CSLL_Retencao, Base_IRRF_Retencao, IRRF_Retencao, Valor_FCP, Valor_FCP_Ret, Valor_FUST, Valor_FUNTTEL, CadastroID) 
									OUTPUT INSERTED.ID 
									VALUES 
									(@NotaFiscalID, @BaseCalculo_ICMS, @Valor_ICMS, @ICMS_Deson, @Total_Prod_Serv, @Seguro, @Desconto, @PIS, @COFINS, @OUTRO, @Total_NF, @TotTrib, @TOT_Valor_ICMS_FCP_UF_Destino, @TOT_Valor_ICMS_UF_Destino, @TOT_Valor_ICMS_UF_Remetente, @Total_Servico, @Base_Calculo_ISSQN, @Valor_ISSQN, @PIS_ISSQN, @COFINS_ISSQN, @Data_Prestacao_ISSQN, @Deducao_ISSQN, @Outro_ISSQN, @Descincond_ISSQN, @Desccond_ISSQN, @Issret_ISSQN, @Regtrib_ISSQN, @PIS_Retencao, @COFINS_Retencao, @CSLL_Retencao, @Base_IRRF_Retencao, @IRRF_Retencao, @Valor_FCP, @Valor_FCP_Ret, @Valor_FUST, @Valor_FUNTTEL, @CadastroID)";

				_cn.ComandoSQL.CommandText = strComandoSQL;

				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculo_ICMS", classe.BaseCalculo_ICMS));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_ICMS", classe.Valor_ICMS));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ICMS_Deson", classe.ICMS_Deson));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Total_Prod_Serv", classe.Total_Prod_Serv));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Seguro", classe.Seguro));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Desconto", classe.Desconto));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@PIS", classe.PIS));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@COFINS", classe.COFINS));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@OUTRO", classe.OUTRO));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Total_NF", classe.Total_NF));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@TotTrib", classe.TotTrib));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@TOT_Valor_ICMS_FCP_UF_Destino", classe.TOT_Valor_ICMS_FCP_UF_Destino));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@TOT_Valor_ICMS_UF_Destino", classe.TOT_Valor_ICMS_UF_Destino));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@TOT_Valor_ICMS_UF_Remetente", classe.TOT_Valor_ICMS_UF_Remetente));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Total_Servico", classe.Total_Servico));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Base_Calculo_ISSQN", classe.Base_Calculo_ISSQN));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_ISSQN", classe.Valor_ISSQN));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@PIS_ISSQN", classe.PIS_ISSQN));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@COFINS_ISSQN", classe.COFINS_ISSQN));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Data_Prestacao_ISSQN", classe.Data_Prestacao_ISSQN));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Deducao_ISSQN", classe.Deducao_ISSQN));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Outro_ISSQN", classe.Outro_ISSQN));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descincond_ISSQN", classe.Descincond_ISSQN));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Desccond_ISSQN", classe.Desccond_ISSQN));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Issret_ISSQN", classe.Issret_ISSQN));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Regtrib_ISSQN", classe.Regtrib_ISSQN));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@PIS_Retencao", classe.PIS_Retencao));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@COFINS_Retencao", classe.COFINS_Retencao));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CSLL_Retencao", classe.CSLL_Retencao));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Base_IRRF_Retencao", classe.Base_IRRF_Retencao));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@IRRF_Retencao", classe.IRRF_Retencao));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_FCP", classe.Valor_FCP));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_FCP_Ret", classe.Valor_FCP_Ret));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_FUST", classe.Valor_FUST));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_FUNTTEL", classe.Valor_FUNTTEL));
				// UserID.Value throws InvalidOperationException when the user object has no
				// UserID, so callers must pass a user with that value set before calling Insert.
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", _userBO.UserID.Value));

				// Reset before running so that _ID never keeps a previous insert's key when this
				// one fails or returns no row.
				_iD = 0;

				ErrorComando error = new ErrorComando();
				// ExecutaSelect fills error by reference; when it reports failure the method
				// returns that error unchanged and logs nothing.
				DataTable dt = _cn.ExecutaSelect(ref error);

				if (error.Success)
				{
					if ((dt != null) && (dt.Rows.Count > 0))
					{
						// The value goes through ToString and long.Parse rather than a cast, so
						// the key is read the same way whether the column comes back as int or
						// bigint.
						_iD = long.Parse(dt.Rows[0]["ID"].ToString());

						// Written back so the caller's object carries its new key, e.g. for saving
						// related data right after this call.
						classe.ID = long.Parse(dt.Rows[0]["ID"].ToString());

						try
						{
							Logs _logBLL = new Logs();

							SyriVia.Classes.AcessoDados.Logs log = new SyriVia.Classes.AcessoDados.Logs();
							log.EmpresaID = _userBO.EmpresaID.Value;
							log.CadastroID = _userBO.UserID.Value;
							// Unlike the message text, IDTabela uses the freshly assigned key,
							// tying the log entry to the real row.
							log.IDTabela = classe.ID; 
							log.Tabela = "NFModelo62_Totais";
							log.Tela = "NFModelo62_Totais";
							log.Log = strLog;

							_logBLL.Insert(log);
						}
						catch
						{ }
					}
					else
					{
						// A successful command that returns no row is turned into a failure, so a
						// true Success always means a key was received and stored.
						error.LinhasAfetadas = -1;
						error.Success = false;
						error.Mensagem = "O insert dos totais da NFCom não retornou o ID gerado.";
					}
				}
				return error;
			}
			else
			{
				// Same guard as in Delete: no user, no command, -1 rows.
				return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
			}				
		}

		#endregion

		#region "ACTION UPDATE"

		/// <summary>
		/// Overwrites the row with the same ID using every value of the given object, then logs a
		/// field-by-field diff against the stored row.
		/// </summary>
		public ErrorComando Update(NFModelo62_totaisBO classe)
		{
			if (_userBO != null)
			{
				// The stored row is read before the UPDATE so getLogUpdate can compare old and new
				// values; reading it afterwards would only show the new ones.
				NFModelo62_totaisBO classeOLD = SelectByID(classe.ID);

				// When no stored row exists the log text stays empty and no diff is attempted.
				string strLog = classeOLD != null ? getLogUpdate(classeOLD, classe) : string.Empty;

                // NotaFiscalID and CadastroID are not in the SET list, so Update keeps the row
                // attached to its note and its creator; every listed column is replaced, so a
                // field left at 0 in the object writes 0 to the database.
                string strComandoSQL =
					$@"
						UPDATE NFModelo62_Totais SET 
						BaseCalculo_ICMS = @BaseCalculo_ICMS, 
						Valor_ICMS = @Valor_ICMS, 
						ICMS_Deson = @ICMS_Deson, 
						Total_Prod_Serv = @Total_Prod_Serv, 
						Seguro = @Seguro, 
						Desconto = @Desconto, 
						PIS = @PIS, 
						COFINS = @COFINS, 
						OUTRO = @OUTRO, 
						Total_NF = @Total_NF, 
						TotTrib = @TotTrib, 
						TOT_Valor_ICMS_FCP_UF_Destino = @TOT_Valor_ICMS_FCP_UF_Destino, 
						TOT_Valor_ICMS_UF_Destino = @TOT_Valor_ICMS_UF_Destino, 
						TOT_Valor_ICMS_UF_Remetente = @TOT_Valor_ICMS_UF_Remetente, 
						Total_Servico = @Total_Servico, 
						Base_Calculo_ISSQN = @Base_Calculo_ISSQN, 
						Valor_ISSQN = @Valor_ISSQN, 
						PIS_ISSQN = @PIS_ISSQN, 
						COFINS_ISSQN = @COFINS_ISSQN, 
						Data_Prestacao_ISSQN = @Data_Prestacao_ISSQN, 
						Deducao_ISSQN = @Deducao_ISSQN, 
						Outro_ISSQN = @Outro_ISSQN, 
						Descincond_ISSQN = @Descincond_ISSQN, 
						Desccond_ISSQN = @Desccond_ISSQN, 
						Issret_ISSQN = @Issret_ISSQN, 
						Regtrib_ISSQN = @Regtrib_ISSQN, 
						PIS_Retencao = @PIS_Retencao, 
						COFINS_Retencao = @COFINS_Retencao, 
						CSLL_Retencao = @CSLL_Retencao, 
						Base_IRRF_Retencao = @Base_IRRF_Retencao, 
						IRRF_Retencao = @IRRF_Retencao, 
						Valor_FCP = @Valor_FCP, 
						Valor_FCP_Ret = @Valor_FCP_Ret,
						Valor_FUST = @Valor_FUST,
						Valor_FUNTTEL = @Valor_FUNTTEL
						WHERE ID = @ID";

				_cn.ComandoSQL.CommandText = strComandoSQL;

				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", classe.ID));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculo_ICMS", classe.BaseCalculo_ICMS));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_ICMS", classe.Valor_ICMS));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ICMS_Deson", classe.ICMS_Deson));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Total_Prod_Serv", classe.Total_Prod_Serv));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Seguro", classe.Seguro));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Desconto", classe.Desconto));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@PIS", classe.PIS));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@COFINS", classe.COFINS));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@OUTRO", classe.OUTRO));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Total_NF", classe.Total_NF));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@TotTrib", classe.TotTrib));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@TOT_Valor_ICMS_FCP_UF_Destino", classe.TOT_Valor_ICMS_FCP_UF_Destino));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@TOT_Valor_ICMS_UF_Destino", classe.TOT_Valor_ICMS_UF_Destino));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@TOT_Valor_ICMS_UF_Remetente", classe.TOT_Valor_ICMS_UF_Remetente));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Total_Servico", classe.Total_Servico));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Base_Calculo_ISSQN", classe.Base_Calculo_ISSQN));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_ISSQN", classe.Valor_ISSQN));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@PIS_ISSQN", classe.PIS_ISSQN));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@COFINS_ISSQN", classe.COFINS_ISSQN));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Data_Prestacao_ISSQN", classe.Data_Prestacao_ISSQN));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Deducao_ISSQN", classe.Deducao_ISSQN));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Outro_ISSQN", classe.Outro_ISSQN));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descincond_ISSQN", classe.Descincond_ISSQN));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Desccond_ISSQN", classe.Desccond_ISSQN));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Issret_ISSQN", classe.Issret_ISSQN));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Regtrib_ISSQN", classe.Regtrib_ISSQN));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@PIS_Retencao", classe.PIS_Retencao));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@COFINS_Retencao", classe.COFINS_Retencao));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CSLL_Retencao", classe.CSLL_Retencao));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Base_IRRF_Retencao", classe.Base_IRRF_Retencao));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@IRRF_Retencao", classe.IRRF_Retencao));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_FCP", classe.Valor_FCP));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_FCP_Ret", classe.Valor_FCP_Ret));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_FUST", classe.Valor_FUST));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_FUNTTEL", classe.Valor_FUNTTEL));

				// Affected rows is 1 when the ID exists, even if every value is the same as
				// before.
				ErrorComando retorno = _cn.ExecutaComando();

				// A row matched with no value changed still produces a log entry, and its text is
				// empty because getLogUpdate found no difference.
				if (retorno.LinhasAfetadas > 0)
				{
					try
					{
						Logs _logBLL = new Logs();

						SyriVia.Classes.AcessoDados.Logs log = new SyriVia.Classes.AcessoDados.Logs();
						log.EmpresaID = _userBO.EmpresaID.Value;
						log.CadastroID = _userBO.UserID.Value;
						// IDTabela comes from the row read before the update, which has the same
						// ID as classe.
						log.IDTabela = classeOLD.ID; 
						log.Tabela = "NFModelo62_Totais";
						log.Tela = "NFModelo62_Totais";
						log.Log = strLog;

						_logBLL.Insert(log);
					}
					catch
					{ }
				}
				return retorno;

			}
			else
			{
				// No user means no command and -1 rows, as in the other write actions.
				return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
			}
		}

		#endregion

		#region "ACTION SELECT"

		/// <summary>
		/// Returns the raw DataTable of all totals rows whose EmpresaID equals the user's company,
		/// newest key first; any error reported by ExecutaSelect is discarded and its table
		/// returned as is.
		/// </summary>
		public DataTable SelectDataByEmpresaID()
		{
			if (_userBO == null)
				return null;

            // ORDER BY 1 sorts by the first selected column, ID; WITH (NOLOCK) reads without
            // taking shared locks, so rows being changed by other transactions may show
            // uncommitted values.
            string strComandoSQL = $@"
				SELECT ID, NotaFiscalID, BaseCalculo_ICMS, Valor_ICMS, ICMS_Deson, Total_Prod_Serv, Seguro, Desconto, PIS, COFINS, OUTRO, Total_NF, TotTrib, TOT_Valor_ICMS_FCP_UF_Destino, TOT_Valor_ICMS_UF_Destino, TOT_Valor_ICMS_UF_Remetente, Total_Servico, Base_Calculo_ISSQN, Valor_ISSQN, PIS_ISSQN, COFINS_ISSQN, Data_Prestacao_ISSQN, Deducao_ISSQN, Outro_ISSQN, Descincond_ISSQN, Desccond_ISSQN, Issret_ISSQN, Regtrib_ISSQN, PIS_Retencao, COFINS_Retencao, CSLL_Retencao, Base_IRRF_Retencao, IRRF_Retencao, Valor_FCP, Valor_FCP_Ret, Valor_FUST, Valor_FUNTTEL
				FROM NFModelo62_Totais WITH (NOLOCK) 
				where EmpresaID = @EmpresaID order by 1 desc";

			_cn.ComandoSQL.CommandText = strComandoSQL;

			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID));

			var error = new ErrorComando();
			DataTable dtbRetorno = _cn.ExecutaSelect(ref error);

			return dtbRetorno;
		}

		/// <summary>
		/// Serves one page of a server-side grid request: builds a filtered, sorted, paged query
		/// from the request, maps the page into objects and writes the total and filtered counts
		/// back into the request object.
		/// </summary>
		public List<NFModelo62_totaisBO> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
		{
			if (_userBO == null)
				return null;

			// Returned empty, not null, when the query fails or finds nothing; null is only
			// returned when there is no user.
			List<NFModelo62_totaisBO> listaNFModelo62_Totais = new List<NFModelo62_totaisBO>();

			StringBuilder strComandoSql = new StringBuilder();

			//Filtro de Status Ativo
			string inAtivo = "";
			// The Ativo filter applies only when the grid has a column whose data is "Ativo" and
			// that column carries a search value.
			if (datatable.columns.Find(x => x.data == "Ativo") != null)
            {
				if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                {
					inAtivo = String.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue(""));
				}
			}
			// The value is pasted into the SQL text, so it is kept only when it contains nothing
			// but digits, commas and whitespace: "1,0" becomes " AND Ativo in (1,0)", while "1;x"
			// or an empty value drops the filter entirely.
			inAtivo = string.IsNullOrEmpty(inAtivo) || !Regex.IsMatch(inAtivo, @"^[0-9,\s]+$") ? "" : " AND Ativo in (" + inAtivo + ")";

			// The same FROM/WHERE text feeds both the count and the page query, so both see the
			// same set of rows; an empty @ID gives the pattern '%%', which matches every ID.
			string strWhereConsulta = @"       FROM NFModelo62_Totais WITH (NOLOCK) 
                                WHERE EmpresaID = @EmpresaID 
                                " + inAtivo + @"
                                AND (@ID IS NULL OR ID LIKE '%' + @ID + '%' )
                                ";

			//Calcular a quantidade total
			if (datatable.recordsTotal == 0)
			{
				// Only the first request, recordsTotal 0, pays for a COUNT_BIG into
				// @QuantidadeTotal; later page requests carry the total they got back and skip the
				// count.
				strComandoSql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");

				strComandoSql.AppendLine(strWhereConsulta + "); ");
			}

			// COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so each row of the page
			// carries the full filtered count: with 250 matches, start 200 and length 100, the 50
			// returned rows each hold Resultados 250.
			strComandoSql.AppendLine(
				$@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal, COUNT_BIG(1) OVER() AS Resultados, 
                ID, NotaFiscalID, BaseCalculo_ICMS, Valor_ICMS, ICMS_Deson, Total_Prod_Serv, Seguro, Desconto, PIS, COFINS, OUTRO, Total_NF, TotTrib, TOT_Valor_ICMS_FCP_UF_Destino, TOT_Valor_ICMS_UF_Destino, TOT_Valor_ICMS_UF_Remetente, Total_Servico, Base_Calculo_ISSQN, Valor_ISSQN, PIS_ISSQN, COFINS_ISSQN, Data_Prestacao_ISSQN, Deducao_ISSQN, Outro_ISSQN, Descincond_ISSQN, Desccond_ISSQN, Issret_ISSQN, Regtrib_ISSQN, PIS_Retencao, COFINS_Retencao, CSLL_Retencao, Base_IRRF_Retencao, IRRF_Retencao, Valor_FCP, Valor_FCP_Ret, Valor_FUST, Valor_FUNTTEL
                ");

			strComandoSql.AppendLine(strWhereConsulta);

			// Only the first sort instruction is used; any further ones in the request are
			// ignored.
			if (datatable.order.Count > 0)
			{
				var ordem = datatable.order[0];
				// ordem.column is an index into the columns list, so it must be within range or
				// the lookup throws ArgumentOutOfRangeException.
				var coluna = datatable.columns[ordem.column];

				var dado = coluna.data;

				// A grid column named GUID is sorted by ID instead, since GUID is not in the
				// selected column list.
				if (coluna.data == "GUID")
				{
					dado = "ID";
				}

				// The column name goes into the SQL text, so anything that is not a plain
				// identifier falls back to "1", the first selected column, ID.
				if (!Regex.IsMatch(dado ?? "", @"^[A-Za-z_][A-Za-z0-9_]*$"))
					dado = "1";
				// Any direction other than "ASC" in any letter case, including null, sorts
				// descending: "asc" gives ASC, "desc" or null gives DESC.
				string direcao = ordem.dir?.ToUpper() == "ASC" ? "ASC" : "DESC";

				// OFFSET and FETCH need an ORDER BY, which is why both branches always emit one
				// before paging.
				strComandoSql.AppendLine(
					$@"ORDER BY {dado} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
			}
			else
				strComandoSql.AppendLine(
					$@"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            
			_cn.ComandoSQL.CommandText = strComandoSql.ToString();

			// The company filter is applied on every page, so a request can never page into
			// another company's rows.
			_cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);

			// @Start is a zero-based row offset and @Length the page size: start 20 with length 10
			// returns rows 21 to 30 of the sorted result.
			_cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
			_cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
			_cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search?.value != null && !string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : "");

			// The request must contain a column whose data is "ID"; its search value, trimmed,
			// becomes the LIKE pattern, and a missing value becomes an empty string.
			_cn.ComandoSQL.Parameters.AddWithValue("@ID", datatable.columns.Find(x => x.data == "ID").search.value?.Trim() ?? "");

			ErrorComando error = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref error);

			// On failure or an empty page the list stays empty and the request's counts keep their
			// previous values.
			if (error.Success)
			{
				if ((dt != null) && (dt.Rows.Count > 0))
				{
					foreach (DataRow row in dt.Rows)
					{
						NFModelo62_totaisBO obj = new NFModelo62_totaisBO();
						// The key is parsed from its text so it works for int or bigint columns,
						// unlike the unboxing casts below.
						obj.ID = long.Parse(row["ID"].ToString());
						// A direct unboxing cast requires the column to come back as a non-null
						// bigint; any other type or DBNull throws InvalidCastException.
						obj.NotaFiscalID = (long)row["NotaFiscalID"];
						// Every decimal column is unboxed directly, so a NULL in the database
						// throws here and aborts the whole page.
						obj.BaseCalculo_ICMS = (decimal)row["BaseCalculo_ICMS"];
						obj.Valor_ICMS = (decimal)row["Valor_ICMS"];
						obj.ICMS_Deson = (decimal)row["ICMS_Deson"];
						obj.Total_Prod_Serv = (decimal)row["Total_Prod_Serv"];
						obj.Seguro = (decimal)row["Seguro"];
						obj.Desconto = (decimal)row["Desconto"];
						obj.PIS = (decimal)row["PIS"];
						obj.COFINS = (decimal)row["COFINS"];
						obj.OUTRO = (decimal)row["OUTRO"];
						obj.Total_NF = (decimal)row["Total_NF"];
						obj.TotTrib = (decimal)row["TotTrib"];
						obj.TOT_Valor_ICMS_FCP_UF_Destino = (decimal)row["TOT_Valor_ICMS_FCP_UF_Destino"];
						obj.TOT_Valor_ICMS_UF_Destino = (decimal)row["TOT_Valor_ICMS_UF_Destino"];
						obj.TOT_Valor_ICMS_UF_Remetente = (decimal)row["TOT_Valor_ICMS_UF_Remetente"];
						obj.Total_Servico = (decimal)row["Total_Servico"];
						obj.Base_Calculo_ISSQN = (decimal)row["Base_Calculo_ISSQN"];
						obj.Valor_ISSQN = (decimal)row["Valor_ISSQN"];
						obj.PIS_ISSQN = (decimal)row["PIS_ISSQN"];
						obj.COFINS_ISSQN = (decimal)row["COFINS_ISSQN"];
						// DBNull.ToString() is the empty string, so a NULL date becomes a null
						// DateTime? instead of failing the cast.
						obj.Data_Prestacao_ISSQN = (row["Data_Prestacao_ISSQN"].ToString() != "" ? (DateTime?)row["Data_Prestacao_ISSQN"] : null);
						obj.Deducao_ISSQN = (decimal)row["Deducao_ISSQN"];
						obj.Outro_ISSQN = (decimal)row["Outro_ISSQN"];
						obj.Descincond_ISSQN = (decimal)row["Descincond_ISSQN"];
						obj.Desccond_ISSQN = (decimal)row["Desccond_ISSQN"];
						obj.Issret_ISSQN = (decimal)row["Issret_ISSQN"];
						// ToString turns a NULL into an empty string rather than null.
						obj.Regtrib_ISSQN = row["Regtrib_ISSQN"].ToString();
						obj.PIS_Retencao = (decimal)row["PIS_Retencao"];
						obj.COFINS_Retencao = (decimal)row["COFINS_Retencao"];
						obj.CSLL_Retencao = (decimal)row["CSLL_Retencao"];
						obj.Base_IRRF_Retencao = (decimal)row["Base_IRRF_Retencao"];
						obj.IRRF_Retencao = (decimal)row["IRRF_Retencao"];
						obj.Valor_FCP = (decimal)row["Valor_FCP"];
						obj.Valor_FCP_Ret = (decimal)row["Valor_FCP_Ret"];
						obj.Valor_FUST = (decimal)row["Valor_FUST"];
						obj.Valor_FUNTTEL = (decimal)row["Valor_FUNTTEL"];

						listaNFModelo62_Totais.Add(obj);
					}

					//Recuperar os totais e atualizar o datatable
					datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue(0L);
					datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue(0L);
				}
			}
			return listaNFModelo62_Totais;
		}

		/// <summary>
		/// Returns the row whose ID matches, or null when there is no user, the query fails or
		/// nothing matches; the lookup is not limited to the user's company.
		/// </summary>
		public NFModelo62_totaisBO SelectByID(long ID)
		{
			if (_userBO == null)
				return null;

            string strComandoSQL = $@"
				SELECT ID, NotaFiscalID, BaseCalculo_ICMS, Valor_ICMS, ICMS_Deson, Total_Prod_Serv, Seguro, Desconto, PIS, COFINS, OUTRO, Total_NF, TotTrib, TOT_Valor_ICMS_FCP_UF_Destino, TOT_Valor_ICMS_UF_Destino, TOT_Valor_ICMS_UF_Remetente, Total_Servico, Base_Calculo_ISSQN, Valor_ISSQN, PIS_ISSQN, COFINS_ISSQN, Data_Prestacao_ISSQN, Deducao_ISSQN, Outro_ISSQN, Descincond_ISSQN, Desccond_ISSQN, Issret_ISSQN, Regtrib_ISSQN, PIS_Retencao, COFINS_Retencao, CSLL_Retencao, Base_IRRF_Retencao, IRRF_Retencao, Valor_FCP, Valor_FCP_Ret, Valor_FUST, Valor_FUNTTEL
				FROM NFModelo62_Totais WITH (NOLOCK)  WHERE ID = @ID";

			_cn.ComandoSQL.CommandText = strComandoSQL;

			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", ID));

			var error = new ErrorComando();
			DataTable dtbRetorno = _cn.ExecutaSelect(ref error);

			if (error.Success)
			{
				if ((dtbRetorno != null) && (dtbRetorno.Rows.Count > 0))
				{
					// Only the first row is mapped; the same NULL rules as in the paging method
					// apply to each column.
					NFModelo62_totaisBO NFModelo62_TotaisBO = new NFModelo62_totaisBO()
					{
						ID = long.Parse(dtbRetorno.Rows[0]["ID"].ToString())
						,NotaFiscalID = (long)dtbRetorno.Rows[0]["NotaFiscalID"]
						,BaseCalculo_ICMS = (decimal)dtbRetorno.Rows[0]["BaseCalculo_ICMS"]
						,Valor_ICMS = (decimal)dtbRetorno.Rows[0]["Valor_ICMS"]
						,ICMS_Deson = (decimal)dtbRetorno.Rows[0]["ICMS_Deson"]
						,Total_Prod_Serv = (decimal)dtbRetorno.Rows[0]["Total_Prod_Serv"]
						,Seguro = (decimal)dtbRetorno.Rows[0]["Seguro"]
						,Desconto = (decimal)dtbRetorno.Rows[0]["Desconto"]
						,PIS = (decimal)dtbRetorno.Rows[0]["PIS"]
						,COFINS = (decimal)dtbRetorno.Rows[0]["COFINS"]
						,OUTRO = (decimal)dtbRetorno.Rows[0]["OUTRO"]
						,Total_NF = (decimal)dtbRetorno.Rows[0]["Total_NF"]
						,TotTrib = (decimal)dtbRetorno.Rows[0]["TotTrib"]
						,TOT_Valor_ICMS_FCP_UF_Destino = (decimal)dtbRetorno.Rows[0]["TOT_Valor_ICMS_FCP_UF_Destino"]
						,TOT_Valor_ICMS_UF_Destino = (decimal)dtbRetorno.Rows[0]["TOT_Valor_ICMS_UF_Destino"]
						,TOT_Valor_ICMS_UF_Remetente = (decimal)dtbRetorno.Rows[0]["TOT_Valor_ICMS_UF_Remetente"]
						,Total_Servico = (decimal)dtbRetorno.Rows[0]["Total_Servico"]
						,Base_Calculo_ISSQN = (decimal)dtbRetorno.Rows[0]["Base_Calculo_ISSQN"]
						,Valor_ISSQN = (decimal)dtbRetorno.Rows[0]["Valor_ISSQN"]
						,PIS_ISSQN = (decimal)dtbRetorno.Rows[0]["PIS_ISSQN"]
						,COFINS_ISSQN = (decimal)dtbRetorno.Rows[0]["COFINS_ISSQN"]
						,Data_Prestacao_ISSQN = (dtbRetorno.Rows[0]["Data_Prestacao_ISSQN"].ToString() != "" ? (DateTime?)dtbRetorno.Rows[0]["Data_Prestacao_ISSQN"] : null)
						,Deducao_ISSQN = (decimal)dtbRetorno.Rows[0]["Deducao_ISSQN"]
						,Outro_ISSQN = (decimal)dtbRetorno.Rows[0]["Outro_ISSQN"]
						,Descincond_ISSQN = (decimal)dtbRetorno.Rows[0]["Descincond_ISSQN"]
						,Desccond_ISSQN = (decimal)dtbRetorno.Rows[0]["Desccond_ISSQN"]
						,Issret_ISSQN = (decimal)dtbRetorno.Rows[0]["Issret_ISSQN"]
						,Regtrib_ISSQN = dtbRetorno.Rows[0]["Regtrib_ISSQN"].ToString()
						,PIS_Retencao = (decimal)dtbRetorno.Rows[0]["PIS_Retencao"]
						,COFINS_Retencao = (decimal)dtbRetorno.Rows[0]["COFINS_Retencao"]
						,CSLL_Retencao = (decimal)dtbRetorno.Rows[0]["CSLL_Retencao"]
						,Base_IRRF_Retencao = (decimal)dtbRetorno.Rows[0]["Base_IRRF_Retencao"]
						,IRRF_Retencao = (decimal)dtbRetorno.Rows[0]["IRRF_Retencao"]
						,Valor_FCP = (decimal)dtbRetorno.Rows[0]["Valor_FCP"]
						,Valor_FCP_Ret = (decimal)dtbRetorno.Rows[0]["Valor_FCP_Ret"]
						,Valor_FUST = (decimal)dtbRetorno.Rows[0]["Valor_FUST"]
						,Valor_FUNTTEL = (decimal)dtbRetorno.Rows[0]["Valor_FUNTTEL"]		
					};

					return NFModelo62_TotaisBO;
				}
			}
			return null;
		}

		/// <summary>
		/// Looks up a row by its GUID column and maps it like SelectByID; the GUID value itself is
		/// not copied into the returned object.
		/// </summary>
		public NFModelo62_totaisBO SelectByGUID(Guid GUID)
		{
			if (_userBO == null)
				return null;

            string strComandoSQL =
				$@"
				SELECT ID, NotaFiscalID, BaseCalculo_ICMS, Valor_ICMS, ICMS_Deson, Total_Prod_Serv, Seguro, Desconto, PIS, COFINS, OUTRO, Total_NF, TotTrib, TOT_Valor_ICMS_FCP_UF_Destino, TOT_Valor_ICMS_UF_Destino, TOT_Valor_ICMS_UF_Remetente, Total_Servico, Base_Calculo_ISSQN, Valor_ISSQN, PIS_ISSQN, COFINS_ISSQN, Data_Prestacao_ISSQN, Deducao_ISSQN, Outro_ISSQN, Descincond_ISSQN, Desccond_ISSQN, Issret_ISSQN, Regtrib_ISSQN, PIS_Retencao, COFINS_Retencao, CSLL_Retencao, Base_IRRF_Retencao, IRRF_Retencao, Valor_FCP, Valor_FCP_Ret, Valor_FUST, Valor_FUNTTEL
				FROM NFModelo62_Totais WITH (NOLOCK) 
				WHERE GUID = @GUID";

			_cn.ComandoSQL.CommandText = strComandoSQL;

			// Any Guid is passed as a typed parameter; a value that matches no row leads to null.
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

			var error = new ErrorComando();
			DataTable dtbRetorno = _cn.ExecutaSelect(ref error);

			if (error.Success)
			{
				if ((dtbRetorno != null) && (dtbRetorno.Rows.Count > 0))
				{
					NFModelo62_totaisBO NFModelo62_TotaisBO = new NFModelo62_totaisBO() 
					{
						ID = long.Parse(dtbRetorno.Rows[0]["ID"].ToString())
						,NotaFiscalID = (long)dtbRetorno.Rows[0]["NotaFiscalID"]
						,BaseCalculo_ICMS = (decimal)dtbRetorno.Rows[0]["BaseCalculo_ICMS"]
						,Valor_ICMS = (decimal)dtbRetorno.Rows[0]["Valor_ICMS"]
						,ICMS_Deson = (decimal)dtbRetorno.Rows[0]["ICMS_Deson"]
						,Total_Prod_Serv = (decimal)dtbRetorno.Rows[0]["Total_Prod_Serv"]
						,Seguro = (decimal)dtbRetorno.Rows[0]["Seguro"]
						,Desconto = (decimal)dtbRetorno.Rows[0]["Desconto"]
						,PIS = (decimal)dtbRetorno.Rows[0]["PIS"]
						,COFINS = (decimal)dtbRetorno.Rows[0]["COFINS"]
						,OUTRO = (decimal)dtbRetorno.Rows[0]["OUTRO"]
						,Total_NF = (decimal)dtbRetorno.Rows[0]["Total_NF"]
						,TotTrib = (decimal)dtbRetorno.Rows[0]["TotTrib"]
						,TOT_Valor_ICMS_FCP_UF_Destino = (decimal)dtbRetorno.Rows[0]["TOT_Valor_ICMS_FCP_UF_Destino"]
						,TOT_Valor_ICMS_UF_Destino = (decimal)dtbRetorno.Rows[0]["TOT_Valor_ICMS_UF_Destino"]
						,TOT_Valor_ICMS_UF_Remetente = (decimal)dtbRetorno.Rows[0]["TOT_Valor_ICMS_UF_Remetente"]
						,Total_Servico = (decimal)dtbRetorno.Rows[0]["Total_Servico"]
						,Base_Calculo_ISSQN = (decimal)dtbRetorno.Rows[0]["Base_Calculo_ISSQN"]
						,Valor_ISSQN = (decimal)dtbRetorno.Rows[0]["Valor_ISSQN"]
						,PIS_ISSQN = (decimal)dtbRetorno.Rows[0]["PIS_ISSQN"]
						,COFINS_ISSQN = (decimal)dtbRetorno.Rows[0]["COFINS_ISSQN"]
						,Data_Prestacao_ISSQN = (dtbRetorno.Rows[0]["Data_Prestacao_ISSQN"].ToString() != "" ? (DateTime?)dtbRetorno.Rows[0]["Data_Prestacao_ISSQN"] : null)
						,Deducao_ISSQN = (decimal)dtbRetorno.Rows[0]["Deducao_ISSQN"]
						,Outro_ISSQN = (decimal)dtbRetorno.Rows[0]["Outro_ISSQN"]
						,Descincond_ISSQN = (decimal)dtbRetorno.Rows[0]["Descincond_ISSQN"]
						,Desccond_ISSQN = (decimal)dtbRetorno.Rows[0]["Desccond_ISSQN"]
						,Issret_ISSQN = (decimal)dtbRetorno.Rows[0]["Issret_ISSQN"]
						,Regtrib_ISSQN = dtbRetorno.Rows[0]["Regtrib_ISSQN"].ToString()
						,PIS_Retencao = (decimal)dtbRetorno.Rows[0]["PIS_Retencao"]
						,COFINS_Retencao = (decimal)dtbRetorno.Rows[0]["COFINS_Retencao"]
						,CSLL_Retencao = (decimal)dtbRetorno.Rows[0]["CSLL_Retencao"]
						,Base_IRRF_Retencao = (decimal)dtbRetorno.Rows[0]["Base_IRRF_Retencao"]
						,IRRF_Retencao = (decimal)dtbRetorno.Rows[0]["IRRF_Retencao"]
						,Valor_FCP = (decimal)dtbRetorno.Rows[0]["Valor_FCP"]
						,Valor_FCP_Ret = (decimal)dtbRetorno.Rows[0]["Valor_FCP_Ret"]
						,Valor_FUST = (decimal)dtbRetorno.Rows[0]["Valor_FUST"]
						,Valor_FUNTTEL = (decimal)dtbRetorno.Rows[0]["Valor_FUNTTEL"]		
					};

					return NFModelo62_TotaisBO;
				}
			}

			return null;
		}

		/// <summary>
		/// Returns the totals row of one fiscal note, or null; with several matching rows the first
		/// row returned is used, and without an ORDER BY which one comes first is not fixed.
		/// </summary>
		public NFModelo62_totaisBO SelectByNotaFiscalID(long NotaFiscalID)
		{
			if (_userBO == null)
				return null;
            string strComandoSQL =
				$@"
				SELECT ID, NotaFiscalID, BaseCalculo_ICMS, Valor_ICMS, ICMS_Deson, Total_Prod_Serv, Seguro, Desconto, PIS, COFINS, OUTRO, Total_NF, TotTrib, TOT_Valor_ICMS_FCP_UF_Destino, TOT_Valor_ICMS_UF_Destino, TOT_Valor_ICMS_UF_Remetente, Total_Servico, Base_Calculo_ISSQN, Valor_ISSQN, PIS_ISSQN, COFINS_ISSQN, Data_Prestacao_ISSQN, Deducao_ISSQN, Outro_ISSQN, Descincond_ISSQN, Desccond_ISSQN, Issret_ISSQN, Regtrib_ISSQN, PIS_Retencao, COFINS_Retencao, CSLL_Retencao, Base_IRRF_Retencao, IRRF_Retencao, Valor_FCP, Valor_FCP_Ret, Valor_FUST, Valor_FUNTTEL
				FROM NFModelo62_Totais WITH (NOLOCK)  WHERE NotaFiscalID = @NotaFiscalID";

			_cn.ComandoSQL.CommandText = strComandoSQL;

			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));

			var error = new ErrorComando();
			DataTable dtbRetorno = _cn.ExecutaSelect(ref error);

			if (error.Success)
			{
				if ((dtbRetorno != null) && (dtbRetorno.Rows.Count > 0))
				{
					NFModelo62_totaisBO NFModelo62_TotaisBO = new NFModelo62_totaisBO()
					{
						ID = long.Parse(dtbRetorno.Rows[0]["ID"].ToString())
						,NotaFiscalID = (long)dtbRetorno.Rows[0]["NotaFiscalID"]
						,BaseCalculo_ICMS = (decimal)dtbRetorno.Rows[0]["BaseCalculo_ICMS"]
						,Valor_ICMS = (decimal)dtbRetorno.Rows[0]["Valor_ICMS"]
						,ICMS_Deson = (decimal)dtbRetorno.Rows[0]["ICMS_Deson"]
						,Total_Prod_Serv = (decimal)dtbRetorno.Rows[0]["Total_Prod_Serv"]
						,Seguro = (decimal)dtbRetorno.Rows[0]["Seguro"]
						,Desconto = (decimal)dtbRetorno.Rows[0]["Desconto"]
						,PIS = (decimal)dtbRetorno.Rows[0]["PIS"]
						,COFINS = (decimal)dtbRetorno.Rows[0]["COFINS"]
						,OUTRO = (decimal)dtbRetorno.Rows[0]["OUTRO"]
						,Total_NF = (decimal)dtbRetorno.Rows[0]["Total_NF"]
						,TotTrib = (decimal)dtbRetorno.Rows[0]["TotTrib"]
						,TOT_Valor_ICMS_FCP_UF_Destino = (decimal)dtbRetorno.Rows[0]["TOT_Valor_ICMS_FCP_UF_Destino"]
						,TOT_Valor_ICMS_UF_Destino = (decimal)dtbRetorno.Rows[0]["TOT_Valor_ICMS_UF_Destino"]
						,TOT_Valor_ICMS_UF_Remetente = (decimal)dtbRetorno.Rows[0]["TOT_Valor_ICMS_UF_Remetente"]
						,Total_Servico = (decimal)dtbRetorno.Rows[0]["Total_Servico"]
						,Base_Calculo_ISSQN = (decimal)dtbRetorno.Rows[0]["Base_Calculo_ISSQN"]
						,Valor_ISSQN = (decimal)dtbRetorno.Rows[0]["Valor_ISSQN"]
						,PIS_ISSQN = (decimal)dtbRetorno.Rows[0]["PIS_ISSQN"]
						,COFINS_ISSQN = (decimal)dtbRetorno.Rows[0]["COFINS_ISSQN"]
						,Data_Prestacao_ISSQN = (dtbRetorno.Rows[0]["Data_Prestacao_ISSQN"].ToString() != "" ? (DateTime?)dtbRetorno.Rows[0]["Data_Prestacao_ISSQN"] : null)
						,Deducao_ISSQN = (decimal)dtbRetorno.Rows[0]["Deducao_ISSQN"]
						,Outro_ISSQN = (decimal)dtbRetorno.Rows[0]["Outro_ISSQN"]
						,Descincond_ISSQN = (decimal)dtbRetorno.Rows[0]["Descincond_ISSQN"]
						,Desccond_ISSQN = (decimal)dtbRetorno.Rows[0]["Desccond_ISSQN"]
						,Issret_ISSQN = (decimal)dtbRetorno.Rows[0]["Issret_ISSQN"]
						,Regtrib_ISSQN = dtbRetorno.Rows[0]["Regtrib_ISSQN"].ToString()
						,PIS_Retencao = (decimal)dtbRetorno.Rows[0]["PIS_Retencao"]
						,COFINS_Retencao = (decimal)dtbRetorno.Rows[0]["COFINS_Retencao"]
						,CSLL_Retencao = (decimal)dtbRetorno.Rows[0]["CSLL_Retencao"]
						,Base_IRRF_Retencao = (decimal)dtbRetorno.Rows[0]["Base_IRRF_Retencao"]
						,IRRF_Retencao = (decimal)dtbRetorno.Rows[0]["IRRF_Retencao"]
						,Valor_FCP = (decimal)dtbRetorno.Rows[0]["Valor_FCP"]
						,Valor_FCP_Ret = (decimal)dtbRetorno.Rows[0]["Valor_FCP_Ret"]
						,Valor_FUST = (decimal)dtbRetorno.Rows[0]["Valor_FUST"]
						,Valor_FUNTTEL = (decimal)dtbRetorno.Rows[0]["Valor_FUNTTEL"]		
					};

					return NFModelo62_TotaisBO;
				}
			}
			return null;
		}

		/// <summary>
		/// Filters on the column named XYZ with whatever value is passed; returns a list of all
		/// matching rows, or null when there is no user, the query fails or nothing matches.
		/// </summary>
		public List<NFModelo62_totaisBO> SelectListByXYZ(object XYZ)
		{
			if (_userBO == null)
				return null;

            string strComandoSQL =
				$@"
				SELECT ID, NotaFiscalID, BaseCalculo_ICMS, Valor_ICMS, ICMS_Deson, Total_Prod_Serv, Seguro, Desconto, PIS, COFINS, OUTRO, Total_NF, TotTrib, TOT_Valor_ICMS_FCP_UF_Destino, TOT_Valor_ICMS_UF_Destino, TOT_Valor_ICMS_UF_Remetente, Total_Servico, Base_Calculo_ISSQN, Valor_ISSQN, PIS_ISSQN, COFINS_ISSQN, Data_Prestacao_ISSQN, Deducao_ISSQN, Outro_ISSQN, Descincond_ISSQN, Desccond_ISSQN, Issret_ISSQN, Regtrib_ISSQN, PIS_Retencao, COFINS_Retencao, CSLL_Retencao, Base_IRRF_Retencao, IRRF_Retencao, Valor_FCP, Valor_FCP_Ret, Valor_FUST, Valor_FUNTTEL
				FROM NFModelo62_Totais WITH (NOLOCK) 
				WHERE XYZ = @XYZ";

			_cn.ComandoSQL.CommandText = strComandoSQL;

			// The SqlParameter type is inferred from the runtime type of XYZ, so the value passed
			// must convert to the column's type.
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

			var error = new ErrorComando();
			DataTable dtbRetorno = _cn.ExecutaSelect(ref error);

			if (error.Success)
			{
				if ((dtbRetorno != null) && (dtbRetorno.Rows.Count > 0))
				{
					// The list is created only once rows exist, which is why an empty result comes
					// back as null rather than an empty list.
					List<NFModelo62_totaisBO> lista = new List<NFModelo62_totaisBO>();

					foreach (DataRow row in dtbRetorno.Rows)
					{
						NFModelo62_totaisBO NFModelo62_TotaisBO = new NFModelo62_totaisBO();
						NFModelo62_TotaisBO.ID = long.Parse(row["ID"].ToString());
						NFModelo62_TotaisBO.NotaFiscalID = (long)row["NotaFiscalID"];
						NFModelo62_TotaisBO.BaseCalculo_ICMS = (decimal)row["BaseCalculo_ICMS"];
						NFModelo62_TotaisBO.Valor_ICMS = (decimal)row["Valor_ICMS"];
						NFModelo62_TotaisBO.ICMS_Deson = (decimal)row["ICMS_Deson"];
						NFModelo62_TotaisBO.Total_Prod_Serv = (decimal)row["Total_Prod_Serv"];
						NFModelo62_TotaisBO.Seguro = (decimal)row["Seguro"];
						NFModelo62_TotaisBO.Desconto = (decimal)row["Desconto"];
						NFModelo62_TotaisBO.PIS = (decimal)row["PIS"];
						NFModelo62_TotaisBO.COFINS = (decimal)row["COFINS"];
						NFModelo62_TotaisBO.OUTRO = (decimal)row["OUTRO"];
						NFModelo62_TotaisBO.Total_NF = (decimal)row["Total_NF"];
						NFModelo62_TotaisBO.TotTrib = (decimal)row["TotTrib"];
						NFModelo62_TotaisBO.TOT_Valor_ICMS_FCP_UF_Destino = (decimal)row["TOT_Valor_ICMS_FCP_UF_Destino"];
						NFModelo62_TotaisBO.TOT_Valor_ICMS_UF_Destino = (decimal)row["TOT_Valor_ICMS_UF_Destino"];
						NFModelo62_TotaisBO.TOT_Valor_ICMS_UF_Remetente = (decimal)row["TOT_Valor_ICMS_UF_Remetente"];
						NFModelo62_TotaisBO.Total_Servico = (decimal)row["Total_Servico"];
						NFModelo62_TotaisBO.Base_Calculo_ISSQN = (decimal)row["Base_Calculo_ISSQN"];
						NFModelo62_TotaisBO.Valor_ISSQN = (decimal)row["Valor_ISSQN"];
						NFModelo62_TotaisBO.PIS_ISSQN = (decimal)row["PIS_ISSQN"];
						NFModelo62_TotaisBO.COFINS_ISSQN = (decimal)row["COFINS_ISSQN"];
						NFModelo62_TotaisBO.Data_Prestacao_ISSQN = (row["Data_Prestacao_ISSQN"].ToString() != "" ? (DateTime?)row["Data_Prestacao_ISSQN"] : null);
						NFModelo62_TotaisBO.Deducao_ISSQN = (decimal)row["Deducao_ISSQN"];
						NFModelo62_TotaisBO.Outro_ISSQN = (decimal)row["Outro_ISSQN"];
						NFModelo62_TotaisBO.Descincond_ISSQN = (decimal)row["Descincond_ISSQN"];
						NFModelo62_TotaisBO.Desccond_ISSQN = (decimal)row["Desccond_ISSQN"];
						NFModelo62_TotaisBO.Issret_ISSQN = (decimal)row["Issret_ISSQN"];
						NFModelo62_TotaisBO.Regtrib_ISSQN = row["Regtrib_ISSQN"].ToString();
						NFModelo62_TotaisBO.PIS_Retencao = (decimal)row["PIS_Retencao"];
						NFModelo62_TotaisBO.COFINS_Retencao = (decimal)row["COFINS_Retencao"];
						NFModelo62_TotaisBO.CSLL_Retencao = (decimal)row["CSLL_Retencao"];
						NFModelo62_TotaisBO.Base_IRRF_Retencao = (decimal)row["Base_IRRF_Retencao"];
						NFModelo62_TotaisBO.IRRF_Retencao = (decimal)row["IRRF_Retencao"];
						NFModelo62_TotaisBO.Valor_FCP = (decimal)row["Valor_FCP"];
						NFModelo62_TotaisBO.Valor_FCP_Ret = (decimal)row["Valor_FCP_Ret"];
						NFModelo62_TotaisBO.Valor_FUST = (decimal)row["Valor_FUST"];
						NFModelo62_TotaisBO.Valor_FUNTTEL = (decimal)row["Valor_FUNTTEL"];

						lista.Add(NFModelo62_TotaisBO);
					}

					return lista;
				}
			}
			return null;
		}
		#endregion

		#region "FUNÇÕES"

		/// <summary>
		/// Builds the delete message from the entity label and the given text, e.g.
		/// "NFModelo62_Totais '42' excluído." for "42".
		/// </summary>
		private string getLogDelete(string Nome)
		{
			StringBuilder strLog = new StringBuilder();

			strLog.Append(strItem + " '" + Nome + "' excluído.");

			return strLog.ToString();
		}

		/// <summary>
		/// Same pattern as getLogDelete with "inserido.", e.g. "NFModelo62_Totais '0' inserido."
		/// for a new object.
		/// </summary>
		private string getLogInsert(string Nome)
		{
			StringBuilder strLog = new StringBuilder();

			strLog.Append(strItem + " '" + Nome + "' inserido.");

			return strLog.ToString();
		}

		/// <summary>
		/// Compares both objects field by field and writes one line per changed field; ID and
		/// CadastroID are not compared, and an empty string means nothing changed.
		/// </summary>
		private string getLogUpdate(NFModelo62_totaisBO OLD, NFModelo62_totaisBO NEW)
		{
			StringBuilder strLog = new StringBuilder();
			// Each line has the form "Field do nfmodelo62_totais alterado de 'old' para 'new'."
			// followed by a newline; decimals are formatted with the current culture.
			if (OLD.NotaFiscalID != NEW.NotaFiscalID) strLog.Append("NotaFiscalID do " + strItem.ToLower() + " alterado de '" + OLD.NotaFiscalID.ToString() + "' para '" + NEW.NotaFiscalID.ToString() + "'.\n");
			if (OLD.BaseCalculo_ICMS != NEW.BaseCalculo_ICMS) strLog.Append("BaseCalculo_ICMS do " + strItem.ToLower() + " alterado de '" + OLD.BaseCalculo_ICMS.ToString() + "' para '" + NEW.BaseCalculo_ICMS.ToString() + "'.\n");
			if (OLD.Valor_ICMS != NEW.Valor_ICMS) strLog.Append("Valor_ICMS do " + strItem.ToLower() + " alterado de '" + OLD.Valor_ICMS.ToString() + "' para '" + NEW.Valor_ICMS.ToString() + "'.\n");
			if (OLD.ICMS_Deson != NEW.ICMS_Deson) strLog.Append("ICMS_Deson do " + strItem.ToLower() + " alterado de '" + OLD.ICMS_Deson.ToString() + "' para '" + NEW.ICMS_Deson.ToString() + "'.\n");
			if (OLD.Total_Prod_Serv != NEW.Total_Prod_Serv) strLog.Append("Total_Prod_Serv do " + strItem.ToLower() + " alterado de '" + OLD.Total_Prod_Serv.ToString() + "' para '" + NEW.Total_Prod_Serv.ToString() + "'.\n");
			if (OLD.Seguro != NEW.Seguro) strLog.Append("Seguro do " + strItem.ToLower() + " alterado de '" + OLD.Seguro.ToString() + "' para '" + NEW.Seguro.ToString() + "'.\n");
			if (OLD.Desconto != NEW.Desconto) strLog.Append("Desconto do " + strItem.ToLower() + " alterado de '" + OLD.Desconto.ToString() + "' para '" + NEW.Desconto.ToString() + "'.\n");
			if (OLD.PIS != NEW.PIS) strLog.Append("PIS do " + strItem.ToLower() + " alterado de '" + OLD.PIS.ToString() + "' para '" + NEW.PIS.ToString() + "'.\n");
			if (OLD.COFINS != NEW.COFINS) strLog.Append("COFINS do " + strItem.ToLower() + " alterado de '" + OLD.COFINS.ToString() + "' para '" + NEW.COFINS.ToString() + "'.\n");
			if (OLD.OUTRO != NEW.OUTRO) strLog.Append("OUTRO do " + strItem.ToLower() + " alterado de '" + OLD.OUTRO.ToString() + "' para '" + NEW.OUTRO.ToString() + "'.\n");
			if (OLD.Total_NF != NEW.Total_NF) strLog.Append("Total_NF do " + strItem.ToLower() + " alterado de '" + OLD.Total_NF.ToString() + "' para '" + NEW.Total_NF.ToString() + "'.\n");
			if (OLD.TotTrib != NEW.TotTrib) strLog.Append("TotTrib do " + strItem.ToLower() + " alterado de '" + OLD.TotTrib.ToString() + "' para '" + NEW.TotTrib.ToString() + "'.\n");
			if (OLD.TOT_Valor_ICMS_FCP_UF_Destino != NEW.TOT_Valor_ICMS_FCP_UF_Destino) strLog.Append("TOT_Valor_ICMS_FCP_UF_Destino do " + strItem.ToLower() + " alterado de '" + OLD.TOT_Valor_ICMS_FCP_UF_Destino.ToString() + "' para '" + NEW.TOT_Valor_ICMS_FCP_UF_Destino.ToString() + "'.\n");
			if (OLD.TOT_Valor_ICMS_UF_Destino != NEW.TOT_Valor_ICMS_UF_Destino) strLog.Append("TOT_Valor_ICMS_UF_Destino do " + strItem.ToLower() + " alterado de '" + OLD.TOT_Valor_ICMS_UF_Destino.ToString() + "' para '" + NEW.TOT_Valor_ICMS_UF_Destino.ToString() + "'.\n");
			if (OLD.TOT_Valor_ICMS_UF_Remetente != NEW.TOT_Valor_ICMS_UF_Remetente) strLog.Append("TOT_Valor_ICMS_UF_Remetente do " + strItem.ToLower() + " alterado de '" + OLD.TOT_Valor_ICMS_UF_Remetente.ToString() + "' para '" + NEW.TOT_Valor_ICMS_UF_Remetente.ToString() + "'.\n");
			if (OLD.Total_Servico != NEW.Total_Servico) strLog.Append("Total_Servico do " + strItem.ToLower() + " alterado de '" + OLD.Total_Servico.ToString() + "' para '" + NEW.Total_Servico.ToString() + "'.\n");
			if (OLD.Base_Calculo_ISSQN != NEW.Base_Calculo_ISSQN) strLog.Append("Base_Calculo_ISSQN do " + strItem.ToLower() + " alterado de '" + OLD.Base_Calculo_ISSQN.ToString() + "' para '" + NEW.Base_Calculo_ISSQN.ToString() + "'.\n");
			if (OLD.Valor_ISSQN != NEW.Valor_ISSQN) strLog.Append("Valor_ISSQN do " + strItem.ToLower() + " alterado de '" + OLD.Valor_ISSQN.ToString() + "' para '" + NEW.Valor_ISSQN.ToString() + "'.\n");
			if (OLD.PIS_ISSQN != NEW.PIS_ISSQN) strLog.Append("PIS_ISSQN do " + strItem.ToLower() + " alterado de '" + OLD.PIS_ISSQN.ToString() + "' para '" + NEW.PIS_ISSQN.ToString() + "'.\n");
			if (OLD.COFINS_ISSQN != NEW.COFINS_ISSQN) strLog.Append("COFINS_ISSQN do " + strItem.ToLower() + " alterado de '" + OLD.COFINS_ISSQN.ToString() + "' para '" + NEW.COFINS_ISSQN.ToString() + "'.\n");
			// The nullable comparison treats null and a date as different; a null side prints as
			// an empty string because Nullable<T>.ToString() returns "" when there is no value.
			if (OLD.Data_Prestacao_ISSQN != NEW.Data_Prestacao_ISSQN) strLog.Append("Data_Prestacao_ISSQN do " + strItem.ToLower() + " alterado de '" + OLD.Data_Prestacao_ISSQN.ToString() + "' para '" + NEW.Data_Prestacao_ISSQN.ToString() + "'.\n");
			if (OLD.Deducao_ISSQN != NEW.Deducao_ISSQN) strLog.Append("Deducao_ISSQN do " + strItem.ToLower() + " alterado de '" + OLD.Deducao_ISSQN.ToString() + "' para '" + NEW.Deducao_ISSQN.ToString() + "'.\n");
			if (OLD.Outro_ISSQN != NEW.Outro_ISSQN) strLog.Append("Outro_ISSQN do " + strItem.ToLower() + " alterado de '" + OLD.Outro_ISSQN.ToString() + "' para '" + NEW.Outro_ISSQN.ToString() + "'.\n");
			if (OLD.Descincond_ISSQN != NEW.Descincond_ISSQN) strLog.Append("Descincond_ISSQN do " + strItem.ToLower() + " alterado de '" + OLD.Descincond_ISSQN.ToString() + "' para '" + NEW.Descincond_ISSQN.ToString() + "'.\n");
			if (OLD.Desccond_ISSQN != NEW.Desccond_ISSQN) strLog.Append("Desccond_ISSQN do " + strItem.ToLower() + " alterado de '" + OLD.Desccond_ISSQN.ToString() + "' para '" + NEW.Desccond_ISSQN.ToString() + "'.\n");
			if (OLD.Issret_ISSQN != NEW.Issret_ISSQN) strLog.Append("Issret_ISSQN do " + strItem.ToLower() + " alterado de '" + OLD.Issret_ISSQN.ToString() + "' para '" + NEW.Issret_ISSQN.ToString() + "'.\n");
			// String comparison is ordinal and case-sensitive, so "A" against "a" is logged as a
			// change.
			if (OLD.Regtrib_ISSQN != NEW.Regtrib_ISSQN) strLog.Append("Regtrib_ISSQN do " + strItem.ToLower() + " alterado de '" + OLD.Regtrib_ISSQN + "' para '" + NEW.Regtrib_ISSQN + "'.\n");
			if (OLD.PIS_Retencao != NEW.PIS_Retencao) strLog.Append("PIS_Retencao do " + strItem.ToLower() + " alterado de '" + OLD.PIS_Retencao.ToString() + "' para '" + NEW.PIS_Retencao.ToString() + "'.\n");
			if (OLD.COFINS_Retencao != NEW.COFINS_Retencao) strLog.Append("COFINS_Retencao do " + strItem.ToLower() + " alterado de '" + OLD.COFINS_Retencao.ToString() + "' para '" + NEW.COFINS_Retencao.ToString() + "'.\n");
			if (OLD.CSLL_Retencao != NEW.CSLL_Retencao) strLog.Append("CSLL_Retencao do " + strItem.ToLower() + " alterado de '" + OLD.CSLL_Retencao.ToString() + "' para '" + NEW.CSLL_Retencao.ToString() + "'.\n");
			if (OLD.Base_IRRF_Retencao != NEW.Base_IRRF_Retencao) strLog.Append("Base_IRRF_Retencao do " + strItem.ToLower() + " alterado de '" + OLD.Base_IRRF_Retencao.ToString() + "' para '" + NEW.Base_IRRF_Retencao.ToString() + "'.\n");
			if (OLD.IRRF_Retencao != NEW.IRRF_Retencao) strLog.Append("IRRF_Retencao do " + strItem.ToLower() + " alterado de '" + OLD.IRRF_Retencao.ToString() + "' para '" + NEW.IRRF_Retencao.ToString() + "'.\n");
			if (OLD.Valor_FCP != NEW.Valor_FCP) strLog.Append("Valor_FCP do " + strItem.ToLower() + " alterado de '" + OLD.Valor_FCP.ToString() + "' para '" + NEW.Valor_FCP.ToString() + "'.\n");
			if (OLD.Valor_FCP_Ret != NEW.Valor_FCP_Ret) strLog.Append("Valor_FCP_Ret do " + strItem.ToLower() + " alterado de '" + OLD.Valor_FCP_Ret.ToString() + "' para '" + NEW.Valor_FCP_Ret.ToString() + "'.\n");
			if (OLD.Valor_FUST != NEW.Valor_FUST) strLog.Append("Valor_FUST do " + strItem.ToLower() + " alterado de '" + OLD.Valor_FUST.ToString() + "' para '" + NEW.Valor_FUST.ToString() + "'.\n");
			if (OLD.Valor_FUNTTEL != NEW.Valor_FUNTTEL) strLog.Append("Valor_FUNTTEL do " + strItem.ToLower() + " alterado de '" + OLD.Valor_FUNTTEL.ToString() + "' para '" + NEW.Valor_FUNTTEL.ToString() + "'.\n");
			// The header is added only when at least one line exists; a change of Seguro from
			// 10.00 to 12.50 on row 5 gives "NFModelo62_Totais '5' alterado:" followed by that one
			// field line.
			if (strLog.ToString() != "") strLog.Insert(0, strItem + " '" + NEW.ID.ToString() + "' alterado:\n");

			return strLog.ToString();
		}

		/// <summary>
		/// Builds a status message such as "Status da NFModelo62_Totais 'x' alterado para 'ATIVO'."
		/// for true, or 'INATIVO' for false.
		/// </summary>
		private string getLogUpdateAtivo(string Nome, bool Ativo)
		{
			StringBuilder strLog = new StringBuilder();

			strLog.Append("Status da " + strItem + " '" + Nome + "' alterado para '" + (Ativo ? "ATIVO" : "INATIVO") + "'.");

			return strLog.ToString();
		}

		#endregion
	}

}

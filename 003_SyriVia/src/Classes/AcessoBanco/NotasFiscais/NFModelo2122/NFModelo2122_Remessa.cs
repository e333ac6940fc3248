/*
 * Reads and writes rows of the NFModelo2122_Remessa table for the current user and company:
 * insert, edit, cancel, approve and delete. Each public method first checks the UsuarioBO given to
 * the constructor; when it is null, the method returns an ErrorComando with LinhasAfetadas -1 and
 * Success false and never touches the database. Otherwise the method sets SQL text and parameters
 * on the instance's Connection command and runs it. Every method except Insert first reads the
 * stored row with SelectByGUID, to build the log text and to get RemessaID. After the database
 * change takes effect, the method writes an audit entry through Logs. Any error while logging is
 * swallowed, so the returned ErrorComando reflects only the table operation.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados;
using System;
using Newtonsoft.Json;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;
using ClassesAcessoDados = SyriVia.Classes.AcessoDados;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo2122
{
	public partial class NFModelo2122_Remessa
	{
		/// <summary>
		/// Created once per instance and shared by all methods; each call sets CommandText and adds
		/// its parameters to this same command object.
		/// </summary>
		private Connection _cn;

		/// <summary>
		/// Source of EmpresaID, UserID and IP for inserted rows and audit entries; EmpresaID and
		/// UserID are read with .Value, so both must hold a value.
		/// </summary>
		private UsuarioBO _userBO;

		/// <summary>
		/// Written only by Insert: reset to 0 before the insert runs, then set to the generated
		/// RemessaId when one is returned.
		/// </summary>
		private int _remessaID;

		public int _RemessaID { get { return _remessaID; } set { _remessaID = value; } }
		private string strItem = "Remessa";

		/// <summary>
		/// userBO is optional, but an instance built without it can only return the "UsuarioBO é
		/// NULL" error from every public method shown here.
		/// </summary>
		public NFModelo2122_Remessa(UsuarioBO userBO = null)
		{
			_cn = new Connection();

			_userBO = userBO;
		}


		//Deletar
		public ErrorComando Delete(Guid GUID)
		{
			if (_userBO != null)
			{
				// The row is read before it is deleted, so its Descricao and RemessaID are still
				// available for the audit entry afterwards.
				ClassesAcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Remessa classe = SelectByGUID(GUID);

				string log = getLogDelete(classe.Descricao);

				// The comparison order in the WHERE clause does not matter; it matches the row
				// whose GUID column equals the parameter.
				string sql = String.Format(@"DELETE FROM NFModelo2122_Remessa WHERE @GUID = GUID");

				_cn.ComandoSQL.CommandText = sql;

				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));

				var r = _cn.ExecutaComando(false);

				// A GUID that matches no row gives zero affected rows, so no log is written and r
				// is returned as is.
				if (r.LinhasAfetadas > 0)
				{
					//gerando log
					try
					{
						// The empty catch below discards any exception from building or inserting
						// the log, so an audit failure does not change the result already in r.
						Logs lgBD = new Logs(null);

						ClassesAcessoDados.Logs lg = new ClassesAcessoDados.Logs();
						lg.EmpresaID = _userBO.EmpresaID.Value;
						lg.CadastroID = _userBO.UserID.Value;
						// The id comes from the row read before the delete, since the row no
						// longer exists at this point.
						lg.IDTabela = classe.RemessaID;
						lg.Tabela = "NFModelo2122_Remessa";
						lg.Tela = "Notas Fiscais / Arquivo Remessa";
						lg.Log = log;
						lg.IP = _userBO.IP;

						lgBD.Insert(lg);
					}
					catch { }
				}

				return r;
			}
			return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
		}

		//Inserir
		public ErrorComando Insert(ref ClassesAcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Remessa classe)
		{
			if (_userBO != null)
			{
				// The log text uses classe.Descricao, while the stored Descricao column gets
				// classe.Descricao_Completa below.
				string log = getLogInsert(classe.Descricao);

				// OUTPUT INSERTED returns the new RemessaId and GUID as a result set, which is why
				// this command runs through ExecutaSelect instead of ExecutaComando.
				string sql = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFModelo2122_Remessa", "RemessaId", String.Format(@"
					INSERT INTO NFModelo2122_Remessa 
					(EmpresaID, Descricao, Ano, Mes, Status, NomeArquivoMestre, NomeArquivoItens, NomeArquivoCadastro, 
					ArquivoMestre, ArquivoItens, ArquivoCadastro, CadastroID, 
					NomeArquivoMestre22, NomeArquivoItens22, NomeArquivoCadastro22, ArquivoMestre22, ArquivoItens22, ArquivoCadastro22) 
					OUTPUT INSERTED.RemessaId, INSERTED.GUID 
					VALUES 
					(@EmpresaID, @Descricao, @Ano, @Mes, @Status, @NomeArquivoMestre, @NomeArquivoItens, @NomeArquivoCadastro, 
					@ArquivoMestre, @ArquivoItens, @ArquivoCadastro, @CadastroID, 
					@NomeArquivoMestre22, @NomeArquivoItens22, @NomeArquivoCadastro22, @ArquivoMestre22, @ArquivoItens22, @ArquivoCadastro22)"));

				_cn.ComandoSQL.CommandText = sql;

				// Company and creator come from the logged-in user, not from classe, and are sent
				// as long values.
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Descricao", classe.Descricao_Completa));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Ano", classe.Ano));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Mes", classe.Mes < 10 ? classe.Mes : classe.Mes));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Status", classe.Status));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NomeArquivoMestre", classe.NomeArquivoMestre));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NomeArquivoItens", classe.NomeArquivoItens));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NomeArquivoCadastro", classe.NomeArquivoCadastro));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ArquivoMestre", classe.ArquivoMestre));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ArquivoItens", classe.ArquivoItens));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ArquivoCadastro", classe.ArquivoCadastro));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CadastroID", (long)_userBO.UserID.Value));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NomeArquivoMestre22", classe.NomeArquivoMestre22));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NomeArquivoItens22", classe.NomeArquivoItens22));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NomeArquivoCadastro22", classe.NomeArquivoCadastro22));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ArquivoMestre22", classe.ArquivoMestre22));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ArquivoItens22", classe.ArquivoItens22));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ArquivoCadastro22", classe.ArquivoCadastro22));


				// Cleared first so that a failed insert leaves _RemessaID at 0 rather than holding
				// an id from an earlier call.
				_remessaID = 0;
				ErrorComando ret = new ErrorComando();
				// ExecutaSelect reports its outcome through ret, which is also the value this
				// method returns.
				System.Data.DataTable dt = _cn.ExecutaSelect(ref ret);
				// The ids are copied only when the command succeeded and returned at least one
				// row; otherwise classe keeps its old RemessaID and GUID.
				if (ret.Success && dt != null && dt.Rows.Count > 0)
				{
					// The RemessaId cell is turned into text and parsed, so it must hold an
					// integer value; the same number is written to the field and to classe.
					_remessaID = int.Parse(dt.Rows[0]["RemessaId"].ToString());
					classe.RemessaID = int.Parse(dt.Rows[0]["RemessaId"].ToString());
					// A direct cast, so the GUID column must come back non-null.
					classe.GUID = (Guid)dt.Rows[0]["GUID"];

					//gerando log
					try
					{
						Logs lgBD = new Logs(null);

						ClassesAcessoDados.Logs lg = new ClassesAcessoDados.Logs();
						lg.EmpresaID = _userBO.EmpresaID.Value;
						lg.CadastroID = _userBO.UserID.Value;
						lg.IDTabela = classe.RemessaID;
						lg.Tabela = "NFModelo2122_Remessa";
						lg.Tela = "Notas Fiscais / Arquivo Remessa";
						lg.Log = log;
						lg.IP = _userBO.IP;

						lgBD.Insert(lg);
					}
					catch { }
				}

				// Returned even when no row came back, in which case RemessaID was not filled in.
				return ret;
			}
			return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
		}

		//Atualizar
		public ErrorComando Update(ClassesAcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Remessa classe)
		{
			if (_userBO != null)
			{
				// classe.GUID is nullable and read with .Value, so calling Update without a GUID
				// throws before any SQL runs. The stored row gives the before state for
				// getLogUpdate.
				ClassesAcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Remessa classeBefore = SelectByGUID(classe.GUID.Value);

				string log = getLogUpdate(classeBefore, classe);

				// Rewrites every editable column of the matched row; EmpresaID, CadastroID and the
				// cancel and approve columns are left as they are. Descricao here takes
				// classe.Descricao, not Descricao_Completa as in Insert.
				string sql = String.Format(@"
						UPDATE NFModelo2122_Remessa SET 
						Descricao = @Descricao, 
						Ano = @Ano, 
						Mes = @Mes, 
						Status = @Status, 
						NomeArquivoMestre = @NomeArquivoMestre, 
						NomeArquivoItens = @NomeArquivoItens, 
						NomeArquivoCadastro = @NomeArquivoCadastro, 
						ArquivoMestre = @ArquivoMestre, 
						ArquivoItens = @ArquivoItens, 
						ArquivoCadastro = @ArquivoCadastro, 
						NomeArquivoMestre22 = @NomeArquivoMestre22, 
						NomeArquivoItens22 = @NomeArquivoItens22, 
						NomeArquivoCadastro22 = @NomeArquivoCadastro22, 
						ArquivoMestre22 = @ArquivoMestre22, 
						ArquivoItens22 = @ArquivoItens22, 
						ArquivoCadastro22 = @ArquivoCadastro22
						WHERE GUID = @GUID");

				_cn.ComandoSQL.CommandText = sql;

				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", classe.GUID));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Descricao", classe.Descricao));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Ano", classe.Ano));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Mes", classe.Mes));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Status", classe.Status));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NomeArquivoMestre", classe.NomeArquivoMestre));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NomeArquivoItens", classe.NomeArquivoItens));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NomeArquivoCadastro", classe.NomeArquivoCadastro));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ArquivoMestre", classe.ArquivoMestre));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ArquivoItens", classe.ArquivoItens));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ArquivoCadastro", classe.ArquivoCadastro));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NomeArquivoMestre22", classe.NomeArquivoMestre22));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NomeArquivoItens22", classe.NomeArquivoItens22));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NomeArquivoCadastro22", classe.NomeArquivoCadastro22));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ArquivoMestre22", classe.ArquivoMestre22));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ArquivoItens22", classe.ArquivoItens22));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ArquivoCadastro22", classe.ArquivoCadastro22));

				ErrorComando r = _cn.ExecutaComando(false);

				// The audit entry is written only when the GUID matched a row.
				if (r.LinhasAfetadas > 0)
				{
					//gerando log
					try
					{
						Logs lgBD = new Logs(null);

						ClassesAcessoDados.Logs lg = new ClassesAcessoDados.Logs();
						lg.EmpresaID = _userBO.EmpresaID.Value;
						lg.CadastroID = _userBO.UserID.Value;
						// The log points at the RemessaID of the stored row read before the
						// update.
						lg.IDTabela = classeBefore.RemessaID;
						lg.Tabela = "NFModelo2122_Remessa";
						lg.Tela = "Notas Fiscais / Arquivo Remessa";
						lg.Log = log;
						lg.IP = _userBO.IP;

						lgBD.Insert(lg);
					}
					catch { }
				}

				return r;
			}
			return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
		}

		public ErrorComando UpdateCancelar(Guid GUID, int CanceladoID)
		{
			if (_userBO != null)
			{
				ClassesAcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Remessa classeBefore = SelectByGUID(GUID);

				// The log helper receives the negation of the stored Cancelado flag.
				string log = getLogUpdateCancelar(classeBefore.Descricao, !classeBefore.Cancelado);

				// Sets Cancelado to 1 and stamps DataCancelado with the database server time;
				// nothing here sets it back to 0, so calling this again on a cancelled row only
				// overwrites CanceladoID and the date.
				string sql = @"
				UPDATE NFModelo2122_Remessa SET 
				CanceladoID = @CanceladoID, Cancelado = 1 , DataCancelado = GETDATE()
				WHERE GUID = @GUID";

				_cn.ComandoSQL.CommandText = sql;

				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));
				// CanceladoID is recorded as given, separately from the logged-in user who is
				// written to the audit entry.
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CanceladoID", CanceladoID));

				var r = _cn.ExecutaComando(false);

				if (r.LinhasAfetadas > 0)
				{
					//gerando log
					try
					{
						Logs lgBD = new Logs(null);

						ClassesAcessoDados.Logs lg = new ClassesAcessoDados.Logs();
						lg.EmpresaID = _userBO.EmpresaID.Value;
						lg.CadastroID = _userBO.UserID.Value;
						lg.IDTabela = classeBefore.RemessaID;
						lg.Tabela = "NFModelo2122_Remessa";
						lg.Tela = "Notas Fiscais / Arquivo Remessa";
						lg.Log = log;
						lg.IP = _userBO.IP;

						lgBD.Insert(lg);
					}
					catch { }
				}

				return r;
			}
			return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação UpdateCancelar. UsuarioBO é NULL." };
		}

		public ErrorComando UpdateAprovar(Guid GUID, int AprovadaID)
		{
			if (_userBO != null)
			{
				ClassesAcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Remessa classeBefore = SelectByGUID(GUID);

				string log = getLogUpdateAprovar(classeBefore.Descricao, !classeBefore.Cancelado);

				// Marks the row approved and stamps DataAprovada with server time; the Cancelado
				// state is not checked, so a cancelled row can still be approved.
				string sql = @"
				UPDATE NFModelo2122_Remessa SET 
				AprovadaID = @AprovadaID, Aprovada = 1 , DataAprovada = GETDATE()
				WHERE GUID = @GUID
				";

				_cn.ComandoSQL.CommandText = sql;

				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));
				// AprovadaID is stored as passed in; the audit entry below still uses
				// _userBO.UserID as its CadastroID.
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@AprovadaID", AprovadaID));

				var r = _cn.ExecutaComando(false);

				if (r.LinhasAfetadas > 0)
				{
					//gerando log
					try
					{
						Logs lgBD = new Logs(null);

						ClassesAcessoDados.Logs lg = new ClassesAcessoDados.Logs();
						lg.EmpresaID = _userBO.EmpresaID.Value;
						lg.CadastroID = _userBO.UserID.Value;
						// As in the other methods, the id comes from the row read before the
						// change.
						lg.IDTabela = classeBefore.RemessaID;
						lg.Tabela = "NFModelo2122_Remessa";
						lg.Tela = "Notas Fiscais / Arquivo Remessa";
						lg.Log = log;
						lg.IP = _userBO.IP;

						lgBD.Insert(lg);
					}
					catch { }
				}

				return r;
			}
			return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação UpdateAprovar. UsuarioBO é NULL." };
		}
	}
}

/*
 * Reads, counts and unlinks SPED records of the table NFModelo2122_SPED, and builds the text of
 * log messages about them. Each query method sets the CommandText of the command held by _cn and
 * adds its parameters. It then runs the command through _cn.ExecutaSelect or _cn.ExecutaComando
 * and maps the DataTable rows into NFModelo2122_SPEDDados objects. A nullable column counts as
 * missing when its ToString() is empty, which is how DBNull renders, and its property is then set
 * to null. The private getLog methods only format strings from the item label strItem and record
 * values; they never touch the database.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;
using SyriVia.Classes.Funcoes.NotaFiscal.SPED_NFModelo2122;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using NFModelo2122_SPEDDados = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_SPED;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo2122
{
    public partial class NFModelo2122_SPED
    {
		#region SelectByID

		/// <summary>
		/// Selecionar o registro pelo ID
		/// </summary>
		/// <param name="SPEDID">Numérico: Valor do campo SPEDID</param>
		/// <returns>NFModelo2122_SPED: True-Selecionado | False-Problema</returns>
		public NFModelo2122_SPEDDados SelectByID(int SPEDID)
        {
            // Without a user context the method returns null before the command is touched. This
            // is the same result as a missing row, so callers cannot tell the two apart.
            if (_userBO == null) { return null; }

			// string.Format has no placeholders here, so the text passes through unchanged and the
			// ID goes in as the @SPEDID parameter. WITH (NOLOCK) lets the read proceed without
			// waiting for locks held by writers on the table.
			string Comando = string.Format(@"
				SELECT 
				SPEDID, GUID, EmpresaID, Descricao, Ano, Mes, Status, Perfil, Tipo, NomeArquivo, Arquivo, 
				ContadorID, CadastroID, DataCadastro, Cancelado, CanceladoID, DataCancelado, Aprovada, AprovadaID, DataAprovada
				FROM NFModelo2122_SPED WITH (NOLOCK) 
				WHERE SPEDID = @SPEDID");
			#region Limpar/Definir a String de comando e Adicionar os parametros
			// The command object belongs to _cn and is shared by every method of this class.
			// ExecutaSelect runs whatever text and parameters the command holds at the moment it
			// is called.
			_cn.ComandoSQL.CommandText = Comando;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@SPEDID", SPEDID));
				#endregion
			#region Solicitar execução e definir a estrutura da consulta
			// ExecutaSelect reports failure through errorComando.Success instead of an exception.
			// That is why the flag, the table and the row count are all checked before any row is
			// read.
			ErrorComando errorComando = new ErrorComando();
            DataTable dtTable = _cn.ExecutaSelect(ref errorComando);
			#endregion
			#region Verificar comando foi sucedido
			// Only the first row is mapped, since SPEDID is expected to match one record. A failed
			// command, a null table and zero rows all end in the null return below.
			if (errorComando.Success && dtTable != null && dtTable.Rows.Count > 0)
			{
				#region Preenche o Registro
				// A NULL column arrives as DBNull, whose ToString() is empty, so each nullable
				// field tests for "" before casting. Ano NULL gives null, while Ano 2021 gives
				// "2021" and the unboxing cast yields 2021. GUID, EmpresaID and CadastroID are
				// cast directly, and such a cast throws InvalidCastException on DBNull. An (int?)
				// unbox also needs the boxed value to be exactly int; ContadorID is unboxed as
				// long.
				var NFModelo2122_SPED = new NFModelo2122_SPEDDados
				{
					SPEDID = int.Parse(dtTable.Rows[0]["SPEDID"].ToString()),
					GUID = (Guid)dtTable.Rows[0]["GUID"],
					EmpresaID = (int)dtTable.Rows[0]["EmpresaID"],
					Descricao = dtTable.Rows[0]["Descricao"].ToString(),
					Ano = dtTable.Rows[0]["Ano"].ToString() == "" ? null : (int?)dtTable.Rows[0]["Ano"],
					Mes = dtTable.Rows[0]["Mes"].ToString() == "" ? null : (int?)dtTable.Rows[0]["Mes"],
					Status = dtTable.Rows[0]["Status"].ToString(),
					Perfil = dtTable.Rows[0]["Perfil"].ToString(),
					Tipo = dtTable.Rows[0]["Tipo"].ToString() == "" ? null : (int?)dtTable.Rows[0]["Tipo"],
					NomeArquivo = dtTable.Rows[0]["NomeArquivo"].ToString(),
					Arquivo = dtTable.Rows[0]["Arquivo"].ToString(),
					ContadorID = dtTable.Rows[0]["ContadorID"].ToString() == "" ? null : (long?)dtTable.Rows[0]["ContadorID"],
					CadastroID = (int)dtTable.Rows[0]["CadastroID"],
					DataCadastro = (DateTime)dtTable.Rows[0]["DataCadastro"],
					Cancelado = (bool)dtTable.Rows[0]["Cancelado"],
					CanceladoID = dtTable.Rows[0]["CanceladoID"].ToString() == "" ? null : (int?)dtTable.Rows[0]["CanceladoID"],
					DataCancelado = dtTable.Rows[0]["DataCancelado"].ToString() == "" ? null : (DateTime?)dtTable.Rows[0]["DataCancelado"],
					Aprovada = (bool)dtTable.Rows[0]["Aprovada"],
					AprovadaID = dtTable.Rows[0]["AprovadaID"].ToString() == "" ? null : (int?)dtTable.Rows[0]["AprovadaID"],
					DataAprovada = dtTable.Rows[0]["DataAprovada"].ToString() == "" ? null : (DateTime?)dtTable.Rows[0]["DataAprovada"]
				};
				#endregion
				#region Retorna o Registro
				return NFModelo2122_SPED;
				#endregion
			}
			else
			{
				return null;
			}
			#endregion
        }
		#endregion
		#region SelectByGUID

		/// <summary>
		/// Selecionar o registro pelo GUID
		/// </summary>
		/// <param name="GUID">Guid: Valor do campo GUID</param>
		/// <returns>NFModelo2122_SPED: True-Selecionado | False-Problema</returns>
		public NFModelo2122_SPEDDados SelectByGUID(Guid GUID)
        {
            // This is the same guard as in SelectByID: with no user context the result is null.
            if (_userBO == null) { return null; }

			// The INNER JOIN on Users means a record whose CadastroID matches no user is not found
			// at all. The LEFT JOIN keeps records with no cancelling user; for those, Cancelador
			// comes back NULL and maps to an empty string through DBNull.ToString().
			string Comando = string.Format(@"
				SELECT 
				s.SPEDID, s.GUID, s.EmpresaID, s.Descricao, s.Ano, s.Mes, s.Status, s.Perfil, s.Tipo, s.NomeArquivo, s.Arquivo, 
				s.ContadorID, s.CadastroID, s.DataCadastro, s.Cancelado, s.CanceladoID, s.DataCancelado, s.Aprovada, s.AprovadaID, s.DataAprovada, uc.Nome as Cadastro, uca.Nome as Cancelador
				FROM NFModelo2122_SPED s WITH (NOLOCK) 
				INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = s.CadastroID
				LEFT JOIN Users uca WITH (NOLOCK) ON uca.UserID = s.CanceladoID
				WHERE s.GUID = @GUID");
			#region Limpar/Definir a String de comando e Adicionar os parametros
			_cn.ComandoSQL.CommandText = Comando;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
				#endregion
			#region Solicitar execução e definir a estrutura da consulta
			ErrorComando errorComando = new ErrorComando();
            DataTable dtTable = _cn.ExecutaSelect(ref errorComando);
			#endregion
			#region Verificar comando foi sucedido
			// As in SelectByID, only the first row is used, and every failure path returns null.
			if (errorComando.Success && dtTable != null && dtTable.Rows.Count > 0)
			{
				#region Preenche o Registro
				// This mapping matches SelectByID plus Cadastro and Cancelador, the registering and
				// the cancelling user's names taken from the join aliases.
				var NFModelo2122_SPED = new NFModelo2122_SPEDDados
				{
					SPEDID = int.Parse(dtTable.Rows[0]["SPEDID"].ToString()),
					GUID = (Guid)dtTable.Rows[0]["GUID"],
					EmpresaID = (int)dtTable.Rows[0]["EmpresaID"],
					Descricao = dtTable.Rows[0]["Descricao"].ToString(),
					Ano = dtTable.Rows[0]["Ano"].ToString() == "" ? null : (int?)dtTable.Rows[0]["Ano"],
					Mes = dtTable.Rows[0]["Mes"].ToString() == "" ? null : (int?)dtTable.Rows[0]["Mes"],
					Status = dtTable.Rows[0]["Status"].ToString(),
					Perfil = dtTable.Rows[0]["Perfil"].ToString(),
					Tipo = dtTable.Rows[0]["Tipo"].ToString() == "" ? null : (int?)dtTable.Rows[0]["Tipo"],
					NomeArquivo = dtTable.Rows[0]["NomeArquivo"].ToString(),
					Arquivo = dtTable.Rows[0]["Arquivo"].ToString(),
					ContadorID = dtTable.Rows[0]["ContadorID"].ToString() == "" ? null : (long?)dtTable.Rows[0]["ContadorID"],
					Cadastro = dtTable.Rows[0]["Cadastro"].ToString(),
					CadastroID = (int)dtTable.Rows[0]["CadastroID"],
					DataCadastro = (DateTime)dtTable.Rows[0]["DataCadastro"],
					Cancelado = (bool)dtTable.Rows[0]["Cancelado"],
					CanceladoID = dtTable.Rows[0]["CanceladoID"].ToString() == "" ? null : (int?)dtTable.Rows[0]["CanceladoID"],
					DataCancelado = dtTable.Rows[0]["DataCancelado"].ToString() == "" ? null : (DateTime?)dtTable.Rows[0]["DataCancelado"],
					Cancelador = dtTable.Rows[0]["Cancelador"].ToString(),
					Aprovada = (bool)dtTable.Rows[0]["Aprovada"],
					AprovadaID = dtTable.Rows[0]["AprovadaID"].ToString() == "" ? null : (int?)dtTable.Rows[0]["AprovadaID"],
					DataAprovada = dtTable.Rows[0]["DataAprovada"].ToString() == "" ? null : (DateTime?)dtTable.Rows[0]["DataAprovada"]
				};
				#endregion
				#region Retorna o Registro
				return NFModelo2122_SPED;
				#endregion
			}
			else
			{
				return null;
			}
			#endregion
        }
		#endregion
		#region SelectListByXYZ

		/// <summary>
		/// Selecionar a Lista pelo alguma caracteristica
		/// </summary>
		/// <param name="XYZ">Dominio: Valor do campo XYZ</param>
		/// <returns>List: True-Selecionado | False-Problema</returns>
		public List<NFModelo2122_SPEDDados> SelectListByXYZ(object XYZ)
        {
            // This is the same user guard, and it returns null, not an empty list.
            if (_userBO == null) { return null; }

			// The filter column and the @XYZ parameter both use the name XYZ as written. The value
			// is passed as an object, so SqlParameter infers the SQL type from its runtime type.
			string Comando = string.Format(@"
				SELECT 
				SPEDID, GUID, EmpresaID, Descricao, Ano, Mes, Status, Perfil, Tipo, NomeArquivo, Arquivo, 
				ContadorID, CadastroID, DataCadastro, Cancelado, CanceladoID, DataCancelado, Aprovada, AprovadaID, DataAprovada
				FROM NFModelo2122_SPED WITH (NOLOCK) 
				WHERE XYZ = @XYZ");
			#region Limpar/Definir a String de comando e Adicionar os parametros
			_cn.ComandoSQL.CommandText = Comando;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));
				#endregion
			#region Solicitar execução e definir a estrutura da consulta
			ErrorComando errorComando = new ErrorComando();
            DataTable dtTable = _cn.ExecutaSelect(ref errorComando);
			#endregion
			#region Verificar comando foi sucedido
			// Zero matching rows give null rather than an empty list, so callers must test for
			// null before iterating.
			if (errorComando.Success && dtTable != null && dtTable.Rows.Count > 0)
			{
				#region Preenche a Lista
				List<NFModelo2122_SPEDDados> ReturnList = new List<NFModelo2122_SPEDDados>();
				// Each row goes through the same DBNull-to-null mapping as SelectByID, giving one
				// object per row in the order the query returned them.
				foreach (DataRow Row in dtTable.Rows)
				{
					NFModelo2122_SPEDDados NFModelo2122_SPED = new NFModelo2122_SPEDDados
					{
				SPEDID = int.Parse(Row["SPEDID"].ToString()),
				GUID = (Guid)Row["GUID"],
				EmpresaID = (int)Row["EmpresaID"],
				Descricao = Row["Descricao"].ToString(),
				Ano = Row["Ano"].ToString() == "" ? null : (int?)Row["Ano"],
				Mes = Row["Mes"].ToString() == "" ? null : (int?)Row["Mes"],
				Status = Row["Status"].ToString(),
				Perfil = Row["Perfil"].ToString(),
				Tipo = Row["Tipo"].ToString() == "" ? null : (int?)Row["Tipo"],
				NomeArquivo = Row["NomeArquivo"].ToString(),
				Arquivo = Row["Arquivo"].ToString(),
				ContadorID = Row["ContadorID"].ToString() == "" ? null : (long?)Row["ContadorID"],
				CadastroID = (int)Row["CadastroID"],
				DataCadastro = (DateTime)Row["DataCadastro"],
				Cancelado = (bool)Row["Cancelado"],
				CanceladoID = Row["CanceladoID"].ToString() == "" ? null : (int?)Row["CanceladoID"],
				DataCancelado = Row["DataCancelado"].ToString() == "" ? null : (DateTime?)Row["DataCancelado"],
				Aprovada = (bool)Row["Aprovada"],
				AprovadaID = Row["AprovadaID"].ToString() == "" ? null : (int?)Row["AprovadaID"],
				DataAprovada = Row["DataAprovada"].ToString() == "" ? null : (DateTime?)Row["DataAprovada"]
					};
					#endregion
					#region Preenche o Registro na Lista
					ReturnList.Add(NFModelo2122_SPED);
					#endregion
				}
				#region Retorna a Lista
				return ReturnList;
				#endregion
			}
			else
			{
				return null;
			}
			#endregion
        }
		#endregion
		#region SelectByCountAmf

		/// <summary>
		/// Selecionar o a quantidade total do amarrado
		/// </summary>
		/// <param name="EmpresaID">Numérico: Valor do campo EmpresaID</param>
		/// <param name="Ano">Numérico: Valor do campo Ano</param>
		/// <param name="Mes">Numérico: Valor do campo Mes</param>
		/// <param name="Status">Dominio: Valor do campo Status</param>
		/// <param name="Perfil">Texto: Valor do campo Perfil</param>
		/// <param name="Tipo">Dominio: Valor do campo Tipo</param>
		/// <returns>int: True-Selecionado | False-Problema</returns>
		public int SelectByCountAmf(int EmpresaID, int Ano, int Mes, string Status, string Perfil, int Tipo)
        {
			// Unlike the select methods, this one has no _userBO check before the command is
			// built. COUNT is aliased SPEDID, so the result is read back under that column name.
			// All six filters must match, and only rows with Cancelado = 0 are counted.
			string Comando = string.Format(@"
            SELECT       Count(SPEDID) as SPEDID FROM NFModelo2122_SPED WITH (NOLOCK)
            WHERE (EmpresaID = @EmpresaID) and (Ano = @Ano) AND (Mes = @Mes) 
            AND (Status = @Status) AND (Perfil = @Perfil) AND (Tipo = @Tipo) 
            AND (Cancelado = 0)");
			#region Limpar/Definir a String de comando e Adicionar os parametros
			_cn.ComandoSQL.CommandText = Comando;
			// The six parameters match the six placeholders of the WHERE clause; Status and Perfil
			// go in as strings and the rest as int.
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", Ano));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", Mes));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Status", Status));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Perfil", Perfil));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tipo", Tipo));
				#endregion
			#region Solicitar execução e definir a estrutura da consulta
			ErrorComando errorComando = new ErrorComando();
            DataTable dtTable = _cn.ExecutaSelect(ref errorComando);
			#endregion
			#region Verificar comando foi sucedido
			// An aggregate COUNT with no GROUP BY returns one row even when nothing matches, so a
			// successful query always reaches the parse. For example, three matching active
			// records give "3", which parses to 3. A return of 0 comes either from no matches or
			// from a failed command, and both look the same to the caller.
			if (errorComando.Success && dtTable != null && dtTable.Rows.Count > 0)
			{
				return int.Parse(dtTable.Rows[0]["SPEDID"].ToString());
			}
			else
			{
				return 0;
			}
			#endregion
        }
		#endregion
		#region Update_NFModelo2122_Importada_SPEDID_SetNUll

		/// <summary>
		/// Atualizar o NFModelo2122_Importada Setar SPEDID_Normal ou SPEDID_Susbtituta para Null
		/// </summary>
		/// <param name="SPEDID">Numérico: Valor do campo SPEDID</param>
		/// <param name="Status">Normal ou Substituta</param>
		/// <returns>bool: True-Atualizado | False-Problema</returns>
		public bool Update_NFModelo2122_Importada_SPEDID_SetNUll(int SPEDID, RegistroControle.eStatus Status)
        {
			// Status picks which column of NFModelo2122_Importada is cleared. eStatus.Normal
			// clears SPEDID_Normal, and every other eStatus value clears SPEDID_Substituta.
			string Comando = "";
			if (Status == RegistroControle.eStatus.Normal)
			{
				Comando = string.Format("UPDATE NFModelo2122_Importada SET SPEDID_Normal = NULL WHERE SPEDID_Normal = @SPEDID");
			}
			else
			{
				Comando = string.Format("UPDATE NFModelo2122_Importada SET SPEDID_Substituta = NULL WHERE SPEDID_Substituta = @SPEDID");
			}
			#region Limpar/Definir a String de comando e Adicionar os parametros
			_cn.ComandoSQL.CommandText = Comando;
			// The same @SPEDID parameter serves both statement variants, since each compares its
			// column to it.
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@SPEDID", SPEDID));
				#endregion
			#region Solicitar execução e definir a estrutura da consulta
			// Only the affected-row count of the ExecutaComando result is used.
			int LinhasAfetadas = _cn.ExecutaComando(false).LinhasAfetadas;
			#endregion
			#region Verificar comando foi sucedido
			// True needs at least one Importada row that pointed at this SPEDID. False covers
			// every case where zero rows were reported as changed, including when no row
			// referenced it.
			if (LinhasAfetadas > 0)
			{
				return true;
			}
			else
			{
				return false;
			}
			#endregion
        }
		#endregion

		#region getLogDelete
		/// <summary>
		/// Builds the deletion message from the label strItem and the record name. With Nome "Jan",
		/// the text is strItem followed by " 'Jan' excluído.".
		/// </summary>
		private string getLogDelete(string Nome)
        {
            StringBuilder Log = new StringBuilder();
            Log.Append(strItem + " '" + Nome + "' excluído.");

            return Log.ToString();
        }
		#endregion
		#region getLogInsert
		/// <summary>
		/// Same shape as getLogDelete with "inserido." as the ending. Nome is inserted between
		/// single quotes as given, so a null Nome leaves the quotes empty.
		/// </summary>
		private string getLogInsert(string Nome)
        {
            StringBuilder Log = new StringBuilder();
            Log.Append(strItem + " '" + Nome + "' inserido.");

            return Log.ToString();
        }
		#endregion
		#region getLogUpdate
		/// <summary>
		/// Compares ten fields of the before and after records and appends one line per difference,
		/// each ending in a newline. Nullable fields use lifted comparison, so null versus 5 counts
		/// as a change but null versus null does not; strings compare by value. SPEDID, EmpresaID,
		/// CadastroID, DataCadastro and the cancellation and approval fields are not compared.
		/// strItem is lowercased in every line.
		/// </summary>
		private string getLogUpdate(NFModelo2122_SPEDDados OLD, NFModelo2122_SPEDDados NEW)
        {
			StringBuilder Log = new StringBuilder();

			// Guid's != compares the values, so two equal GUIDs held in separate records do not
			// produce a line.
			if (OLD.GUID != NEW.GUID)
				Log.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID + "' para '" + NEW.GUID + "'.\n");

			if (OLD.Descricao != NEW.Descricao)
				Log.Append("Descrição do " + strItem.ToLower() + " alterado de '" + OLD.Descricao + "' para '" + NEW.Descricao + "'.\n");

			if (OLD.Ano != NEW.Ano)
				Log.Append("Ano do " + strItem.ToLower() + " alterado de '" + OLD.Ano + "' para '" + NEW.Ano + "'.\n");

			if (OLD.Mes != NEW.Mes)
				Log.Append("Mes do " + strItem.ToLower() + " alterado de '" + OLD.Mes + "' para '" + NEW.Mes + "'.\n");

			if (OLD.Status != NEW.Status)
				Log.Append("Status do " + strItem.ToLower() + " alterado de '" + OLD.Status + "' para '" + NEW.Status + "'.\n");

			if (OLD.Perfil != NEW.Perfil)
				Log.Append("Perfil do " + strItem.ToLower() + " alterado de '" + OLD.Perfil + "' para '" + NEW.Perfil + "'.\n");

			if (OLD.Tipo != NEW.Tipo)
				Log.Append("Tipo do " + strItem.ToLower() + " alterado de '" + OLD.Tipo + "' para '" + NEW.Tipo + "'.\n");

			if (OLD.NomeArquivo != NEW.NomeArquivo)
				Log.Append("Nome do Arquivo do " + strItem.ToLower() + " alterado de '" + OLD.NomeArquivo + "' para '" + NEW.NomeArquivo + "'.\n");

			if (OLD.Arquivo != NEW.Arquivo)
				Log.Append("Arquivo do " + strItem.ToLower() + " alterado de '" + OLD.Arquivo + "' para '" + NEW.Arquivo + "'.\n");

			// ContadorID is long?, so a change from null to a value logs as '' to that value,
			// because null concatenates as an empty string.
			if (OLD.ContadorID != NEW.ContadorID)
				Log.Append("ContadorID do " + strItem.ToLower() + " alterado de '" + OLD.ContadorID + "' para '" + NEW.ContadorID + "'.\n");


            // The header naming NEW.Descricao is prepended only when at least one difference was
            // logged, so an unchanged pair yields an empty string. For example, changing only Ano
            // from 2021 to 2022 gives the header line followed by "Ano do ... alterado de '2021'
            // para '2022'.".
            if (Log.ToString() != "")
                Log.Insert(0, strItem + " '" + NEW.Descricao + "' alterado:\n");

            return Log.ToString();
        }
		#endregion

		#region getLogUpdateCancelar
		/// <summary>
		/// Cancelado true renders as CANCELADO and false as ATIVO. Here strItem keeps its original
		/// case, unlike in getLogUpdate, which lowercases it.
		/// </summary>
		private string getLogUpdateCancelar(string Nome, bool Cancelado)
        {
            StringBuilder Log = new StringBuilder();
            Log.Append("Status do " + strItem + " '" + Nome + "' alterado para '" + (Cancelado ? "CANCELADO" : "ATIVO") + "'.");

            return Log.ToString();
        }
        /// <summary>
        /// Follows getLogUpdateCancelar: true renders as APROVADO and false as NÃO APROVADO, with
        /// the same sentence shape and strItem left in its original case.
        /// </summary>
        private string getLogUpdateAprovar(string Nome, bool Aprovado)
        {
            StringBuilder Log = new StringBuilder();
            Log.Append("Status do " + strItem + " '" + Nome + "' alterado para '" + (Aprovado ? "APROVADO" : "NÃO APROVADO") + "'.");

            return Log.ToString();
        }
		#endregion
	}
}

/*
 * Reads and writes rows of the NFModelo5565_itens_PIS table through one Connection object kept per
 * instance, and records an audit entry through the Logs classes after each insert, update or
 * delete that succeeds. Every public method first requires the UsuarioBO given to the constructor;
 * without it the writers return a failed ErrorComando with LinhasAfetadas -1 and the readers
 * return null. Delete and Update call SelectByGUID first to capture the stored row, build their
 * log text from it, and only then run their own statement. SelectDataToDatatable serves paged,
 * sorted and filtered rows to a grid request and writes the row counts back into that request
 * object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using SyriVia.BusinessObject;

#pragma warning disable 1591

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
	/// <summary>
	///Classe para acesso ao banco de dados da tabela NFModelo5565_itens_PIS
	/// </summary> 
	public class NFModelo5565_itens_PIS
	{
		#region Variaveis & Propriedades

		/// <summary>
		/// The same Connection and its ComandoSQL object are used by every query and command this
		/// instance runs, including the SelectByGUID lookups that Delete and Update make before
		/// their own statements.
		/// </summary>
		private Connection _cn; //interface de acesso

		/// <summary>
		/// Supplies the company filter, the CadastroID stamped on inserts and the user, company and
		/// IP written to each log entry; when it is null, every public method stops before touching
		/// the database.
		/// </summary>
		private UsuarioBO _userBO;

		/// <summary>
        /// Adicionado automaticamente para fins de Logs
        /// </summary>
		private long _id;
		/// <summary>
		/// Holds the ID of the most recent successful Insert; it starts at 0 and is set back to 0
		/// at the start of each Insert, so it stays 0 when the insert returns no row.
		/// </summary>
		public long _ID { get { return _id; } set { _id = value; }}

		/// <summary>
		/// Prefix for every audit message built by the getLog helpers, and lower-cased inside each
		/// update line.
		/// </summary>
		private string strItem = "NFModelo5565_itens_PIS";

		#endregion

		#region Métodos

		/// <summary>
		/// Construtor da classe
		/// </summary>
		/// <param name="userBO">UserBO</param>
		public NFModelo5565_itens_PIS(UsuarioBO userBO = null)
		{
			// Each instance gets its own Connection, so separate instances never share command
			// text or parameters.
			_cn = new Connection();

			// Null is accepted here; the check happens in each method, which returns a failure
			// result or null instead of throwing.
			_userBO = userBO;
		}

		/// <summary>
		/// Deleta registro na tabela.
		/// </summary>
		/// <param name="GUID">GUID do registro.</param>
		public ErrorComando Delete(Guid GUID)
		{
			// Without a user there is nobody to attribute the log to, so the delete is refused
			// before any SQL runs.
			if (_userBO != null)
			{
				// The row is read before it is deleted, because afterwards its ID and CST can no
				// longer be fetched for the log.
				AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_PIS oldclasse = SelectByGUID(GUID);//Adicionado para Logs

				// When no row has this GUID, oldclasse is null and the message is built with an
				// empty name, for example "NFModelo5565_itens_PIS '' excluído.".
				string logDelete = getLogDelete(oldclasse?.CST.ToString());//Adicionado para Logs

				// The comparison is written with the parameter on the left; equality is symmetric,
				// so it matches the same rows as GUID = @GUID.
				string strSql = string.Format(@"DELETE FROM NFModelo5565_itens_PIS WHERE @GUID = GUID");

				_cn.ComandoSQL.CommandText = strSql;

				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

				ErrorComando Err = _cn.ExecutaComando();

				// A log is written only when the statement really removed a row; a GUID that
				// matched nothing produces no log entry.
				if (Err.LinhasAfetadas > 0)
				{
					// Any exception while writing the log is caught and discarded, so the delete
					// result in Err is returned whether or not the log was stored.
					try
					{
						AcessoBanco.Logs oLogsBanco = new AcessoBanco.Logs();//Adicionado para Logs
						AcessoDados.Logs oLogs = new AcessoDados.Logs();
						oLogs.EmpresaID = _userBO.EmpresaID.Value;
						oLogs.CadastroID = _userBO.UserID.Value;
						// The log is linked to the deleted row by the ID captured before the
						// delete.
						oLogs.IDTabela = oldclasse.ID;
						oLogs.Tabela = "NFModelo5565_itens_PIS";
						oLogs.Tela = "NFModelo5565_itens_PIS";
						oLogs.Log = logDelete;
						oLogs.IP = _userBO.IP;
						oLogsBanco.Insert(oLogs);
					}
					catch
					{

					}
				}
				return Err;
			} else {
				return new ErrorComando{ LinhasAfetadas = -1 , Success = false , Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL."};
			}
		}

		/// <summary>
		/// Insere registro na tabela.
		/// </summary>
		/// <param name="classe">Classe que será inserida a nova linha.</param>
		public ErrorComando Insert(AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_PIS classe)
		{
			if (_userBO != null)
			{
				// The log text is fixed before the insert, using only the incoming CST value, for
				// example CST 1 gives "NFModelo5565_itens_PIS '1' inserido.".
				string logInsert = getLogInsert(classe.CST.ToString());//Adicionado para Logs

				// The INSERT is passed through Utils.Get_InsertSQL_DBCCCHECKIDENT with the table
				// name and its identity column; the final result must still carry the ID and GUID
				// columns, which are read back below.
				string strSql = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFModelo5565_itens_PIS", "ID", $@"
					INSERT INTO NFModelo5565_itens_PIS 
					(NFItenID, NotaFiscalID, Tipo, CST, BaseCalculo, Quantidade, Aliquota, AliquotaReais, Valor, CadastroID) 
					OUTPUT INSERTED.ID, INSERTED.GUID 
					VALUES 
					(@NFItenID, @NotaFiscalID, @Tipo, @CST, @BaseCalculo, @Quantidade, @Aliquota, @AliquotaReais, @Valor, @CadastroID)");

				_cn.ComandoSQL.CommandText = strSql;

				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFItenID", classe.NFItenID));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tipo", classe.Tipo));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CST", classe.CST));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculo", classe.BaseCalculo));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Quantidade", classe.Quantidade));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota", classe.Aliquota));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaReais", classe.AliquotaReais));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", classe.Valor));
				// CadastroID always comes from the logged-in user, not from the object being
				// inserted, so any value set on classe.CadastroID is ignored.
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));

				// Reset before running so that a failed insert cannot leave the ID of an earlier
				// insert in _ID.
				_id = 0;

				ErrorComando Err = new ErrorComando();
				// ExecutaSelect is used rather than ExecutaComando because the OUTPUT clause
				// returns the new ID and GUID as a result row.
				DataTable dt = _cn.ExecutaSelect(ref Err);

				if (Err.Success && dt != null && dt.Rows.Count > 0)
				{
					// The new identity is copied both into _ID and into the caller's object, and
					// the database-generated GUID is written back too, so the caller can later
					// pass the same object to Update or Delete.
					_id = long.Parse(dt.Rows[0]["ID"].ToString());
					classe.ID = long.Parse(dt.Rows[0]["ID"].ToString());
					classe.GUID = (Guid)dt.Rows[0]["GUID"];

					// Log failures are swallowed here as well; the insert has already committed by
					// this point and its Err is returned unchanged.
					try
					{
						AcessoBanco.Logs oLogsBanco = new AcessoBanco.Logs();//Adicionado para Logs
						AcessoDados.Logs oLogs = new AcessoDados.Logs();
						oLogs.EmpresaID = _userBO.EmpresaID.Value;
						oLogs.CadastroID = _userBO.UserID.Value;
						oLogs.IDTabela = classe.ID;
						oLogs.Tabela = "NFModelo5565_itens_PIS";
						oLogs.Tela = "NFModelo5565_itens_PIS";
						oLogs.Log = logInsert;
						oLogs.IP = _userBO.IP;
						oLogsBanco.Insert(oLogs);
					}
					catch
					{

					}
				}
				return Err;
			} else {
				return new ErrorComando{ LinhasAfetadas = -1 , Success = false , Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL."};
			}
		}

		/// <summary>
		/// Salvar registro.
		/// </summary>
		/// <param name="classe">Classe que será atualizada.</param>
		public ErrorComando Update(AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_PIS classe)
		{
			if (_userBO != null)
			{
				// The current row is read first so the log can compare stored values with the new
				// ones.
				AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_PIS oldclasse = SelectByGUID(classe.GUID);//Adicionado para Logs

				// When the GUID is not found the log text is empty; getLogUpdate also returns an
				// empty string when no compared property differs.
				string logUpdate = oldclasse == null ? "" : getLogUpdate(oldclasse, classe);//Adicionado para Logs

				// Only CST, BaseCalculo, Aliquota and Valor are written; other properties of
				// classe are left unchanged in the table, even though getLogUpdate still reports
				// differences in them.
				string strSql = string.Format(@"
						UPDATE NFModelo5565_itens_PIS SET 
						CST = @CST, 
						BaseCalculo = @BaseCalculo, 
						Aliquota = @Aliquota, 
						Valor = @Valor 
						WHERE GUID = @GUID");

				_cn.ComandoSQL.CommandText = strSql;

				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CST", classe.CST));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculo", classe.BaseCalculo));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota", classe.Aliquota));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", classe.Valor));

				ErrorComando Err = _cn.ExecutaComando();

				// The log is written only when a row was updated; if oldclasse was null, reading
				// its ID throws inside the try and the log is silently skipped.
				if (Err.LinhasAfetadas > 0)
				{
					try
					{
						AcessoBanco.Logs oLogsBanco = new AcessoBanco.Logs();//Adicionado para Logs
						AcessoDados.Logs oLogs = new AcessoDados.Logs();
						oLogs.EmpresaID = _userBO.EmpresaID.Value;
						oLogs.CadastroID = _userBO.UserID.Value;
						oLogs.IDTabela = oldclasse.ID;
						oLogs.Tabela = "NFModelo5565_itens_PIS";
						oLogs.Tela = "NFModelo5565_itens_PIS";
						oLogs.Log = logUpdate;
						oLogs.IP = _userBO.IP;
						oLogsBanco.Insert(oLogs);
					}
					catch
					{

					}
				}
				return Err;
			} else {
				return new ErrorComando{ LinhasAfetadas = -1 , Success = false , Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."};
			}
		}

		/// <summary>
		/// Retorna os registros paginados para o datatable.
		/// </summary>
		/// <param name="datatable">DataTableAjaxPostModelBO.</param>
		public List<AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_PIS> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
		{
			if (_userBO != null)
			{
				// Starts empty and is returned empty, not null, when the query fails or matches
				// nothing.
				List<AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_PIS> classe = new List<AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_PIS>();

				StringBuilder strSql = new StringBuilder();

				// Optional filter on an Ativo column, taken from the grid column whose data name
				// is "Ativo".
				var Ativo = "";
				if (datatable.columns.Find(x => x.data == "Ativo") != null)
				{
					if (!String.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
					{
						Ativo = String.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue(""));
					}
				}

				// Only tokens that parse as whole numbers survive, so input "1, x, 2" becomes
				// "1,2"; this is the only value placed straight into the SQL text, which is why
				// non-numeric tokens are dropped.
				Ativo = String.Join(",", Ativo.Split(',').Select(x => x.Trim()).Where(x => long.TryParse(x, out _)));

				// For example "1,2" yields " AND Ativo in (1,2)"; with nothing left the filter is
				// omitted.
				Ativo = String.IsNullOrEmpty(Ativo) ? "" : " AND Ativo in (" + Ativo + ")";

				// Rows are limited to notes whose parent NFModelo5565 belongs to the user's
				// company; the CST filter uses LIKE, so an empty @CST becomes the pattern '%%' and
				// matches every non-null CST.
				var strWhere = $@"       FROM NFModelo5565_itens_PIS WITH (NOLOCK) 
                                WHERE NotaFiscalID IN (SELECT NotaFiscalID FROM NFModelo5565 WITH (NOLOCK) WHERE EmpresaID = @EmpresaID) 
                                {Ativo}
                                AND (@CST IS NULL OR CST LIKE '%' + @CST + '%' )
                                ";

				//Verificar se não tem dados recalcular. Só calcular na primeira consulta para melhorar a performance. 
				if (datatable.recordsTotal == 0)
				{
					// The total count is computed in SQL only on the first request, when the
					// caller passes recordsTotal 0.
					strSql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
					strSql.AppendLine($@"{strWhere}); ");
				}

				// On later pages the caller's known total is embedded as a literal, for example
				// recordsTotal 57 gives "SELECT 57 AS QuantidadeTotal"; COUNT_BIG(1) OVER() is
				// evaluated before OFFSET and FETCH, so Resultados is the filtered count, not the
				// page size.
				strSql.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                ID, GUID, NFItenID, NotaFiscalID, Tipo, CST, BaseCalculo, Quantidade, Aliquota, AliquotaReais, Valor, CadastroID, DataCadastro 
                {strWhere}");

				if (datatable.order.Count > 0)
				{
					var order = datatable.order[0];
					// order.column is an index into datatable.columns, so it must be a valid
					// position in that list.
					var column = datatable.columns[order.column];
					var colname = column.data;
					// GUID has no usable sort order here, so a GUID sort is turned into a sort by
					// ID.
					if (column.data == "GUID")
						colname = "ID";

					var allowedColumns = new[] { "QuantidadeTotal", "Resultados", "ID", "NFItenID", "NotaFiscalID", "Tipo", "CST", "BaseCalculo", "Quantidade", "Aliquota", "AliquotaReais", "Valor", "CadastroID", "DataCadastro" };
					// The column name goes straight into the ORDER BY text, so any name outside
					// this list, compared without regard to case, falls back to ID.
					if (!allowedColumns.Contains(colname, StringComparer.OrdinalIgnoreCase))
						colname = "ID";
					// Any direction other than "asc", in any case, becomes DESC; a null direction
					// also gives DESC.
					var dir = order.dir?.ToUpper() == "ASC" ? "ASC" : "DESC";

					// Only the first sort entry is used; OFFSET and FETCH need an ORDER BY, which
					// is why both branches add one.
					strSql.AppendLine($"ORDER BY {colname} {dir} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
				}
				else
				{
					// With no sort requested, no sort key is given, so paging order is left to SQL
					// Server.
					strSql.AppendLine("ORDER BY (SELECT NULL) OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
				}

				_cn.ComandoSQL.CommandText = strSql.ToString();

				// @EmpresaID feeds the company subquery in strWhere; @Start and @Length come
				// straight from the grid request and drive OFFSET and FETCH.
				_cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
				_cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
				_cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
				_cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search != null && !String.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : "");
				// The CST filter value is trimmed, and a null search value is sent as an empty
				// string, which the LIKE pattern turns into match-all.
				_cn.ComandoSQL.Parameters.AddWithValue("@CST", datatable.columns?.Find(x => x.data == "CST").search.value?.Trim() ?? "");

				ErrorComando Err = new ErrorComando();
				DataTable dt = _cn.ExecutaSelect(ref Err);

				if (Err.Success && dt != null && dt.Rows.Count > 0)
				{
					foreach (DataRow dr in dt.Rows)
					{
						AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_PIS oClasse = new AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_PIS();

						oClasse.ID = long.Parse(dr["ID"].ToString());
						// Each cast requires the column's exact CLR type, such as int for CST and
						// CadastroID and long for NFItenID; a different type or a NULL value
						// raises InvalidCastException.
						oClasse.GUID = (Guid)dr["GUID"];
						oClasse.NFItenID = (long)dr["NFItenID"];
						oClasse.NotaFiscalID = (long)dr["NotaFiscalID"];
						oClasse.Tipo = dr["Tipo"].ToString();
						oClasse.CST = (int)dr["CST"];
						oClasse.BaseCalculo = (decimal)dr["BaseCalculo"];
						oClasse.Quantidade = (decimal)dr["Quantidade"];
						oClasse.Aliquota = (decimal)dr["Aliquota"];
						oClasse.AliquotaReais = (decimal)dr["AliquotaReais"];
						oClasse.Valor = (decimal)dr["Valor"];
						oClasse.CadastroID = (int)dr["CadastroID"];
						oClasse.DataCadastro = (DateTime)dr["DataCadastro"];

						classe.Add(oClasse);
					}
					// Both counts are read from the first row, since every row carries the same
					// values; when no rows come back the request keeps its earlier counts.
					datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue((long)0);
					datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue((long)0);
				}
				return classe;
			}
			else
			{
				// A null result here means no user, unlike the empty list returned for a query
				// that finds nothing.
				return null;
			}
		}


		/// <summary>
		/// Retorna uma classe do registro de acordo com o ID.
		/// </summary>
		public AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_PIS SelectByID(long ID)
		{
			if (_userBO != null)
			{
				string strSql = string.Format(@"
				SELECT 
				ID, GUID, NFItenID, NotaFiscalID, Tipo, CST, BaseCalculo, Quantidade, 
				Aliquota, AliquotaReais, Valor, CadastroID, DataCadastro
				FROM NFModelo5565_itens_PIS WITH (NOLOCK) 
				WHERE ID = @ID");

				_cn.ComandoSQL.CommandText = strSql;

				// ID is expected to identify at most one row; only the first row returned is
				// mapped.
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", ID));

				ErrorComando Err = new ErrorComando();
				DataTable dt = _cn.ExecutaSelect(ref Err);

				// Returns null for three cases: no user, a failed query, or no matching row;
				// callers cannot tell them apart from the result.
				if (Err.Success && dt != null && dt.Rows.Count > 0)
				{
					return new AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_PIS
					{
						ID = long.Parse(dt.Rows[0]["ID"].ToString()),
						GUID = (Guid)dt.Rows[0]["GUID"],
						NFItenID = (long)dt.Rows[0]["NFItenID"],
						NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"],
						Tipo = dt.Rows[0]["Tipo"].ToString(),
						CST = (int)dt.Rows[0]["CST"],
						BaseCalculo = (decimal)dt.Rows[0]["BaseCalculo"],
						Quantidade = (decimal)dt.Rows[0]["Quantidade"],
						Aliquota = (decimal)dt.Rows[0]["Aliquota"],
						AliquotaReais = (decimal)dt.Rows[0]["AliquotaReais"],
						Valor = (decimal)dt.Rows[0]["Valor"],
						CadastroID = (int)dt.Rows[0]["CadastroID"],
						DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
					};
				}
				else
					return null;
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Retorna uma classe do registro de acordo com o GUID.
		/// </summary>
		public AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_PIS SelectByGUID(Guid GUID)
		{
			if (_userBO != null)
			{
				string strSql = string.Format(@"
				SELECT 
				ID, GUID, NFItenID, NotaFiscalID, Tipo, CST, BaseCalculo, Quantidade, 
				Aliquota, AliquotaReais, Valor, CadastroID, DataCadastro
				FROM NFModelo5565_itens_PIS WITH (NOLOCK) 
				WHERE GUID = @GUID");

				_cn.ComandoSQL.CommandText = strSql;

				// Delete and Update rely on this method to capture the stored row before they
				// change it.
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

				ErrorComando Err = new ErrorComando();
				DataTable dt = _cn.ExecutaSelect(ref Err);

				// As in SelectByID, only the first row is mapped, and null covers failure, no
				// match and no user alike.
				if (Err.Success && dt != null && dt.Rows.Count > 0)
				{
					return new AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_PIS
					{
						ID = long.Parse(dt.Rows[0]["ID"].ToString()),
						GUID = (Guid)dt.Rows[0]["GUID"],
						NFItenID = (long)dt.Rows[0]["NFItenID"],
						NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"],
						Tipo = dt.Rows[0]["Tipo"].ToString(),
						CST = (int)dt.Rows[0]["CST"],
						BaseCalculo = (decimal)dt.Rows[0]["BaseCalculo"],
						Quantidade = (decimal)dt.Rows[0]["Quantidade"],
						Aliquota = (decimal)dt.Rows[0]["Aliquota"],
						AliquotaReais = (decimal)dt.Rows[0]["AliquotaReais"],
						Valor = (decimal)dt.Rows[0]["Valor"],
						CadastroID = (int)dt.Rows[0]["CadastroID"],
						DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
					};
				}
				else
					return null;
			}
			else
			{
				return null;
			}
		}


		/// <summary>
		/// Retorna uma lista de registros de acordo com o FKID selecionado.
		/// para obter esse valor é bem simples, para isso no select abaixo ao invez de colocar o nome do campo
		/// coloque o nome da tabela seguido de _FKID e adicione esse campo as colunas de retorno, entao será possivel 
		/// acessar esse campo via FKID. adicione dentro do for de preferencia.
		/// EX: SELECT NomeTabela1.Nome NomeTabela1_FKID ....
		/// </summary>
		/// <param name="XYZ">ID do Pai.</param>
		/// <returns>lista de dados da tabela.</returns>
		public List<AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_PIS> SelectListByXYZ(object XYZ)
		{
			if (_userBO != null)
			{
				// The filter is on a column literally named XYZ, and the value is sent as an
				// untyped object parameter.
				string strSql = string.Format(@"
				SELECT 
				ID, GUID, NFItenID, NotaFiscalID, Tipo, CST, BaseCalculo, Quantidade, 
				Aliquota, AliquotaReais, Valor, CadastroID, DataCadastro
				FROM NFModelo5565_itens_PIS WITH (NOLOCK) 
				WHERE XYZ = @XYZ");

				_cn.ComandoSQL.CommandText = strSql;

				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

				ErrorComando Err = new ErrorComando();
				DataTable dt = _cn.ExecutaSelect(ref Err);

				// This method returns null, not an empty list, when nothing matches, so callers
				// must check for null before iterating.
				if (Err.Success && dt != null && dt.Rows.Count > 0)
				{
					List<AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_PIS> List = new List<AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_PIS>();

					foreach (DataRow dr in dt.Rows)
					{
						AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_PIS oClasse = new AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_PIS();

						oClasse.ID = long.Parse(dr["ID"].ToString());
						oClasse.GUID = (Guid)dr["GUID"];
						oClasse.NFItenID = (long)dr["NFItenID"];
						oClasse.NotaFiscalID = (long)dr["NotaFiscalID"];
						oClasse.Tipo = dr["Tipo"].ToString();
						oClasse.CST = (int)dr["CST"];
						oClasse.BaseCalculo = (decimal)dr["BaseCalculo"];
						oClasse.Quantidade = (decimal)dr["Quantidade"];
						oClasse.Aliquota = (decimal)dr["Aliquota"];
						oClasse.AliquotaReais = (decimal)dr["AliquotaReais"];
						oClasse.Valor = (decimal)dr["Valor"];
						oClasse.CadastroID = (int)dr["CadastroID"];
						oClasse.DataCadastro = (DateTime)dr["DataCadastro"];

						List.Add(oClasse);
					}
					return List;
				}
				else
					return null;
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Builds the delete message from strItem and the given name, for example
		/// "NFModelo5565_itens_PIS '5' excluído." for CST 5.
		/// </summary>
		private string getLogDelete(string Nome)
		{
			StringBuilder s = new StringBuilder();

			s.Append(strItem + " '" + Nome + "' excluído.");

			return s.ToString();
		}
		/// <summary>
		/// Builds the insert message in the same form, ending in "inserido.".
		/// </summary>
		private string getLogInsert(string Nome)
		{
			StringBuilder s = new StringBuilder();

			s.Append(strItem + " '" + Nome + "' inserido.");

			return s.ToString();
		}
		/// <summary>
		/// Compares the old and new objects property by property and adds one line per difference;
		/// for example CST changing from 1 to 6 gives the line "CST do nfmodelo5565_itens_pis
		/// alterado de '1' para '6'.".
		/// </summary>
		private string getLogUpdate(AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_PIS OLD, AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_PIS NEW)
		{
			StringBuilder s = new StringBuilder();

			if (OLD.GUID != NEW.GUID)
			{
				s.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID.ToString() + "' para '" + NEW.GUID.ToString() + "'.\n");
			}
			if (OLD.NFItenID != NEW.NFItenID)
			{
				s.Append("NFItenID do " + strItem.ToLower() + " alterado de '" + OLD.NFItenID.ToString() + "' para '" + NEW.NFItenID.ToString() + "'.\n");
			}
			if (OLD.NotaFiscalID != NEW.NotaFiscalID)
			{
				s.Append("NotaFiscalID do " + strItem.ToLower() + " alterado de '" + OLD.NotaFiscalID.ToString() + "' para '" + NEW.NotaFiscalID.ToString() + "'.\n");
			}
			if (OLD.Tipo != NEW.Tipo)
			{
				s.Append("Tipo do " + strItem.ToLower() + " alterado de '" + OLD.Tipo + "' para '" + NEW.Tipo + "'.\n");
			}
			if (OLD.CST != NEW.CST)
			{
				s.Append("CST do " + strItem.ToLower() + " alterado de '" + OLD.CST.ToString() + "' para '" + NEW.CST.ToString() + "'.\n");
			}
			if (OLD.BaseCalculo != NEW.BaseCalculo)
			{
				s.Append("BaseCalculo do " + strItem.ToLower() + " alterado de '" + OLD.BaseCalculo.ToString() + "' para '" + NEW.BaseCalculo.ToString() + "'.\n");
			}
			if (OLD.Quantidade != NEW.Quantidade)
			{
				s.Append("Quantidade do " + strItem.ToLower() + " alterado de '" + OLD.Quantidade.ToString() + "' para '" + NEW.Quantidade.ToString() + "'.\n");
			}
			if (OLD.Aliquota != NEW.Aliquota)
			{
				s.Append("Aliquota do " + strItem.ToLower() + " alterado de '" + OLD.Aliquota.ToString() + "' para '" + NEW.Aliquota.ToString() + "'.\n");
			}
			if (OLD.AliquotaReais != NEW.AliquotaReais)
			{
				s.Append("AliquotaReais do " + strItem.ToLower() + " alterado de '" + OLD.AliquotaReais.ToString() + "' para '" + NEW.AliquotaReais.ToString() + "'.\n");
			}
			if (OLD.Valor != NEW.Valor)
			{
				s.Append("Valor do " + strItem.ToLower() + " alterado de '" + OLD.Valor.ToString() + "' para '" + NEW.Valor.ToString() + "'.\n");
			}
			if (OLD.CadastroID != NEW.CadastroID)
			{
				s.Append("CadastroID do " + strItem.ToLower() + " alterado de '" + OLD.CadastroID.ToString() + "' para '" + NEW.CadastroID.ToString() + "'.\n");
			}
			if (OLD.DataCadastro != NEW.DataCadastro)
			{
				s.Append("DataCadastro do " + strItem.ToLower() + " alterado de '" + OLD.DataCadastro.ToString() + "' para '" + NEW.DataCadastro.ToString() + "'.\n");
			}

			// The header naming the new CST is added only when at least one line was written, so
			// identical objects give an empty string and Update logs an empty message.
			if (s.ToString() != "")
			{
				s.Insert(0, strItem + " '" + NEW.CST.ToString() + "' alterado:\n");
			}

			return s.ToString();
		}

		#endregion

	}
}

/*
 * Reads and writes rows of the NFSeCampinas_RPSRemessaErrosRetorno table through one Connection
 * object. Each method fills that object's ComandoSQL with SQL text and parameters before running
 * it. Insert, Update and Delete need a non-null UsuarioBO and build a Portuguese audit text;
 * Update and Delete first read the current row by GUID for that text. Once a write succeeds, they
 * record the text through Logs and ignore any logging exception. The select methods map each
 * DataRow into the AcessoDados entity, and SelectDataToDatatable builds a paged, sorted, filtered
 * query and writes the row counts back into the request object it was given.
 */
using SyriVia.BusinessObject;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFServico
{
	using AcessoDados = SyriVia.Classes.AcessoDados.NotasFiscais.NFServico;

	/// <summary>
	/// Every public method works on the same _cn instance, so each one sets CommandText and adds
	/// its own parameters before calling ExecutaComando or ExecutaSelect.
	/// </summary>
	public class NFSeCampinas_RPSRemessaErrosRetorno
	{
		/// <summary>
		/// Created once per instance in the constructor; the parameter names each method adds must
		/// match the placeholders in the SQL text it sets on this command.
		/// </summary>
		Connection _cn;
		/// <summary>
		/// Supplies EmpresaID, UserID and IP for the company filter, the CadastroID fallback and
		/// the audit entries; every public method stops early when it is null.
		/// </summary>
		UsuarioBO _userBO;

		/// <summary>
		/// Set to 0 at the start of each Insert and to the database-assigned ID when the OUTPUT row
		/// comes back, so after a failed insert it reads 0.
		/// </summary>
		long _nFSeCampinas_RPSRemessaErrosRetornoID;
public long _NFSeCampinas_RPSRemessaErrosRetornoID { get { return _nFSeCampinas_RPSRemessaErrosRetornoID; } set { _nFSeCampinas_RPSRemessaErrosRetornoID = value; } }

/// <summary>
/// Used as the prefix of every audit message built by the getLog methods, and lower-cased inside
/// the per-field lines of the update log.
/// </summary>
string strItem = "NFSeCampinas_RPSRemessaErrosRetorno";

        /// <summary>
        /// userBO may be left out, but then Insert, Update and Delete return a failed ErrorComando
        /// with LinhasAfetadas -1, and the selects return null.
        /// </summary>
        public NFSeCampinas_RPSRemessaErrosRetorno(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Deletes the row whose GUID matches and returns the ErrorComando from ExecutaComando; an
        /// audit entry is written only when at least one row was affected.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
		{
            // Without a user there is no company, user or IP to log, so the method returns
            // LinhasAfetadas -1 with Success false instead of touching the table.
            if (_userBO != null)
            {
				// The row is read before the DELETE runs so that its numeric ID is still available
				// for the log message and the IDTabela of the audit entry.
				var classe = SelectByGUID(GUID);
				string log = this.getLogDelete(classe.NFSeCampinas_RPSRemessaErrosRetornoID.ToString());

                string commandSQL = string.Format(@"DELETE FROM NFSeCampinas_RPSRemessaErrosRetorno WHERE @GUID = GUID");

                _cn.ComandoSQL.CommandText = commandSQL;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                // The false argument is passed straight to the shared Connection; the result
                // carries LinhasAfetadas, which decides whether anything gets logged.
                ErrorComando erro = _cn.ExecutaComando(false);

                // A GUID that matches nothing gives 0 affected rows, so no audit entry is written
                // for a delete that changed nothing.
                if (erro.LinhasAfetadas > 0)
				{
					// Logging runs after the row is already gone; the empty catch keeps a logging
					// failure from changing the ErrorComando returned to the caller.
					try
					{
						Logs Log = new Logs(null);
                        SyriVia.Classes.AcessoDados.Logs logDados = new SyriVia.Classes.AcessoDados.Logs();

						logDados.EmpresaID = _userBO.EmpresaID.Value;
						logDados.CadastroID = _userBO.UserID.Value;
						logDados.IDTabela = classe.NFSeCampinas_RPSRemessaErrosRetornoID;
						logDados.Tabela = "NFSeCampinas_RPSRemessaErrosRetorno";
						logDados.Tela = "NFSeCampinas_RPSRemessaErrosRetorno";
						logDados.Log = log;
						logDados.IP = _userBO.IP;

						Log.Insert(logDados);
					}
					catch { }
				}

                return erro;
            }
            else
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
        }

		/// <summary>
		/// Inserts one row from classe and, on success, copies the new ID and GUID back into classe
		/// and into _NFSeCampinas_RPSRemessaErrosRetornoID.
		/// </summary>
		public ErrorComando Insert(AcessoDados.NFSeCampinas_RPSRemessaErrosRetorno classe)
		{
			if (_userBO != null)
			{
				string log = this.getLogInsert(classe.NFSeCampinas_RPSRemessaErrosRetornoID.ToString());

				// COL_LENGTH returns NULL when the table has no CadastroID column, so the batch
				// picks the INSERT that fills CadastroID when that column exists and the one
				// without it otherwise. OUTPUT returns the new ID and GUID as a one-row result
				// set.
				string commandSQL = $@"
                    IF COL_LENGTH('NFSeCampinas_RPSRemessaErrosRetorno', 'CadastroID') IS NOT NULL
                    BEGIN
					    INSERT INTO NFSeCampinas_RPSRemessaErrosRetorno 
					    (NFSeCampinas_RPSRemessaID, ErroItem, Codigo, Descricao, NumeroLote, InscricaoPrestador, SerieRPS, NumeroRPS, DataEmissaoRPS, RazaoSocialPrestador, CadastroID, DataCadastro) 
					    OUTPUT INSERTED.NFSeCampinas_RPSRemessaErrosRetornoID, INSERTED.GUID 
					    VALUES 
					    (@NFSeCampinas_RPSRemessaID, @ErroItem, @Codigo, @Descricao, @NumeroLote, @InscricaoPrestador, @SerieRPS, @NumeroRPS, @DataEmissaoRPS, @RazaoSocialPrestador, @CadastroID, GETDATE())
                    END
                    ELSE
                    BEGIN
					    INSERT INTO NFSeCampinas_RPSRemessaErrosRetorno 
					    (NFSeCampinas_RPSRemessaID, ErroItem, Codigo, Descricao, NumeroLote, InscricaoPrestador, SerieRPS, NumeroRPS, DataEmissaoRPS, RazaoSocialPrestador, DataCadastro) 
					    OUTPUT INSERTED.NFSeCampinas_RPSRemessaErrosRetornoID, INSERTED.GUID 
					    VALUES 
					    (@NFSeCampinas_RPSRemessaID, @ErroItem, @Codigo, @Descricao, @NumeroLote, @InscricaoPrestador, @SerieRPS, @NumeroRPS, @DataEmissaoRPS, @RazaoSocialPrestador, GETDATE())
                    END
					";


				_cn.ComandoSQL.CommandText = commandSQL;

				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSeCampinas_RPSRemessaID", classe.NFSeCampinas_RPSRemessaID));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ErroItem", classe.ErroItem));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", classe.Codigo));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroLote", classe.NumeroLote));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@InscricaoPrestador", classe.InscricaoPrestador));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@SerieRPS", classe.SerieRPS));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroRPS", classe.NumeroRPS));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataEmissaoRPS", classe.DataEmissaoRPS));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@RazaoSocialPrestador", classe.RazaoSocialPrestador));

				// A CadastroID of 0 or less falls back to the current user; for example
				// classe.CadastroID 0 with UserID 42 stores 42, while classe.CadastroID 7 stores
				// 7.
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (classe.CadastroID > 0 ? classe.CadastroID : _userBO.UserID.Value)));

				// Reset before executing so a failed insert leaves 0 here instead of the ID from
				// an earlier call.
				_nFSeCampinas_RPSRemessaErrosRetornoID = 0;


				ErrorComando error = new ErrorComando();
				// ExecutaSelect is used instead of ExecutaComando because the OUTPUT clause sends
				// back a row that has to be read.
				var dt = _cn.ExecutaSelect(ref error);
				// Success alone is not enough: the ID and GUID exist only if the OUTPUT row came
				// back, so the row count is checked before Rows[0] is read.
				if (error.Success == true && dt != null && dt.Rows.Count > 0)
				{
					// The value is parsed from its string form, so any integer column type the
					// database returns ends up as a long here and in classe.
					_nFSeCampinas_RPSRemessaErrosRetornoID = long.Parse(dt.Rows[0]["NFSeCampinas_RPSRemessaErrosRetornoID"].ToString());
					classe.NFSeCampinas_RPSRemessaErrosRetornoID = long.Parse(dt.Rows[0]["NFSeCampinas_RPSRemessaErrosRetornoID"].ToString());
					classe.GUID = Guid.Parse(dt.Rows[0]["GUID"].ToString());

					// As in Delete, the audit entry is written only after the insert has produced
					// a row, and any logging exception is discarded.
					try
					{
						Logs Log = new Logs(null);
						SyriVia.Classes.AcessoDados.Logs logDados = new SyriVia.Classes.AcessoDados.Logs();

						logDados.EmpresaID = _userBO.EmpresaID.Value;
						logDados.CadastroID = _userBO.UserID.Value;
						logDados.IDTabela = classe.NFSeCampinas_RPSRemessaErrosRetornoID;
						logDados.Tabela = "NFSeCampinas_RPSRemessaErrosRetorno";
						logDados.Tela = "NFSeCampinas_RPSRemessaErrosRetorno";
						logDados.Log = log;
						logDados.IP = _userBO.IP;

						Log.Insert(logDados);
					}
					catch { }
				}


				return error;
			}
			else
				return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
		}

		/// <summary>
		/// Overwrites every column of the row found by classe.GUID with the values in classe, and
		/// logs the field-by-field differences when a row was changed.
		/// </summary>
		public ErrorComando Update(AcessoDados.NFSeCampinas_RPSRemessaErrosRetorno classe)
		{
			if (_userBO != null)
			{
				// The stored version is loaded before the UPDATE so getLogUpdate can compare old
				// and new values; after the update that comparison would no longer be possible.
				AcessoDados.NFSeCampinas_RPSRemessaErrosRetorno old = SelectByGUID(classe.GUID);
				string log = this.getLogUpdate(old, classe);

				// GUID is both the key in WHERE and a SET target with the same parameter, so it
				// keeps its value. DataCadastro is not set by the server here; it is overwritten
				// with whatever classe carries.
				string commandSQL = string.Format($@"
						UPDATE NFSeCampinas_RPSRemessaErrosRetorno SET 
						GUID = @GUID, 
						NFSeCampinas_RPSRemessaID = @NFSeCampinas_RPSRemessaID, 
						ErroItem = @ErroItem, 
						Codigo = @Codigo, 
						Descricao = @Descricao, 
						NumeroLote = @NumeroLote, 
						InscricaoPrestador = @InscricaoPrestador, 
						SerieRPS = @SerieRPS, 
						NumeroRPS = @NumeroRPS, 
						DataEmissaoRPS = @DataEmissaoRPS, 
						RazaoSocialPrestador = @RazaoSocialPrestador, 
						DataCadastro = @DataCadastro
						WHERE GUID = @GUID");

				_cn.ComandoSQL.CommandText = commandSQL;

				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSeCampinas_RPSRemessaID", classe.NFSeCampinas_RPSRemessaID));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ErroItem", classe.ErroItem));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", classe.Codigo));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroLote", classe.NumeroLote));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@InscricaoPrestador", classe.InscricaoPrestador));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@SerieRPS", classe.SerieRPS));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroRPS", classe.NumeroRPS));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataEmissaoRPS", classe.DataEmissaoRPS));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@RazaoSocialPrestador", classe.RazaoSocialPrestador));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataCadastro", classe.DataCadastro));

				// LinhasAfetadas is 0 when no row has that GUID; then the error object is returned
				// and no log is written.
				ErrorComando error = _cn.ExecutaComando(false);

				if (error.LinhasAfetadas > 0)
				{
					try
					{
						Logs Log = new Logs(null);
						SyriVia.Classes.AcessoDados.Logs logDados = new SyriVia.Classes.AcessoDados.Logs();

						logDados.EmpresaID = _userBO.EmpresaID.Value;
						logDados.CadastroID = _userBO.UserID.Value;
						// The ID comes from the row read before the update, because the UPDATE
						// statement never writes the ID column.
						logDados.IDTabela = old.NFSeCampinas_RPSRemessaErrosRetornoID;
						logDados.Tabela = "NFSeCampinas_RPSRemessaErrosRetorno";
						logDados.Tela = "NFSeCampinas_RPSRemessaErrosRetorno";
						logDados.Log = log;
						logDados.IP = _userBO.IP;

						Log.Insert(logDados);
					}
					catch { }
				}

				return error;
			}
			else
				return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
		}

		/// <summary>
		/// Returns every row for the user's company as a raw DataTable, newest ID first because of
		/// ORDER BY 1 DESC on the ID column; returns null when there is no user.
		/// </summary>
		public DataTable SelectDataByEmpresaID()
		{
			if (_userBO == null)
				return null;

			// WITH (NOLOCK) reads without waiting on writers' locks, so rows from transactions
			// that are not yet committed can appear in the result.
			string commandSQL = string.Format($@"
				SELECT NFSeCampinas_RPSRemessaErrosRetornoID, GUID, NFSeCampinas_RPSRemessaID, ErroItem, Codigo, Descricao, NumeroLote, InscricaoPrestador, SerieRPS, NumeroRPS, DataEmissaoRPS, RazaoSocialPrestador, DataCadastro
				FROM NFSeCampinas_RPSRemessaErrosRetorno WITH (NOLOCK) 
				where EmpresaID = @EmpresaID order by 1 desc");

			_cn.ComandoSQL.CommandText = commandSQL;

			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID));

			ErrorComando error = new ErrorComando();
			return _cn.ExecutaSelect(ref error);
		}

		/// <summary>
		/// Serves one page of a DataTables-style request: it builds the WHERE clause from the
		/// column filters, picks the sort column, applies OFFSET/FETCH paging and maps the page
		/// into entities.
		/// </summary>
		public List<AcessoDados.NFSeCampinas_RPSRemessaErrosRetorno> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
		{
			if (_userBO == null)
				return null;

			List<AcessoDados.NFSeCampinas_RPSRemessaErrosRetorno> retorno = new List<AcessoDados.NFSeCampinas_RPSRemessaErrosRetorno>();


			StringBuilder sbSQLComandos = new StringBuilder();


			// The Ativo column filter arrives as one comma-separated string in search.value; it
			// stays empty when the column is absent or has no search value.
			string Ativo = "";
			if (datatable.columns.Find(x => x.data == "Ativo") != null)
            {
				if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
					Ativo = string.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue(""));
			}
			// Each value gets its own parameter instead of being pasted into the SQL; for example
			// "1, 0" adds @Ativo0 = '1' and @Ativo1 = '0' after trimming.
			List<string> parametrosAtivo = new List<string>();
			if (!string.IsNullOrEmpty(Ativo))
			{
				string[] valoresAtivo = Ativo.Split(',');
				for (int i = 0; i < valoresAtivo.Length; i++)
				{
					parametrosAtivo.Add("@Ativo" + i);
					_cn.ComandoSQL.Parameters.AddWithValue("@Ativo" + i, valoresAtivo[i].Trim());
				}
			}
			// The filter string is replaced by the SQL fragment; with the two values above it
			// becomes " AND Ativo in (@Ativo0,@Ativo1)", and with no values it is empty so no
			// Ativo condition is added.
			Ativo = parametrosAtivo.Count == 0 ? "" : " AND Ativo in (" + string.Join(",", parametrosAtivo) + ")";

			// The FROM/WHERE part is shared by the count and the page query, so both see the same
			// filters. An empty ID search value gives the pattern '%%', which matches every row.
			string commandSQLPesq = $@"       FROM NFSeCampinas_RPSRemessaErrosRetorno WITH (NOLOCK) 
                                WHERE EmpresaID = @EmpresaID 
                                {Ativo}
                                AND (@NFSeCampinas_RPSRemessaErrosRetornoID IS NULL OR NFSeCampinas_RPSRemessaErrosRetornoID LIKE '%' + @NFSeCampinas_RPSRemessaErrosRetornoID + '%' )
                                ";

			// A recordsTotal of 0 means the total is not known yet, so the batch first counts the
			// filtered rows into @QuantidadeTotal; otherwise the number the caller sent is
			// embedded directly.
			if (datatable.recordsTotal == 0)
			{
				sbSQLComandos.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
				sbSQLComandos.AppendLine(commandSQLPesq + "); ");
			}

			// COUNT_BIG(1) OVER() counts the filtered rows before OFFSET/FETCH cuts the page, so
			// every returned row carries the full filtered count in Resultados.
			sbSQLComandos.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                NFSeCampinas_RPSRemessaErrosRetornoID, GUID, NFSeCampinas_RPSRemessaID, ErroItem, Codigo, Descricao, NumeroLote, InscricaoPrestador, SerieRPS, NumeroRPS, DataEmissaoRPS, RazaoSocialPrestador, DataCadastro 
                ");
			sbSQLComandos.AppendLine(commandSQLPesq);

			// Only the first sort entry is used; its column index selects the entry from
			// datatable.columns whose data name becomes the sort key.
			if (datatable.order.Count > 0)
			{
                string[] colunasOrdenacao = { "NFSeCampinas_RPSRemessaErrosRetornoID", "NFSeCampinas_RPSRemessaID", "ErroItem", "Codigo", "Descricao", "NumeroLote", "InscricaoPrestador", "SerieRPS", "NumeroRPS", "DataEmissaoRPS", "RazaoSocialPrestador", "DataCadastro" };
                var order = datatable.order[0];
                var column = datatable.columns[order.column];
                string col = column.data;
                // Sorting by GUID is turned into sorting by the numeric ID.
                if (column.data == "GUID") col = "NFSeCampinas_RPSRemessaErrosRetornoID";
                // Any name outside colunasOrdenacao becomes the ordinal 1, so a column name from
                // the request is only put into the SQL text when it is one of these fixed names.
                if (Array.IndexOf(colunasOrdenacao, col) < 0) col = "1";
                // Only the exact texts ASC and DESC reach the SQL; "desc" in any letter case gives
                // DESC, and null or any other value gives ASC.
                string dir = order.dir != null && order.dir.ToUpper() == "DESC" ? "DESC" : "ASC";
                sbSQLComandos.AppendLine($"ORDER BY {col} {dir} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
				sbSQLComandos.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");

			_cn.ComandoSQL.CommandText = sbSQLComandos.ToString();

			_cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);

			_cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
			_cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);

			_cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search != null ? (!string.IsNullOrEmpty(datatable.search.value) ? (datatable.search.value.Trim() ?? "") : "") : "");


			// The column filter is trimmed and sent as text; a null search value is sent as an
			// empty string, which the '%%' pattern above turns into no filtering.
			_cn.ComandoSQL.Parameters.AddWithValue("@NFSeCampinas_RPSRemessaErrosRetornoID", (datatable.columns.Find(x => x.data == "NFSeCampinas_RPSRemessaErrosRetornoID").search.value != null ? (datatable.columns.Find(x => x.data == "NFSeCampinas_RPSRemessaErrosRetornoID").search.value.Trim() ?? "") : ""));

			ErrorComando erro = new ErrorComando();
			var dt = _cn.ExecutaSelect(ref erro);
			// On a failed query or an empty page the list stays empty and recordsTotal and
			// recordsFiltered keep the values they came in with.
			if (erro.Success == true && dt != null && dt.Rows.Count > 0)
			{
				foreach (DataRow dr in dt.Rows)
				{
					// A DBNull converts to an empty string with ToString, which is how ErroItem,
					// Codigo, NumeroRPS and DataEmissaoRPS become null. The plain casts on
					// NFSeCampinas_RPSRemessaID, NumeroLote and DataCadastro need those columns to
					// hold values.
					retorno.Add(new AcessoDados.NFSeCampinas_RPSRemessaErrosRetorno()
					{
						NFSeCampinas_RPSRemessaErrosRetornoID = long.Parse(dr["NFSeCampinas_RPSRemessaErrosRetornoID"].ToString()),
                        GUID = Guid.Parse(dr["GUID"].ToString()),
                        NFSeCampinas_RPSRemessaID = (long)dr["NFSeCampinas_RPSRemessaID"],
                        ErroItem = dr["ErroItem"].ToString() == "" ? null : (int?)dr["ErroItem"],
                        Codigo = dr["Codigo"].ToString() == "" ? null : (int?)dr["Codigo"],
                        Descricao = dr["Descricao"].ToString(),
                        NumeroLote = (long)dr["NumeroLote"],
                        InscricaoPrestador = dr["InscricaoPrestador"].ToString(),
                        SerieRPS = dr["SerieRPS"].ToString(),
                        NumeroRPS = dr["NumeroRPS"].ToString() == "" ? null : (long?)dr["NumeroRPS"],
                        DataEmissaoRPS = dr["DataEmissaoRPS"].ToString() == "" ? null : (DateTime?)dr["DataEmissaoRPS"],
                        RazaoSocialPrestador = dr["RazaoSocialPrestador"].ToString(),
                        DataCadastro = (DateTime)dr["DataCadastro"],
                    });
				}

				// The counts are read from the first row only, because QuantidadeTotal and
				// Resultados carry the same value on every row of the page.
				datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue(0L);
				datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue(0L);
			}
			return retorno;
		}

		/// <summary>
		/// Looks up one row by its numeric ID and returns null when there is no user, the query
		/// fails or no row matches.
		/// </summary>
		public AcessoDados.NFSeCampinas_RPSRemessaErrosRetorno SelectByID(long NFSeCampinas_RPSRemessaErrosRetornoID)
		{
			if (_userBO == null)
				return null;

			string commandSQL = string.Format($@"
				SELECT NFSeCampinas_RPSRemessaErrosRetornoID, GUID, NFSeCampinas_RPSRemessaID, ErroItem, Codigo, Descricao, NumeroLote, InscricaoPrestador, SerieRPS, NumeroRPS, DataEmissaoRPS, RazaoSocialPrestador, DataCadastro 
			    FROM NFSeCampinas_RPSRemessaErrosRetorno WITH (NOLOCK)  
				WHERE NFSeCampinas_RPSRemessaErrosRetornoID = @NFSeCampinas_RPSRemessaErrosRetornoID");


			_cn.ComandoSQL.CommandText = commandSQL;

			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSeCampinas_RPSRemessaErrosRetornoID", NFSeCampinas_RPSRemessaErrosRetornoID));

			ErrorComando erro = new ErrorComando();
			var dt = _cn.ExecutaSelect(ref erro);
			// Only Rows[0] is mapped; the WHERE clause compares the ID column for equality.
			if (erro.Success == true && dt != null && dt.Rows.Count > 0)
			{
				var classe = new AcessoDados.NFSeCampinas_RPSRemessaErrosRetorno()
                {
                    NFSeCampinas_RPSRemessaErrosRetornoID = long.Parse(dt.Rows[0]["NFSeCampinas_RPSRemessaErrosRetornoID"].ToString()),
					GUID = Guid.Parse(dt.Rows[0]["GUID"].ToString()),
					NFSeCampinas_RPSRemessaID = (long)dt.Rows[0]["NFSeCampinas_RPSRemessaID"],
					ErroItem = dt.Rows[0]["ErroItem"].ToString() == "" ? null : (int?)dt.Rows[0]["ErroItem"],
					Codigo = dt.Rows[0]["Codigo"].ToString() == "" ? null : (int?)dt.Rows[0]["Codigo"],
					Descricao = dt.Rows[0]["Descricao"].ToString(),
					NumeroLote = (long)dt.Rows[0]["NumeroLote"],
					InscricaoPrestador = dt.Rows[0]["InscricaoPrestador"].ToString(),
					SerieRPS = dt.Rows[0]["SerieRPS"].ToString(),
					NumeroRPS = dt.Rows[0]["NumeroRPS"].ToString() == "" ? null : (long?)dt.Rows[0]["NumeroRPS"],
					DataEmissaoRPS = dt.Rows[0]["DataEmissaoRPS"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataEmissaoRPS"],
					RazaoSocialPrestador = dt.Rows[0]["RazaoSocialPrestador"].ToString(),
					DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
				};

				return classe;
			}
			return null;
		}

		/// <summary>
		/// Same mapping as SelectByID, keyed by GUID; Delete and Update call it to get the stored
		/// row before they change it.
		/// </summary>
		public AcessoDados.NFSeCampinas_RPSRemessaErrosRetorno SelectByGUID(Guid GUID)
		{
			if (_userBO == null)
				return null;

			string commandSQL = string.Format($@"
				SELECT NFSeCampinas_RPSRemessaErrosRetornoID, GUID, NFSeCampinas_RPSRemessaID, ErroItem, Codigo, Descricao, NumeroLote, InscricaoPrestador, SerieRPS, NumeroRPS, DataEmissaoRPS, RazaoSocialPrestador, DataCadastro  
				FROM NFSeCampinas_RPSRemessaErrosRetorno WITH (NOLOCK) 
				WHERE GUID = @GUID");


			_cn.ComandoSQL.CommandText = commandSQL;

			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

			ErrorComando erro = new ErrorComando();
			var dt = _cn.ExecutaSelect(ref erro);
			if (erro.Success == true && dt != null && dt.Rows.Count > 0)
			{
				var classe = new AcessoDados.NFSeCampinas_RPSRemessaErrosRetorno()
                {
                    NFSeCampinas_RPSRemessaErrosRetornoID = long.Parse(dt.Rows[0]["NFSeCampinas_RPSRemessaErrosRetornoID"].ToString()),
					GUID = Guid.Parse(dt.Rows[0]["GUID"].ToString()),
					NFSeCampinas_RPSRemessaID = (long)dt.Rows[0]["NFSeCampinas_RPSRemessaID"],
					ErroItem = dt.Rows[0]["ErroItem"].ToString() == "" ? null : (int?)dt.Rows[0]["ErroItem"],
					Codigo = dt.Rows[0]["Codigo"].ToString() == "" ? null : (int?)dt.Rows[0]["Codigo"],
					Descricao = dt.Rows[0]["Descricao"].ToString(),
					NumeroLote = (long)dt.Rows[0]["NumeroLote"],
					InscricaoPrestador = dt.Rows[0]["InscricaoPrestador"].ToString(),
					SerieRPS = dt.Rows[0]["SerieRPS"].ToString(),
					NumeroRPS = dt.Rows[0]["NumeroRPS"].ToString() == "" ? null : (long?)dt.Rows[0]["NumeroRPS"],
					DataEmissaoRPS = dt.Rows[0]["DataEmissaoRPS"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataEmissaoRPS"],
					RazaoSocialPrestador = dt.Rows[0]["RazaoSocialPrestador"].ToString(),
					DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
				};

				return classe;
			}
			return null;
		}

		/// <summary>
		/// Filters on a column named XYZ with the given object as the parameter value, and maps
		/// every returned row the same way as SelectByRPSRemessaID does.
		/// </summary>
		public List<AcessoDados.NFSeCampinas_RPSRemessaErrosRetorno> SelectListByXYZ(object XYZ)
		{
			if (_userBO == null)
				return null;

			string commandSQL = string.Format($@"
				SELECT NFSeCampinas_RPSRemessaErrosRetornoID, GUID, NFSeCampinas_RPSRemessaID, ErroItem, Codigo, Descricao, NumeroLote, InscricaoPrestador, SerieRPS, NumeroRPS, DataEmissaoRPS, RazaoSocialPrestador, DataCadastro, 
			    FROM NFSeCampinas_RPSRemessaErrosRetorno WITH (NOLOCK) 
				WHERE XYZ = @XYZ");


			_cn.ComandoSQL.CommandText = commandSQL;

			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

			ErrorComando erro = new ErrorComando();
			var dt = _cn.ExecutaSelect(ref erro);
			// Rows are mapped only when the query succeeded and returned at least one row.
			if (erro.Success == true && dt != null && dt.Rows.Count > 0)
			{
				List<AcessoDados.NFSeCampinas_RPSRemessaErrosRetorno> classes = new List<AcessoDados.NFSeCampinas_RPSRemessaErrosRetorno>();
				foreach (DataRow dr in dt.Rows)
				{
					var classe = new AcessoDados.NFSeCampinas_RPSRemessaErrosRetorno()
 {
						NFSeCampinas_RPSRemessaErrosRetornoID = long.Parse(dr["NFSeCampinas_RPSRemessaErrosRetornoID"].ToString()),
						GUID = Guid.Parse(dr["GUID"].ToString()),
						NFSeCampinas_RPSRemessaID = (long)dr["NFSeCampinas_RPSRemessaID"],
						ErroItem = dr["ErroItem"].ToString() == "" ? null : (int?)dr["ErroItem"],
						Codigo = dr["Codigo"].ToString() == "" ? null : (int?)dr["Codigo"],
						Descricao = dr["Descricao"].ToString(),
						NumeroLote = (long)dr["NumeroLote"],
						InscricaoPrestador = dr["InscricaoPrestador"].ToString(),
						SerieRPS = dr["SerieRPS"].ToString(),
						NumeroRPS = dr["NumeroRPS"].ToString() == "" ? null : (long?)dr["NumeroRPS"],
						DataEmissaoRPS = dr["DataEmissaoRPS"].ToString() == "" ? null : (DateTime?)dr["DataEmissaoRPS"],
						RazaoSocialPrestador = dr["RazaoSocialPrestador"].ToString(),
						DataCadastro = (DateTime)dr["DataCadastro"],
					};
					classes.Add(classe);
				}
				return classes;
			}
			// No rows and a failed query both give null rather than an empty list, so callers must
			// check for null before iterating.
			return null;
		}

		/// <summary>
		/// Returns every error row tied to the given remittance ID, in the order the database
		/// returns them, since the query has no ORDER BY.
		/// </summary>
		public List<AcessoDados.NFSeCampinas_RPSRemessaErrosRetorno> SelectListByRPSRemessaID(long NFSeRPSRemessaID)
		{
			if (_userBO == null)
				return null;

			string commandSQL = string.Format($@"
				SELECT NFSeCampinas_RPSRemessaErrosRetornoID, GUID, NFSeCampinas_RPSRemessaID, ErroItem, Codigo, Descricao, NumeroLote,
                InscricaoPrestador, SerieRPS, NumeroRPS, DataEmissaoRPS, RazaoSocialPrestador, DataCadastro 
			    FROM NFSeCampinas_RPSRemessaErrosRetorno WITH (NOLOCK) 
				WHERE NFSeCampinas_RPSRemessaID = @NFSeCampinas_RPSRemessaID");


			_cn.ComandoSQL.CommandText = commandSQL;

			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSeCampinas_RPSRemessaID", NFSeRPSRemessaID));

			ErrorComando erro = new ErrorComando();
			var dt = _cn.ExecutaSelect(ref erro);
			if (erro.Success == true && dt != null && dt.Rows.Count > 0)
			{
				List<AcessoDados.NFSeCampinas_RPSRemessaErrosRetorno> classes = new List<AcessoDados.NFSeCampinas_RPSRemessaErrosRetorno>();
				foreach (DataRow dr in dt.Rows)
				{
					var classe = new AcessoDados.NFSeCampinas_RPSRemessaErrosRetorno()
 {
						NFSeCampinas_RPSRemessaErrosRetornoID = long.Parse(dr["NFSeCampinas_RPSRemessaErrosRetornoID"].ToString()),
						GUID = Guid.Parse(dr["GUID"].ToString()),
						NFSeCampinas_RPSRemessaID = (long)dr["NFSeCampinas_RPSRemessaID"],
						ErroItem = dr["ErroItem"].ToString() == "" ? null : (int?)dr["ErroItem"],
						Codigo = dr["Codigo"].ToString() == "" ? null : (int?)dr["Codigo"],
						Descricao = dr["Descricao"].ToString(),
						NumeroLote = (long)dr["NumeroLote"],
						InscricaoPrestador = dr["InscricaoPrestador"].ToString(),
						SerieRPS = dr["SerieRPS"].ToString(),
						NumeroRPS = dr["NumeroRPS"].ToString() == "" ? null : (long?)dr["NumeroRPS"],
						DataEmissaoRPS = dr["DataEmissaoRPS"].ToString() == "" ? null : (DateTime?)dr["DataEmissaoRPS"],
						RazaoSocialPrestador = dr["RazaoSocialPrestador"].ToString(),
						DataCadastro = (DateTime)dr["DataCadastro"],
					};
					classes.Add(classe);
				}
				return classes;
			}
			// As in SelectListByXYZ, an empty result gives null, not an empty list.
			return null;
		}

		/// <summary>
		/// Produces the one-line delete message, for example "NFSeCampinas_RPSRemessaErrosRetorno
		/// '12' excluído." for ID 12.
		/// </summary>
		private string getLogDelete(string Nome)
		{
			StringBuilder log = new StringBuilder();
			log.Append(this.strItem + " '" + Nome + "' excluído.");
			return log.ToString();
		}

		/// <summary>
		/// Produces the one-line insert message built from the ID passed in.
		/// </summary>
		private string getLogInsert(string Nome)
		{
			StringBuilder log = new StringBuilder();
			log.Append(this.strItem + " '" + Nome + "' inserido.");
			return log.ToString();
		}

		/// <summary>
		/// Compares each mapped field of OLD and NEW and writes one line per difference, so the
		/// result is an empty string when nothing changed.
		/// </summary>
		private string getLogUpdate(AcessoDados.NFSeCampinas_RPSRemessaErrosRetorno OLD, AcessoDados.NFSeCampinas_RPSRemessaErrosRetorno NEW)
		{
			StringBuilder log = new StringBuilder();


				// The nullable fields compare with lifted !=, so a change from null to a value, or
				// from a value to null, also counts as a difference.
				if (OLD.GUID != NEW.GUID)
					log.Append("GUID do " + this.strItem.ToLower() + " alterado de '" + OLD.GUID + "' para '" + NEW.GUID + "'.\n");
				if (OLD.NFSeCampinas_RPSRemessaID != NEW.NFSeCampinas_RPSRemessaID)
					log.Append("NFSeCampinas_RPSRemessaID do " + this.strItem.ToLower() + " alterado de '" + OLD.NFSeCampinas_RPSRemessaID + "' para '" + NEW.NFSeCampinas_RPSRemessaID + "'.\n");
				if (OLD.ErroItem != NEW.ErroItem)
					log.Append("ErroItem do " + this.strItem.ToLower() + " alterado de '" + OLD.ErroItem + "' para '" + NEW.ErroItem + "'.\n");
				if (OLD.Codigo != NEW.Codigo)
					log.Append("Codigo do " + this.strItem.ToLower() + " alterado de '" + OLD.Codigo + "' para '" + NEW.Codigo + "'.\n");
				if (OLD.Descricao != NEW.Descricao)
					log.Append("Descricao do " + this.strItem.ToLower() + " alterado de '" + OLD.Descricao + "' para '" + NEW.Descricao + "'.\n");
				if (OLD.NumeroLote != NEW.NumeroLote)
					log.Append("NumeroLote do " + this.strItem.ToLower() + " alterado de '" + OLD.NumeroLote + "' para '" + NEW.NumeroLote + "'.\n");
				if (OLD.InscricaoPrestador != NEW.InscricaoPrestador)
					log.Append("InscricaoPrestador do " + this.strItem.ToLower() + " alterado de '" + OLD.InscricaoPrestador + "' para '" + NEW.InscricaoPrestador + "'.\n");
				if (OLD.SerieRPS != NEW.SerieRPS)
					log.Append("SerieRPS do " + this.strItem.ToLower() + " alterado de '" + OLD.SerieRPS + "' para '" + NEW.SerieRPS + "'.\n");
				if (OLD.NumeroRPS != NEW.NumeroRPS)
					log.Append("NumeroRPS do " + this.strItem.ToLower() + " alterado de '" + OLD.NumeroRPS + "' para '" + NEW.NumeroRPS + "'.\n");
				if (OLD.DataEmissaoRPS != NEW.DataEmissaoRPS)
					log.Append("DataEmissaoRPS do " + this.strItem.ToLower() + " alterado de '" + OLD.DataEmissaoRPS + "' para '" + NEW.DataEmissaoRPS + "'.\n");
				if (OLD.RazaoSocialPrestador != NEW.RazaoSocialPrestador)
					log.Append("RazaoSocialPrestador do " + this.strItem.ToLower() + " alterado de '" + OLD.RazaoSocialPrestador + "' para '" + NEW.RazaoSocialPrestador + "'.\n");
				if (OLD.DataCadastro != NEW.DataCadastro)
					log.Append("DataCadastro do " + this.strItem.ToLower() + " alterado de '" + OLD.DataCadastro + "' para '" + NEW.DataCadastro + "'.\n");

			// The header is added only when at least one line was written; for example Codigo
			// changing from 5 to 7 on row 12 gives "NFSeCampinas_RPSRemessaErrosRetorno '12'
			// alterado:" followed by the Codigo line.
			if (log.ToString() != "")
				log.Insert(0, this.strItem + " '" + NEW.NFSeCampinas_RPSRemessaErrosRetornoID + "' alterado:\n");

			return log.ToString();
		}
	}
}

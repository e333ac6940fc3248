/*
 * Reads and writes rows of the EmpresasPlanos table, and reads the Planos table, through one
 * Connection whose ComandoSQL each method fills with SQL text and parameters before executing it.
 * Each query and write method first checks the UsuarioBO given to the constructor; when it is
 * null, the method returns an error result, false, null or an empty list without reaching the
 * database. Delete, Insert and Update build an audit text with the private getLog helpers before
 * writing. Once the write reports affected or returned rows, they insert a Logs row stamped with
 * the user's company, user id and IP. SelectDataToDatatable answers paged, searched and sorted
 * grid requests and writes its counts back into the request object.
 */
namespace SyriVia.Classes.AcessoBanco.Cadastros
{
	public class EmpresasPlanos
	{
		/// <summary>
		/// One Connection per instance, shared by every method; each call overwrites
		/// ComandoSQL.CommandText and adds its parameters to the same command object.
		/// </summary>
		Connection _cn = null;
		/// <summary>
		/// The acting user; null makes the data methods short-circuit, and its EmpresaID, UserID
		/// and IP fill every log row written here.
		/// </summary>
		SyriVia.BusinessObject.UsuarioBO _userBO = null;
		private int _empresaPlanoID; 
		/// <summary>
		/// Holds the key produced by the last Insert on this instance: 0 after a failed insert, the
		/// OUTPUT value after a successful one.
		/// </summary>
		public int _EmpresaPlanoID 
		{ 
			get { return _empresaPlanoID; } 
			set { _empresaPlanoID = value; } 
		} 
		/// <summary>
		/// Used as both Tabela and Tela in log rows and as the prefix of every log text.
		/// </summary>
		private string strItem = "EmpresasPlanos";

		/// <summary>
		/// The user is optional, but without it every data method returns its failure value, so
		/// callers that write must pass one.
		/// </summary>
		public EmpresasPlanos(SyriVia.BusinessObject.UsuarioBO userBO = null)
		{
			_cn = new Connection();
			_userBO = userBO;
		}

		/// <summary>
		/// Deletes one row by key and returns the command result; LinhasAfetadas is -1 with Success
		/// false when no user is set.
		/// </summary>
		public ErrorComando Delete(int EmpresaPlanoID)
		{
			string Comando;
			
			if (_userBO != null)
			{
				// The row is read before deleting so its description can still be put into the log
				// text afterwards.
				var obj = this.SelectByID(EmpresaPlanoID);
				string logStr = this.getLogDelete(obj?.DescricaoPlano);
		
				Comando = @"DELETE FROM EmpresasPlanos WHERE @EmpresaPlanoID = EmpresaPlanoID";
				_cn.ComandoSQL.CommandText = Comando;
				
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaPlanoID", EmpresaPlanoID));
			   
				ErrorComando errDel = _cn.ExecutaComando(false);
				
				// Logging happens only when a row was really removed; a key that matches nothing
				// returns the result without a log entry.
				if (errDel.LinhasAfetadas > 0)
				{
					//Grava Log
					try
					{
						// Any exception while writing the log is swallowed, so the delete's result
						// is returned whether or not the audit row was stored.
						var logsModel = new Logs();
						var logs = new SyriVia.Classes.AcessoDados.Logs();
						logs.EmpresaID = _userBO.EmpresaID.Value;
						logs.CadastroID = _userBO.UserID.Value;
						logs.IDTabela = obj.EmpresaPlanoID;
						logs.Tabela = this.strItem;
						logs.Tela = this.strItem;
						logs.Log = logStr;
						logs.IP = _userBO.IP;
						logsModel.Insert(logs);
					}
					catch{}
				}
				
				return errDel;
			}
			else
			{
				return new ErrorComando{LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL."};
			}
		}
		/// <summary>
		/// Removes every plan row of one company in a single statement and reports true when at
		/// least one row went; no log row is written and a missing user gives false.
		/// </summary>
		public bool DeleteByEmpresaID(int EmpresaID)
		{
			string Comando;
			if (_userBO != null)
			{
				Comando = @"DELETE FROM EmpresasPlanos WHERE @EmpresaID = EmpresaID";
				_cn.ComandoSQL.CommandText = Comando;
				
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", EmpresaID));
			   
				ErrorComando errDel = _cn.ExecutaComando(false);

				return errDel.LinhasAfetadas > 0;
			}
			return false;

		}
		/// <summary>
		/// Inserts a row and, through the ref parameter, writes the generated EmpresaPlanoID back
		/// into the caller's object.
		/// </summary>
		public ErrorComando Insert(ref SyriVia.Classes.AcessoDados.Cadastros.EmpresasPlanos classe)
		{
            if (_userBO != null)
            {
                string logStr = this.getLogInsert(classe.DescricaoPlano);
				
				// The INSERT is passed through Utils.Get_InsertSQL_DBCCCHECKIDENT with the table
				// and identity column names; its OUTPUT clause returns the new key as a one-row
				// result, which is why ExecutaSelect is used instead of ExecutaComando.
				string Comando = Utils.Get_InsertSQL_DBCCCHECKIDENT("EmpresasPlanos", "EmpresaPlanoID", @"
					INSERT INTO EmpresasPlanos 
					(EmpresaID, PlanoID, DescricaoPlano, TipoPlano, Quantidade, Valor) 
					OUTPUT INSERTED.EmpresaPlanoID 
					VALUES 
					(@EmpresaID, @PlanoID, @DescricaoPlano, @TipoPlano, @Quantidade, @Valor)
					");

                _cn.ComandoSQL.CommandText = Comando;
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", classe.EmpresaID));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@PlanoID", classe.PlanoID));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@DescricaoPlano", classe.DescricaoPlano));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@TipoPlano", classe.TipoPlano));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Quantidade", classe.Quantidade));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Valor", classe.Valor));

				// Reset first so _EmpresaPlanoID reads 0 when the insert fails or returns no row,
				// instead of keeping an earlier key.
				this._empresaPlanoID = 0;
				ErrorComando ret = new ErrorComando();
                var _ds = _cn.ExecutaSelect(ref ret);
				
                // Success needs both a successful command and at least one returned row; e.g. if
                // the OUTPUT row carries 42, both _empresaPlanoID and classe.EmpresaPlanoID become
                // 42.
                if (ret.Success && _ds != null && _ds.Rows.Count > 0)
                {
					this._empresaPlanoID =  int.Parse(_ds.Rows[0]["EmpresaPlanoID"].ToString());
                    classe.EmpresaPlanoID = int.Parse(_ds.Rows[0]["EmpresaPlanoID"].ToString());
                    //Grava Log
                    try
                    {
                        var logsModel = new Logs();
                        var logs = new SyriVia.Classes.AcessoDados.Logs();
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        logs.IDTabela = classe.EmpresaPlanoID;
                        logs.Tabela = this.strItem;
                        logs.Tela = this.strItem;
                        logs.Log = logStr;
                        logs.IP = _userBO.IP;
                        logsModel.Insert(logs);
                    }
					catch{}
                }
                // The same ErrorComando filled by ExecutaSelect is returned, so callers see the
                // database outcome even when logging failed silently.
                return ret;
            }
            else
            {
                return new ErrorComando{LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL."};
            }
        }

        /// <summary>
        /// Updates the editable columns of one row; the WHERE pairs the key with EmpresaID, so a
        /// key belonging to another company changes nothing and writes no log.
        /// </summary>
        public ErrorComando Update(SyriVia.Classes.AcessoDados.Cadastros.EmpresasPlanos classe)
        {
            string Comando;
			
			if (_userBO != null)
            {
				// The stored row is loaded before the update so getLogUpdate can compare old and
				// new values; if it is not found the log text is empty.
				var oldClasse = this.SelectByID(classe.EmpresaPlanoID);
				string logStr = oldClasse != null ? this.getLogUpdate(oldClasse, classe) : "";
				
                Comando = @"
						UPDATE EmpresasPlanos SET 
						PlanoID = @PlanoID, 
						DescricaoPlano = @DescricaoPlano,
						TipoPlano = @TipoPlano,
						Quantidade = @Quantidade, 
						Valor = @Valor 
						WHERE EmpresaPlanoID = @EmpresaPlanoID AND EmpresaID = @EmpresaID";

                _cn.ComandoSQL.CommandText = Comando;
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaPlanoID", classe.EmpresaPlanoID));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", classe.EmpresaID));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@PlanoID", classe.PlanoID));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@DescricaoPlano", classe.DescricaoPlano));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@TipoPlano", classe.TipoPlano));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Quantidade", classe.Quantidade));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Valor", classe.Valor));
				
				ErrorComando errUpd = _cn.ExecutaComando(false);
				
				if (errUpd.LinhasAfetadas > 0)
				{
					//Grava Log
					try
					{
                        var logsModel = new Logs();
                        var logs = new SyriVia.Classes.AcessoDados.Logs();
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        logs.IDTabela = oldClasse.EmpresaPlanoID;
                        logs.Tabela = this.strItem;
                        logs.Tela = this.strItem;
                        logs.Log = logStr;
                        logs.IP = _userBO.IP;
                        logsModel.Insert(logs);
					}
					catch{}
				}
				
				return errUpd;
			}
			else
			{
				return new ErrorComando{LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."};
			}
		}
		/// <summary>
		/// Builds one grid page for the company in id, applying the search text and sort column. It
		/// returns the rows and stores QuantidadeTotal and Resultados in datatable.recordsTotal and
		/// recordsFiltered; it returns null only when no user is set.
		/// </summary>
		public System.Collections.Generic.List<SyriVia.Classes.AcessoDados.Cadastros.EmpresasPlanos> SelectDataToDatatable(SyriVia.BusinessObject.DataTableAjaxPostModelBO datatable, string id)
		{
			if (_userBO == null)
				return null;
			
			System.Collections.Generic.List<SyriVia.Classes.AcessoDados.Cadastros.EmpresasPlanos> classes = new System.Collections.Generic.List<SyriVia.Classes.AcessoDados.Cadastros.EmpresasPlanos>();
			
			System.Text.StringBuilder strSQL = new System.Text.StringBuilder();

			// Shared by the count and the page query; an empty @Search makes the first OR branch
			// true and disables the text filter, otherwise DescricaoPlano or TipoPlano must
			// contain the text.
			string strFROM = $@"FROM EmpresasPlanos WITH (NOLOCK)
				WHERE EmpresaID = @EmpresaID
				AND (@Search = '' OR DescricaoPlano LIKE '%' + @Search + '%' OR TipoPlano LIKE '%' + @Search + '%')
				";
			
			// The total is counted only on the first request (recordsTotal 0); later requests send
			// back the previous total, which is embedded as a literal and saves the extra COUNT.
			if (datatable.recordsTotal == 0)
			{
				strSQL.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
				strSQL.AppendLine(strFROM + "); ");
			}
			
			// COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so it gives the number of
			// matching rows, not the page size; e.g. 12 matches with start 10 and length 10 return
			// 2 rows each carrying Resultados 12.
			strSQL.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                EmpresaPlanoID, EmpresaID, PlanoID, DescricaoPlano, TipoPlano, Quantidade, Valor, DataAdesao 
                ");
				
				strSQL.AppendLine(strFROM);
			// Only the first sort entry is used; its column index picks the grid column whose data
			// name becomes the ORDER BY column.
			if (datatable.order != null && datatable.order.Count > 0)
			{
				var order = datatable.order[0];
				var column = datatable.columns[order.column];
				string columnName = column.data;
				
				if (column.data == "GUID")
				{
					columnName = "EmpresaPlanoID";
				}

				// The column name is put into the SQL text, so it must be one of these names;
				// anything else, including unknown grid fields, falls back to EmpresaPlanoID.
				string[] colunasOrdenaveis = { "EmpresaPlanoID", "EmpresaID", "PlanoID", "DescricaoPlano", "TipoPlano", "Quantidade", "Valor", "DataAdesao" };
				if (System.Array.IndexOf(colunasOrdenaveis, columnName) < 0)
				{
					columnName = "EmpresaPlanoID";
				}
				// Any direction other than a case-insensitive "asc", including null, sorts
				// descending.
				string direcao = order.dir != null && order.dir.ToUpper() == "ASC" ? "ASC" : "DESC";
				
				strSQL.AppendLine($@"ORDER BY {columnName} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
			}
			else
			{
				// OFFSET/FETCH needs an ORDER BY; a length of 0 or less drops paging and returns
				// every matching row.
				if (datatable.length > 0)
					strSQL.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
				else
					strSQL.AppendLine("ORDER BY 1 DESC");
			}
			
			_cn.ComandoSQL.CommandText = strSQL.ToString();
			// All four parameters are always added even when the chosen SQL does not use @Start or
			// @Length; the search text is trimmed and a missing search becomes an empty string.
			_cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", id);
			_cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
			_cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
			_cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search != null && !string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : "");
			
			
			
			ErrorComando ret = new ErrorComando();
			var _ds = _cn.ExecutaSelect(ref ret);
			// With no rows the list stays empty and datatable's counts are left as they were.
			if (ret.Success && _ds != null && _ds.Rows.Count > 0)
			{
				foreach(System.Data.DataRow r in _ds.Rows)
				{
					var classe = new SyriVia.Classes.AcessoDados.Cadastros.EmpresasPlanos();

					classe.EmpresaPlanoID = (int) r["EmpresaPlanoID"];
					classe.EmpresaID = (int) r["EmpresaID"];
					classe.PlanoID = (int) r["PlanoID"];
					classe.DescricaoPlano = r["DescricaoPlano"].ToString();
					classe.TipoPlano = r["TipoPlano"].ToString().Trim();
					classe.Quantidade = (int) r["Quantidade"];
					classe.Valor = (decimal) r["Valor"];
					classe.DataAdesao = (System.DateTime) r["DataAdesao"];
		
					classes.Add(classe);
				}
				// Both counts repeat on every row, so the first row is enough to fill the totals.
				datatable.recordsTotal = _ds.Rows[0]["QuantidadeTotal"].GetValue(0L);
				datatable.recordsFiltered = _ds.Rows[0]["Resultados"].GetValue(0L);
			}
			
			return classes;
		}
		/// <summary>
		/// Loads one row by key or returns null when it is missing, the query fails or no user is
		/// set; Delete and Update depend on this for their log text.
		/// </summary>
		public SyriVia.Classes.AcessoDados.Cadastros.EmpresasPlanos SelectByID(int EmpresaPlanoID)
		{
			if (_userBO == null)
				return null;
			
			string Comando = $@"
				SELECT EmpresaPlanoID, EmpresaID, PlanoID, DescricaoPlano, TipoPlano, Quantidade, Valor, DataAdesao
			    FROM EmpresasPlanos WITH (NOLOCK)  
				WHERE EmpresaPlanoID = @EmpresaPlanoID";
			
			_cn.ComandoSQL.CommandText = Comando;
			_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaPlanoID", EmpresaPlanoID));
			
			ErrorComando ret = new ErrorComando();
			var _ds = _cn.ExecutaSelect(ref ret);
			
			if (ret.Success && _ds != null && _ds.Rows.Count > 0)
			{
				var classe = new SyriVia.Classes.AcessoDados.Cadastros.EmpresasPlanos();

				classe.EmpresaPlanoID = (int) _ds.Rows[0]["EmpresaPlanoID"];
				classe.EmpresaID = (int) _ds.Rows[0]["EmpresaID"];
				classe.PlanoID = (int) _ds.Rows[0]["PlanoID"];
				classe.DescricaoPlano = _ds.Rows[0]["DescricaoPlano"].ToString();
				classe.TipoPlano = _ds.Rows[0]["TipoPlano"].ToString().Trim();
				classe.Quantidade = (int) _ds.Rows[0]["Quantidade"];
				classe.Valor = (decimal) _ds.Rows[0]["Valor"];
				classe.DataAdesao = (System.DateTime) _ds.Rows[0]["DataAdesao"];
	
				return classe;
			}
			return null;
		}

		/// <summary>
		/// Finds the row for a company and plan pair; when several rows match, only the first
		/// returned row is mapped.
		/// </summary>
		public SyriVia.Classes.AcessoDados.Cadastros.EmpresasPlanos SelectByEmpresaPlanoID(int EmpresaID, int PlanoID)
		{
			if (_userBO == null)
				return null;
			
			string Comando = $@"
				SELECT EmpresaPlanoID, EmpresaID, PlanoID, DescricaoPlano, TipoPlano, Quantidade, Valor, DataAdesao
			    FROM EmpresasPlanos WITH (NOLOCK)  
				WHERE EmpresaID = @EmpresaID AND PlanoID = @PlanoID";
			
			_cn.ComandoSQL.CommandText = Comando;
			_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", EmpresaID));
			_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@PlanoID", PlanoID));
			
			ErrorComando ret = new ErrorComando();
			var _ds = _cn.ExecutaSelect(ref ret);
			
			if (ret.Success && _ds != null && _ds.Rows.Count > 0)
			{
				var classe = new SyriVia.Classes.AcessoDados.Cadastros.EmpresasPlanos();

				classe.EmpresaPlanoID = (int) _ds.Rows[0]["EmpresaPlanoID"];
				classe.EmpresaID = (int) _ds.Rows[0]["EmpresaID"];
				classe.PlanoID = (int) _ds.Rows[0]["PlanoID"];
				classe.DescricaoPlano = _ds.Rows[0]["DescricaoPlano"].ToString();
				classe.TipoPlano = _ds.Rows[0]["TipoPlano"].ToString().Trim();
				classe.Quantidade = (int) _ds.Rows[0]["Quantidade"];
				classe.Valor = (decimal) _ds.Rows[0]["Valor"];
				classe.DataAdesao = (System.DateTime) _ds.Rows[0]["DataAdesao"];
	
				return classe;
			}
			return null;
		}

		/// <summary>
		/// Returns every plan row of one company; unlike the other readers, it returns an empty
		/// list rather than null when nothing is found, and TipoPlano is not trimmed.
		/// </summary>
		public System.Collections.Generic.List<SyriVia.Classes.AcessoDados.Cadastros.EmpresasPlanos> SelectListByEmpresaID(int EmpresaID)
		{
			if (_userBO == null)
				return null;
			
			string Comando = @"
        SELECT EmpresaPlanoID, EmpresaID, PlanoID, DescricaoPlano, TipoPlano, Quantidade, Valor, DataAdesao
        FROM EmpresasPlanos WITH (NOLOCK)  
        WHERE EmpresaID = @EmpresaID";

			
			_cn.ComandoSQL.CommandText = Comando;
			_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", EmpresaID));

			ErrorComando ret = new ErrorComando();
			var _ds = _cn.ExecutaSelect(ref ret);
			
			System.Collections.Generic.List<SyriVia.Classes.AcessoDados.Cadastros.EmpresasPlanos> planos = new System.Collections.Generic.List<SyriVia.Classes.AcessoDados.Cadastros.EmpresasPlanos>();
			
			if (ret.Success && _ds != null && _ds.Rows.Count > 0)
			{
				foreach (System.Data.DataRow r in _ds.Rows) {
					planos.Add(new SyriVia.Classes.AcessoDados.Cadastros.EmpresasPlanos()  {   
						EmpresaPlanoID = (int) r["EmpresaPlanoID"],
						EmpresaID = (int) r["EmpresaID"],
						PlanoID = (int) r["PlanoID"],
						DescricaoPlano = r["DescricaoPlano"].ToString(),
						TipoPlano = r["TipoPlano"].ToString(),
						Quantidade = (int) r["Quantidade"],
						Valor = (decimal) r["Valor"],
						DataAdesao = (System.DateTime) r["DataAdesao"],
					});
				}
			}
			return planos;
		}

		/// <summary>
		/// Returns null both when no user is set and when the query yields no rows or fails, so
		/// callers must check for null rather than an empty list.
		/// </summary>
		public System.Collections.Generic.List<SyriVia.Classes.AcessoDados.Cadastros.EmpresasPlanos> SelectListByXYZ(object XYZ)
		{
			if (_userBO == null)
				return null;
			
			string Comando = $@"
				SELECT EmpresaPlanoID, EmpresaID, PlanoID, DescricaoPlano, TipoPlano, Quantidade, Valor, DataAdesao, 
			    FROM EmpresasPlanos WITH (NOLOCK) 
				WHERE XYZ = @XYZ";

			
			_cn.ComandoSQL.CommandText = Comando;
			_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@XYZ", XYZ));

			ErrorComando ret = new ErrorComando();
			var _ds = _cn.ExecutaSelect(ref ret);
			if (ret.Success && _ds != null && _ds.Rows.Count > 0)
			{
				System.Collections.Generic.List<SyriVia.Classes.AcessoDados.Cadastros.EmpresasPlanos> classes = new System.Collections.Generic.List<SyriVia.Classes.AcessoDados.Cadastros.EmpresasPlanos>();
				foreach (System.Data.DataRow r in _ds.Rows)
				{
					var classe = new SyriVia.Classes.AcessoDados.Cadastros.EmpresasPlanos();

					classe.EmpresaPlanoID = (int) r["EmpresaPlanoID"];
					classe.EmpresaID = (int) r["EmpresaID"];
					classe.PlanoID = (int) r["PlanoID"];
					classe.DescricaoPlano = r["DescricaoPlano"].ToString();
					classe.TipoPlano = r["TipoPlano"].ToString().Trim();
					classe.Quantidade = (int) r["Quantidade"];
					classe.Valor = (decimal) r["Valor"];
					classe.DataAdesao = (System.DateTime) r["DataAdesao"];
		
					classes.Add(classe);
				}
				return classes;
			}
			return null;
		}

		/// <summary>
		/// Reads one entry of the Planos table into the nested Planos type, or returns null when it
		/// is not found.
		/// </summary>
		public SyriVia.Classes.AcessoDados.Cadastros.EmpresasPlanos.Planos SelectByPlanoID(int PlanoID)
		{
			if (_userBO == null)
				return null;
			
			string Comando = $@"
				SELECT PlanoID, Nome, Descricao, Tipo, Ativo 
			    FROM Planos WITH (NOLOCK)  
				WHERE PlanoID = @PlanoID";
			
			_cn.ComandoSQL.CommandText = Comando;
			_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@PlanoID", PlanoID));
			
			ErrorComando ret = new ErrorComando();
			var _ds = _cn.ExecutaSelect(ref ret);
			
			if (ret.Success && _ds != null && _ds.Rows.Count > 0)
			{
				return new SyriVia.Classes.AcessoDados.Cadastros.EmpresasPlanos.Planos
				{
					PlanoID = (int) _ds.Rows[0]["PlanoID"],
					Nome = _ds.Rows[0]["Nome"].ToString(),
					Descricao = _ds.Rows[0]["Descricao"].ToString(),
					Tipo = _ds.Rows[0]["Tipo"].ToString().Trim(),
					Ativo = (bool) _ds.Rows[0]["Ativo"]
				};
			}
			return null;
		}

		/// <summary>
		/// Lists active Planos entries ordered by PlanoID, leaving out PlanoID 1. It never returns
		/// null: a missing user, a failed query or an empty result all give an empty list. No
		/// parameters are added here.
		/// </summary>
		public System.Collections.Generic.List<SyriVia.Classes.AcessoDados.Cadastros.EmpresasPlanos.Planos> SelectActiveCatalog()
		{
			var retList = new System.Collections.Generic.List<SyriVia.Classes.AcessoDados.Cadastros.EmpresasPlanos.Planos>();

			if (_userBO == null)
				return retList;

			_cn.ComandoSQL.CommandText = @"
                SELECT PlanoID, Nome, Descricao, Tipo, Ativo
                FROM Planos WITH (NOLOCK)
                WHERE Ativo = 1
                  AND PlanoID <> 1
                ORDER BY PlanoID";

			ErrorComando ret = new ErrorComando();
			var _ds = _cn.ExecutaSelect(ref ret);

			if (!ret.Success || _ds == null)
				return retList;

			foreach (System.Data.DataRow r in _ds.Rows)
			{
				retList.Add(new SyriVia.Classes.AcessoDados.Cadastros.EmpresasPlanos.Planos
				{
					PlanoID = (int) r["PlanoID"],
					Nome = r["Nome"].ToString(),
					Descricao = r["Descricao"].ToString(),
					Tipo = r["Tipo"].ToString().Trim(),
					Ativo = (bool) r["Ativo"]
				});
			}

			return retList;
		}

		
		/// <summary>
		/// Builds the delete log text from the description; a null description leaves empty quotes
		/// in the text.
		/// </summary>
		private string getLogDelete(string Nome)
		{
			System.Text.StringBuilder strLog = new System.Text.StringBuilder();
			strLog.Append(strItem + " '" + Nome + "' excluído.");
			return strLog.ToString();
		}

		private string getLogInsert(string Nome)
		{
			System.Text.StringBuilder strLog = new System.Text.StringBuilder();
			strLog.Append(strItem + " '" + Nome + "' inserido.");
			return strLog.ToString();
		}

		/// <summary>
		/// Adds one line per field that differs between the stored row and the incoming one. It
		/// then prefixes a header with the new PlanoID only when something changed, so an unchanged
		/// row yields an empty string. E.g. Quantidade 5 to 8 on plan 3 gives a header line for '3'
		/// followed by one Quantidade line from '5' to '8'.
		/// </summary>
		private string getLogUpdate(SyriVia.Classes.AcessoDados.Cadastros.EmpresasPlanos OLD, SyriVia.Classes.AcessoDados.Cadastros.EmpresasPlanos NEW)
		{
			System.Text.StringBuilder strLog = new System.Text.StringBuilder();
			if (OLD.EmpresaID != NEW.EmpresaID) {
				strLog.Append("EmpresaID do " + strItem.ToLower() + " alterado de '" + OLD.EmpresaID.ToString() + "' para '" + NEW.EmpresaID.ToString() + "'.\n");
			}
			if (OLD.PlanoID != NEW.PlanoID) {
				strLog.Append("PlanoID do " + strItem.ToLower() + " alterado de '" + OLD.PlanoID.ToString() + "' para '" + NEW.PlanoID.ToString() + "'.\n");
			}
			if (OLD.DescricaoPlano != NEW.DescricaoPlano) {
				strLog.Append("DescricaoPlano do " + strItem.ToLower() + " alterado de '" + OLD.DescricaoPlano + "' para '" + NEW.DescricaoPlano + "'.\n");
			}
			if (OLD.TipoPlano != NEW.TipoPlano) {
				strLog.Append("TipoPlano do " + strItem.ToLower() + " alterado de '" + OLD.TipoPlano + "' para '" + NEW.TipoPlano + "'.\n");
			}
			if (OLD.Quantidade != NEW.Quantidade) {
				strLog.Append("Quantidade do " + strItem.ToLower() + " alterado de '" + OLD.Quantidade.ToString() + "' para '" + NEW.Quantidade.ToString() + "'.\n");
			}
			if (OLD.Valor != NEW.Valor) {
				strLog.Append("Valor do " + strItem.ToLower() + " alterado de '" + OLD.Valor.ToString() + "' para '" + NEW.Valor.ToString() + "'.\n");
			}
			if (OLD.DataAdesao != NEW.DataAdesao) {
				strLog.Append("DataAdesao do " + strItem.ToLower() + " alterado de '" + OLD.DataAdesao.ToString() + "' para '" + NEW.DataAdesao.ToString() + "'.\n");
			}
			// The header is inserted at position 0 only after all comparisons, because whether it
			// is needed depends on them.
			if (strLog.ToString() != "")
			{
				strLog.Insert(0, strItem + " '" + NEW.PlanoID.ToString() +"' alterado:\n");
			}
			return strLog.ToString();
		}
	}
}

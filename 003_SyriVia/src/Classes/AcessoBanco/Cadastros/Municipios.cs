/*
 * Reads and writes rows of the Municipios SQL Server table and records an audit entry after each
 * successful change. Each instance keeps one Connection and reuses its ComandoSQL for every call,
 * setting CommandText and adding parameters before running it. The four write methods return an
 * ErrorComando with LinhasAfetadas -1 when no UsuarioBO was given. Delete, Update and UpdateAtivo
 * first load the current row through SelectByID to build their log text. After a change succeeds,
 * a Logs entry is written with the user's company, user id and IP, and any failure while logging
 * is swallowed so the database result is still returned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using SyriVia.BusinessObject;
using System.Linq;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    /// <summary>
    /// Data access for the Municipios table, returning AcessoDados.Cadastros.Municipios objects and
    /// ErrorComando results to callers.
    /// </summary>
    public class Municipios
    {
        /// <summary>
        /// One connection per instance, whose single command is reused by every method, so one
        /// call's text and parameters are set up just before it runs.
        /// </summary>
        Connection _cn;
        /// <summary>
        /// Source of EmpresaID, UserID and IP for the audit log; when null, writes fail with an
        /// ErrorComando and most reads return null.
        /// </summary>
        UsuarioBO _userBO;
        int _municipioID;
		/// <summary>
		/// Holds the key returned by the last Insert, or 0 if that insert returned no row.
		/// </summary>
		public int _MunicipioID { get { return _municipioID; } set { _municipioID = value; } }

		/// <summary>
		/// Table label placed at the start of the log messages built by the getLog methods.
		/// </summary>
		string strItem = "Municipios";
		/// <summary>
		/// The user is optional so lookups can be built without one, but Delete, Insert, Update and
		/// UpdateAtivo need it.
		/// </summary>
		public Municipios(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        public ErrorComando Delete(int MunicipioID)
        {
            // The user check comes before any SQL, so a missing user touches neither the table nor
            // the log.
            if (_userBO == null) 
            {
                return new ErrorComando 
                { 
                    LinhasAfetadas = -1, 
                    Success = false, 
                    Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL.", 
                };
            }
            
            // The row is read before the delete because afterwards there is nothing left to take
            // the name and id for the log from.
            AcessoDados.Cadastros.Municipios classeOld = this.SelectByID(MunicipioID);
            string Log = this.getLogDelete(classeOld?.Nome);

            // The comparison is written with the parameter on the left, which matches the same
            // single row as MunicipioID = @MunicipioID.
            string sqlDelete = string.Format(@"DELETE FROM Municipios WHERE @MunicipioID = MunicipioID");

            _cn.ComandoSQL.CommandText = sqlDelete;

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MunicipioID", MunicipioID));

            // ExecutaComando returns the affected row count, which decides whether a log entry is
            // due.
            ErrorComando err = _cn.ExecutaComando(false);
            // Only a delete that removed a row is logged; deleting an id that does not exist
            // returns the result with nothing logged.
            if (err.LinhasAfetadas > 0)
            {
                // Logging is best effort: an exception here, such as from a null user field, is
                // dropped and the delete result is returned unchanged.
                try
                {
					Logs logs = new Logs();
					AcessoDados.Logs lBO = new AcessoDados.Logs();
					lBO.EmpresaID = _userBO.EmpresaID.Value;
					lBO.CadastroID = _userBO.UserID.Value;
					lBO.IDTabela = classeOld.MunicipioID;
					lBO.Tabela = "Municipios";
					lBO.Tela = "Municipios";
					lBO.Log = Log;
					lBO.IP = _userBO.IP;
					
					logs.Insert(lBO);
                }
                catch { }
            }

            return err;
        }

        /// <summary>
        /// Inserts a row and, on success, writes the new key back into both the passed object and
        /// _MunicipioID.
        /// </summary>
        public ErrorComando Insert(AcessoDados.Cadastros.Municipios classe)
        {
            if (_userBO == null)
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL.",
                };
            }
            
            // The log text is built from the name before the insert, since only the name appears
            // in it.
            string Log = this.getLogInsert(classe.Nome);

            
            // OUTPUT INSERTED.MunicipioID makes the insert return the new key as a result row,
            // which is why the command runs through ExecutaSelect below rather than
            // ExecutaComando.
            string sqlInsert = Utils.Get_InsertSQL_DBCCCHECKIDENT("Municipios", "MunicipioID", string.Format(@"
					INSERT INTO Municipios 
					(Codigo, Nome, UFCodigo, UFNome, UFSigla, CodSIAFI, NomeX) 
					OUTPUT INSERTED.MunicipioID
					VALUES 
					(@Codigo, @Nome, @UFCodigo, @UFNome, @UFSigla, @CodSIAFI, @NomeX)
					"));

			_cn.ComandoSQL.CommandText = sqlInsert;

			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", classe.Codigo));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Nome", classe.Nome));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@UFCodigo", classe.UFCodigo));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@UFNome", classe.UFNome));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@UFSigla", classe.UFSigla));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodSIAFI", classe.CodSIAFI));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeX", classe.NomeX));

			// Reset first so a failed insert leaves 0 rather than the key of an earlier insert.
			this._municipioID = 0;
			ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);
            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                // The key is read back from the OUTPUT row; the audit entry then points at this
                // new id.
                this._municipioID = int.Parse(dt.Rows[0]["MunicipioID"].ToString());
                classe.MunicipioID = int.Parse(dt.Rows[0]["MunicipioID"].ToString());
                try
                {
					Logs log = new Logs();
					AcessoDados.Logs lBO = new AcessoDados.Logs();
					lBO.EmpresaID = _userBO.EmpresaID.Value;
					lBO.CadastroID = _userBO.UserID.Value;
					lBO.IDTabela = classe.MunicipioID;
					lBO.Tabela = "Municipios";
					lBO.Tela = "Municipios";
					lBO.Log = Log;
					lBO.IP = _userBO.IP;
					
					log.Insert(lBO);
                }
                catch { }
            }
            return error;
        }

        /// <summary>
        /// Overwrites every editable column of the row given by classe.MunicipioID, so fields left
        /// empty in classe are written as such.
        /// </summary>
        public ErrorComando Update(AcessoDados.Cadastros.Municipios classe)
        {
            if (_userBO == null)
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL.",
                };
            }
            
            // The stored values are fetched before the update so getLogUpdate can compare old and
            // new; if the row is missing the log text is empty.
            AcessoDados.Cadastros.Municipios classeOld = this.SelectByID(classe.MunicipioID);
            string Log = classeOld != null ? this.getLogUpdate(classeOld, classe) : "";


            // Every editable column is set in one statement, in the same column list that Insert
            // uses.
            string sqlUpdate = string.Format(@"
						UPDATE Municipios SET 
						Codigo = @Codigo, 
						Nome = @Nome, 
						UFCodigo = @UFCodigo, 
						UFNome = @UFNome, 
						UFSigla = @UFSigla, 
						CodSIAFI = @CodSIAFI, 
						NomeX = @NomeX
						WHERE MunicipioID = @MunicipioID");

			_cn.ComandoSQL.CommandText = sqlUpdate;

			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", classe.Codigo));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Nome", classe.Nome));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@UFCodigo", classe.UFCodigo));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@UFNome", classe.UFNome));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@UFSigla", classe.UFSigla));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodSIAFI", classe.CodSIAFI));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeX", classe.NomeX));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@MunicipioID", classe.MunicipioID));

			ErrorComando err = _cn.ExecutaComando(false);
            // A log entry is written only when the update touched a row, so an unknown id leaves
            // the log untouched.
            if (err.LinhasAfetadas > 0)
            {
                try
                { 
					Logs logs = new Logs();
					AcessoDados.Logs lBO = new AcessoDados.Logs();
					lBO.EmpresaID = _userBO.EmpresaID.Value;
					lBO.CadastroID = _userBO.UserID.Value;
					lBO.IDTabela = classe.MunicipioID;
					lBO.Tabela = "Municipios";
					lBO.Tela = "Municipios";
					lBO.Log = Log;
					lBO.IP = _userBO.IP;
					
					logs.Insert(lBO);
                }
                catch { }
            }

            return err;
        }

        /// <summary>
        /// Flips the Ativo flag of one row rather than setting it to a given value.
        /// </summary>
        public ErrorComando UpdateAtivo(int MunicipioID)
        {
            if (_userBO == null)
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação UpdateAtivo. UsuarioBO é NULL.",
                };
            }
            
            AcessoDados.Cadastros.Municipios classeOld = this.SelectByID(MunicipioID);
            // The log text is formed before the toggle, from the id of the row read just above.
            string Log = this.getLogUpdateAtivo(classeOld?.MunicipioID.ToString(), true);

            // Ativo ^ 1 is a bitwise XOR, so 1 becomes 0 and 0 becomes 1 in one statement without
            // reading the current value first.
            string sqlUpdate = "UPDATE Municipios SET Ativo = Ativo^1 WHERE MunicipioID = @MunicipioID";

            _cn.ComandoSQL.CommandText = sqlUpdate;

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MunicipioID", MunicipioID));

            ErrorComando err = _cn.ExecutaComando(false);
            if (err.LinhasAfetadas > 0)
            {
                try
                { 
					Logs logs = new Logs();
					AcessoDados.Logs lBO = new AcessoDados.Logs();
					lBO.EmpresaID = _userBO.EmpresaID.Value;
					lBO.CadastroID = _userBO.UserID.Value;
					lBO.IDTabela = classeOld.MunicipioID;
					lBO.Tabela = "Municipios";
					lBO.Tela = "Municipios";
					lBO.Log = Log;
					lBO.IP = _userBO.IP;
					
					logs.Insert(lBO);
                }
                catch { }
            }
            return err;
        }

        /// <summary>
        /// Builds one filtered, sorted page for a DataTables-style request and writes the total and
        /// filtered counts back into the request object.
        /// </summary>
        public List<AcessoDados.Cadastros.Municipios> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO == null)
            {
                return null;
            }
            List<AcessoDados.Cadastros.Municipios> list = new List<AcessoDados.Cadastros.Municipios>();

            StringBuilder sBuilder = new StringBuilder();

            string ativo = "";
            // The Ativo filter is taken from the column whose data is "Ativo"; with no such column
            // or an empty search value, no Ativo condition is added.
            if (datatable.columns.Find(x => x.data == "Ativo") != null)
            {
                if (!String.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                {
                    ativo = String.Join(",", new object[] { datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue<string>("") });
                }
            }
            // The search value may hold several comma separated values, for example "1,0" gives
            // two entries.
            string[] ativoValores = string.IsNullOrEmpty(ativo) ? new string[0] : ativo.Split(',');
            // Each value gets its own parameter, so "1,0" becomes " AND Ativo in
            // (@Ativo0,@Ativo1)" and the values themselves never enter the SQL text.
            ativo = (ativoValores.Length == 0 ? "" : " AND Ativo in (" + string.Join(",", ativoValores.Select((v, i) => "@Ativo" + i)) + ")");
            // Shared FROM and WHERE clause used both for the total count and for the page query,
            // so both count the same rows. When the MunicipioID search is an empty string the LIKE
            // pattern is '%%', which matches every row.
            var tradutado = $@"       FROM Municipios WITH (NOLOCK) 
                                WHERE 1 = 1 
                                {ativo}
                                AND (@MunicipioID IS NULL OR MunicipioID LIKE '%' + @MunicipioID + '%' )
                                ";

            // With recordsTotal 0 the total is counted in SQL into @QuantidadeTotal; otherwise the
            // count the caller already holds is put into the query as a literal and the extra
            // count is skipped.
            if (datatable.recordsTotal == 0)
            {
                sBuilder.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sBuilder.AppendLine(tradutado + "); ");
            }

            // COUNT_BIG(1) OVER() is worked out before OFFSET and FETCH, so Resultados holds the
            // number of filtered rows, not just the rows on this page.
            sBuilder.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                MunicipioID, Codigo, Nome, UFCodigo, UFNome, UFSigla, CodSIAFI, NomeX 
                ");
            sBuilder.AppendLine(tradutado);

			// Only the first requested sort column is used.
			if (datatable.order.Count > 0)
            {
                Order order = datatable.order[0];
                SyriVia.BusinessObject.Column col = datatable.columns[order.column];
                string coluna = col.data;
                string[] colunasPermitidas = { "MunicipioID", "Codigo", "Nome", "UFCodigo", "UFNome", "UFSigla", "CodSIAFI", "NomeX", "Ativo" };
                // The sort column goes into the SQL text, so only names from this list are
                // allowed; any other name, and GUID, sorts by MunicipioID.
                if (col.data == "GUID" || !colunasPermitidas.Contains(col.data))
                {
                    coluna = "MunicipioID";
                }
                // Any direction other than "desc" in any letter case sorts ascending.
                string direcao = string.Equals(order.dir, "desc", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";
                sBuilder.AppendLine($@"ORDER BY {coluna} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                // With no sort column the pages follow the key, the same fallback as above, so
                // paging is stable.
                sBuilder.AppendLine(@"ORDER BY MunicipioID DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            _cn.ComandoSQL.CommandText = sBuilder.ToString();

			_cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", (!string.IsNullOrEmpty(datatable.search?.value) ? (datatable.search?.value.Trim()) ?? "" : ""));
			// An absent MunicipioID column or search value gives an empty string, which through
			// the LIKE above filters nothing.
			_cn.ComandoSQL.Parameters.AddWithValue("@MunicipioID", datatable.columns.Find(x => x.data == "MunicipioID")?.search?.value?.Trim() ?? "");
            // Binds the values split above to the @Ativo0, @Ativo1... names placed in the IN list,
            // trimmed of spaces.
            for (int i = 0; i < ativoValores.Length; i++)
            {
                _cn.ComandoSQL.Parameters.AddWithValue("@Ativo" + i, ativoValores[i].Trim());
            }

			ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);
            // With start 20 and length 10 the rows returned are the 21st to 30th in sort order; an
            // empty page returns an empty list and leaves the counts as they were.
            if (err.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    AcessoDados.Cadastros.Municipios obj = new AcessoDados.Cadastros.Municipios();
					obj.MunicipioID = int.Parse(dr["MunicipioID"].ToString());
					obj.Codigo = dr["Codigo"].ToString();
					obj.Nome = dr["Nome"].ToString();
					obj.UFCodigo = dr["UFCodigo"].ToString();
					obj.UFNome = dr["UFNome"].ToString();
					obj.UFSigla = dr["UFSigla"].ToString();
					obj.CodSIAFI = dr["CodSIAFI"].ToString();
					obj.NomeX = dr["NomeX"].ToString();

                    list.Add(obj);
                }
                // Both counts come from the first row, since every row of the result carries the
                // same values.
                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>(0);
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>(0);
            }
            return list;
        }

        /// <summary>
        /// Returns the row with the given key or null when it is not found, the query fails, or no
        /// user was given; Delete, Update and UpdateAtivo rely on it for their log text.
        /// </summary>
        public AcessoDados.Cadastros.Municipios SelectByID(int MunicipioID)
        {
            if (_userBO == null)
            {
                return null;
            }
            string sqlSelect = string.Format(@"
				SELECT MunicipioID, Codigo, Nome, UFCodigo, UFNome, UFSigla, CodSIAFI, NomeX
			    FROM Municipios WITH (NOLOCK)  
				WHERE MunicipioID = @MunicipioID");

            _cn.ComandoSQL.CommandText = sqlSelect;

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MunicipioID", MunicipioID));

            ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);
            if (err.Success && dt != null && dt.Rows.Count > 0)
            {
                return new AcessoDados.Cadastros.Municipios
                {
                    MunicipioID = int.Parse(dt.Rows[0]["MunicipioID"].ToString()),
					Codigo = dt.Rows[0]["Codigo"].ToString(),
					Nome = dt.Rows[0]["Nome"].ToString(),
					UFCodigo = dt.Rows[0]["UFCodigo"].ToString(),
					UFNome = dt.Rows[0]["UFNome"].ToString(),
					UFSigla = dt.Rows[0]["UFSigla"].ToString(),
					CodSIAFI = dt.Rows[0]["CodSIAFI"].ToString(),
					NomeX = dt.Rows[0]["NomeX"].ToString()                 
                };
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Finds one municipality by a code that may match either Codigo or CodSIAFI.
        /// </summary>
        public AcessoDados.Cadastros.Municipios SelectByCodigoOuCodSIAFI(string Codigo)
        {
            if (_userBO == null)
            {
                return null;
            }

            // Blank input returns null without querying.
            if (string.IsNullOrWhiteSpace(Codigo))
            {
                return null;
            }

            // Matches exact text or equal numbers, so "0123" finds a Codigo "123"; TRY_CONVERT
            // yields NULL for text that is not a number, so those tests fail instead of raising an
            // error. Codigo matches sort ahead of CodSIAFI matches and TOP 1 keeps the first.
            string sqlSelect = string.Format(@"
                SELECT TOP 1 MunicipioID, Codigo, Nome, UFCodigo, UFNome, UFSigla, CodSIAFI, NomeX
                FROM Municipios WITH (NOLOCK)
                WHERE Codigo = @Codigo
                   OR CodSIAFI = @Codigo
                   OR TRY_CONVERT(BIGINT, Codigo) = TRY_CONVERT(BIGINT, @Codigo)
                   OR TRY_CONVERT(BIGINT, CodSIAFI) = TRY_CONVERT(BIGINT, @Codigo)
                ORDER BY CASE WHEN Codigo = @Codigo OR TRY_CONVERT(BIGINT, Codigo) = TRY_CONVERT(BIGINT, @Codigo) THEN 0 ELSE 1 END");

            _cn.ComandoSQL.CommandText = sqlSelect;
            // Parameters are cleared here, so only @Codigo is bound for this query.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", Codigo));

            ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);
            if (err.Success && dt != null && dt.Rows.Count > 0)
            {
                return new AcessoDados.Cadastros.Municipios
                {
                    MunicipioID = int.Parse(dt.Rows[0]["MunicipioID"].ToString()),
                    Codigo = dt.Rows[0]["Codigo"].ToString(),
                    Nome = dt.Rows[0]["Nome"].ToString(),
                    UFCodigo = dt.Rows[0]["UFCodigo"].ToString(),
                    UFNome = dt.Rows[0]["UFNome"].ToString(),
                    UFSigla = dt.Rows[0]["UFSigla"].ToString(),
                    CodSIAFI = dt.Rows[0]["CodSIAFI"].ToString(),
                    NomeX = dt.Rows[0]["NomeX"].ToString()
                };
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Looks up by state abbreviation and exact name without the user check, so it also works
        /// on an instance built without a user.
        /// </summary>
        public AcessoDados.Cadastros.Municipios SelectByUFCidade(string UFSigla, string Nome)
        {
            string sqlSelect = string.Format(@"
            SELECT MunicipioID, Codigo, Nome, UFCodigo, UFNome, UFSigla, CodSIAFI 
            FROM Municipios s 
            WHERE UFSigla = @UFSigla  and Nome = @Nome ");

            _cn.ComandoSQL.CommandText = sqlSelect;

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UFSigla", UFSigla));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Nome", Nome));

            ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);
            if (err.Success && dt != null && dt.Rows.Count > 0)
            {
                // NomeX is not selected, so it keeps the object's default; if several rows match,
                // only the first one read is returned.
                return new AcessoDados.Cadastros.Municipios
                {
                    MunicipioID = int.Parse(dt.Rows[0]["MunicipioID"].ToString()),
                    Codigo = dt.Rows[0]["Codigo"].ToString(),
                    Nome = dt.Rows[0]["Nome"].ToString(),
                    UFCodigo = dt.Rows[0]["UFCodigo"].ToString(),
                    UFNome = dt.Rows[0]["UFNome"].ToString(),
                    UFSigla = dt.Rows[0]["UFSigla"].ToString(),
                    CodSIAFI = dt.Rows[0]["CodSIAFI"].ToString(),
                };
            }
            else
            {
                return null;
            }
        }



		/// <summary>
		/// Same lookup as SelectByUFCidade, but matching Codigo within the state; NomeX is likewise
		/// left unset.
		/// </summary>
		public AcessoDados.Cadastros.Municipios SelectByUFCodigo(string UFSigla, string Codigo)
		{
			string sqlSelect = string.Format(@"
            SELECT MunicipioID, Codigo, Nome, UFCodigo, UFNome, UFSigla, CodSIAFI 
            FROM Municipios s 
            WHERE UFSigla = @UFSigla  and Codigo = @Codigo ");

			_cn.ComandoSQL.CommandText = sqlSelect;

			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@UFSigla", UFSigla));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", Codigo));

			ErrorComando err = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref err);
			if (err.Success && dt != null && dt.Rows.Count > 0)
			{
				return new AcessoDados.Cadastros.Municipios
				{
					MunicipioID = int.Parse(dt.Rows[0]["MunicipioID"].ToString()),
					Codigo = dt.Rows[0]["Codigo"].ToString(),
					Nome = dt.Rows[0]["Nome"].ToString(),
					UFCodigo = dt.Rows[0]["UFCodigo"].ToString(),
					UFNome = dt.Rows[0]["UFNome"].ToString(),
					UFSigla = dt.Rows[0]["UFSigla"].ToString(),
					CodSIAFI = dt.Rows[0]["CodSIAFI"].ToString(),
				};
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Returns every row whose XYZ column equals the given value, or null when none match,
		/// unlike SelectDataToDatatable, which returns an empty list.
		/// </summary>
		public List<AcessoDados.Cadastros.Municipios> SelectListByXYZ(object XYZ)
        {
            if (_userBO == null)
            {
                return null;
            }
            string sqlSelect = string.Format(@"
				SELECT MunicipioID, Codigo, Nome, UFCodigo, UFNome, UFSigla, CodSIAFI, NomeX
			    FROM Municipios WITH (NOLOCK) 
				WHERE XYZ = @XYZ");

            _cn.ComandoSQL.CommandText = sqlSelect;

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

            ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);
            if (err.Success && dt != null && dt.Rows.Count > 0)
            {
                List<AcessoDados.Cadastros.Municipios> list = new List<AcessoDados.Cadastros.Municipios>();
                foreach (DataRow dr in dt.Rows)
                {
                    AcessoDados.Cadastros.Municipios obj = new AcessoDados.Cadastros.Municipios();
                    obj.MunicipioID = int.Parse(dr["MunicipioID"].ToString());
					obj.Codigo = dr["Codigo"].ToString();
					obj.Nome = dr["Nome"].ToString();
					obj.UFCodigo = dr["UFCodigo"].ToString();
					obj.UFNome = dr["UFNome"].ToString();
					obj.UFSigla = dr["UFSigla"].ToString();
					obj.CodSIAFI = dr["CodSIAFI"].ToString();
					obj.NomeX = dr["NomeX"].ToString();

                    list.Add(obj);
                }
                return list;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Produces text like "Municipios 'Nome' excluído."; a null name leaves the quotes empty.
        /// </summary>
        private String getLogDelete(String Nome)
        {
            StringBuilder Log = new StringBuilder();
            Log.Append(this.strItem + " '" + Nome + "' excluído.");
            return Log.ToString();
        }

        private String getLogInsert(String Nome)
        {
            StringBuilder Log = new StringBuilder();
            Log.Append(this.strItem + " '" + Nome + "' inserido.");
            return Log.ToString();
        }

        /// <summary>
        /// Lists one line per column whose value differs, then puts a header with the id in front.
        /// For example, a Nome change from "A" to "B" on id 5 gives "Municipios '5' alterado:\nNome
        /// do municipios alterado de 'A' para 'B'.\n".
        /// </summary>
        private String getLogUpdate(AcessoDados.Cadastros.Municipios OLD, AcessoDados.Cadastros.Municipios NEW)
        {
            StringBuilder Log = new StringBuilder();

			if (OLD.Codigo != NEW.Codigo)
			{
				Log.Append("Codigo do " + this.strItem.ToLower() + " alterado de '" + OLD.Codigo + "' para '" + NEW.Codigo + "'.\n");
			}

			if (OLD.Nome != NEW.Nome)
			{
				Log.Append("Nome do " + this.strItem.ToLower() + " alterado de '" + OLD.Nome + "' para '" + NEW.Nome + "'.\n");
			}

			if (OLD.UFCodigo != NEW.UFCodigo)
			{
				Log.Append("UFCodigo do " + this.strItem.ToLower() + " alterado de '" + OLD.UFCodigo + "' para '" + NEW.UFCodigo + "'.\n");
			}

			if (OLD.UFNome != NEW.UFNome)
			{
				Log.Append("UFNome do " + this.strItem.ToLower() + " alterado de '" + OLD.UFNome + "' para '" + NEW.UFNome + "'.\n");
			}

			if (OLD.UFSigla != NEW.UFSigla)
			{
				Log.Append("UFSigla do " + this.strItem.ToLower() + " alterado de '" + OLD.UFSigla + "' para '" + NEW.UFSigla + "'.\n");
			}

			if (OLD.CodSIAFI != NEW.CodSIAFI)
			{
				Log.Append("CodSIAFI do " + this.strItem.ToLower() + " alterado de '" + OLD.CodSIAFI + "' para '" + NEW.CodSIAFI + "'.\n");
			}

			if (OLD.NomeX != NEW.NomeX)
			{
				Log.Append("NomeX do " + this.strItem.ToLower() + " alterado de '" + OLD.NomeX + "' para '" + NEW.NomeX + "'.\n");
			}

			// With no differences the result stays empty and no header is added.
			if (Log.ToString() != "")
            {
                Log.Insert(0, this.strItem + " '" + NEW.MunicipioID.ToString() + "' alterado:\n");
            }
            
            return Log.ToString();
        }

        /// <summary>
        /// Builds a one sentence status message; the flag picks "ATIVO" when true and "INATIVO"
        /// when false.
        /// </summary>
        private String getLogUpdateAtivo(String Nome, bool Ativo)
        {
            StringBuilder Log = new StringBuilder();
            Log.Append("Status do " + this.strItem + " '" + Nome + "' alterado para '" + ((Ativo) ? "ATIVO" : "INATIVO") + "'.");
            return Log.ToString();
        }
    }
}

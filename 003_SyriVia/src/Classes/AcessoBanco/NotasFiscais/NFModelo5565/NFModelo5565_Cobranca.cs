/*
 * Reads and writes rows of the NFModelo5565_Cobranca table in SQL Server, and records an audit log
 * entry after each successful insert, update or delete. Every method sets the command text and
 * adds its parameters on the single Connection object created in the constructor. Delete and
 * Update first call SelectByGUID to load the stored row, because the log text and the logged table
 * ID come from it. Each query and command method returns an error result or null at once when the
 * UsuarioBO is null, since the user's company, ID and IP supply the filters, CadastroID and log
 * fields. SelectByNotaFiscalID and Print_Cobrancas_SelectByNotaFiscalID share
 * BuildCharges55PrintQuery and MapCharges55PrintRows.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados;
using System.Data;
using System.Text;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_Cobranca
    {
        /// <summary>
        /// Created once per instance and reused by every method, so calls on one instance work
        /// through the same ComandoSQL.
        /// </summary>
        Connection _cn;
        SyriVia.BusinessObject.UsuarioBO _userBO;

        /// <summary>
        /// Set to 0 at the start of each Insert and to the new identity only when the INSERT
        /// returns a row, so after a failed insert _ID reads 0.
        /// </summary>
        long _id;
        public long _ID
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// Prefix for every audit text built by the getLog methods. getLogUpdate lowercases it
        /// inside each change line.
        /// </summary>
        string strItem = "NFModelo5565_Cobranca";

        /// <summary>
        /// userBO may be omitted, but then every query and command method refuses to run, so
        /// callers that read or write data must pass it.
        /// </summary>
        public NFModelo5565_Cobranca(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Returns LinhasAfetadas -1 without touching the table when there is no user or no row has
        /// this GUID. Otherwise it returns the result of the DELETE as it is.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO == null) { return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." }; }

            // The row is loaded before deleting because its Numero (for the log text) and ID (for
            // IDTabela) can't be read once it is gone.
            SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca classeLOG = SelectByGUID(GUID);
            if (classeLOG == null) { return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. Registro não encontrado." }; }
            string strLog = getLogDelete(classeLOG.Numero);

            string strSQL = string.Format(@"DELETE FROM NFModelo5565_Cobranca WHERE @GUID = GUID");

            _cn.ComandoSQL.CommandText = strSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            // ExecutaComando is used because DELETE returns no result set. The log step below keys
            // off its LinhasAfetadas count.
            ErrorComando ret = _cn.ExecutaComando(false);

            // The log is written only when the row was removed. Any exception while logging,
            // including a null EmpresaID or UserID on .Value, is swallowed, so logging never
            // changes the returned result.
            if (ret.LinhasAfetadas > 0)
            {
                try
                {
                    Logs logBO = new Logs(null);
                    SyriVia.Classes.AcessoDados.Logs classeL = new SyriVia.Classes.AcessoDados.Logs();
                    classeL.EmpresaID = _userBO.EmpresaID.Value;
                    classeL.CadastroID = _userBO.UserID.Value;
                    classeL.IDTabela = classeLOG.ID;
                    classeL.Tabela = "NFModelo5565_Cobranca";
                    classeL.Tela = "NFModelo5565_Cobranca";
                    classeL.Log = strLog;
                    classeL.IP = _userBO.IP;
                    logBO.Insert(classeL);
                }
                catch { }
            }
            return ret;
        }


        /// <summary>
        /// Writes a new charge and fills classe.ID and classe.GUID from the database. CadastroID is
        /// always taken from the current user, not from classe.
        /// </summary>
        public ErrorComando Insert(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca classe)
        {
            if (_userBO == null) { return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." }; }

            string strLog = getLogInsert(classe.Numero);

			// The OUTPUT clause returns the new ID and the GUID the database assigned, which is
			// why the statement runs through ExecutaSelect. The table and identity column names
			// are passed with the INSERT text, and Utils.Get_InsertSQL_DBCCCHECKIDENT's result
			// becomes the command text.
			string strSQL = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFModelo5565_Cobranca", "ID", string.Format(@"INSERT INTO NFModelo5565_Cobranca 
									(NotaFiscalID, Numero, Vencimento, Valor, Tipo, CadastroID) 
									OUTPUT INSERTED.ID, INSERTED.GUID 
									VALUES 
									(@NotaFiscalID, @Numero, @Vencimento, @Valor, @Tipo, @CadastroID)"));

            _cn.ComandoSQL.CommandText = strSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Numero", classe.Numero));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Vencimento", classe.Vencimento));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", classe.Valor));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tipo", classe.Tipo));
            // UserID.Value throws InvalidOperationException when the user has no UserID. This
            // happens before the command runs, so no row is written.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));

            _id = 0;

            ErrorComando ret = new ErrorComando();

            // The row count is not checked here: success means OUTPUT produced at least one row,
            // and only the first row is read.
            DataTable dt = _cn.ExecutaSelect(ref ret);
            if (ret.Success && dt != null && dt.Rows.Count > 0)
            {
                _id = long.Parse(dt.Rows[0]["ID"].ToString());
                classe.ID = long.Parse(dt.Rows[0]["ID"].ToString());
                // GUID is unboxed directly, so the column must come back as uniqueidentifier.
                classe.GUID = (Guid)dt.Rows[0]["GUID"];
                try
                {
                    Logs logBO = new Logs(null);
                    SyriVia.Classes.AcessoDados.Logs classeL = new SyriVia.Classes.AcessoDados.Logs();
                    classeL.EmpresaID = _userBO.EmpresaID.Value;
                    classeL.CadastroID = _userBO.UserID.Value;
                    classeL.IDTabela = classe.ID;
                    classeL.Tabela = "NFModelo5565_Cobranca";
                    classeL.Tela = "NFModelo5565_Cobranca";
                    classeL.Log = strLog;
                    classeL.IP = _userBO.IP;
                    logBO.Insert(classeL);
                }
                catch { }
            }
            return ret;
        }

        /// <summary>
        /// Matches the row by classe.GUID. Only Numero, Vencimento, Valor and Tipo are written, so
        /// NotaFiscalID, CadastroID and DataCadastro on classe have no effect on the table.
        /// </summary>
        public ErrorComando Update(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca classe)
        {
            if (_userBO == null) { return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." }; }

            // The stored row is read before the UPDATE so the log can compare old and new values
            // and use the stored ID.
            SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca classeOLD = SelectByGUID(classe.GUID);
            if (classeOLD == null) { return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. Registro não encontrado." }; }
            // The text is built before the write, so it is based on the row as it was before this
            // update.
            string strLog = getLogUpdate(classeOLD, classe);

			string strSQL = string.Format(@"
						UPDATE NFModelo5565_Cobranca SET 
						Numero = @Numero, 
						Vencimento = @Vencimento, 
						Valor = @Valor, 
						Tipo = @Tipo
						WHERE GUID = @GUID");

            _cn.ComandoSQL.CommandText = strSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Numero", classe.Numero));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Vencimento", classe.Vencimento));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", classe.Valor));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tipo", classe.Tipo));
            ErrorComando ret = _cn.ExecutaComando(false);

            // As in Delete, the log is written only when a row changed, and failures while logging
            // are ignored.
            if (ret.LinhasAfetadas > 0)
            {
                try
                {
                    Logs logBO = new Logs(null);
                    SyriVia.Classes.AcessoDados.Logs classeL = new SyriVia.Classes.AcessoDados.Logs();
                    classeL.EmpresaID = _userBO.EmpresaID.Value;
                    classeL.CadastroID = _userBO.UserID.Value;
                    classeL.IDTabela = classeOLD.ID;
                    classeL.Tabela = "NFModelo5565_Cobranca";
                    classeL.Tela = "NFModelo5565_Cobranca";
                    classeL.Log = strLog;
                    classeL.IP = _userBO.IP;
                    logBO.Insert(classeL);
                }
                catch { }
            }
            return ret;
        }


        /// <summary>
        /// Serves one page of a grid request. It returns the rows as a list and writes the totals
        /// back into the same datatable object. Without a user it returns null. When nothing
        /// matches it returns an empty list and leaves recordsTotal and recordsFiltered unchanged.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO == null) { return null; }
            List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca> listaRet = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca>();

            StringBuilder sql = new StringBuilder();

			// Filtros de status
			string condicaoAtivos = "";
			List<string> itensAtivo = new List<string>();
			// The status filter is read from the column whose data is "Ativo". Its search value is
			// a comma-separated list, and blank items are dropped.
			var columnVal_Ativo = datatable.columns.Find(x => x.data == "Ativo");
			if (columnVal_Ativo != null)
			{
				if (!string.IsNullOrEmpty(columnVal_Ativo.search.value))
				{
					string valorAtivo = columnVal_Ativo.search.value.GetValue("");
					// Example: "1, 0" gives itensAtivo ["1","0"], and the loop below names them
					// @Ativo0 and @Ativo1. A value like ",," leaves itensAtivo empty, so no filter
					// is added.
					foreach (string item in (valorAtivo ?? "").Split(','))
					{
						if (!string.IsNullOrWhiteSpace(item))
						{
							itensAtivo.Add(item.Trim());
						}
					}
					List<string> nomesAtivo = new List<string>();
					for (int i = 0; i < itensAtivo.Count; i++)
					{
						nomesAtivo.Add("@Ativo" + i);
					}
					// Only parameter names enter the SQL text. The values are bound later under
					// the same index, so both loops must keep the same order.
					condicaoAtivos = string.Join(",", nomesAtivo);
				}
			}
			condicaoAtivos = string.IsNullOrEmpty(condicaoAtivos) ? "" : " AND Ativo in (" + condicaoAtivos + ")";
			// Shared by the count query and the page query so both apply the same filters. Rows
			// are limited to the user's company through the NotaFiscalID subquery on NFModelo5565.
			// NOLOCK reads without waiting for locks held by other transactions.
			string condicoesConsulta = @"       FROM NFModelo5565_Cobranca WITH (NOLOCK) 
                                WHERE NotaFiscalID IN (SELECT NotaFiscalID FROM NFModelo5565 WITH (NOLOCK) WHERE EmpresaID = @EmpresaID) 
                                " + condicaoAtivos + @"
                                AND (@Numero IS NULL OR Numero LIKE '%' + @Numero + '%' )
                                ";
			// A recordsTotal of 0 means the caller has no total yet, so the count is computed in
			// SQL. Otherwise the value the caller sent is written into the SELECT as a literal and
			// no count runs.
			if (datatable.recordsTotal == 0)
			{
				sql.AppendLine(@"DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
				sql.AppendLine(condicoesConsulta + "); ");
			}
			// COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so every returned row carries
			// the full filtered count. Example: with 250 matches, start 20 and length 10, the
			// query returns 10 rows, each with Resultados 250.
			sql.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                ID, GUID, NotaFiscalID, Numero, Vencimento, Valor, Tipo, CadastroID, DataCadastro 
                ");
			sql.AppendLine(condicoesConsulta);

            // Only the first order entry is used. Its column index selects an entry in
            // datatable.columns, and an index outside that list throws.
            if (datatable.order.Count > 0)
            {
                SyriVia.BusinessObject.Order od = datatable.order[0];
                SyriVia.BusinessObject.Column dr = datatable.columns[od.column];
                HashSet<string> colunasOrdenaveis = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "ID", "NotaFiscalID", "Numero", "Vencimento", "Valor", "Tipo", "CadastroID", "DataCadastro", "Ativo"
                };
                string orderColumnName = dr.data;
                // The column name is placed directly into the SQL, so it must be one of the listed
                // names. GUID, null or any other name falls back to ID.
                if (dr.data == "GUID" || orderColumnName == null || !colunasOrdenaveis.Contains(orderColumnName))
                {
                    orderColumnName = "ID";
                }
                // Only "desc" (any case, trimmed) gives DESC. Any other value, including null,
                // gives ASC.
                string orderDirection = string.Equals(od.dir?.Trim(), "desc", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";
                sql.AppendLine($"ORDER BY {orderColumnName} {orderDirection} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                // Without an order entry, rows are sorted by select-list position 1.
                sql.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            _cn.ComandoSQL.CommandText = sql.ToString();
            // AddWithValue binds the nullable EmpresaID as it is.
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            if (!string.IsNullOrEmpty(condicaoAtivos))
            {
                for (int i = 0; i < itensAtivo.Count; i++)
                {
                    _cn.ComandoSQL.Parameters.AddWithValue("@Ativo" + i, itensAtivo[i]);
                }
            }
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", (!string.IsNullOrEmpty(datatable.search?.value) ? datatable.search.value.Trim() : "")??"");
            // Expects a column whose data is "Numero". A null search value is bound as "", which
            // makes the pattern '%%'.
            _cn.ComandoSQL.Parameters.AddWithValue("@Numero", (datatable.columns.Find(x => x.data == "Numero").search.value == null ? "" : datatable.columns.Find(x => x.data == "Numero").search.value.Trim())??"");

            ErrorComando ret = new ErrorComando();

            DataTable dt = _cn.ExecutaSelect(ref ret);
            // Every row carries the same QuantidadeTotal and Resultados, so the totals are read
            // from the first row after mapping.
            if (ret.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca classe = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca();
                    classe.ID = long.Parse(dr["ID"].ToString());
                    classe.GUID = (Guid)dr["GUID"];
                    classe.NotaFiscalID = (long)dr["NotaFiscalID"];
                    classe.Numero = dr["Numero"].ToString();
                    // DBNull.ToString() returns "", so an empty string here means the column is
                    // NULL and maps to null.
                    classe.Vencimento = (dr["Vencimento"].ToString() == "" ? (DateTime?)null : (DateTime)dr["Vencimento"]);
                    classe.Valor = (dr["Valor"].ToString() == "" ? (decimal?)null : (decimal)dr["Valor"]);
                    classe.Tipo = dr["Tipo"].ToString();
                    // Direct unboxing needs the exact stored type: CadastroID must be int and
                    // NotaFiscalID bigint, or an InvalidCastException is thrown.
                    classe.CadastroID = (int)dr["CadastroID"];
                    classe.DataCadastro = (DateTime)dr["DataCadastro"];
                    listaRet.Add(classe);
                }
                // recordsTotal is the unfiltered count for the company and recordsFiltered is the
                // count after the status and Numero filters.
                datatable.recordsTotal = (dt.Rows[0]["QuantidadeTotal"]).GetValue(0L);
                datatable.recordsFiltered = (dt.Rows[0]["Resultados"]).GetValue(0L);
            }
            return listaRet;
        }

        /// <summary>
        /// Returns null when there is no user, the query fails or no row has this ID. The row is
        /// mapped with the same casts as the other selects.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca SelectByID(long ID)
        {
            if (_userBO == null) { return null; }
            string strSQL = string.Format(@"
				SELECT ID, GUID, NotaFiscalID, Numero, Vencimento, Valor, Tipo, CadastroID, DataCadastro
				FROM NFModelo5565_Cobranca WITH (NOLOCK)  
				WHERE ID = @ID");

            _cn.ComandoSQL.CommandText = strSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", ID));

            ErrorComando ret = new ErrorComando();

            DataTable dt = _cn.ExecutaSelect(ref ret);
            if (ret.Success && dt != null && dt.Rows.Count > 0)
            {
                SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca classe = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca();
                classe.ID = long.Parse(dt.Rows[0]["ID"].ToString());
                classe.GUID = (Guid)dt.Rows[0]["GUID"];
                classe.NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"];
                classe.Numero = dt.Rows[0]["Numero"].ToString();
                classe.Vencimento = (dt.Rows[0]["Vencimento"].ToString() == "" ? (DateTime?)null : (DateTime)dt.Rows[0]["Vencimento"]);
                classe.Valor = (dt.Rows[0]["Valor"].ToString() == "" ? (decimal?)null : (decimal)dt.Rows[0]["Valor"]);
                classe.Tipo = dt.Rows[0]["Tipo"].ToString();
                classe.CadastroID = (int)dt.Rows[0]["CadastroID"];
                classe.DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"];
                return classe;
            }
            return null;
        }
        /// <summary>
        /// Used by Delete and Update to load the stored row. It returns null when there is no user,
        /// the query fails or the GUID is not found.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca SelectByGUID(Guid GUID)
        {
            if (_userBO == null) { return null; }
            string strSQL = string.Format(@"
				SELECT ID, GUID, NotaFiscalID, Numero, Vencimento, Valor, Tipo, CadastroID, DataCadastro
				FROM NFModelo5565_Cobranca WITH (NOLOCK) 
				WHERE GUID = @GUID");

            _cn.ComandoSQL.CommandText = strSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            ErrorComando ret = new ErrorComando();

            DataTable dt = _cn.ExecutaSelect(ref ret);
            if (ret.Success && dt != null && dt.Rows.Count > 0)
            {
                SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca classe = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca();
                classe.ID = long.Parse(dt.Rows[0]["ID"].ToString());
                classe.GUID = (Guid)dt.Rows[0]["GUID"];
                classe.NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"];
                classe.Numero = dt.Rows[0]["Numero"].ToString();
                classe.Vencimento = (dt.Rows[0]["Vencimento"].ToString() == "" ? (DateTime?)null : (DateTime)dt.Rows[0]["Vencimento"]);
                classe.Valor = (dt.Rows[0]["Valor"].ToString() == "" ? (decimal?)null : (decimal)dt.Rows[0]["Valor"]);
                classe.Tipo = dt.Rows[0]["Tipo"].ToString();
                classe.CadastroID = (int)dt.Rows[0]["CadastroID"];
                classe.DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"];
                return classe;
            }
            return null;
        }
        /// <summary>
        /// Delegates to Print_Cobrancas_SelectByNotaFiscalID, so the results are ordered by
        /// Vencimento and the list is null when nothing is found.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca> SelectByNotaFiscalID(long NotaFiscalID)
        {
            return Print_Cobrancas_SelectByNotaFiscalID(NotaFiscalID);
        }

        /// <summary>
        /// Returns null in three cases: no user, a failed query, or no charges for the note,
        /// because MapCharges55PrintRows returns null for an empty table.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca> Print_Cobrancas_SelectByNotaFiscalID(long NotaFiscalID)
        {
            if (_userBO is null)
                return null;

            string strSQL = BuildCharges55PrintQuery();

            _cn.ComandoSQL.CommandText = strSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));

            ErrorComando ret = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref ret);
            // A failed query returns null before mapping, so the mapper sees only tables from
            // successful queries.
            if (!ret.Success)
                return null;

            return MapCharges55PrintRows(dt);
        }

        /// <summary>
        /// Builds the SQL used by Print_Cobrancas_SelectByNotaFiscalID.
        /// </summary>
        internal string BuildCharges55PrintQuery()
        {
            return string.Format(@"
				SELECT  ID, GUID, NotaFiscalID, Numero, Vencimento, Valor, Tipo, CadastroID, DataCadastro
            FROM NFModelo5565_Cobranca WITH (NOLOCK)
            where NotaFiscalID = @NotaFiscalID
            order by Vencimento");
        }

        /// <summary>
        /// Maps a DataTable result set into a list of charges. Null when dt is null or
        /// has no rows.
        /// </summary>
        internal static List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca> MapCharges55PrintRows(DataTable dt)
        {
            // A null or empty table both give null, not an empty list. Callers must check for null
            // before iterating.
            if (dt != null && dt.Rows.Count > 0)
            {
                List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca> ret = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca>();
                foreach (System.Data.DataRow dr in dt.Rows)
                {
                    SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca classe = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca();
                    classe.ID = long.Parse(dr["ID"].ToString());
                    classe.GUID = (System.Guid)dr["GUID"];
                    classe.NotaFiscalID = (long)dr["NotaFiscalID"];
                    classe.Numero = dr["Numero"].ToString();
                    classe.Vencimento = (dr["Vencimento"].ToString() == "" ? (System.DateTime?)null : (DateTime)dr["Vencimento"]);
                    classe.Valor = (dr["Valor"].ToString() == "" ? (decimal?)null : (decimal)dr["Valor"]);
                    classe.Tipo = dr["Tipo"].ToString();
                    classe.CadastroID = (int)dr["CadastroID"];
                    classe.DataCadastro = (System.DateTime)dr["DataCadastro"];
                    ret.Add(classe);
                }
                return ret;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Filters on a column named XYZ using the object passed in. It returns null when there is
        /// no user, the query fails or no rows match.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca> SelectListByXYZ(object XYZ)
        {
            if (_userBO == null) { return null; }
            string strSQL = string.Format(@"
				SELECT ID, GUID, NotaFiscalID, Numero, Vencimento, Valor, Tipo, CadastroID, DataCadastro
				FROM NFModelo5565_Cobranca WITH (NOLOCK) 
				WHERE XYZ = @XYZ");

            _cn.ComandoSQL.CommandText = strSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

            ErrorComando ret = new ErrorComando();

            DataTable dt = _cn.ExecutaSelect(ref ret);
            if (ret.Success && dt != null && dt.Rows.Count > 0)
            {
                List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca> listaRet = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca>();

                foreach (DataRow dr in dt.Rows)
                {
                    SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca classe = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca();
                    classe.ID = long.Parse(dr["ID"].ToString());
                    classe.GUID = (Guid)dr["GUID"];
                    classe.NotaFiscalID = (long)dr["NotaFiscalID"];
                    classe.Numero = dr["Numero"].ToString();
                    classe.Vencimento = (dr["Vencimento"].ToString() == "" ? (DateTime?)null : (DateTime)dr["Vencimento"]);
                    classe.Valor = (dr["Valor"].ToString() == "" ? (decimal?)null : (decimal)dr["Valor"]);
                    classe.Tipo = dr["Tipo"].ToString();
                    classe.CadastroID = (int)dr["CadastroID"];
                    classe.DataCadastro = (DateTime)dr["DataCadastro"];
                    listaRet.Add(classe);
                }
                return listaRet;
            }
            return null;
        }

        /// <summary>
        /// Example: with Numero "001" the text is "NFModelo5565_Cobranca '001' excluído.".
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder strRetorno = new StringBuilder();
            strRetorno.Append(strItem + " '" + Nome + "' excluído.");
            return strRetorno.ToString();
        }

        private string getLogInsert(string Nome)
        {
            StringBuilder strRetorno = new StringBuilder();
            strRetorno.Append(strItem + " '" + Nome + "' inserido.");
            return strRetorno.ToString();
        }

        /// <summary>
        /// Compares every mapped field between the stored row and the object passed in, including
        /// fields the UPDATE doesn't write. Each difference adds one line to the text.
        /// </summary>
        private string getLogUpdate(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca OLD, SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca NEW)
        {
            StringBuilder strRetorno = new StringBuilder();

            // The lifted != operators treat two nulls as equal and null versus a value as
            // different, for both nullable and reference fields.
            if (OLD.GUID != NEW.GUID)
            {
                strRetorno.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID + "' para '" + NEW.GUID + "'.\n");
            }
            if (OLD.NotaFiscalID != NEW.NotaFiscalID)
            {
                strRetorno.Append("NotaFiscalID do " + strItem.ToLower() + " alterado de '" + OLD.NotaFiscalID + "' para '" + NEW.NotaFiscalID + "'.\n");
            }
            if (OLD.Numero != NEW.Numero)
            {
                strRetorno.Append("Numero do " + strItem.ToLower() + " alterado de '" + OLD.Numero + "' para '" + NEW.Numero + "'.\n");
            }
            if (OLD.Vencimento != NEW.Vencimento)
            {
                strRetorno.Append("Vencimento do " + strItem.ToLower() + " alterado de '" + OLD.Vencimento + "' para '" + NEW.Vencimento + "'.\n");
            }
            if (OLD.Valor != NEW.Valor)
            {
                strRetorno.Append("Valor do " + strItem.ToLower() + " alterado de '" + OLD.Valor + "' para '" + NEW.Valor + "'.\n");
            }
            if (OLD.Tipo != NEW.Tipo)
            {
                strRetorno.Append("Tipo do " + strItem.ToLower() + " alterado de '" + OLD.Tipo + "' para '" + NEW.Tipo + "'.\n");
            }
            if (OLD.CadastroID != NEW.CadastroID)
            {
                strRetorno.Append("CadastroID do " + strItem.ToLower() + " alterado de '" + OLD.CadastroID + "' para '" + NEW.CadastroID + "'.\n");
            }
            if (OLD.DataCadastro != NEW.DataCadastro)
            {
                strRetorno.Append("DataCadastro do " + strItem.ToLower() + " alterado de '" + OLD.DataCadastro + "' para '" + NEW.DataCadastro + "'.\n");
            }


            // The header is added only when at least one field differs. Example: Valor 10 to 12 on
            // Numero "001" gives "NFModelo5565_Cobranca '001' alterado:\nValor do
            // nfmodelo5565_cobranca alterado de '10' para '12'.\n". With no differences the result
            // is an empty string, and Update still logs it.
            if (strRetorno.ToString() != "")
            {
                strRetorno.Insert(0, strItem + " '" + NEW.Numero + "' alterado:\n");
            }
            return strRetorno.ToString();
        }
    }
}

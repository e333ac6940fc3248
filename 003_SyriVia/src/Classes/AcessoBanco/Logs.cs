/*
 * Writes audit rows to the Logs table and reads them back one page at a time for a
 * DataTables-style grid request. Insert binds one row's values and keeps the generated LogID.
 * SelectDataToDatatable builds a count-plus-page query limited to the session user's company,
 * applies date and text filters taken from the column search values, maps each row into an
 * AcessoDados.Logs object and writes the totals back onto the request. Both methods add their
 * parameters to the one command held by the Connection that the constructor creates.
 */
using SyriVia.BusinessObject;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace SyriVia.Classes.AcessoBanco
{
	public  class Logs
	{
		/// <summary>
		/// Only these names can reach the ORDER BY text. Any other requested column is replaced by
		/// the positional ordinal 1.
		/// </summary>
		private static readonly string[] ColunasOrdenaveis = { "LogID", "EmpresaID", "Tabela", "IDTabela", "Log", "CadastroID", "DataCadastro", "Tela", "IP" };

		private Connection _cn;
		private UsuarioBO _userBO;
		private long _logID;
		/// <summary>
		/// Holds the LogID that Insert's OUTPUT INSERTED.LogID returned.
		/// </summary>
		public long _LogID { get => _logID; set => _logID = value; }

		/// <summary>
		/// The user is optional. Insert does not use it, but SelectDataToDatatable returns null
		/// without it.
		/// </summary>
		public Logs(UsuarioBO userBO = null)
		{
			_cn = new Connection();
			_userBO = userBO;
		}

		public ErrorComando Insert(AcessoDados.Logs classe)
		{
			var sql = $@"INSERT INTO Logs
										(EmpresaID, Tabela, IDTabela, Log, CadastroID, Tela, IP)
									OUTPUT INSERTED.LogID
									VALUES
									(@EmpresaID, @Tabela, @IDTabela, @Log, @CadastroID, @Tela, @IP)";

			_cn.ComandoSQL.CommandText = sql;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", classe.EmpresaID));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tabela", classe.Tabela));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@IDTabela", classe.IDTabela));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Log", classe.Log));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", classe.CadastroID));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tela", classe.Tela));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@IP", classe.IP));

			// The out argument writes the new identity into _logID, which _LogID then exposes.
			_logID = 0;
			return _cn.ExecutaComando(false, out _logID);
		}


		public List<AcessoDados.Logs> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
		{
			// There is no company to scope the query to, so the method returns null rather than an
			// empty list, and callers must handle both.
			if (this._userBO == null)
			{
				return null;
			}

			List<AcessoDados.Logs> lista = new List<AcessoDados.Logs>();

			StringBuilder sql = new StringBuilder();

			// The DataCadastro column uses search.value as the start date and search.regex as the
			// end date. An empty string, or "false" for the end, means no bound.
			DateTime? DataIni = (datatable.columns.Find(x => x.data == "DataCadastro") != null && datatable.columns.Find(x => x.data == "DataCadastro").search.value != "" ? (datatable.columns.Find(x => x.data == "DataCadastro").search.value).GetValue(DateTime.MinValue) : null);
			DateTime? DataFin = (datatable.columns.Find(x => x.data == "DataCadastro") != null && datatable.columns.Find(x => x.data == "DataCadastro").search.regex != "" && datatable.columns.Find(x => x.data == "DataCadastro").search.regex != "false" ? (datatable.columns.Find(x => x.data == "DataCadastro").search.regex).GetValue(DateTime.MinValue) : null);

			// One FROM/WHERE text feeds both the count and the page, so they filter the same rows.
			// Dates are inlined as yyyy-MM-dd and compared against DataCadastro cast to DATE, so
			// both bounds include whole days. An empty @Log turns the LIKE filter off.
			StringBuilder queryWhere = new StringBuilder($@"FROM Logs
                                WHERE EmpresaID = @PessoaID 
                                {(DataIni == null ? "" : "AND CAST(DataCadastro AS DATE) >= '"+ DataIni.Value.ToString("yyyy-MM-dd") + "'")} 
                                {(DataFin == null ? "" : "AND CAST(DataCadastro AS DATE) <= '" + DataFin.Value.ToString("yyyy-MM-dd") + "'")} 
                                AND (@Log = '' OR Log LIKE '%' + @Log + '%' )
                                ");

			sql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
			sql.AppendLine(queryWhere + "); ");
			// COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so Resultados counts every
			// matching row, not just the current page.
			sql.AppendLine($@"
				SELECT @QuantidadeTotal AS QuantidadeTotal, COUNT_BIG(1) OVER() AS Resultados, 
                LogID, EmpresaID, Tabela, IDTabela, Log, CadastroID, DataCadastro, GUID, Tela, IP
                ");

			sql.AppendLine(queryWhere.ToString());

			// Only the first sort entry is used. Its column index selects an entry in
			// datatable.columns, and GUID sorts are mapped to LogID.
			if (datatable.order.Count > 0)
			{
				SyriVia.BusinessObject.Order ordenacao = datatable.order[0];
				var columnOrder = datatable.columns[ordenacao.column];
				string colOrder = columnOrder.data;
				if (columnOrder.data == "GUID")
				{
					colOrder = "LogID";
				}
				if (Array.IndexOf(ColunasOrdenaveis, colOrder) < 0)
				{
					colOrder = "1";
				}
				// Any direction other than a case-insensitive "asc" becomes DESC, so only these
				// two words are written into the SQL.
				string dirOrder = string.Equals(ordenacao.dir, "asc", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";
				sql.AppendLine($"ORDER BY {colOrder} {dirOrder} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
			}
			else
			{
				sql.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
			}


			_cn.ComandoSQL.CommandText = sql.ToString();
			this._cn.ComandoSQL.Parameters.AddWithValue("@PessoaID", this._userBO.EmpresaID);
			this._cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
			this._cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);

			// This expects a column whose data is "Log". A null search value becomes an empty
			// string, which disables the text filter.
			this._cn.ComandoSQL.Parameters.AddWithValue("@Log", datatable.columns.Find(x => x.data == "Log").search.value?.Trim() ?? "");

			ErrorComando erro = new ErrorComando();
			DataTable dt = this._cn.ExecutaSelect(ref erro);
			// Totals are set only when rows come back. On an error or zero rows, recordsTotal and
			// recordsFiltered keep their incoming values and the list is empty.
			if (erro.Success && dt != null && dt.Rows.Count > 0)
			{
				foreach (DataRow row in dt.Rows)
				{
					AcessoDados.Logs item = new AcessoDados.Logs();
					// LogID goes through Parse, but the other columns are cast directly, so they
					// must arrive as exactly bigint, int, datetime and uniqueidentifier and not be
					// NULL.
					item.LogID = long.Parse(row["LogID"].ToString());
					item.EmpresaID = (long)row["EmpresaID"];
					item.Tabela = row["Tabela"].ToString();
					item.IDTabela = (long)row["IDTabela"];
					item.Log = row["Log"].ToString();
					item.CadastroID = (int)row["CadastroID"];
					item.DataCadastro = (DateTime)row["DataCadastro"];
					item.GUID = (Guid)row["GUID"];
					item.Tela = row["Tela"].ToString();
					item.IP = row["IP"].ToString();
					lista.Add(item);
				}
				// Every row carries the same variable and window values, so the first row is
				// enough.
				datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue(0L);
				datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue(0L);
			}
			return lista;
		}
	}
}

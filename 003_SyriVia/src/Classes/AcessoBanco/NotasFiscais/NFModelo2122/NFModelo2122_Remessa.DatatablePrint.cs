/*
 * Runs a filtered and sorted query over one company's remittance records and turns each row into a
 * data object for a table listing. Filters are read from a dynamic argument, and comma-separated
 * lists become numbered SQL parameters. One FROM/WHERE fragment feeds both a total count and the
 * row select, so both use the same filters. The query runs on the shared `_cn` command, and
 * `_userBO` supplies the company ID.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;
using RemessaDados = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Remessa;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo2122
{
	public partial class NFModelo2122_Remessa
	{

		/// <summary>
		/// Returns null when no user is set. Returns an empty list when the query fails or matches
		/// nothing, and otherwise one object per row.
		/// </summary>
		public List<RemessaDados> SelectDataToDatatablePrint(dynamic datatable)
		{
			if (_userBO == null)
			{
				return null;
			}

			List<RemessaDados> resultados = [];
			StringBuilder strSQL = new StringBuilder();
			string filtroCancelado = "";
			List<string> canceladoValores = [];
			if (datatable.Cancelado != null && !string.IsNullOrEmpty(datatable.Cancelado))
			{
				// Each comma item is trimmed into a value list and replaced by a numbered
				// placeholder. For example, "0, 1" gives values ["0","1"] and text
				// "@Cancelado0,@Cancelado1", and the same index binds each value further down.
				string listaCancelado = SNExtensions.GetValue<string>(datatable.Cancelado, "");
				var itensCancelado = listaCancelado.Split(',');
				for (int i = 0; i < itensCancelado.Length; i++)
				{
					canceladoValores.Add(itensCancelado[i].Trim());
					itensCancelado[i] = $"@Cancelado{i}";
				}
				filtroCancelado = string.Join(",", itensCancelado);

			}
			// The IN clause is added only when at least one placeholder was built, so an absent
			// filter leaves this column unrestricted.
			filtroCancelado = string.IsNullOrEmpty(filtroCancelado) ? "" : " AND r.Cancelado in (" + filtroCancelado + ")";

			// Both dates are compared against the day part of DataCadastro only, so DataFim
			// includes that whole day.
			DateTime? DataIni = datatable.DataIni != null && !string.IsNullOrEmpty(datatable.DataIni) ? SNExtensions.GetValue<DateTime?>(datatable.DataIni, null) : null;
			DateTime? DataFim = datatable.DataFim != null && !string.IsNullOrEmpty(datatable.DataFim) ? SNExtensions.GetValue<DateTime?>(datatable.DataFim, null) : null;
			string status = "";
			List<string> statusValores = [];
			if (datatable.Status != null && !string.IsNullOrEmpty(datatable.Status))
			{
				// Status gets the same placeholder scheme as Cancelado, with its own "@Status"
				// prefix so the names cannot collide.
				string list = SNExtensions.GetValue<string>(datatable.Status, "");
				var lst = list.Split(',');
				for (int i = 0; i < lst.Length; i++)
				{
					statusValores.Add(lst[i].Trim());
					lst[i] = $"@Status{i}";
				}
				status = string.Join(",", lst);
			}
			status = string.IsNullOrEmpty(status) ? "" : " AND r.Status IN (" + status + ")";
			int? Mes = datatable.Mes != null && !string.IsNullOrEmpty(datatable.Mes) ? SNExtensions.GetValue<int?>(datatable.Mes, null) : null;
			int? Ano = datatable.Ano != null && !string.IsNullOrEmpty(datatable.Ano) ? SNExtensions.GetValue<int?>(datatable.Ano, null) : null;


			// Dates, Mes and Ano are written into the text, while the other filters stay as
			// parameters. @Search is compared with '', so it must always be bound to a string,
			// even when empty.
			string sqlBase = @$"       FROM NFModelo2122_Remessa r WITH (NOLOCK)
								INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = r.CadastroID
                                WHERE r.EmpresaID = @EmpresaID 
								{(!DataIni.HasValue ? "" : "AND CAST(r.DataCadastro AS DATE) >= '" + DataIni.Value.ToString("yyyy-MM-dd") + "'")}
                                {(!DataFim.HasValue ? "" : "AND CAST(r.DataCadastro AS DATE) <= '" + DataFim.Value.ToString("yyyy-MM-dd") + "'")}
								{(!Mes.HasValue ? "" : "AND CAST(r.Mes AS INT) = '" + Mes.Value.ToString() + "'")}
								{(!Ano.HasValue ? "" : "AND CAST(r.Ano AS INT) = '" + Ano.Value.ToString() + "'")}
								{filtroCancelado}
								{status}
                                AND (@Descricao IS NULL OR @Descricao = '' OR r.Descricao LIKE '%' + @Descricao + '%' )
								AND (@Search = ''
                                    OR r.Descricao LIKE '%' + @Search + '%'
									OR r.Mes LIKE '%' + @Search + '%'
									OR r.Ano LIKE '%' + @Search + '%'
									OR r.Status LIKE '%' + @Search + '%'
								)
                                ";

			// The count runs first in the same batch, and its value is repeated on every returned
			// row as QuantidadeTotal.
			strSQL.AppendLine($"DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
			strSQL.AppendLine($"{sqlBase}); ");

			strSQL.AppendLine(@$"
				SELECT @QuantidadeTotal AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                r.RemessaId, r.GUID, r.EmpresaID, r.Descricao, r.Ano, r.Mes, r.Status, r.NomeArquivoMestre, r.NomeArquivoItens, r.NomeArquivoCadastro, 
				r.ArquivoMestre, r.ArquivoItens, r.ArquivoCadastro, r.CadastroID, r.DataCadastro, r.Cancelado, r.CanceladoID, r.DataCancelado, r.Aprovada, r.AprovadaID, 
				r.DataAprovada, r.NomeArquivoMestre22, r.NomeArquivoItens22, r.NomeArquivoCadastro22, r.ArquivoMestre22, r.ArquivoItens22, r.ArquivoCadastro22, uc.Nome as Cadastro
                ");
			strSQL.AppendLine(sqlBase);
			//ordenação
			if (datatable.Order != null)
			{
				string order = datatable.OrderColumn;

				// Sorting on GUID is redirected to RemessaId.
				if (order == "GUID")
				{
					order = "r.RemessaId";
				}

				// The column name may contain only letters, digits, underscores and dots. A null
				// or non-matching name falls back to ordinal 1, the first column in the select
				// list.
				if (order == null || !Regex.IsMatch(order, @"^[A-Za-z0-9_\.]+$"))
				{
					order = "1";
				}

				// Any value other than "DESC" in any letter case sorts ascending.
				string direcao = datatable.Order.ToUpper() == "DESC" ? "DESC" : "ASC";

				strSQL.AppendLine($"ORDER BY {order} {direcao} ");
			}
			else
			{
				strSQL.AppendLine("ORDER BY 1 ASC ");
			}


			_cn.ComandoSQL.CommandText = strSQL.ToString();
			// Every placeholder in the built text needs a matching parameter, or execution fails.
			_cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
			_cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.Search != null && !string.IsNullOrEmpty(datatable.Search) ? datatable.Search.Trim() ?? "" : "");

			// A null Descricao is bound as "", which the WHERE treats the same as NULL, so no
			// description filter applies.
			_cn.ComandoSQL.Parameters.AddWithValue("@Descricao", datatable.Descricao != null ? datatable.Descricao.Trim() ?? "" : "");

			// Each index matches the placeholder created in the loop above, so the value order is
			// kept.
			for (int i = 0; i < statusValores.Count; i++)
			{
				_cn.ComandoSQL.Parameters.AddWithValue($"@Status{i}", statusValores[i]);
			}

			for (int i = 0; i < canceladoValores.Count; i++)
			{
				_cn.ComandoSQL.Parameters.AddWithValue($"@Cancelado{i}", canceladoValores[i]);
			}


			ErrorComando erro = new ErrorComando();
			// Failure is reported through `erro`, not by an exception from this call.
			System.Data.DataTable dados = _cn.ExecutaSelect(ref erro);

			if (erro.Success && dados != null && dados.Rows.Count > 0)
			{
				foreach (System.Data.DataRow r in dados.Rows)
				{
					RemessaDados resultado = new RemessaDados();
					// RemessaId is parsed from its text form, while the other non-null columns are
					// cast directly and throw if the value is DBNull.
					resultado.RemessaID = int.Parse(r["RemessaId"].ToString()!);
					resultado.GUID = (Guid)r["GUID"];
					resultado.EmpresaID = (int)r["EmpresaID"];
					resultado.Descricao = r["Descricao"].ToString();
					// DBNull.ToString() returns "", so a NULL Ano becomes null here, for example.
					// The same test guards each nullable column below.
					resultado.Ano = r["Ano"].ToString() == "" ? null : (int?)r["Ano"];
					resultado.Mes = r["Mes"].ToString() == "" ? null : (int?)r["Mes"];
					resultado.Status = r["Status"].ToString();
					resultado.NomeArquivoMestre = r["NomeArquivoMestre"].ToString();
					resultado.NomeArquivoItens = r["NomeArquivoItens"].ToString();
					resultado.NomeArquivoCadastro = r["NomeArquivoCadastro"].ToString();
					resultado.ArquivoMestre = r["ArquivoMestre"].ToString();
					resultado.ArquivoItens = r["ArquivoItens"].ToString();
					resultado.ArquivoCadastro = r["ArquivoCadastro"].ToString();
					resultado.Cadastro = r["Cadastro"].ToString();
					resultado.CadastroID = (int)r["CadastroID"];
					resultado.DataCadastro = (DateTime)r["DataCadastro"];
					resultado.Cancelado = (bool)r["Cancelado"];
					resultado.CanceladoID = r["CanceladoID"].ToString() == "" ? null : (int?)r["CanceladoID"];
					resultado.DataCancelado = r["DataCancelado"].ToString() == "" ? null : (DateTime?)r["DataCancelado"];
					resultado.Aprovada = (bool)r["Aprovada"];
					resultado.AprovadaID = r["AprovadaID"].ToString() == "" ? null : (int?)r["AprovadaID"];
					resultado.DataAprovada = r["DataAprovada"].ToString() == "" ? null : (DateTime?)r["DataAprovada"];
					resultado.NomeArquivoMestre22 = r["NomeArquivoMestre22"].ToString();
					resultado.NomeArquivoItens22 = r["NomeArquivoItens22"].ToString();
					resultado.NomeArquivoCadastro22 = r["NomeArquivoCadastro22"].ToString();
					resultado.ArquivoMestre22 = r["ArquivoMestre22"].ToString();
					resultado.ArquivoItens22 = r["ArquivoItens22"].ToString();
					resultado.ArquivoCadastro22 = r["ArquivoCadastro22"].ToString();
					resultados.Add(resultado);
				}
			}
			return resultados;
		}
	}
}

/*
 * Reads service orders and their line items from SQL Server and builds the text lines written to
 * the change log. Each query method sets CommandText on the shared command `_cn.ComandoSQL`, adds
 * its parameters, runs `ExecutaSelect` with an `ErrorComando`, and maps the resulting `DataTable`
 * rows onto the data classes. The item query pages, sorts and counts rows for a DataTables grid,
 * writing the totals back onto the request object it receives. Most public methods return null
 * when `_userBO` is unset, and the log builders combine the `strItem` label with field values for
 * messages about insert, delete, update, status and cancel changes.
 */
using SyriVia.Classes;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.BusinessObject;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using SyriVia;
using OrdemdeServicoDados = SyriVia.Classes.AcessoDados.Cadastros.OrdemdeServico;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
	public partial class OrdemdeServico
	{
		/// <summary>
		/// Turns a cancelled-filter value into a tri-state flag: "1" gives true, "0" gives false,
		/// and null, blank, "0,1" or any other text give null, which reads as no filter on the
		/// cancelled column.
		/// </summary>
		private static bool? NormalizeCanceladoFilter(object canceledValue)
		{
			if (canceledValue == null)
			{
				return null;
			}

			// The value is turned into text through GetValue and trimmed, so " 1 " matches the
			// same as "1"; "0,1" is treated like blank because it selects both states at once.
			string rawValue = canceledValue.GetValue("").Trim();
			if (string.IsNullOrEmpty(rawValue) || rawValue == "0,1")
			{
				return null;
			}

			if (rawValue == "1")
			{
				return true;
			}

			if (rawValue == "0")
			{
				return false;
			}

			return null;
		}
		#region Select
		/// <summary>
		/// Fetches one page of items for the order whose GUID is given, joined to the order for its
		/// status and cancel flag and to Users for the name of whoever registered the item. It
		/// returns an empty list when nothing matches or the query fails, and null when there is no
		/// user.
		/// </summary>
		public List<AcessoDados.Cadastros.OrdemdeServicoItens> SelectDataItensToDatatable(DataTableAjaxPostModelBO datatable, Guid OrdemServicoGUID)
		{
			if (_userBO == null) return null;

			List<AcessoDados.Cadastros.OrdemdeServicoItens> Lista = new List<AcessoDados.Cadastros.OrdemdeServicoItens>();
			var strSQL = new StringBuilder();
			// This FROM/WHERE block is shared by the optional total count and the main select, so
			// both count against the same order.
			string strFrom = @"       
							FROM OrdemdeServicoItens o WITH (NOLOCK) 
							INNER JOIN OrdemdeServico os ON os.OrdemServicoID = o.OrdemServicoID
                            INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = o.CadastroID
                            WHERE os.GUID = @OrdemServicoGUID 
                                
                                ";

			//Calcula o Total antes de aplicar os filtros. Isso é, TODOS os registros
			if (datatable.recordsTotal == 0)
			{
				// The unfiltered total is counted in SQL only when the request carries no total
				// yet; otherwise the known number is written straight into the SELECT and the
				// extra COUNT is skipped.
				strSQL.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
				strSQL.AppendLine((strFrom + "); "));
			}

			// COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so every returned row carries
			// the full match count. For example, with 45 items, start 20 and length 10, rows 21 to
			// 30 come back, each with Resultados 45.
			strSQL.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
                COUNT_BIG(1) OVER() AS Resultados, 
                o.OrdemdeServicoItemID, o.OrdemServicoID, o.GUID, o.Discriminacao, o.Quantidade, o.ValorUnit, o.ValorTotal, o.CadastroID, o.DataCadastro,
                os.StatusOrdem, os.Cancelado,
				uc.Nome as Cadastro
                ");

			strSQL.AppendLine(strFrom);

			// Only the first sort column sent by the grid is used; with no order given, rows are
			// sorted by item ID ascending so paging stays stable.
			if (datatable.order != null && datatable.order.Count > 0)
			{
				var order = datatable.order[0];
				// `order.column` is an index into `datatable.columns`, and the chosen column's
				// `data` name becomes the ORDER BY expression.
				var column = datatable.columns[order.column];

				string str = column.data;
				switch (column.data)
				{
					case "Inserting":			str = "o.OrdemdeServicoItemID"; break;
					case "Updated":				str = "o.OrdemdeServicoItemID"; break;
					case "GUID":				str = "o.OrdemdeServicoItemID"; break;
					default: break;
				}
				// Grid columns with no database column of their own are mapped to the item ID. The
				// regex then admits only a plain or one-dot qualified identifier such as
				// "o.Quantidade"; anything else, such as text with spaces or semicolons, falls
				// back to the item ID.
				if (string.IsNullOrEmpty(str) || !Regex.IsMatch(str, @"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)?$"))
				{
					str = "o.OrdemdeServicoItemID";
				}
				// Direction is reduced to exactly ASC or DESC, with DESC matched without regard to
				// case and every other value treated as ASC.
				string dir = string.Equals(order.dir, "DESC", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";
				strSQL.AppendLine($@"ORDER BY {str} {dir} ");
			}
			else
			{
				strSQL.AppendLine($@"ORDER BY o.OrdemdeServicoItemID ASC ");
			}
			// Paging is applied only for a positive length, so a length of zero or -1 returns
			// every matching row.
			if (datatable.length > 0)
			{
				strSQL.AppendLine(@"OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY ");
				_cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
				_cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
			}

			_cn.ComandoSQL.CommandText = strSQL.ToString();
			_cn.ComandoSQL.Parameters.AddWithValue("@OrdemServicoGUID", OrdemServicoGUID);


			ErrorComando errorComando = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref errorComando);

			// When the query fails or finds no rows, the list stays empty and the grid's totals
			// are left as they were.
			if (errorComando.Success && dt != null && dt.Rows.Count > 0)
			{
				foreach (DataRow item in dt.Rows)
				{
					AcessoDados.Cadastros.OrdemdeServicoItens _classe = new AcessoDados.Cadastros.OrdemdeServicoItens();
					_classe.OrdemdeServicoItemID = long.Parse(item["OrdemdeServicoItemID"].ToString());
					_classe.GUID = (System.Guid)item["GUID"];
					_classe.Discriminacao = item["Discriminacao"].ToString();
					_classe.Quantidade = (decimal)item["Quantidade"];
					_classe.ValorUnit = (decimal)item["ValorUnit"];
					_classe.ValorTotal = (decimal)item["ValorTotal"];
					_classe.Cadastro = item["Cadastro"].ToString();
					_classe.CadastroID = (int)item["CadastroID"];
					_classe.DataCadastro = (DateTime)item["DataCadastro"];
					_classe.Cancelado = (bool)item["Cancelado"];
					_classe.StatusOrdem = (int)item["StatusOrdem"];

					Lista.Add(_classe);
				}

				// Both totals repeat on every row, so the first row is enough to read them back
				// into the request object.
				datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>(0);
				datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>(0);
			}

			return Lista;
		}

		/// <summary>
		/// Loads a single order by its numeric ID with no joins; it returns null when there is no
		/// user, the query fails or no row matches.
		/// </summary>
		public OrdemdeServicoDados SelectByID(long OrdemServicoID)
		{
			if (_userBO == null) return null;

			string strSQL = $@"
				SELECT OrdemServicoID, GUID, EmpresaID, PessoaID, StatusOrdem, DataInicio, DataEntrega, Responsavel, 
                Equipamento, NumeroSerie, Marca, Modelo, DescricaoProblema, Observacao, FormaPagamento, NumeroOS, DataAgendamento, 
                CadastroID, DataCadastro, Cancelado, CanceladoID, DataCancelado
				FROM OrdemdeServico WITH (NOLOCK)  
                WHERE OrdemServicoID = @OrdemServicoID";

			_cn.ComandoSQL.CommandText = strSQL;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@OrdemServicoID", OrdemServicoID));

			ErrorComando errorComando = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref errorComando);

			if (errorComando.Success && dt != null && dt.Rows.Count > 0)
			{
				// `DBNull.ToString()` yields an empty string, so comparing with "" detects NULL
				// columns and maps them to null before the nullable casts run.
				OrdemdeServicoDados _classe = new OrdemdeServicoDados()
				{
					OrdemServicoID			=	long.Parse(dt.Rows[0]["OrdemServicoID"].ToString()),
					GUID					=	(System.Guid)dt.Rows[0]["GUID"],
					EmpresaID				=	(int)dt.Rows[0]["EmpresaID"],
					PessoaID				=	(long)dt.Rows[0]["PessoaID"],
					StatusOrdem				=	(int)dt.Rows[0]["StatusOrdem"],
					DataInicio				=	dt.Rows[0]["DataInicio"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataInicio"],
					DataEntrega				=	dt.Rows[0]["DataEntrega"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataEntrega"],
					Responsavel				=	dt.Rows[0]["Responsavel"].ToString(),
					Equipamento				=	dt.Rows[0]["Equipamento"].ToString(),
					NumeroSerie				=	dt.Rows[0]["NumeroSerie"].ToString(),
					Marca					=	dt.Rows[0]["Marca"].ToString(),
					Modelo					=	dt.Rows[0]["Modelo"].ToString(),
					DescricaoProblema		=	dt.Rows[0]["DescricaoProblema"].ToString(),
					Observacao				=	dt.Rows[0]["Observacao"].ToString(),
					FormaPagamento			=	(int)dt.Rows[0]["FormaPagamento"],
					NumeroOS				=	(int)dt.Rows[0]["NumeroOS"],
					DataAgendamento			=	dt.Rows[0]["DataAgendamento"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataAgendamento"],
					CadastroID				=	(int)dt.Rows[0]["CadastroID"],
					DataCadastro			=	(DateTime)dt.Rows[0]["DataCadastro"],
					Cancelado				=	(bool)dt.Rows[0]["Cancelado"],
					CanceladoID				=	dt.Rows[0]["CanceladoID"].ToString() == "" ? null : (int?)dt.Rows[0]["CanceladoID"],
					DataCancelado			=	dt.Rows[0]["DataCancelado"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataCancelado"],
				}; 

				return _classe;
			}

			return null;
		}

		/// <summary>
		/// Loads one order by GUID together with the client's RazaoSocial, the names of the user
		/// who registered it and the user who cancelled it, and the sum of its items' ValorTotal.
		/// </summary>
		public OrdemdeServicoDados SelectByGUID(Guid? GUID)
		{
			if (_userBO == null) return null;

			// INNER JOINs on Users and Pessoas mean an order without a matching registrar or
			// person is not found. The LEFT JOIN leaves Cancelador empty for orders that were
			// never cancelled, and the SUM subquery gives NULL when there are no items, which is
			// mapped to 0 below.
			string strSQL = $@"
				SELECT o.OrdemServicoID, o.GUID, o.EmpresaID, o.PessoaID, p.RazaoSocial, o.StatusOrdem, o.DataInicio, o.DataEntrega, o.Responsavel, 
                o.Equipamento, o.NumeroSerie, o.Marca, o.Modelo, o.DescricaoProblema, o.Observacao, o.FormaPagamento, o.NumeroOS, o.DataAgendamento, 
                o.CadastroID, o.DataCadastro, o.Cancelado, o.CanceladoID, o.DataCancelado, uc.Nome as Cadastro, uca.Nome as Cancelador,
                (SELECT SUM(os.ValorTotal) from OrdemdeServicoItens os WHERE os.OrdemServicoID = o.OrdemServicoID) as ValorTotal
				FROM OrdemdeServico o WITH (NOLOCK)  
                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = o.CadastroID
                INNER JOIN Pessoas p WITH (NOLOCK) ON p.PessoaID = o.PessoaID
                LEFT JOIN Users uca WITH (NOLOCK) ON uca.UserID = o.CanceladoID
				WHERE o.GUID = @GUID";

			_cn.ComandoSQL.CommandText = strSQL;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

			ErrorComando errorComando = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref errorComando);

			if (errorComando.Success && dt != null && dt.Rows.Count > 0)
			{
				OrdemdeServicoDados _classe = new OrdemdeServicoDados()
				{
					OrdemServicoID			=	long.Parse(dt.Rows[0]["OrdemServicoID"].ToString()),
					GUID					=	(System.Guid)dt.Rows[0]["GUID"],
					EmpresaID				=	(int)dt.Rows[0]["EmpresaID"],
					PessoaID				=	(long)dt.Rows[0]["PessoaID"],
					StatusOrdem				=	(int)dt.Rows[0]["StatusOrdem"],
					DataInicio				=	dt.Rows[0]["DataInicio"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataInicio"],
					DataEntrega				=	dt.Rows[0]["DataEntrega"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataEntrega"],
					Responsavel				=	dt.Rows[0]["Responsavel"].ToString(),
					Equipamento				=	dt.Rows[0]["Equipamento"].ToString(),
					NumeroSerie				=	dt.Rows[0]["NumeroSerie"].ToString(),
					Marca					=	dt.Rows[0]["Marca"].ToString(),
					Modelo					=	dt.Rows[0]["Modelo"].ToString(),
					DescricaoProblema		=	dt.Rows[0]["DescricaoProblema"].ToString(),
					Observacao				=	dt.Rows[0]["Observacao"].ToString(),
					FormaPagamento			=	(int)dt.Rows[0]["FormaPagamento"],
					NumeroOS				=	(int)dt.Rows[0]["NumeroOS"],
					DataAgendamento			=	dt.Rows[0]["DataAgendamento"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataAgendamento"],
					Cadastro			    =   dt.Rows[0]["Cadastro"].ToString(),
					CadastroID				=	(int)dt.Rows[0]["CadastroID"],
					DataCadastro			=	(DateTime)dt.Rows[0]["DataCadastro"],
					Cancelador			    =   dt.Rows[0]["Cancelador"].ToString(),
					Cancelado				=	(bool)dt.Rows[0]["Cancelado"],
					CanceladoID				=	dt.Rows[0]["CanceladoID"].ToString() == "" ? null : (int?)dt.Rows[0]["CanceladoID"],
					DataCancelado			=	dt.Rows[0]["DataCancelado"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataCancelado"],
                    RazaoSocial             =   dt.Rows[0]["RazaoSocial"].ToString(),
                    ValorTotal              =   dt.Rows[0]["ValorTotal"] == DBNull.Value ? 0 : (decimal)dt.Rows[0]["ValorTotal"]
				}; 

				return _classe;
			}

			return null;
		}

		/// <summary>
		/// Gives the next order number for the current user's company by grouping on NumeroOS and
		/// taking the highest group plus one. For example, existing numbers 1, 2 and 5 give 6.
		/// </summary>
		public int getNumeroOSMax(OrdemdeServicoDados classe)
		{
			string strSQL = $@"
                    SELECT TOP (1) MAX(OrdemServicoID) AS OrdemServicoID, NumeroOS + 1 AS NumeroOS
                    FROM OrdemdeServico
                    WHERE EmpresaID = @EmpresaID
                    GROUP BY NumeroOS
                    ORDER BY NumeroOS DESC";

            ErrorComando errorComando = new ErrorComando();

			_cn.ComandoSQL.CommandText = strSQL;
			// The company comes from `_userBO`, not from the `classe` argument, so numbering is
			// always per the logged-in user's company.
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));

			DataTable dt = _cn.ExecutaSelect(ref errorComando);
			
			if (dt != null && dt.Rows.Count > 0)
			{
				return int.Parse(dt.Rows[0]["NumeroOS"].ToString());
			}
			else if (dt != null && dt.Rows.Count == 0)
			{
                // A company with no orders yet starts numbering at 1.
                return 1;
			}

			// 0 comes back only when ExecutaSelect returns no table at all.
			return 0;
        }
		/// <summary>
		/// Looks up the numeric OrdemServicoID for the order with the given GUID within the user's
		/// company, returning 0 when none is found.
		/// </summary>
		public int getNumeroOSItem(OrdemdeServicoDados classe)
		{
			string strSQL = $@"
                    SELECT TOP (1) OrdemServicoID
                    FROM OrdemdeServico
                    WHERE EmpresaID = @EmpresaID AND GUID = @GUID";

            ErrorComando errorComando = new ErrorComando();

			_cn.ComandoSQL.CommandText = strSQL;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));

			DataTable dt = _cn.ExecutaSelect(ref errorComando);
			
			if (dt != null && dt.Rows.Count > 0)
			{
				return int.Parse(dt.Rows[0]["OrdemServicoID"].ToString());
			}

			return 0;
        }
		/// <summary>
		/// Lists orders filtered on the XYZ column, mapping each row the same way as SelectByID.
		/// </summary>
		public List<OrdemdeServicoDados> SelectListByXYZ(object XYZ)
		{
			if (_userBO == null) return null;

			string strSQL = $@"
				SELECT OrdemServicoID, GUID, EmpresaID, PessoaID, StatusOrdem, DataInicio, DataEntrega, Responsavel, 
                Equipamento, NumeroSerie, Marca, Modelo, DescricaoProblema, Observacao, FormaPagamento, NumeroOS, DataAgendamento, 
                CadastroID, DataCadastro, Cancelado, CanceladoID, DataCancelado
				FROM OrdemdeServico WITH (NOLOCK)   
				WHERE XYZ = @XYZ";

			_cn.ComandoSQL.CommandText = strSQL;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

			ErrorComando errorComando = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref errorComando);

			// Unlike the item query, this returns null rather than an empty list when no rows
			// match or the query fails.
			if (errorComando.Success && dt != null && dt.Rows.Count > 0)
			{
				List<OrdemdeServicoDados> Lista = new List<OrdemdeServicoDados>();
				foreach (DataRow item in dt.Rows) {
					OrdemdeServicoDados _classe = new OrdemdeServicoDados()
					{
						OrdemServicoID			=	long.Parse(item["OrdemServicoID"].ToString()),
						GUID					=	(System.Guid)item["GUID"],
						EmpresaID				=	(int)item["EmpresaID"],
						PessoaID				=	(long)item["PessoaID"],
						StatusOrdem				=	(int)item["StatusOrdem"],
						DataInicio				=	item["DataInicio"].ToString() == "" ? null : (DateTime?)item["DataInicio"],
						DataEntrega				=	item["DataEntrega"].ToString() == "" ? null : (DateTime?)item["DataEntrega"],
						Responsavel				=	item["Responsavel"].ToString(),
						Equipamento				=	item["Equipamento"].ToString(),
						NumeroSerie				=	item["NumeroSerie"].ToString(),
						Marca					=	item["Marca"].ToString(),
						Modelo					=	item["Modelo"].ToString(),
						DescricaoProblema		=	item["DescricaoProblema"].ToString(),
						Observacao				=	item["Observacao"].ToString(),
						FormaPagamento			=	(int)item["FormaPagamento"],
						NumeroOS				=	(int)item["NumeroOS"],
						DataAgendamento			=	item["DataAgendamento"].ToString() == "" ? null : (DateTime?)item["DataAgendamento"],
						CadastroID				=	(int)item["CadastroID"],
						DataCadastro			=	(DateTime)item["DataCadastro"],
						Cancelado				=	(bool)item["Cancelado"],
						CanceladoID				=	item["CanceladoID"].ToString() == "" ? null : (int?)item["CanceladoID"],
						DataCancelado			=	item["DataCancelado"].ToString() == "" ? null : (DateTime?)item["DataCancelado"],
					}; 
					
					Lista.Add(_classe);
				}
				return Lista;
			}

			return null;
		}
		#endregion

		#region Text Log
		/// <summary>
		/// Builds the deletion log line from `strItem` and the order number passed in Nome.
		/// </summary>
		private string getLogDelete(string Nome)
		{
			StringBuilder strLog = new StringBuilder();
			strLog.Append(strItem + " '" + "Número OS.: " + Nome + "' excluída.");
				
			return strLog.ToString();
		}
		private string getLogInsert(string Nome)
		{
			StringBuilder strLog = new StringBuilder();
			strLog.Append(strItem + " '" + "Número OS: " + Nome + "' inserido.");
				
			return strLog.ToString();
		}
		/// <summary>
		/// Compares the old and new order field by field and appends one line per changed field
		/// showing both values. StatusOrdem and FormaPagamento are logged as their raw integers,
		/// and an empty string means nothing changed.
		/// </summary>
		private string getLogUpdate(OrdemdeServicoDados OLD, OrdemdeServicoDados NEW)
		{
			StringBuilder strLog = new StringBuilder();

			if (OLD.StatusOrdem != NEW.StatusOrdem) strLog.Append("Situação da "+ strItem.ToLower() + " alterado de '"+ OLD.StatusOrdem + "' para '"+ NEW.StatusOrdem + "'.\n");
			if (OLD.DataInicio != NEW.DataInicio) strLog.Append("Data de Inicio da "+ strItem.ToLower() + " alterado de '"+ OLD.DataInicio + "' para '"+ NEW.DataInicio + "'.\n");
			if (OLD.DataEntrega != NEW.DataEntrega) strLog.Append("Previsão de Entrega da "+ strItem.ToLower() + " alterado de '"+ OLD.DataEntrega + "' para '"+ NEW.DataEntrega + "'.\n");
			if (OLD.Responsavel != NEW.Responsavel) strLog.Append("Responsavel da "+ strItem.ToLower() + " alterado de '"+ OLD.Responsavel + "' para '"+ NEW.Responsavel + "'.\n");
			if (OLD.Equipamento != NEW.Equipamento) strLog.Append("Equipamento da "+ strItem.ToLower() + " alterado de '"+ OLD.Equipamento + "' para '"+ NEW.Equipamento + "'.\n");
			if (OLD.NumeroSerie != NEW.NumeroSerie) strLog.Append("Número de Série da "+ strItem.ToLower() + " alterado de '"+ OLD.NumeroSerie + "' para '"+ NEW.NumeroSerie + "'.\n");
			if (OLD.Marca != NEW.Marca) strLog.Append("Marca do "+ strItem.ToLower() + " alterado de '"+ OLD.Marca + "' para '"+ NEW.Marca + "'.\n");
			if (OLD.Modelo != NEW.Modelo) strLog.Append("Modelo do "+ strItem.ToLower() + " alterado de '"+ OLD.Modelo + "' para '"+ NEW.Modelo + "'.\n");
			if (OLD.DescricaoProblema != NEW.DescricaoProblema) strLog.Append("Descricao do Problema da "+ strItem.ToLower() + " alterado de '"+ OLD.DescricaoProblema + "' para '"+ NEW.DescricaoProblema + "'.\n");
			if (OLD.Observacao != NEW.Observacao) strLog.Append("Observacao da "+ strItem.ToLower() + " alterado de '"+ OLD.Observacao + "' para '"+ NEW.Observacao + "'.\n");
			if (OLD.FormaPagamento != NEW.FormaPagamento) strLog.Append("Forma de Pagamento do "+ strItem.ToLower() + " alterado de '"+ OLD.FormaPagamento + "' para '"+ NEW.FormaPagamento + "'.\n");
			if (OLD.DataAgendamento != NEW.DataAgendamento) strLog.Append("Data de Agendamento da "+ strItem.ToLower() + " alterado de '"+ OLD.DataAgendamento + "' para '"+ NEW.DataAgendamento + "'.\n");
			if (OLD.Cancelado != NEW.Cancelado) strLog.Append("Situação de Cancelado da "+ strItem.ToLower() + " alterado de '"+ OLD.Cancelado + "' para '"+ NEW.Cancelado + "'.\n");
			if (OLD.CanceladoID != NEW.CanceladoID) strLog.Append("Identificação de quem cancelou da "+ strItem.ToLower() + " alterado de '"+ OLD.CanceladoID + "' para '"+ NEW.CanceladoID + "'.\n");
			if (OLD.DataCancelado != NEW.DataCancelado) strLog.Append("Data de Cancelado da "+ strItem.ToLower() + " alterado de '"+ OLD.DataCancelado + "' para '"+ NEW.DataCancelado + "'.\n");
			// The header naming the order is inserted at the front only when at least one field
			// differed. For example, if only Marca changed from "A" to "B", the result is the
			// header line followed by the single Marca line.
			if (strLog.ToString() != "") strLog.Insert(0, strItem+" '" + "Número OS: " + NEW.NumeroOS + "' alterado:\n");

			return strLog.ToString();
		}
		/// <summary>
		/// Logs a status change using descriptions the caller has already resolved, not the numeric
		/// StatusOrdem codes.
		/// </summary>
		private string getLogUpdateStatusOrdem(string Nome, string StatusOrdemDescOld, string StatusOrdemDesc)
		{
			StringBuilder strLog = new StringBuilder();

			strLog.Append("Status da "+strItem+ " 'OS: "+ Nome + "' alterado de '"+ StatusOrdemDescOld + "'para '"+ StatusOrdemDesc + "'.");

			return strLog.ToString();
		}
		/// <summary>
		/// Ativo is inverted when written: true logs cancelled as "NÃO" and false logs "SIM".
		/// </summary>
		private string getLogSetCancel(string id, bool Ativo)
		{
			StringBuilder strLog = new StringBuilder();
			strLog.Append("Status de Cancelado da " + strItem + " '" + id + "' alterado para '" + (Ativo? "NÃO" : "SIM") + "'.");

			return strLog.ToString();
		}
		#endregion
	}
}

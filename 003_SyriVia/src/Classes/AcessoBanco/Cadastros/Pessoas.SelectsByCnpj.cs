/*
 * Finds person records (Pessoas) by document number, by origin company or by the XYZ column, and
 * turns the result rows into SyriVia.Classes.AcessoDados.Cadastros.Pessoas objects. Each method
 * puts its SQL and parameters on the shared _cn.ComandoSQL, calls ExecutaSelect with a fresh
 * ErrorComando, and reads the returned DataTable by column name. Document searches accept either
 * an exact match on CNPJCPF or a match after dbo.fn_NormalizaDocumentoAlfanumerico, so the same
 * document stored in a different format is still found. Only SelectByCNPJNormalizado and
 * Max_Codigo_Pessoa filter by the current user's EmpresaID. SelectByCNPJ clears the shared
 * parameter collection before binding; the other methods only add to it, so they rely on it being
 * empty when they are called.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SyriVia;
using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
	public partial class Pessoas
	{
		/// <summary>
		/// Returns the record for a document number as found by the query, or null when no row
		/// comes back. The search is not limited to the user's company, so a document registered
		/// under several companies can match rows of any of them.
		/// </summary>
		public SyriVia.Classes.AcessoDados.Cadastros.Pessoas SelectByCNPJ(string CNPJ)
		{
			// The normalizing function runs on both the stored column and the argument, so the
			// match does not depend on C# normalization. There is no ORDER BY, so when several
			// rows match, the server's order decides which one becomes the result.
			string query = string.Format("SELECT \r\n                        P.PessoaID, P.EmpresaID, P.RazaoSocial, P.NomeFantasia, P.TipoEmpresa, P.CNPJCPF, P.IERG, P.IM, \r\n                        P.Site, P.Email, P.Telefone, P.Celular, P.Whatsapp, P.Fax, P.Logradouro,\r\n                        P.Numero, P.Complemento, P.Bairro, P.PaisID, PS.Nome as Pais, PS.Codigo as PaisCod, \r\n                        P.MunicipioID, M.Nome as Municipio, m.Codigo as MunicipioCodIBGE,\r\n                        P.UF, P.CEP, P.Ativo, P.Cliente, P.Fornecedor, P.Funcionario, P.Pagador, P.Transportadora, P.Contador, P.INTernacional AS Internacional, P.ContadorCRC,\r\n                        P.CadastroID, P.DataCadastro, P.Codigo, P.TipoCliente,\r\n                        P.BoletoPercentualJurosDiaAtraso, P.BoletoPercentualMultaAtraso, P.IndicadorIE, P.IDEstrangeiro, P.BoletoPDFEmail, P.BoletoHTMLEmail, P.EmpresaOrigemID\r\n                        FROM Pessoas P\r\n                        LEFT JOIN Municipios M on P.MunicipioID = M.MunicipioID\r\n                        LEFT JOIN Paises PS on P.PaisID = PS.PaisID\r\n                        WHERE CNPJCPF = @CNPJ\r\n                           OR dbo.fn_NormalizaDocumentoAlfanumerico(CNPJCPF) = dbo.fn_NormalizaDocumentoAlfanumerico(@CNPJ)");
			_cn.ComandoSQL.CommandText = query;
			// ComandoSQL is shared across calls, so parameters bound by an earlier query are
			// removed here, leaving only @CNPJ.
			_cn.ComandoSQL.Parameters.Clear();
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJ", CNPJ));
			// The error object is passed by reference but never read afterwards. The code only
			// checks for a non-null table that has rows.
			ErrorComando _errorConsulta = new ErrorComando();
			DataTable _dtConsulta = _cn.ExecutaSelect(ref _errorConsulta);
			object result;
			// Only Rows[0] is mapped. Any further matching rows are ignored.
			if (_dtConsulta != null && _dtConsulta.Rows.Count > 0)
			{
				// Most values go through ToString and then Parse. A NULL column prints as "",
				// which makes int.Parse, decimal.Parse, bool.Parse and DateTime.Parse throw
				// FormatException. DateTime and decimal round-trip through the current culture's
				// text format. TipoEmpresa becomes '\0' when blank; otherwise Convert.ToChar needs
				// exactly one character. PaisID and Codigo are unboxed directly, so they must be
				// non-null int columns. IndicadorIE and EmpresaOrigemID treat "" as null. For
				// example, a NULL IndicadorIE gives null, while a stored 2 is unboxed to 2.
				result = new SyriVia.Classes.AcessoDados.Cadastros.Pessoas
				{
					PessoaID = int.Parse(_dtConsulta.Rows[0]["PessoaID"].ToString()),
					EmpresaID = int.Parse(_dtConsulta.Rows[0]["EmpresaID"].ToString()),
					RazaoSocial = _dtConsulta.Rows[0]["RazaoSocial"].ToString(),
					NomeFantasia = _dtConsulta.Rows[0]["NomeFantasia"].ToString(),
					TipoEmpresa = (string.IsNullOrWhiteSpace(_dtConsulta.Rows[0]["TipoEmpresa"].ToString()) ? '\0' : Convert.ToChar(_dtConsulta.Rows[0]["TipoEmpresa"].ToString())),
					CNPJCPF = _dtConsulta.Rows[0]["CNPJCPF"].ToString(),
					IERG = _dtConsulta.Rows[0]["IERG"].ToString(),
					IM = _dtConsulta.Rows[0]["IM"].ToString(),
					Site = _dtConsulta.Rows[0]["Site"].ToString(),
					Email = _dtConsulta.Rows[0]["Email"].ToString(),
					Telefone = _dtConsulta.Rows[0]["Telefone"].ToString(),
					Celular = _dtConsulta.Rows[0]["Celular"].ToString(),
					Whatsapp = (_dtConsulta.Columns.Contains("Whatsapp") ? _dtConsulta.Rows[0]["Whatsapp"].ToString() : null),
					Fax = _dtConsulta.Rows[0]["Fax"].ToString(),
					Logradouro = _dtConsulta.Rows[0]["Logradouro"].ToString(),
					Numero = _dtConsulta.Rows[0]["Numero"].ToString(),
					Complemento = _dtConsulta.Rows[0]["Complemento"].ToString(),
					Bairro = _dtConsulta.Rows[0]["Bairro"].ToString(),
					PaisID = (int)_dtConsulta.Rows[0]["PaisID"],
					UF = _dtConsulta.Rows[0]["UF"].ToString(),
					CEP = _dtConsulta.Rows[0]["CEP"].ToString(),
					Ativo = bool.Parse(_dtConsulta.Rows[0]["Ativo"].ToString()),
					Cliente = bool.Parse(_dtConsulta.Rows[0]["Cliente"].ToString()),
					Fornecedor = bool.Parse(_dtConsulta.Rows[0]["Fornecedor"].ToString()),
					Funcionario = bool.Parse(_dtConsulta.Rows[0]["Funcionario"].ToString()),
					Pagador = bool.Parse(_dtConsulta.Rows[0]["Pagador"].ToString()),
					Transportadora = bool.Parse(_dtConsulta.Rows[0]["Transportadora"].ToString()),
					Contador = bool.Parse(_dtConsulta.Rows[0]["Contador"].ToString()),
					Internacional = bool.Parse(_dtConsulta.Rows[0]["Internacional"].ToString()),
					ContadorCRC = _dtConsulta.Rows[0]["ContadorCRC"].ToString(),
					Codigo = (int)_dtConsulta.Rows[0]["Codigo"],
					TipoCliente = _dtConsulta.Rows[0]["TipoCliente"].ToString(),
					CadastroID = int.Parse(_dtConsulta.Rows[0]["CadastroID"].ToString()),
					DataCadastro = DateTime.Parse(_dtConsulta.Rows[0]["DataCadastro"].ToString()),
					BoletoPercentualJurosDiaAtraso = decimal.Parse(_dtConsulta.Rows[0]["BoletoPercentualJurosDiaAtraso"].ToString()),
					BoletoPercentualMultaAtraso = decimal.Parse(_dtConsulta.Rows[0]["BoletoPercentualMultaAtraso"].ToString()),
					BoletoPDFEmail = bool.Parse(_dtConsulta.Rows[0]["BoletoPDFEmail"].ToString()),
					BoletoHTMLEmail = bool.Parse(_dtConsulta.Rows[0]["BoletoHTMLEmail"].ToString()),
					IndicadorIE = ((_dtConsulta.Rows[0]["IndicadorIE"].ToString() == "") ? ((int?)null) : ((int?)_dtConsulta.Rows[0]["IndicadorIE"])),
					IDEstrangeiro = _dtConsulta.Rows[0]["IDEstrangeiro"].ToString(),
					EmpresaOrigemID = ((_dtConsulta.Rows[0]["EmpresaOrigemID"].ToString() == "") ? ((int?)null) : ((int?)_dtConsulta.Rows[0]["EmpresaOrigemID"]))
				};
				return (SyriVia.Classes.AcessoDados.Cadastros.Pessoas)result;
			}
			// Reached when the table is null or empty.
			return null;
		}
		
		/// <summary>
		/// Returns the lowest-PessoaID record of the current user's company whose document matches
		/// the trimmed argument, either as typed or after normalization. Returns null when there is
		/// no user, the argument is blank, normalization leaves nothing, or no row matches.
		/// </summary>
		public SyriVia.Classes.AcessoDados.Cadastros.Pessoas SelectByCNPJNormalizado(string CNPJ)
		{
			// _userBO supplies EmpresaID below, so without a user there is no company to filter
			// on.
			if (_userBO == null || string.IsNullOrWhiteSpace(CNPJ))
			{
				return null;
			}
			// The trimmed text is used both for the exact comparison and as input to
			// normalization, so surrounding spaces never prevent an exact match.
			string cnpjOriginal = CNPJ.Trim();
			// Normalization happens in C# here. Unlike SelectByCNPJ, the SQL side only normalizes
			// the stored column.
			string cnpjNormalizado = Utils.NormalizarDocumentoAlfanumerico(cnpjOriginal);
			// An input that normalizes to blank would otherwise compare against normalized blank
			// documents, so the method returns null instead.
			if (string.IsNullOrWhiteSpace(cnpjNormalizado))
			{
				return null;
			}
			// TOP (1) with ORDER BY P.PessoaID makes the choice deterministic. If PessoaIDs 7 and
			// 12 both match in the same company, record 7 is returned.
			string query = string.Format("SELECT TOP (1)\r\n                        P.PessoaID, P.EmpresaID, P.RazaoSocial, P.NomeFantasia, P.TipoEmpresa, P.CNPJCPF, P.IERG, P.IM,\r\n                        P.Site, P.Email, P.Telefone, P.Celular, P.Whatsapp, P.Fax, P.Logradouro,\r\n                        P.Numero, P.Complemento, P.Bairro, P.PaisID, PS.Nome as Pais, PS.Codigo as PaisCod,\r\n                        P.MunicipioID, M.Nome as Municipio, m.Codigo as MunicipioCodIBGE,\r\n                        P.UF, P.CEP, P.Ativo, P.Cliente, P.Fornecedor, P.Funcionario, P.Pagador, P.Transportadora, P.Contador, P.INTernacional AS Internacional, P.ContadorCRC,\r\n                        P.CadastroID, P.DataCadastro, P.Codigo, P.TipoCliente,\r\n                        P.BoletoPercentualJurosDiaAtraso, P.BoletoPercentualMultaAtraso, P.IndicadorIE, P.IDEstrangeiro, P.BoletoPDFEmail, P.BoletoHTMLEmail, P.EmpresaOrigemID\r\n                        FROM Pessoas P\r\n                        LEFT JOIN Municipios M on P.MunicipioID = M.MunicipioID\r\n                        LEFT JOIN Paises PS on P.PaisID = PS.PaisID\r\n                        WHERE P.EmpresaID = @EmpresaID\r\n                          AND (P.CNPJCPF = @CNPJ\r\n                               OR dbo.fn_NormalizaDocumentoAlfanumerico(P.CNPJCPF) = @CNPJNormalizado)\r\n                        ORDER BY P.PessoaID");
			_cn.ComandoSQL.CommandText = query;
			// EmpresaID.Value throws InvalidOperationException when the user has no company. A
			// long value is inferred as a bigint parameter.
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (object)(long)_userBO.EmpresaID.Value));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJ", cnpjOriginal));
			// The normalized branch only matches if Utils.NormalizarDocumentoAlfanumerico and
			// dbo.fn_NormalizaDocumentoAlfanumerico produce identical strings for the same
			// document.
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJNormalizado", cnpjNormalizado));
			ErrorComando _errorConsulta = new ErrorComando();
			DataTable _dtConsulta = _cn.ExecutaSelect(ref _errorConsulta);
			// The row is mapped with the same parsing rules and exceptions as SelectByCNPJ.
			if (_dtConsulta != null && _dtConsulta.Rows.Count > 0)
			{
				SyriVia.Classes.AcessoDados.Cadastros.Pessoas pessoa = new SyriVia.Classes.AcessoDados.Cadastros.Pessoas
				{
					PessoaID = int.Parse(_dtConsulta.Rows[0]["PessoaID"].ToString()),
					EmpresaID = int.Parse(_dtConsulta.Rows[0]["EmpresaID"].ToString()),
					RazaoSocial = _dtConsulta.Rows[0]["RazaoSocial"].ToString(),
					NomeFantasia = _dtConsulta.Rows[0]["NomeFantasia"].ToString(),
					TipoEmpresa = (string.IsNullOrWhiteSpace(_dtConsulta.Rows[0]["TipoEmpresa"].ToString()) ? '\0' : Convert.ToChar(_dtConsulta.Rows[0]["TipoEmpresa"].ToString())),
					CNPJCPF = _dtConsulta.Rows[0]["CNPJCPF"].ToString(),
					IERG = _dtConsulta.Rows[0]["IERG"].ToString(),
					IM = _dtConsulta.Rows[0]["IM"].ToString(),
					Site = _dtConsulta.Rows[0]["Site"].ToString(),
					Email = _dtConsulta.Rows[0]["Email"].ToString(),
					Telefone = _dtConsulta.Rows[0]["Telefone"].ToString(),
					Celular = _dtConsulta.Rows[0]["Celular"].ToString(),
					Whatsapp = (_dtConsulta.Columns.Contains("Whatsapp") ? _dtConsulta.Rows[0]["Whatsapp"].ToString() : null),
					Fax = _dtConsulta.Rows[0]["Fax"].ToString(),
					Logradouro = _dtConsulta.Rows[0]["Logradouro"].ToString(),
					Numero = _dtConsulta.Rows[0]["Numero"].ToString(),
					Complemento = _dtConsulta.Rows[0]["Complemento"].ToString(),
					Bairro = _dtConsulta.Rows[0]["Bairro"].ToString(),
					PaisID = (int)_dtConsulta.Rows[0]["PaisID"],
					UF = _dtConsulta.Rows[0]["UF"].ToString(),
					CEP = _dtConsulta.Rows[0]["CEP"].ToString(),
					Ativo = bool.Parse(_dtConsulta.Rows[0]["Ativo"].ToString()),
					Cliente = bool.Parse(_dtConsulta.Rows[0]["Cliente"].ToString()),
					Fornecedor = bool.Parse(_dtConsulta.Rows[0]["Fornecedor"].ToString()),
					Funcionario = bool.Parse(_dtConsulta.Rows[0]["Funcionario"].ToString()),
					Pagador = bool.Parse(_dtConsulta.Rows[0]["Pagador"].ToString()),
					Transportadora = bool.Parse(_dtConsulta.Rows[0]["Transportadora"].ToString()),
					Contador = bool.Parse(_dtConsulta.Rows[0]["Contador"].ToString()),
					Internacional = bool.Parse(_dtConsulta.Rows[0]["Internacional"].ToString()),
					ContadorCRC = _dtConsulta.Rows[0]["ContadorCRC"].ToString(),
					Codigo = (int)_dtConsulta.Rows[0]["Codigo"],
					TipoCliente = _dtConsulta.Rows[0]["TipoCliente"].ToString(),
					CadastroID = int.Parse(_dtConsulta.Rows[0]["CadastroID"].ToString()),
					DataCadastro = DateTime.Parse(_dtConsulta.Rows[0]["DataCadastro"].ToString()),
					BoletoPercentualJurosDiaAtraso = decimal.Parse(_dtConsulta.Rows[0]["BoletoPercentualJurosDiaAtraso"].ToString()),
					BoletoPercentualMultaAtraso = decimal.Parse(_dtConsulta.Rows[0]["BoletoPercentualMultaAtraso"].ToString()),
					BoletoPDFEmail = bool.Parse(_dtConsulta.Rows[0]["BoletoPDFEmail"].ToString()),
					BoletoHTMLEmail = bool.Parse(_dtConsulta.Rows[0]["BoletoHTMLEmail"].ToString()),
					IndicadorIE = ((_dtConsulta.Rows[0]["IndicadorIE"].ToString() == "") ? ((int?)null) : ((int?)_dtConsulta.Rows[0]["IndicadorIE"])),
					IDEstrangeiro = _dtConsulta.Rows[0]["IDEstrangeiro"].ToString(),
					EmpresaOrigemID = ((_dtConsulta.Rows[0]["EmpresaOrigemID"].ToString() == "") ? ((int?)null) : ((int?)_dtConsulta.Rows[0]["EmpresaOrigemID"]))
				};
				return pessoa;
			}
			return null;
		}
		
		/// <summary>
		/// Returns the PessoaID of a person with this document who has at least one ContasReceber
		/// row, or 0 when there is none. It is not limited to the user's company.
		/// </summary>
		public int SelectPessoaIDWithContasReceberByCNPJ(string CNPJ)
		{
			int pessoaID = 0;
			// The normalized value is computed in C# and compared to the SQL-normalized column.
			// The raw argument is still bound for the exact comparison.
			string cnpjNormalizado = Utils.NormalizarDocumentoAlfanumerico(CNPJ);
			// The INNER JOIN drops people without receivables. DISTINCT collapses the
			// one-row-per-receivable join, so a person with 3 receivables yields one row. No ORDER
			// BY is given, so with several qualifying people the first row returned wins.
			string query = string.Format("SELECT DISTINCT p.PessoaID FROM Pessoas p\r\n                                                INNER JOIN ContasReceber cr on cr.PessoaID = p.PessoaID\r\n                                                WHERE p.CNPJCPF = @CNPJCPF\r\n                                                   OR dbo.fn_NormalizaDocumentoAlfanumerico(p.CNPJCPF) = @CNPJCPFNormalizado");
			_cn.ComandoSQL.CommandText = query;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCPF", CNPJ));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCPFNormalizado", cnpjNormalizado));
			ErrorComando _errorConsulta = new ErrorComando();
			DataTable _dtConsulta = _cn.ExecutaSelect(ref _errorConsulta);
			// Success is not checked, so a failed select that still yields a null or empty table
			// also ends as 0.
			if (_dtConsulta != null && _dtConsulta.Rows.Count > 0)
			{
				pessoaID = int.Parse(_dtConsulta.Rows[0]["PessoaID"].ToString());
			}
			return pessoaID;
		}
		
		/// <summary>
		/// Returns true when a person with this document appears as PessoaPagadoraID in
		/// PessoasAgrupadas. Returns false when nothing is linked or the query fails.
		/// </summary>
		public bool isAgrupada(string CNPJ)
		{
			// WITH (NOLOCK) reads without shared locks, so uncommitted rows may be counted. COUNT
			// always returns exactly one row, even when nothing matches.
			string query = string.Format("\r\n                  SELECT count(PessoaID) as QTD\r\n                  FROM Pessoas p WITH(NOLOCK) \r\n                  INNER JOIN PessoasAgrupadas AS pa WITH(NOLOCK) \r\n                  on pa.PessoaPagadoraID = p.PessoaID \r\n                  WHERE p.CNPJCPF = @CNPJ\r\n                     OR dbo.fn_NormalizaDocumentoAlfanumerico(p.CNPJCPF) = dbo.fn_NormalizaDocumentoAlfanumerico(@CNPJ)");
			_cn.ComandoSQL.CommandText = query;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJ", CNPJ));
			ErrorComando _errorConsulta = new ErrorComando();
			DataTable _dtConsulta = _cn.ExecutaSelect(ref _errorConsulta);
			// Unlike the methods above, this one also requires _errorConsulta.Success before
			// reading the count.
			if (_errorConsulta.Success && _dtConsulta != null && _dtConsulta.Rows.Count > 0)
			{
				// SQL Server's COUNT returns int, so a direct unbox works. A count of 3 linked
				// rows gives true, and 0 gives false.
				return (int)_dtConsulta.Rows[0]["QTD"] > 0;
			}
			return false;
		}
		
		/// <summary>
		/// Computes the next Codigo for the current user's company as the highest existing Codigo
		/// plus one.
		/// </summary>
		public int Max_Codigo_Pessoa()
		{
			int Codigo = 0;
			// ISNULL turns the MAX of a company with no people into 0, so the first code handed
			// out is 1.
			string query = string.Format("SELECT isnull(MAX(CODIGO),0) as Codigo FROM Pessoas WHERE EmpresaID = @EmpresaID");
			_cn.ComandoSQL.CommandText = query;
			// EmpresaID.Value throws InvalidOperationException when the user has no company.
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (object)(long)_userBO.EmpresaID.Value));
			ErrorComando _errorConsulta = new ErrorComando();
			DataTable _dtConsulta = _cn.ExecutaSelect(ref _errorConsulta);
			if (_dtConsulta != null && _dtConsulta.Rows.Count > 0)
			{
				// Example: if the company's largest Codigo is 41, this returns 42.
				Codigo = int.Parse(_dtConsulta.Rows[0]["Codigo"].ToString()) + 1;
			}
			// Stays 0 when no table or row comes back, which no successful query produces because
			// MAX always returns one row.
			return Codigo;
		}
		
		/// <summary>
		/// Loads every Pessoas row whose XYZ column equals the argument, mapping more columns than
		/// the single-record methods do. It returns null rather than an empty list when nothing
		/// matches or the select fails.
		/// </summary>
		public List<SyriVia.Classes.AcessoDados.Cadastros.Pessoas> SelectListByXYZ(object XYZ)
		{
			// Only the presence of a user is checked. The query does not filter by the user's
			// company.
			if (_userBO == null)
			{
				return null;
			}
			// Reads Pessoas alone, without the Municipios or Paises joins, so country and
			// municipality names are not available to this mapping.
			string query = string.Format("\r\n\t\t\t\tSELECT PessoaID, GUID, EmpresaID, EmpresaOrigemID, Codigo, RazaoSocial, NomeFantasia, TipoEmpresa, CNPJCPF, IERG, IM, \r\n                Site, Email, Telefone, Celular, Whatsapp, Fax, Logradouro, Numero, Complemento, Bairro, PaisID, MunicipioID, UF, CEP, Ativo,\r\n                TipoCliente, Cliente, Fornecedor, Funcionario, Pagador, Transportadora, Contador, ContadorCRC, Internacional, IndicadorIE, IDEstrangeiro,\r\n                BoletoPercentualJurosDiaAtraso, BoletoPercentualMultaAtraso, BoletoPDFEmail, BoletoHTMLEmail, ReajustadoEm, ReajusteMes, FormaPagamento, \r\n                NomeContato, ConcluirFinanceiro, NomePagador, ObservacaoINTerna, CobrancaEmpresaContratante, DTNovoVencimento, CobrarProporcional, \r\n                CodigoClienteASAAS, CreditCardTokenClienteASAAS, CadastroID, DataCadastro\r\n\t\t\t\tFROM Pessoas WITH (NOLOCK) \r\n\t\t\t\tWHERE XYZ = @XYZ");
			_cn.ComandoSQL.CommandText = query;
			// Because the value is typed object, the SqlParameter type is inferred from the
			// runtime type of whatever the caller passes.
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));
			ErrorComando _errorConsulta = new ErrorComando();
			DataTable _dtConsulta = _cn.ExecutaSelect(ref _errorConsulta);
			// Requires Success as well as rows. An empty result and a failure both return null.
			if (_errorConsulta.Success && _dtConsulta != null && _dtConsulta.Rows.Count > 0)
			{
				List<SyriVia.Classes.AcessoDados.Cadastros.Pessoas> Pessoas = new List<SyriVia.Classes.AcessoDados.Cadastros.Pessoas>();
				foreach (DataRow linha in _dtConsulta.Rows)
				{
					SyriVia.Classes.AcessoDados.Cadastros.Pessoas Pessoa = new SyriVia.Classes.AcessoDados.Cadastros.Pessoas();
					// PessoaID is read through long.Parse, while the other methods use int.Parse.
					Pessoa.PessoaID = long.Parse(linha["PessoaID"].ToString());
					// Unboxing to Guid? succeeds for a stored GUID and throws InvalidCastException
					// on NULL.
					Pessoa.GUID = (Guid?)linha["GUID"];
					// Direct casts need the column's exact CLR type: an int column for (int) and
					// bit for (bool). They throw on NULL, unlike the ToString-based parsing
					// elsewhere.
					Pessoa.EmpresaID = (int)linha["EmpresaID"];
					// The empty-string check is the only NULL handling used for nullable columns:
					// DBNull prints as "", and the value becomes null.
					Pessoa.EmpresaOrigemID = ((linha["EmpresaOrigemID"].ToString() == "") ? ((int?)null) : ((int?)linha["EmpresaOrigemID"]));
					Pessoa.Codigo = (int)linha["Codigo"];
					Pessoa.RazaoSocial = linha["RazaoSocial"].ToString();
					Pessoa.NomeFantasia = linha["NomeFantasia"].ToString();
					// The text is parsed as in the single-record methods, and a blank column
					// becomes '\0'.
					Pessoa.TipoEmpresa = (string.IsNullOrWhiteSpace(linha["TipoEmpresa"].ToString()) ? '\0' : Convert.ToChar(linha["TipoEmpresa"].ToString()));
					Pessoa.CNPJCPF = linha["CNPJCPF"].ToString();
					Pessoa.IERG = linha["IERG"].ToString();
					Pessoa.IM = linha["IM"].ToString();
					Pessoa.Site = linha["Site"].ToString();
					Pessoa.Email = linha["Email"].ToString();
					Pessoa.Telefone = linha["Telefone"].ToString();
					Pessoa.Celular = linha["Celular"].ToString();
					// Whatsapp is listed in this SELECT, so the Contains check keeps the same
					// shape as the other mappers rather than changing the result here.
					Pessoa.Whatsapp = (linha.Table.Columns.Contains("Whatsapp") ? linha["Whatsapp"].ToString() : null);
					Pessoa.Fax = linha["Fax"].ToString();
					Pessoa.Logradouro = linha["Logradouro"].ToString();
					Pessoa.Numero = linha["Numero"].ToString();
					Pessoa.Complemento = linha["Complemento"].ToString();
					Pessoa.Bairro = linha["Bairro"].ToString();
					Pessoa.PaisID = (int)linha["PaisID"];
					Pessoa.MunicipioID = (int)linha["MunicipioID"];
					Pessoa.UF = linha["UF"].ToString();
					Pessoa.CEP = linha["CEP"].ToString();
					// The flag columns are unboxed straight to bool, so a NULL flag throws
					// InvalidCastException.
					Pessoa.Ativo = (bool)linha["Ativo"];
					Pessoa.TipoCliente = linha["TipoCliente"].ToString();
					Pessoa.Cliente = (bool)linha["Cliente"];
					Pessoa.Fornecedor = (bool)linha["Fornecedor"];
					Pessoa.Funcionario = (bool)linha["Funcionario"];
					Pessoa.Pagador = (bool)linha["Pagador"];
					Pessoa.Transportadora = (bool)linha["Transportadora"];
					Pessoa.Contador = (bool)linha["Contador"];
					Pessoa.ContadorCRC = linha["ContadorCRC"].ToString();
					Pessoa.Internacional = (bool)linha["Internacional"];
					Pessoa.IndicadorIE = ((linha["IndicadorIE"].ToString() == "") ? ((int?)null) : ((int?)linha["IndicadorIE"]));
					Pessoa.IDEstrangeiro = linha["IDEstrangeiro"].ToString();
					// Both boleto percentages must be non-null decimal columns for these casts to
					// succeed.
					Pessoa.BoletoPercentualJurosDiaAtraso = (decimal)linha["BoletoPercentualJurosDiaAtraso"];
					Pessoa.BoletoPercentualMultaAtraso = (decimal)linha["BoletoPercentualMultaAtraso"];
					Pessoa.BoletoPDFEmail = (bool)linha["BoletoPDFEmail"];
					Pessoa.BoletoHTMLEmail = (bool)linha["BoletoHTMLEmail"];
					// ReajustadoEm and ReajusteMes become null when the column is NULL. Otherwise
					// they are unboxed to DateTime and int.
					Pessoa.ReajustadoEm = ((linha["ReajustadoEm"].ToString() == "") ? ((DateTime?)null) : ((DateTime?)linha["ReajustadoEm"]));
					Pessoa.ReajusteMes = ((linha["ReajusteMes"].ToString() == "") ? ((int?)null) : ((int?)linha["ReajusteMes"]));
					Pessoa.FormaPagamento = (int)linha["FormaPagamento"];
					Pessoa.NomeContato = linha["NomeContato"].ToString();
					Pessoa.ConcluirFinanceiro = (bool)linha["ConcluirFinanceiro"];
					Pessoa.NomePagador = linha["NomePagador"].ToString();
					Pessoa.ObservacaoINTerna = linha["ObservacaoINTerna"].ToString();
					Pessoa.CobrancaEmpresaContratante = (int)linha["CobrancaEmpresaContratante"];
					// DTNovoVencimento is kept as text. NULL becomes "" rather than null.
					Pessoa.DTNovoVencimento = linha["DTNovoVencimento"].ToString();
					Pessoa.CobrarProporcional = (bool)linha["CobrarProporcional"];
					Pessoa.CodigoClienteASAAS = linha["CodigoClienteASAAS"].ToString();
					Pessoa.CreditCardTokenClienteASAAS = linha["CreditCardTokenClienteASAAS"].ToString();
					Pessoa.CadastroID = (int)linha["CadastroID"];
					Pessoa.DataCadastro = (DateTime)linha["DataCadastro"];
					// List order follows the row order the server returns, since the query has no
					// ORDER BY.
					Pessoas.Add(Pessoa);
				}
				return Pessoas;
			}
			return null;
		}
		
		/// <summary>
		/// Returns the first person whose EmpresaOrigemID equals the argument, including country
		/// and municipality names from the joins. Returns null when there is no user, no row, or
		/// the select fails.
		/// </summary>
		public SyriVia.Classes.AcessoDados.Cadastros.Pessoas SelectByEmpresaOrigemID(long EmpresaOrigemID)
		{
			if (_userBO == null)
			{
				return null;
			}
			// The WHERE clause ignores the user's company. Pagador is not selected, so the mapping
			// below leaves that property as the entity's constructor sets it.
			string query = string.Format("\r\n\t\t\t\tSELECT \r\n                P.PessoaID, P.GUID, P.EmpresaID, P.RazaoSocial, P.NomeFantasia, P.TipoEmpresa, P.CNPJCPF, P.IERG, P.IM, \r\n                P.Site, P.Email, P.Telefone, P.Celular, P.Whatsapp, P.Fax, P.Logradouro,\r\n                P.Numero, P.Complemento, P.Bairro, P.PaisID, PS.Nome as Pais, PS.Codigo as PaisCod, \r\n                P.MunicipioID, M.Nome as Municipio, m.Codigo as MunicipioCodIBGE,\r\n                P.UF, P.CEP, P.Ativo, P.Cliente, P.Fornecedor, P.Funcionario, P.Transportadora, P.Contador, P.Internacional, P.ContadorCRC, \r\n                P.CadastroID, P.DataCadastro, P.EmpresaOrigemID, P.Codigo, P.TipoCliente,\r\n                P.BoletoPercentualJurosDiaAtraso, P.BoletoPercentualMultaAtraso, P.IndicadorIE, P.IDEstrangeiro, P.BoletoPDFEmail, P.BoletoHTMLEmail, P.FormaPagamento, p.NomeContato\r\n                FROM Pessoas P\r\n                LEFT JOIN Municipios M on P.MunicipioID = M.MunicipioID\r\n                LEFT JOIN Paises PS on P.PaisID = PS.PaisID\r\n                WHERE EmpresaOrigemID = @EmpresaOrigemID");
			_cn.ComandoSQL.CommandText = query;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaOrigemID", (object)EmpresaOrigemID));
			ErrorComando _errorConsulta = new ErrorComando();
			DataTable _dtConsulta = _cn.ExecutaSelect(ref _errorConsulta);
			// As in isAgrupada, a failed select yields null even if a table came back.
			if (_errorConsulta.Success && _dtConsulta != null && _dtConsulta.Rows.Count > 0)
			{
				// Pais, CodigoPais, Municipio and MunicipioCodIBGE come from LEFT JOINs. When the
				// country or municipality row is missing they are NULL and become "". MunicipioID
				// and PaisID are unboxed directly and throw if NULL. FormaPagamento goes through
				// int.Parse and fails on NULL. The other columns follow the same parsing rules as
				// SelectByCNPJ.
				SyriVia.Classes.AcessoDados.Cadastros.Pessoas pessoa = new SyriVia.Classes.AcessoDados.Cadastros.Pessoas
				{
					PessoaID = int.Parse(_dtConsulta.Rows[0]["PessoaID"].ToString()),
					GUID = (Guid?)_dtConsulta.Rows[0]["GUID"],
					EmpresaID = int.Parse(_dtConsulta.Rows[0]["EmpresaID"].ToString()),
					RazaoSocial = _dtConsulta.Rows[0]["RazaoSocial"].ToString(),
					NomeFantasia = _dtConsulta.Rows[0]["NomeFantasia"].ToString(),
					TipoEmpresa = (string.IsNullOrWhiteSpace(_dtConsulta.Rows[0]["TipoEmpresa"].ToString()) ? '\0' : Convert.ToChar(_dtConsulta.Rows[0]["TipoEmpresa"].ToString())),
					CNPJCPF = _dtConsulta.Rows[0]["CNPJCPF"].ToString(),
					IERG = _dtConsulta.Rows[0]["IERG"].ToString(),
					IM = _dtConsulta.Rows[0]["IM"].ToString(),
					Site = _dtConsulta.Rows[0]["Site"].ToString(),
					Email = _dtConsulta.Rows[0]["Email"].ToString(),
					Telefone = _dtConsulta.Rows[0]["Telefone"].ToString(),
					Celular = _dtConsulta.Rows[0]["Celular"].ToString(),
					Whatsapp = (_dtConsulta.Columns.Contains("Whatsapp") ? _dtConsulta.Rows[0]["Whatsapp"].ToString() : null),
					Fax = _dtConsulta.Rows[0]["Fax"].ToString(),
					Logradouro = _dtConsulta.Rows[0]["Logradouro"].ToString(),
					Numero = _dtConsulta.Rows[0]["Numero"].ToString(),
					Complemento = _dtConsulta.Rows[0]["Complemento"].ToString(),
					Bairro = _dtConsulta.Rows[0]["Bairro"].ToString(),
					PaisID = (int)_dtConsulta.Rows[0]["PaisID"],
					Pais = _dtConsulta.Rows[0]["Pais"].ToString(),
					CodigoPais = _dtConsulta.Rows[0]["PaisCod"].ToString(),
					MunicipioID = (int)_dtConsulta.Rows[0]["MunicipioID"],
					Municipio = _dtConsulta.Rows[0]["Municipio"].ToString(),
					MunicipioCodIBGE = _dtConsulta.Rows[0]["MunicipioCodIBGE"].ToString(),
					UF = _dtConsulta.Rows[0]["UF"].ToString(),
					CEP = _dtConsulta.Rows[0]["CEP"].ToString(),
					Ativo = bool.Parse(_dtConsulta.Rows[0]["Ativo"].ToString()),
					Cliente = bool.Parse(_dtConsulta.Rows[0]["Cliente"].ToString()),
					Fornecedor = bool.Parse(_dtConsulta.Rows[0]["Fornecedor"].ToString()),
					Funcionario = bool.Parse(_dtConsulta.Rows[0]["Funcionario"].ToString()),
					Transportadora = bool.Parse(_dtConsulta.Rows[0]["Transportadora"].ToString()),
					Contador = bool.Parse(_dtConsulta.Rows[0]["Contador"].ToString()),
					Internacional = bool.Parse(_dtConsulta.Rows[0]["Internacional"].ToString()),
					ContadorCRC = _dtConsulta.Rows[0]["ContadorCRC"].ToString(),
					EmpresaOrigemID = ((_dtConsulta.Rows[0]["EmpresaOrigemID"].ToString() == "") ? ((int?)null) : ((int?)_dtConsulta.Rows[0]["EmpresaOrigemID"])),
					Codigo = (int)_dtConsulta.Rows[0]["Codigo"],
					TipoCliente = _dtConsulta.Rows[0]["TipoCliente"].ToString(),
					CadastroID = int.Parse(_dtConsulta.Rows[0]["CadastroID"].ToString()),
					DataCadastro = DateTime.Parse(_dtConsulta.Rows[0]["DataCadastro"].ToString()),
					BoletoPercentualJurosDiaAtraso = decimal.Parse(_dtConsulta.Rows[0]["BoletoPercentualJurosDiaAtraso"].ToString()),
					BoletoPercentualMultaAtraso = decimal.Parse(_dtConsulta.Rows[0]["BoletoPercentualMultaAtraso"].ToString()),
					BoletoPDFEmail = bool.Parse(_dtConsulta.Rows[0]["BoletoPDFEmail"].ToString()),
					BoletoHTMLEmail = bool.Parse(_dtConsulta.Rows[0]["BoletoHTMLEmail"].ToString()),
					IndicadorIE = ((_dtConsulta.Rows[0]["IndicadorIE"].ToString() == "") ? ((int?)null) : ((int?)_dtConsulta.Rows[0]["IndicadorIE"])),
					IDEstrangeiro = _dtConsulta.Rows[0]["IDEstrangeiro"].ToString(),
					FormaPagamento = int.Parse(_dtConsulta.Rows[0]["FormaPagamento"].ToString()),
					NomeContato = _dtConsulta.Rows[0]["NomeContato"].ToString()
				};
				return pessoa;
			}
			return null;
		}
	}
}
